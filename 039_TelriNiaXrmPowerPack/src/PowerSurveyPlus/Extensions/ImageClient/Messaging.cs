using System;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.CodeDom.Compiler;

#region Messages Registration

[GeneratedCode("System.ServiceModel", "4.0.0.0")]
[MessageContract(WrapperName = "Retrieve", WrapperNamespace = "http://tempuri.org/", IsWrapped = true)]
public partial class RetrieveRequest
{

    [MessageBodyMember(Namespace = "http://tempuri.org/", Order = 0)]
    public string CPTDataFile;
}

[GeneratedCode("System.ServiceModel", "4.0.0.0")]
[MessageContract(WrapperName = "RetrieveResponse", WrapperNamespace = "http://tempuri.org/", IsWrapped = true)]
public partial class RetrieveResponse
{

    [MessageBodyMember(Namespace = "http://tempuri.org/", Order = 0)]
    public string RetrieveResult;
}

[GeneratedCode("System.ServiceModel", "4.0.0.0")]
[MessageContract(WrapperName = "Submit", WrapperNamespace = "http://tempuri.org/", IsWrapped = true)]
public partial class SubmitRequest
{

    [MessageBodyMember(Namespace = "http://tempuri.org/", Order = 0)]
    public string Data;
}

[GeneratedCode("System.ServiceModel", "4.0.0.0")]
[MessageContract(WrapperName = "SubmitResponse", WrapperNamespace = "http://tempuri.org/", IsWrapped = true)]
public partial class SubmitResponse
{

    [MessageBodyMember(Namespace = "http://tempuri.org/", Order = 0)]
    public string SubmitResult;
}

[GeneratedCode("System.ServiceModel", "4.0.0.0")]
[MessageContract(WrapperName = "Unsubscribe", WrapperNamespace = "http://tempuri.org/", IsWrapped = true)]
public partial class UnsubscribeRequest
{

    [MessageBodyMember(Namespace = "http://tempuri.org/", Order = 0)]
    public string Data;
}

[GeneratedCode("System.ServiceModel", "4.0.0.0")]
[MessageContract(WrapperName = "UnsubscribeResponse", WrapperNamespace = "http://tempuri.org/", IsWrapped = true)]
public partial class UnsubscribeResponse
{

    [MessageBodyMember(Namespace = "http://tempuri.org/", Order = 0)]
    public string UnsubscribeResult;
}

[GeneratedCode("System.ServiceModel", "4.0.0.0")]
[MessageContract(WrapperName = "GetLicenseKey", WrapperNamespace = "http://tempuri.org/", IsWrapped = true)]
public partial class GetLicenseKeyRequest
{

    [MessageBodyMember(Namespace = "http://tempuri.org/", Order = 0)]
    public string Data;
}

[GeneratedCode("System.ServiceModel", "4.0.0.0")]
[MessageContract(WrapperName = "GetLicenseKeyResponse", WrapperNamespace = "http://tempuri.org/", IsWrapped = true)]
public partial class GetLicenseKeyResponse
{

    [MessageBodyMember(Namespace = "http://tempuri.org/", Order = 0)]
    public string GetLicenseKeyResult;
}

[GeneratedCode("System.ServiceModel", "4.0.0.0")]
[ServiceContractAttribute(ConfigurationName="IRegister")]
public interface IRegister
{

    // CODEGEN: Generating message contract since the wrapper name (RetrieveRequest) of message Retrieve does not match the default value (Retrieve)
    [OperationContractAttribute(Action="http://tempuri.org/IRegister/Retrieve", ReplyAction="http://tempuri.org/IRegister/RetrieveResponse")]
    RetrieveResponse Retrieve(RetrieveRequest request);

    // CODEGEN: Generating message contract since the wrapper name (RetrieveRequest) of message Retrieve does not match the default value (Retrieve)
    [OperationContractAttribute(Action="http://tempuri.org/IRegister/Retrieve", ReplyAction="http://tempuri.org/IRegister/RetrieveResponse")]
    System.Threading.Tasks.Task<RetrieveResponse> RetrieveAsync(RetrieveRequest request);

    // CODEGEN: Generating message contract since the wrapper name (SubmitRequest) of message Submit does not match the default value (Submit)
    [OperationContractAttribute(Action="http://tempuri.org/IRegister/Submit", ReplyAction="http://tempuri.org/IRegister/SubmitResponse")]
    SubmitResponse Submit(SubmitRequest request);

    // CODEGEN: Generating message contract since the wrapper name (SubmitRequest) of message Submit does not match the default value (Submit)
    [OperationContractAttribute(Action="http://tempuri.org/IRegister/Submit", ReplyAction="http://tempuri.org/IRegister/SubmitResponse")]
    System.Threading.Tasks.Task<SubmitResponse> SubmitAsync(SubmitRequest request);

    // CODEGEN: Generating message contract since the wrapper name (UnsubscribeRequest) of message Unsubscribe does not match the default value (Unsubscribe)
    [OperationContractAttribute(Action="http://tempuri.org/IRegister/Unsubscribe", ReplyAction="http://tempuri.org/IRegister/UnsubscribeResponse")]
    UnsubscribeResponse Unsubscribe(UnsubscribeRequest request);

    // CODEGEN: Generating message contract since the wrapper name (UnsubscribeRequest) of message Unsubscribe does not match the default value (Unsubscribe)
    [OperationContractAttribute(Action="http://tempuri.org/IRegister/Unsubscribe", ReplyAction="http://tempuri.org/IRegister/UnsubscribeResponse")]
    System.Threading.Tasks.Task<UnsubscribeResponse> UnsubscribeAsync(UnsubscribeRequest request);

    // CODEGEN: Generating message contract since the wrapper name (GetLicenseKeyRequest) of message GetLicenseKey does not match the default value (GetLicenseKey)
    [OperationContractAttribute(Action="http://tempuri.org/IRegister/GetLicenseKey", ReplyAction="http://tempuri.org/IRegister/GetLicenseKeyResponse")]
    GetLicenseKeyResponse GetLicenseKey(GetLicenseKeyRequest request);

    // CODEGEN: Generating message contract since the wrapper name (GetLicenseKeyRequest) of message GetLicenseKey does not match the default value (GetLicenseKey)
    [OperationContractAttribute(Action="http://tempuri.org/IRegister/GetLicenseKey", ReplyAction="http://tempuri.org/IRegister/GetLicenseKeyResponse")]
    System.Threading.Tasks.Task<GetLicenseKeyResponse> GetLicenseKeyAsync(GetLicenseKeyRequest request);
}
#endregion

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
