/*
 * Bundles one PhotoRecord with the ConfigParams that apply to it, so both travel as one message.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerWebForm.Extensions.LandingPageExtension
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
