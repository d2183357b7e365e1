/*
 * Data contract read from an extension's JSON parameter string: an entity logical name and a
 * comma-separated list of record ids.
 */
namespace TelriNia.Xrm.PowerPack.PowerShare2013.Plugins.Helper
{
    using System.Runtime.Serialization;

    [DataContract]
    public class PassedDetail
    {
        [DataMember]
        public string TypeName
        {
            get;
            set;
        }
        [DataMember]
        public string Guids
        {
            get;
            set;
        }
    }
}
