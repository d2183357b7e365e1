/*
 * Serializable data contract for a plugin: a Guid id, a name and two Step lists.
 */
namespace TelriNia.Xrm.PowerPack.Registration
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public class Plugin
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public List<Step> Steps { get; set; }

        /// <summary>
        /// Kept apart from Steps, and both lists stay null until assigned.
        /// </summary>
        [DataMember]
        public List<Step> ExcludedSteps { get; set; }
    }
}
