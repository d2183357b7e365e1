namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Extensions
{
    internal partial class Helper
    {
        /// <summary>
        /// The obfuscator's string lookup that CloudDBMigrationExtension calls (as A._i). Its string
        /// table is not in the source, so this has the called signature only and no decoder: every
        /// call stops here.
        /// </summary>
        internal static class Utility
        {
            internal static string _i(int id)
            {
                throw new System.NotSupportedException("Hidden string " + id + ": the obfuscator's string table is not in the source.");
            }
        }
    }
}
