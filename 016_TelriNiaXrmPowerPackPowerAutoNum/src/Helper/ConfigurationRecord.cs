namespace TelriNia.Xrm.PowerPack.PowerAutoNumber.Plugins.DeploymentWizard.Helper
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// One jp_configuration row (name and value of a setting).
    /// </summary>
    [DataContract]
    public class ConfigurationRecord
    {
        [DataMember]
        public Guid ConfigurationId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Value { get; set; }
    }
}
