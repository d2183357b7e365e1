namespace TelriNia.Xrm.PowerPack.PowerAutoNumber.Plugins.DeploymentWizard.Helper
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Input of the deployment wizard, read from the extension's JSON; ActionName picks the stage and
    /// carries the next one back in the reply.
    /// </summary>
    [DataContract]
    public class PassedDetail
    {
        [DataMember]
        public string ActionName { get; set; }

        [DataMember]
        public string CofigurationId { get; set; }

        [DataMember]
        public string NewCloudURL { get; set; }
    }
}
