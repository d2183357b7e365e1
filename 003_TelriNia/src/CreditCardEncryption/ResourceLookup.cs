// The obfuscator's string lookup that AuthorizeNetCardEncryptor calls. Its string table (an embedded data resource) is not
// in the source, so this class has the called signature only and no decoder: every call stops here.
namespace CreditCardEncryption
{
    internal static class ResourceLookup
    {
        internal static string GetString(int offset)
        {
            throw new System.NotSupportedException("Hidden string " + offset + ": the obfuscator's string table is not in the source.");
        }
    }
}
