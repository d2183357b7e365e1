/*
 * Licence state that only code in this assembly can set.
 */
namespace TelriNia.Xrm.PowerPack
{
    public class PowerPackConfig
    {
        public bool Registered { get; internal set; }
            public bool Expired { get; internal set; }
    }
}
