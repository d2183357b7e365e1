// The obfuscator's string lookups that 053's PowerWebformExtension (StringResolver) and Utility.GetServerURL
// (StringResources.StringResolver) call. Their string table (an embedded data resource) is not in the source, so
// these classes have the called signature only and no decoder: every call stops here.
namespace AssemblyMetadata
{
    internal static class StringResolver
    {
        internal static string GetString(int offset)
        {
            throw new System.NotSupportedException("Hidden string " + offset + ": the obfuscator's string table is not in the source.");
        }
    }
}

namespace TelriNia.Xrm.PowerPack.PowerWebForm
{
    // Stands here rather than as the obfuscator's namespace StringResources, which would hide 018's
    // AchPayments.StringResources class from its callers.
    internal static class StringResources
    {
        internal static class StringResolver
        {
            internal static string GetString(int offset)
            {
                throw new System.NotSupportedException("Hidden string " + offset + ": the obfuscator's string table is not in the source.");
            }
        }
    }
}
