/*
 * Describes one image and its metadata as a serialized data contract; the image content, MIME
 * type, file name and URL are separate strings, and DefaultImage is a plain flag.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerWebForm.Extensions.LandingPageExtension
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
