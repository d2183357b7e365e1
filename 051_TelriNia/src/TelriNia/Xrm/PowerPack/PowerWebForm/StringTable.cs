// The obfuscator's string lookup that ProcessWebinarRegistration calls (StringTable.GetString). Its string table (an
// embedded data resource) is not in the source, so this class has the called signature only and no decoder: every
// call stops here.
namespace TelriNia.Xrm.PowerPack.PowerWebForm
{
    internal static class StringTable
    {
        internal static string GetString(int offset)
        {
            throw new System.NotSupportedException("Hidden string " + offset + ": the obfuscator's string table is not in the source.");
        }
    }
}
