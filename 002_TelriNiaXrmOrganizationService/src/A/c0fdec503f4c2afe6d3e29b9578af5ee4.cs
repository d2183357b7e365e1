// The obfuscator's string lookup that OrganizationService.cs and RelationshipMetadata.cs call for the property names
// they raise. Its string table (an embedded data resource) is not in the source, so this class has the called
// signature only and no decoder: every call stops here.
namespace A
{
    internal static class c0fdec503f4c2afe6d3e29b9578af5ee4
    {
        internal static string c8232eb59b55ba70a6a8aad44a701697c(int offset)
        {
            throw new System.NotSupportedException("Hidden string " + offset + ": the obfuscator's string table is not in the source.");
        }
    }
}
