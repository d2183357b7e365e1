// The obfuscator's reader of the embedded string table that StringTable loads. The table (an embedded data resource)
// is not in the source, so this class has the called signature only and no decoder: every call stops here.
namespace PluginSupport
{
    internal static class ResourceStreamReader
    {
        internal static byte[] Read(long key, System.IO.Stream resource)
        {
            throw new System.NotSupportedException("The obfuscator's string table is not in the source.");
        }
    }
}
