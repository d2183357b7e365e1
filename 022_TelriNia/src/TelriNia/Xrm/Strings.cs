namespace TelriNia.Xrm
{
    /// <summary>
    /// The obfuscator's string lookup that LicenseKeyWrapper calls. Its string table is not in the
    /// source, so no text can be given for an id.
    /// </summary>
    internal static class Strings
    {
        internal static string Get(int id)
        {
            throw new System.NotSupportedException("The string table of this assembly is not in the source (string " + id + ").");
        }
    }
}
