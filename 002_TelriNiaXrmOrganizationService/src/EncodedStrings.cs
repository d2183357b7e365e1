// The obfuscator's string lookup that AttributeMetadata.cs and OptionSetTypes.cs call for the property names they
// raise. Its string table (an embedded data resource) is not in the source, so this class has the called signature
// only and no decoder: every call stops here.
namespace TelriNia.Xrm.OrganizationService
{
    internal static class EncodedStrings
    {
        internal static string Get(int offset)
        {
            throw new System.NotSupportedException("Hidden string " + offset + ": the obfuscator's string table is not in the source.");
        }
    }
}
