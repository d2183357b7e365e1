using System.Diagnostics;
using System.ServiceModel;


[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ServiceModel.MessageContractAttribute(WrapperName="SubmitCRMCredentialsResponse", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
public class SubmitCRMCredentialsResponse {
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
    public string SubmitCRMCredentialsResult;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
    public TelriNia.Xrm.PowerPack.RegistrationService.ErrorCode err;
    
    public SubmitCRMCredentialsResponse() {
    }
    
    public SubmitCRMCredentialsResponse(string SubmitCRMCredentialsResult, TelriNia.Xrm.PowerPack.RegistrationService.ErrorCode err) {
        this.SubmitCRMCredentialsResult = SubmitCRMCredentialsResult;
        this.err = err;
    }
}
