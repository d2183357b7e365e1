/*
 * Pairs one PhotoRecord with a ConfigParams in a single data contract, so both serialize together
 * as one object.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerEmail.ImageUploaderExtensions
{
    [DataContract]
    public class SavePhoto
    {
        [DataMember]
        public PhotoRecord Record { get; set; }

        [DataMember]
        public ConfigParams Config { get; set; }
    }
}
