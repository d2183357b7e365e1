using System;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.CodeDom.Compiler;

#region ImageClient

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Extensions.ImageClient
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName = "ImageClient.IImage")]
    public interface IImage
    {

        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IImage/GetData", ReplyAction = "http://tempuri.org/IImage/GetDataResponse")]
        string GetData(int value);

        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IImage/GetDataUsingDataContract", ReplyAction = "http://tempuri.org/IImage/GetDataUsingDataContractResponse")]
        CompositeType GetDataUsingDataContract(CompositeType composite);

        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IImage/Retrieve", ReplyAction = "http://tempuri.org/IImage/RetrieveResponse")]
        ImageItem[] Retrieve(out string Errorlog, string CloudURL, string orgID, string orgName, bool includeImage);

        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IImage/RetrieveItem", ReplyAction = "http://tempuri.org/IImage/RetrieveItemResponse")]
        ImageItem RetrieveItem(string CloudURL, string orgID, string orgName, string name);

        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IImage/Save", ReplyAction = "http://tempuri.org/IImage/SaveResponse")]
        string Save(out string Errorlog, string CloudURL, string orgID, string orgName, ImageItem[] images);

        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IImage/Delete", ReplyAction = "http://tempuri.org/IImage/DeleteResponse")]
        [return: System.ServiceModel.MessageParameterAttribute(Name = "Errorlog")]
        string Delete(string CloudURL, string orgID, string orgName, ImageItem[] images);
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name = "ImageType", Namespace = "http://schemas.datacontract.org/2004/07/TelriNia.Xrm.PowerPack.PowerSurveyPlus.ImageUploaderWCF")]
    public enum ImageType
    {
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UnKnown = 0,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        Full = 1,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        Thumbnail = 2,
    }

}
#endregion
