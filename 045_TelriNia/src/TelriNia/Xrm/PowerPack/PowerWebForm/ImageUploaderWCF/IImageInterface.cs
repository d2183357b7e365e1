/*
 * Declares a WCF service contract for listing, fetching, saving and deleting ImageItem objects.
 * Each call is scoped by a cloud URL, an organisation id and a name. Retrieve, Save and Delete
 * also return problems through an out Errorlog string.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerWebForm.ImageUploaderWCF
{
    [ServiceContract]
    public interface IImage
    {
        [OperationContract]
        List<ImageItem> Retrieve(string CloudURL, string orgId, string orgName, bool includeImage, out string Errorlog);

        [OperationContract]
        ImageItem RetrieveItem(string CloudURL, string orgID, string orgName, string name);

        [OperationContract]
        string Save(string CloudURL, string orgID, string orgName, List<ImageItem> images, out string Errorlog);

        [OperationContract]
        void Delete(string CloudURL, string orgID, string orgName, List<ImageItem> images, out string Errorlog);
    }

    [DataContract]
    public enum ImageType
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        Full,
        [EnumMember]
        ThumbNail
    }
}
