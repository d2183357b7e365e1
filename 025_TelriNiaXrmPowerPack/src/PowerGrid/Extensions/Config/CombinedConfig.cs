/*
 * Groups the two configuration lists for serialization: per-entity grid setups and SDK entity
 * metadata for activities.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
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
    public class CombinedConfig
    {
        [DataMember]
        public List<ConfigEntity> EntitySetup { get; set; }

        /// <summary>
        /// This holds the SDK's own EntityMetadata type, not a class from this namespace.
        /// </summary>
        [DataMember]
        public List<EntityMetadata> ActivitySetup { get; set; }
    }
}
