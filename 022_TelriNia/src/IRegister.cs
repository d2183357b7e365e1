[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.ServiceModel.ServiceContractAttribute(ConfigurationName="IRegister")]
public interface IRegister {
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IRegister/Retrieve", ReplyAction="http://tempuri.org/IRegister/RetrieveResponse")]
    RetrieveResponse Retrieve(RetrieveRequest request);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IRegister/Retrieve", ReplyAction="http://tempuri.org/IRegister/RetrieveResponse")]
    System.Threading.Tasks.Task<RetrieveResponse> RetrieveAsync(RetrieveRequest request);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IRegister/Submit", ReplyAction="http://tempuri.org/IRegister/SubmitResponse")]
    SubmitResponse Submit(SubmitRequest request);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IRegister/Submit", ReplyAction="http://tempuri.org/IRegister/SubmitResponse")]
    System.Threading.Tasks.Task<SubmitResponse> SubmitAsync(SubmitRequest request);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IRegister/SubmitCRMCredentials", ReplyAction="http://tempuri.org/IRegister/SubmitCRMCredentialsResponse")]
    SubmitCRMCredentialsResponse SubmitCRMCredentials(SubmitCRMCredentialsRequest request);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IRegister/SubmitCRMCredentials", ReplyAction="http://tempuri.org/IRegister/SubmitCRMCredentialsResponse")]
    System.Threading.Tasks.Task<SubmitCRMCredentialsResponse> SubmitCRMCredentialsAsync(SubmitCRMCredentialsRequest request);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IRegister/Unsubscribe", ReplyAction="http://tempuri.org/IRegister/UnsubscribeResponse")]
    UnsubscribeResponse Unsubscribe(UnsubscribeRequest request);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IRegister/Unsubscribe", ReplyAction="http://tempuri.org/IRegister/UnsubscribeResponse")]
    System.Threading.Tasks.Task<UnsubscribeResponse> UnsubscribeAsync(UnsubscribeRequest request);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IRegister/GetLicenseKey", ReplyAction="http://tempuri.org/IRegister/GetLicenseKeyResponse")]
    GetLicenseKeyResponse GetLicenseKey(GetLicenseKeyRequest request);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IRegister/GetLicenseKey", ReplyAction="http://tempuri.org/IRegister/GetLicenseKeyResponse")]
    System.Threading.Tasks.Task<GetLicenseKeyResponse> GetLicenseKeyAsync(GetLicenseKeyRequest request);
}
