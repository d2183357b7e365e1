namespace TelriNia.Xrm.PowerPack.PowerAutoNumber.Plugins.DeploymentWizard.Helper
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// The last number the cloud service returned for one definition.
    /// </summary>
    [DataContract]
    public class CloudRecord
    {
        [DataMember]
        public Guid AutoNumberId { get; set; }

        [DataMember]
        public int LastNumber { get; set; }
    }
}
