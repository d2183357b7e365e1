// Stand-in for Silverlight's System.Windows.Browser.HttpUtility (not in WPF): URL encoding, handed on to the
// framework's WebUtility.
using System.Net;

namespace System.Windows.Browser
{
    public static class HttpUtility
    {
        public static string UrlEncode(string value)
        {
            return WebUtility.UrlEncode(value);
        }
    }
}
