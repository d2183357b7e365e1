namespace TelriNia.Xrm.PowerPack.UpdateLogoStaging.ImagesClient {
    /// <summary>
    /// Image type enumration. Allow to choose between image type or thumbnail for the request.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.datacontract.org/2004/07/PowerEmail_WebSite.WCF", Name="ImageType")]
    public enum ImageType : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UnKnown = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Full = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Thumbnail = 2,
    }
    
    /// <summary>
    /// Image service interface.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="ImagesClient.IImage")]
    public interface IImage {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IImage/Retrieve", ReplyAction="http://tempuri.org/IImage/RetrieveResponse")]
        TelriNia.Xrm.PowerPack.UpdateLogoStaging.ImagesClient.ImageItem[] Retrieve(out string Errorlog, string subDirectory, bool includeImage);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IImage/RetrieveImageBlob", ReplyAction="http://tempuri.org/IImage/RetrieveImageBlobResponse")]
        TelriNia.Xrm.PowerPack.UpdateLogoStaging.ImagesClient.ImageItem[] RetrieveImageBlob(string subDirectory, bool includeImage);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IImage/RetrieveItem", ReplyAction="http://tempuri.org/IImage/RetrieveItemResponse")]
        TelriNia.Xrm.PowerPack.UpdateLogoStaging.ImagesClient.ImageItem RetrieveItem(string subDirectory, string name);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IImage/Save", ReplyAction="http://tempuri.org/IImage/SaveResponse")]
        [return: System.ServiceModel.MessageParameterAttribute(Name="Errorlog")]
        string Save(string subDirectory, TelriNia.Xrm.PowerPack.UpdateLogoStaging.ImagesClient.ImageItem[] images);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IImage/SaveImageBlob", ReplyAction="http://tempuri.org/IImage/SaveImageBlobResponse")]
        void SaveImageBlob(string subDirectory, TelriNia.Xrm.PowerPack.UpdateLogoStaging.ImagesClient.ImageItem[] images);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IImage/Delete", ReplyAction="http://tempuri.org/IImage/DeleteResponse")]
        [return: System.ServiceModel.MessageParameterAttribute(Name="Errorlog")]
        string Delete(string subDirectory, TelriNia.Xrm.PowerPack.UpdateLogoStaging.ImagesClient.ImageItem[] images);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IImage/DeleteImageBlob", ReplyAction="http://tempuri.org/IImage/DeleteImageBlobResponse")]
        void DeleteImageBlob(string subDirectory, TelriNia.Xrm.PowerPack.UpdateLogoStaging.ImagesClient.ImageItem[] images);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IImage/UpdateLogo", ReplyAction="http://tempuri.org/IImage/UpdateLogoResponse")]
        void UpdateLogo(string OrgID, string OrgName, string value);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IImage/InsertUpdateDBRecord", ReplyAction="http://tempuri.org/IImage/InsertUpdateDBRecordResponse")]
        void InsertUpdateDBRecord(string OrgID, string OrgName, string defaultImage, string versionNumber);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IImage/MovingImageFromFTPtoBlob", ReplyAction="http://tempuri.org/IImage/MovingImageFromFTPtoBlobResponse")]
        string MovingImageFromFTPtoBlob(string OrgID, string OrgName, string SourceCloudImages);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IImage/MovingImage", ReplyAction="http://tempuri.org/IImage/MovingImageResponse")]
        string MovingImage(string subDirectory, string SourceCloudImages, string DestinationCloudImages);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IImage/CopyImagesToClouds", ReplyAction="http://tempuri.org/IImage/CopyImagesToCloudsResponse")]
        void CopyImagesToClouds(string OrgID, string OrgName, string SourceCloudImages, string DestinationCloudImages);
    }
}
