// The obfuscator's string lookup that FacebookMethods, User and LinkedinCompany call. Its string table (an embedded
// data resource) is not in the source, so this class has the called signature only and no decoder: every call stops here.
namespace A
{
    internal static class cb7bdfb4752dbf8559024c113dfb6644b
    {
        internal static string cea2f111e57cb6c8dda6066f50495c2c7(int offset)
        {
            throw new System.NotSupportedException("Hidden string " + offset + ": the obfuscator's string table is not in the source.");
        }
    }
}
