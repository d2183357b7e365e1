/*
 * Serialisable description of an assembly: its name, the plugins it holds, and a diagnostic-mode
 * flag, all exposed through DataContract members.
 */
#region Using Directives

using System.Collections.Generic;
using System.Runtime.Serialization;

#endregion;

namespace TelriNia.Xrm.PowerPack.Registration
{
    [DataContract]
    public class Assembly
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public List<Plugin> Plugins { get; set; }

        [DataMember]
        public bool IsDiagnosticMode { get; set; }
    }
}
