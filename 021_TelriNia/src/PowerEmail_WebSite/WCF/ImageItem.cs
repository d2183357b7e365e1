using System;
using System.Runtime.Serialization;

namespace PowerEmail_WebSite.WCF
{
    /// <summary>
    /// One image exchanged with the image service (IImage): its file name, its type and its content.
    /// </summary>
    [DataContract]
    public class ImageItem
    {
        [DataMember]
        public String Name { get; set; }

        [DataMember]
        public ImageType Type { get; set; }

        [DataMember]
        public string Image { get; set; }
    }
}
