// Stand-in for the members of Silverlight's HtmlWindow that open a window and make a script object (see HtmlPage.cs):
// Navigate hands the address and the window's name to the page's "open" function; CreateInstance makes a new, empty
// script object (an instance of the page's Object, the one type the screens create).
namespace System.Windows.Browser
{
    public static class HtmlWindowExtensions
    {
        public static HtmlWindow Navigate(this HtmlWindow window, Uri navigateToUri, string target)
        {
            return window.Invoke("open", navigateToUri.OriginalString, target) as HtmlWindow;
        }

        public static ScriptObject CreateInstance(this HtmlWindow window, string typeName, params object[] args)
        {
            return new ScriptObject();
        }
    }
}
