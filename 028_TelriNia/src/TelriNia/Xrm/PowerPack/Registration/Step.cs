/*
 * Serializable data contract for one step: Guid id, name, message name, entity logical name and a
 * diagnostic flag.
 */
namespace TelriNia.Xrm.PowerPack.Registration
{
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    public class Step
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string MessageName { get; set; }

        [DataMember]
        public string EntityLogicalName { get; set; }

        /// <summary>
        /// Per-step flag, stored independently of the IsDiagnosticMode on Assembly.
        /// </summary>
        [DataMember]
        public bool IsDiagnosticMode { get; set; }
    }
}
