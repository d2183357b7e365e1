/*
 * Data contract describing one entity: logical and display names, an integer type code, an icon
 * URL and its views, each serialized as a data member.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerGrid.Extensions.Config
{
    [DataContract]
    public class EntityMetadata
    {
        [DataMember]
        public string LogicalName { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public int TypeCode { get; set; }

        [DataMember]
        public string IconUrl { get; set; }

        /// <summary>
        /// Not initialized here, so it stays null until assigned.
        /// </summary>
        [DataMember]
        public List<ViewEntity> Views { get; set; }
    }
}
