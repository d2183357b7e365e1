/*
 * Holds a name and a value as two plain, settable string properties, with no defaults.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;


namespace TelriNia.Xrm.PowerPack.LastActivity.Extensions
{
    public class ConfigEntity
    {

        public string Name
        {
            get;
            set;
        }

        public string Value
        {
            get;
            set;
        }
    }
}
