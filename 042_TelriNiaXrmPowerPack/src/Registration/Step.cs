/*
 * Serialisable description of one step: its Guid, name, message name, the logical name of its
 * entity, and its own diagnostic-mode flag.
 */
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.Registration
{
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

        [DataMember]
        public bool IsDiagnosticMode { get; set; }


    }
}
