/*
 * Serializable data contract pairing an assembly name with its plugins and a diagnostic flag.
 */
namespace TelriNia.Xrm.PowerPack.Registration
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public class Assembly
    {
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Stays null until assigned; it is not initialized here.
        /// </summary>
        [DataMember]
        public List<Plugin> Plugins { get; set; }

        [DataMember]
        public bool IsDiagnosticMode { get; set; }
    }
}
