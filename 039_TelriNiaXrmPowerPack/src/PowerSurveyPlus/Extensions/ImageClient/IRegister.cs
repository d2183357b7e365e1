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
