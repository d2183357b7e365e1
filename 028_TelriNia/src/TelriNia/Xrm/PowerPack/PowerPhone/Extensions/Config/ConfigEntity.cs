/*
 * Holds one entity's configuration as a serializable data contract. It has a name and display
 * label, single attribute references, two attribute lists, an icon URL and a search-rules string.
 * Every property is a [DataMember], so a DataContractSerializer writes and reads all of them.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using AttributeMetadata = TelriNia.Xrm.PowerPack.PowerGrid.Extensions.Config.AttributeMetadata;

namespace TelriNia.Xrm.PowerPack.PowerPhone.Extensions.Config
{
    /// <summary>
    /// AttributeMetadata here is the aliased PowerGrid config type, not the SDK metadata class, so
    /// each attribute property serializes with that type's contract.
    /// </summary>
    [DataContract]
    public class ConfigEntity
    {
        [DataMember]
        public string EntityName { get; set; }

        [DataMember]
        public string EntityDisplay { get; set; }

        [DataMember]
        public AttributeMetadata MapName { get; set; }

        [DataMember]
        public AttributeMetadata MapDetail { get; set; }

        [DataMember]
        public AttributeMetadata Subject { get; set; }

        [DataMember]
        public AttributeMetadata Regarding { get; set; }

        [DataMember]
        public AttributeMetadata Description { get; set; }
        
        /// <summary>
        /// These lists are not initialized here, so Fields and Attributes stay null until they are
        /// assigned or deserialized with a value.
        /// </summary>
        [DataMember]
        public List<AttributeMetadata> Fields { get; set; }

        [DataMember]
        public List<AttributeMetadata> Attributes { get; set; }

        [DataMember]
        public AttributeMetadata PopRelated { get; set; }

        [DataMember]
        public string IconUrl { get; set; }

        [DataMember]
        public string SearchRules { get; set; }
    }
}
