/*
 * Pairs an entity logical name with a validation flag and an error string, all carried through
 * data contract serialization.
 */
using System.Runtime.Serialization;
namespace TelriNia.Xrm.PowerPack.PowerPhone.Extensions.Config
{
    [DataContract]
    public class ValidatedEntityQuery
    {
        [DataMember]
        public string LogicalName { get; set; }

        [DataMember]
        public bool Validate { get; set; }

        [DataMember]
        public string Error { get; set; }
    }
}
