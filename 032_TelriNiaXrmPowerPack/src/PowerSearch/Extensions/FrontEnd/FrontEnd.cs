/*
 * Holds an organization service for configuration work, and defines a data-contract description of
 * an attribute: its logical name, display name, numeric type and type name.
 */
using System;
using System.Runtime.Serialization;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Metadata.Query;

namespace TelriNia.Xrm.PowerPack.PowerSearch.Extensions.FrontEnd
{
    public class Config
    {
        private IOrganizationService _service;
        public Config(IOrganizationService service)
        {
            _service = service;
        }
    }

    /// <summary>
    /// Within this namespace the unqualified name resolves to this class, not to the SDK metadata
    /// type imported above.
    /// </summary>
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

    }

}
