// The obfuscator's string lookup that ServiceUrlHelper and ConfigExtension call. Its string table (an embedded data
// resource) is not in the source, so this class has the called signature only and no decoder: every call stops here.
namespace A
{
    internal static class ccf008571da332c4e3bd374c3f2be1fcb
    {
        internal static string c17395832b7a5183f815616685ea1abe1(int offset)
        {
            throw new System.NotSupportedException("Hidden string " + offset + ": the obfuscator's string table is not in the source.");
        }
    }
}
