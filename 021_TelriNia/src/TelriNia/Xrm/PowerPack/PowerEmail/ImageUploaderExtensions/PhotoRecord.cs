/*
 * Defines one image as a serializable data contract, holding its content, MIME type, file name,
 * URL and a flag for whether it is the default image.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerEmail.ImageUploaderExtensions
{
    [DataContract]
    public class PhotoRecord
    {
        [DataMember]
        public string Image { get; set; }

        [DataMember]
        public string MimeType { get; set; }

        [DataMember]
        public bool DefaultImage { get; set; }

        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public string ImageURL { get; set; }
    }
}
