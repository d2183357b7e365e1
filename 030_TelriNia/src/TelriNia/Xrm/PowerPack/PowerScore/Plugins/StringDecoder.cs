// The obfuscator's string lookup that UtilFunctions calls. Its string table (an embedded data resource) is not in the
// source, so this class has the called signature only and no decoder: every call stops here.
namespace TelriNia.Xrm.PowerPack.PowerScore.Plugins
{
    internal static class StringDecoder
    {
        internal static string ReadEncodedString(int offset)
        {
            throw new System.NotSupportedException("Hidden string " + offset + ": the obfuscator's string table is not in the source.");
        }
    }
}
