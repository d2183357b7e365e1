/*
 * Declares a WCF service contract whose operations a client can call on a host, plus an ImageType
 * enum that can be sent in messages; it declares calls and values only, with no behavior of its
 * own.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace PowerEmail_WebSite.WCF
{
    [ServiceContract]
    public interface IImage
    {
        /// <summary>
        /// The out parameter Errorlog is returned to the caller in the WCF reply, alongside the
        /// returned list.
        /// </summary>
        [OperationContract]
        List<ImageItem> Retrieve(string subDirectory, bool includeImage, out string Errorlog);

        [OperationContract]
        List<ImageItem> RetrieveImageBlob(string subDirectory, bool includeImage);

        [OperationContract]
        ImageItem RetrieveItem(string subDirectory, string name);

        /// <summary>
        /// Although the method returns void, the out Errorlog means the reply still carries data
        /// back to the caller.
        /// </summary>
        [OperationContract]
        void Save(string subDirectory, List<ImageItem> images, out string Errorlog);

        [OperationContract]
        void SaveImageBlob(string subDirectory, List<ImageItem> images);

        [OperationContract]
        void Delete(string subDirectory, List<ImageItem> images, out string Errorlog);

        [OperationContract]
        void DeleteImageBlob(string subDirectory, List<ImageItem> images);

        [OperationContract]
        void UpdateLogo(string OrgID, string OrgName, string value);

        [OperationContract]
        void InsertUpdateDBRecord(string OrgID, string OrgName, string defaultImage, string versionNumber);

        [OperationContract]
        string MovingImageFromFTPtoBlob(string OrgID, string OrgName, string SourceCloudImages);

        [OperationContract]
        string MovingImage(string subDirectory, string SourceCloudImages, string DestinationCloudImages);

        [OperationContract]
        void CopyImagesToClouds(string OrgID, string OrgName, string SourceCloudImages, string DestinationCloudImages);

        [OperationContract]
        string TestMethod(string data);
    }

    /// <summary>
    /// Every member is tagged EnumMember so each value can be serialized; WCF fails to serialize a
    /// value outside these three.
    /// </summary>
    [DataContract]
    public enum ImageType
    {
        /// <summary>
        /// Zero is the value an unset ImageType field holds by default.
        /// </summary>
        [EnumMember]
        UnKnown = 0,
        [EnumMember]
        Full = 1,
        [EnumMember]
        Thumbnail = 2
    }
}
