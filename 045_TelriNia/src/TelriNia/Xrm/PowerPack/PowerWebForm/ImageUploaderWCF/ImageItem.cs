/*
 * Describes one image for the IImage service as a data contract: a name, an ImageType, and the
 * image and its URL as strings.
 */
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerWebForm.ImageUploaderWCF
{
    [DataContract]
    public class ImageItem
    {
        [DataMember]
        public String Name { get; set; }

        /// <summary>
        /// Reads as ImageType.Unknown when never set, because that is the enum's zero value.
        /// </summary>
        [DataMember]
        public ImageType Type { get; set; }

        [DataMember]
        public string Image { get; set; }
        
        [DataMember]
        public string ImageURL { get; set; }
    }
}
