// The obfuscator's string lookup that SiteUrlCache calls. Its string table (an embedded data resource) is not in
// the source, so this class has the called signature only and no decoder: every call stops here.
namespace Helpers
{
    internal static class ResourceStrings
    {
        internal static string GetString(int id)
        {
            throw new System.NotSupportedException("Hidden string " + id + ": the obfuscator's string table is not in the source.");
        }
    }
}
