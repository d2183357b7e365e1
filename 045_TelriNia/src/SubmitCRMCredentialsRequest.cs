using System.Diagnostics;
using System.ServiceModel;


[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ServiceModel.MessageContractAttribute(WrapperName="SubmitCRMCredentials", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
public class SubmitCRMCredentialsRequest {
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
    public TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo ofinfo;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
    public TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo verinfo;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=2)]
    public TelriNia.Xrm.PowerPack.RegistrationService.CRMLoginCredentials crmcredsdata;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=3)]
    public string strUserCountEncrypted;
    
    public SubmitCRMCredentialsRequest() {
    }
    
    public SubmitCRMCredentialsRequest(TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo ofinfo, TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo verinfo, TelriNia.Xrm.PowerPack.RegistrationService.CRMLoginCredentials crmcredsdata, string strUserCountEncrypted) {
        this.ofinfo = ofinfo;
        this.verinfo = verinfo;
        this.crmcredsdata = crmcredsdata;
        this.strUserCountEncrypted = strUserCountEncrypted;
    }
}
