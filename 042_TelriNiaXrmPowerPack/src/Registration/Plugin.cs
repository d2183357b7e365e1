/*
 * Serialisable description of a plugin: its Guid, name, and two Step lists; neither list is
 * initialised here, so each stays null until assigned.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

#endregion;

namespace TelriNia.Xrm.PowerPack.Registration
{
    [DataContract]
    public class Plugin
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public List<Step> Steps { get; set; }

        [DataMember]
        public List<Step> ExcludedSteps { get; set; }
    }
}
