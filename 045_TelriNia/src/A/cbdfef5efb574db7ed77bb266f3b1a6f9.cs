// The obfuscator's reader of the embedded string table that StringTable loads. The table (an embedded data resource)
// is not in the source, so this class has the called signature only and no decoder: every call stops here.
namespace A
{
    internal static class cbdfef5efb574db7ed77bb266f3b1a6f9
    {
        internal static byte[] c737806cd97ce17a7a7b1b943855103ca(long key, System.IO.Stream resource)
        {
            throw new System.NotSupportedException("The obfuscator's string table is not in the source.");
        }
    }
}
