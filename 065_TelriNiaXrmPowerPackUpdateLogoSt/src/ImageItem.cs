using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.UpdateLogoStaging.ImagesClient
{
    /// <summary>
    /// One image exchanged with the image service (IImage): its file name, its type and its content, under the
    /// service's data contract name and namespace, as ImageType is.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/PowerEmail_WebSite.WCF", Name = "ImageItem")]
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
