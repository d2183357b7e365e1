// The obfuscator's string lookup that BitlyURL calls. Its string table (an embedded data resource) is not in
// the source, so this class has the called signature only and no decoder: every call stops here.
namespace A
{
    internal static class c1752fc948e3d282524473654028d916a
    {
        internal static string c261e00b3b08424e22af9618e5cb9838f(int offset)
        {
            throw new System.NotSupportedException("Hidden string " + offset + ": the obfuscator's string table is not in the source.");
        }
    }
}
