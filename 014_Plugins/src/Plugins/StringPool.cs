// The obfuscator's string lookup that 014's plug-ins call. Its string table (an embedded data resource) is not in
// the source, so this class has the called signature only and no decoder: every call stops here.
namespace Plugins
{
    internal static class StringPool
    {
        internal static string ReadString(int offset)
        {
            throw new System.NotSupportedException("Hidden string " + offset + ": the obfuscator's string table is not in the source.");
        }
    }
}
