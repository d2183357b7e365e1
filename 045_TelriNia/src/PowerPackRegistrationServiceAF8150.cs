using System.Diagnostics;

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.ServiceModel.MessageContractAttribute(WrapperName="Retrieve", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
[System.Diagnostics.DebuggerStepThroughAttribute()]
public class RetrieveRequest
{
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
    public TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo ofinfo;
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
    public TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo verinfo;
    public RetrieveRequest()
    {
    }
    public RetrieveRequest(TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo ofinfo, TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo verinfo)
    {
        this.ofinfo = ofinfo;
        this.verinfo = verinfo;
    }
}
[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.ServiceModel.MessageContractAttribute(WrapperName="RetrieveResponse", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
[System.Diagnostics.DebuggerStepThroughAttribute()]
public class RetrieveResponse
{
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
    public TelriNia.Xrm.PowerPack.RegistrationService.RetrieveResults RetrieveResult;
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
    public TelriNia.Xrm.PowerPack.RegistrationService.ErrorCode err;
    public RetrieveResponse()
    {
    }
    public RetrieveResponse(TelriNia.Xrm.PowerPack.RegistrationService.RetrieveResults RetrieveResult, TelriNia.Xrm.PowerPack.RegistrationService.ErrorCode err)
    {
        this.RetrieveResult = RetrieveResult;
        this.err = err;
    }
}
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ServiceModel.MessageContractAttribute(WrapperName="Submit", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
public class SubmitRequest
{
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
    public TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo ofinfo;
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
    public TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo verinfo;
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=2)]
    public TelriNia.Xrm.PowerPack.RegistrationService.RegFormValues regdata;
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=3)]
    public string strEula;
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=4)]
    public string strServerUrl;
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=5)]
    public string strUserCountEncrypted;
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=6)]
    public string strOrgFriendlyName;
    public SubmitRequest()
    {
    }
    public SubmitRequest(TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo ofinfo, TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo verinfo, TelriNia.Xrm.PowerPack.RegistrationService.RegFormValues regdata, string strEula, string strServerUrl, string strUserCountEncrypted, string strOrgFriendlyName)
    {
        this.ofinfo = ofinfo;
        this.verinfo = verinfo;
        this.regdata = regdata;
        this.strEula = strEula;
        this.strServerUrl = strServerUrl;
        this.strUserCountEncrypted = strUserCountEncrypted;
        this.strOrgFriendlyName = strOrgFriendlyName;
    }
}
[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ServiceModel.MessageContractAttribute(WrapperName="SubmitResponse", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
public class SubmitResponse
{
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
    public TelriNia.Xrm.PowerPack.RegistrationService.SubmitResults SubmitResult;
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
    public TelriNia.Xrm.PowerPack.RegistrationService.ErrorCode err;
    public SubmitResponse()
    {
    }
    public SubmitResponse(TelriNia.Xrm.PowerPack.RegistrationService.SubmitResults SubmitResult, TelriNia.Xrm.PowerPack.RegistrationService.ErrorCode err)
    {
        this.SubmitResult = SubmitResult;
        this.err = err;
    }
}
[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.ServiceModel.MessageContractAttribute(WrapperName="Unsubscribe", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
[System.Diagnostics.DebuggerStepThroughAttribute()]
public class UnsubscribeRequest
{
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
    public TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo ofinfo;
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
    public TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo verinfo;
    public UnsubscribeRequest()
    {
    }
    public UnsubscribeRequest(TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo ofinfo, TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo verinfo)
    {
        this.ofinfo = ofinfo;
        this.verinfo = verinfo;
    }
}
[System.ServiceModel.MessageContractAttribute(WrapperName="UnsubscribeResponse", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.Diagnostics.DebuggerStepThroughAttribute()]
public class UnsubscribeResponse
{
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
    public TelriNia.Xrm.PowerPack.RegistrationService.Status UnsubscribeResult;
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
    public TelriNia.Xrm.PowerPack.RegistrationService.ErrorCode err;
    public UnsubscribeResponse()
    {
    }
    public UnsubscribeResponse(TelriNia.Xrm.PowerPack.RegistrationService.Status UnsubscribeResult, TelriNia.Xrm.PowerPack.RegistrationService.ErrorCode err)
    {
        this.UnsubscribeResult = UnsubscribeResult;
        this.err = err;
    }
}
[System.ServiceModel.MessageContractAttribute(WrapperName="GetLicenseKey", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
public class GetLicenseKeyRequest
{
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
    public TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo ofinfo;
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
    public TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo verinfo;
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=2)]
    public string strUserCount;
    public GetLicenseKeyRequest()
    {
    }
    public GetLicenseKeyRequest(TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo ofinfo, TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo verinfo, string strUserCount)
    {
        this.ofinfo = ofinfo;
        this.verinfo = verinfo;
        this.strUserCount = strUserCount;
    }
}
[System.ServiceModel.MessageContractAttribute(WrapperName="GetLicenseKeyResponse", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.Diagnostics.DebuggerStepThroughAttribute()]
public class GetLicenseKeyResponse
{
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
    public string GetLicenseKeyResult;
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
    public TelriNia.Xrm.PowerPack.RegistrationService.ErrorCode err;
    public GetLicenseKeyResponse()
    {
    }
    public GetLicenseKeyResponse(string GetLicenseKeyResult, TelriNia.Xrm.PowerPack.RegistrationService.ErrorCode err)
    {
        this.GetLicenseKeyResult = GetLicenseKeyResult;
        this.err = err;
    }
}
[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.Diagnostics.DebuggerStepThroughAttribute()]
public class RegisterClient : System.ServiceModel.ClientBase<IRegister>, IRegister
{
    public RegisterClient()
    {
    }
    public RegisterClient(string endpointConfigurationName) : 
            base(endpointConfigurationName)
    {
    }
    public RegisterClient(string endpointConfigurationName, string remoteAddress) : 
            base(endpointConfigurationName, remoteAddress)
    {
    }
    public RegisterClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
            base(endpointConfigurationName, remoteAddress)
    {
    }
    public RegisterClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
            base(binding, remoteAddress)
    {
    }
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    RetrieveResponse IRegister.Retrieve(RetrieveRequest request)
    {
        return base.Channel.Retrieve(request);
    }
    public TelriNia.Xrm.PowerPack.RegistrationService.RetrieveResults Retrieve(TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo ofinfo, TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo verinfo, out TelriNia.Xrm.PowerPack.RegistrationService.ErrorCode err)
    {
        RetrieveRequest inValue = new RetrieveRequest();
        inValue.ofinfo = ofinfo;
        inValue.verinfo = verinfo;
        RetrieveResponse retVal = ((IRegister)(this)).Retrieve(inValue);
        err = retVal.err;
        return retVal.RetrieveResult;
    }
    public System.Threading.Tasks.Task<RetrieveResponse> RetrieveAsync(RetrieveRequest request)
    {
        return base.Channel.RetrieveAsync(request);
    }
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    SubmitResponse IRegister.Submit(SubmitRequest request)
    {
        return base.Channel.Submit(request);
    }
    public TelriNia.Xrm.PowerPack.RegistrationService.SubmitResults Submit(TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo ofinfo, TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo verinfo, TelriNia.Xrm.PowerPack.RegistrationService.RegFormValues regdata, string strEula, string strServerUrl, string strUserCountEncrypted, string strOrgFriendlyName, out TelriNia.Xrm.PowerPack.RegistrationService.ErrorCode err)
    {
        SubmitRequest inValue = new SubmitRequest();
        inValue.ofinfo = ofinfo;
        inValue.verinfo = verinfo;
        inValue.regdata = regdata;
        inValue.strEula = strEula;
        inValue.strServerUrl = strServerUrl;
        inValue.strUserCountEncrypted = strUserCountEncrypted;
        inValue.strOrgFriendlyName = strOrgFriendlyName;
        SubmitResponse retVal = ((IRegister)(this)).Submit(inValue);
        err = retVal.err;
        return retVal.SubmitResult;
    }
    public System.Threading.Tasks.Task<SubmitResponse> SubmitAsync(SubmitRequest request)
    {
        return base.Channel.SubmitAsync(request);
    }
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    UnsubscribeResponse IRegister.Unsubscribe(UnsubscribeRequest request)
    {
        return base.Channel.Unsubscribe(request);
    }
    public TelriNia.Xrm.PowerPack.RegistrationService.Status Unsubscribe(TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo ofinfo, TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo verinfo, out TelriNia.Xrm.PowerPack.RegistrationService.ErrorCode err)
    {
        UnsubscribeRequest inValue = new UnsubscribeRequest();
        inValue.ofinfo = ofinfo;
        inValue.verinfo = verinfo;
        UnsubscribeResponse retVal = ((IRegister)(this)).Unsubscribe(inValue);
        err = retVal.err;
        return retVal.UnsubscribeResult;
    }
    public System.Threading.Tasks.Task<UnsubscribeResponse> UnsubscribeAsync(UnsubscribeRequest request)
    {
        return base.Channel.UnsubscribeAsync(request);
    }
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    GetLicenseKeyResponse IRegister.GetLicenseKey(GetLicenseKeyRequest request)
    {
        return base.Channel.GetLicenseKey(request);
    }
    public string GetLicenseKey(TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo ofinfo, TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo verinfo, string strUserCount, out TelriNia.Xrm.PowerPack.RegistrationService.ErrorCode err)
    {
        GetLicenseKeyRequest inValue = new GetLicenseKeyRequest();
        inValue.ofinfo = ofinfo;
        inValue.verinfo = verinfo;
        inValue.strUserCount = strUserCount;
        GetLicenseKeyResponse retVal = ((IRegister)(this)).GetLicenseKey(inValue);
        err = retVal.err;
        return retVal.GetLicenseKeyResult;
    }
    public System.Threading.Tasks.Task<GetLicenseKeyResponse> GetLicenseKeyAsync(GetLicenseKeyRequest request)
    {
        return base.Channel.GetLicenseKeyAsync(request);
    }
}
