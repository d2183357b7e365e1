/*
 * Pairs an attribute name with a string value; both are plain settable properties without checks.
 */
namespace TelriNia.Xrm.PowerPack.PowerSocial
{
    public class MappingData
    {
        public string attributeName
        {
            get;
            set;
        }
        public string value
        {
            get;
            set;
        }
    }
}
