#pragma warning disable 1591

using TelriNia.Xrm.PowerPack.PowerAutoNumber.Library;

[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
public class AutoNumberClient : System.ServiceModel.ClientBase<IAutoNumber>, IAutoNumber {
    
    public AutoNumberClient() {
    }
    
    public AutoNumberClient(string endpointConfigurationName) : 
            base(endpointConfigurationName) {
    }
    
    public AutoNumberClient(string endpointConfigurationName, string remoteAddress) : 
            base(endpointConfigurationName, remoteAddress) {
    }
    
    public AutoNumberClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
            base(endpointConfigurationName, remoteAddress) {
    }
    
    public AutoNumberClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
            base(binding, remoteAddress) {
    }
    
    public void DoWork() {
        base.Channel.DoWork();
    }
    
    public ResultOfint Create(OperationId id, string autoNumberId, int initialLastNumber) {
        return base.Channel.Create(id, autoNumberId, initialLastNumber);
    }
    
    public ResultOfint RetrieveCurrent(OperationId id, string autoNumberId) {
        return base.Channel.RetrieveCurrent(id, autoNumberId);
    }
    
    public ResultOfint RetrieveNext(OperationId id, string autoNumberId) {
        return base.Channel.RetrieveNext(id, autoNumberId);
    }
    
    public ResultOfint Delete(OperationId id, string autoNumberId) {
        return base.Channel.Delete(id, autoNumberId);
    }
}
#pragma warning restore 1591
