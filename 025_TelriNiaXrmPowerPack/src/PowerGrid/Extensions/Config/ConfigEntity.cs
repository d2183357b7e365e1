/*
 * Serializable grid configuration for one entity: its names, the field relating it to a parent,
 * flags that turn off the main grid, subgrid or editing, the user's create, write and delete
 * privileges, and lists of read-only fields and views. These are plain data members, so nothing
 * here checks them against each other.
 */
using System.Collections.Generic;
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
    public class ConfigEntity
    {
        [DataMember]
        public string EntityName { get; set; }

        [DataMember]
        public string EntityDisplay { get; set; }

        [DataMember]
        public string RelatedFieldName { get; set; }

        [DataMember]
        public string RelatedFieldDisplay { get; set; }

        [DataMember]
        public string EntityPluralName { get; set; }

        [DataMember]
        public bool DisablePrimaryGrid { get; set; }

        [DataMember]
        public bool DisableSubGrid { get; set; }

        /// <summary>
        /// A numeric entity code kept apart from EntityName, with no check that the two agree.
        /// </summary>
        [DataMember]
        public int TypeCode { get; set; }

        [DataMember]
        public ReadingPane ReadingPane { get; set; }

        /// <summary>
        /// These list entries use this namespace's AttributeMetadata, not the SDK's metadata type.
        /// </summary>
        [DataMember]
        public List<AttributeMetadata> ReadOnlyFields { get; set; }

        [DataMember]
        public bool DisableEditing { get; set; }

        [DataMember]
        public string IconUrl { get; set; }

        [DataMember]
        public List<ViewEntity> Views { get; set; }

        [DataMember]
        public bool CreatePrivilege { get; set; }

        [DataMember]
        public bool WritePrivilege { get; set; }

        [DataMember]
        public bool DeletePrivilege { get; set; }
    }
}
