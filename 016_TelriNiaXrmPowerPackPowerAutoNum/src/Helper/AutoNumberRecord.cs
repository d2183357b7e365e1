namespace TelriNia.Xrm.PowerPack.PowerAutoNumber.Plugins.DeploymentWizard.Helper
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// One jp_autonumber definition, with the last number the cloud service holds for it.
    /// </summary>
    [DataContract]
    public class AutoNumberRecord
    {
        [DataMember]
        public Guid AutoNumberId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public int AttributeType { get; set; }

        [DataMember]
        public string FieldFormat { get; set; }

        [DataMember]
        public int FieldLenght { get; set; }

        [DataMember]
        public string PlaceHolder { get; set; }

        [DataMember]
        public bool OnlyGenerateOnUpdate { get; set; }

        [DataMember]
        public string AttributeLogicalName { get; set; }

        [DataMember]
        public string AttributeName { get; set; }

        [DataMember]
        public string EntityLogicalName { get; set; }

        [DataMember]
        public string EntityName { get; set; }

        [DataMember]
        public int LastNumber { get; set; }
    }
}
