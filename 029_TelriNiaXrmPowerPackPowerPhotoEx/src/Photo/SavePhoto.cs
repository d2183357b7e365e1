using System.Runtime.Serialization;
using TelriNia.Xrm.PowerPack.PowerPhoto.Extensions.Config;

namespace TelriNia.Xrm.PowerPack.PowerPhoto.Extensions.Photo
{
    /// <summary>
    /// The input of PhotoExtension's "save": the photo and the settings it is saved with.
    /// </summary>
    [DataContract]
    public class SavePhoto
    {
        [DataMember]
        public PhotoRecord Record { get; set; }

        [DataMember]
        public ConfigParams Config { get; set; }
    }
}
