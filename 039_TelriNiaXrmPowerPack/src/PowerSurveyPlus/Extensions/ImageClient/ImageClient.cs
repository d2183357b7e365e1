namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Extensions.ImageClient
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Client of the image service's IImage contract (Messaging.cs), called by ImageUploaderExtension.
    /// </summary>
    public class ImageClient : System.ServiceModel.ClientBase<IImage>, IImage
    {
        public ImageClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public string GetData(int value)
        {
            return Channel.GetData(value);
        }

        public CompositeType GetDataUsingDataContract(CompositeType composite)
        {
            return Channel.GetDataUsingDataContract(composite);
        }

        public ImageItem[] Retrieve(out string Errorlog, string CloudURL, string orgID, string orgName, bool includeImage)
        {
            return Channel.Retrieve(out Errorlog, CloudURL, orgID, orgName, includeImage);
        }

        public ImageItem RetrieveItem(string CloudURL, string orgID, string orgName, string name)
        {
            return Channel.RetrieveItem(CloudURL, orgID, orgName, name);
        }

        public string Save(out string Errorlog, string CloudURL, string orgID, string orgName, ImageItem[] images)
        {
            return Channel.Save(out Errorlog, CloudURL, orgID, orgName, images);
        }

        public string Delete(string CloudURL, string orgID, string orgName, ImageItem[] images)
        {
            return Channel.Delete(CloudURL, orgID, orgName, images);
        }
    }

    [DataContract(Name = "ImageItem", Namespace = "http://schemas.datacontract.org/2004/07/TelriNia.Xrm.PowerPack.PowerSurveyPlus.ImageUploaderWCF")]
    public class ImageItem
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public ImageType Type { get; set; }

        [DataMember]
        public string Image { get; set; }

        [DataMember]
        public string ImageURL { get; set; }
    }

    [DataContract(Name = "CompositeType", Namespace = "http://schemas.datacontract.org/2004/07/TelriNia.Xrm.PowerPack.PowerSurveyPlus.ImageUploaderWCF")]
    public class CompositeType
    {
    }
}
