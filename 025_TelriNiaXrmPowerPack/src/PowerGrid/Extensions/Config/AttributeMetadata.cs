/*
 * Serializable description of one attribute: its logical and display names, a numeric type code
 * and its type name, and a display string, carried in configuration data.
 */
using System.Runtime.Serialization;
using System;
using TelriNia.Xrm.Common;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using TelriNia.Xrm.PowerPack.Registration;

namespace TelriNia.Xrm.PowerPack.PowerGrid.Extensions.Config
{
    [DataContract]
    public class AttributeMetadata
    {
        [DataMember]
        public string LogicalName { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public int Type { get; set; }

        [DataMember]
        public string TypeName { get; set; }

        [DataMember]
        public string UserDisplay { get; set; }

    }
}
