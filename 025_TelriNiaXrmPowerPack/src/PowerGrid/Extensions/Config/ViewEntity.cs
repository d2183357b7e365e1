/*
 * Data contract for one view of an entity: its Guid, name, entity name, personal and default
 * flags, user Guid and read-only fields.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerGrid.Extensions.Config
{
    [DataContract]
    public class ViewEntity
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public bool Personal { get; set; }

        [DataMember]
        public string EntityName { get; set; }

        [DataMember]
        public Guid UserId { get; set; }

        [DataMember]
        public bool Default { get; set; }

        /// <summary>
        /// Left null unless assigned, since no list is created here.
        /// </summary>
        [DataMember]
        public List<AttributeMetadata> ReadOnlyFields { get; set; }
    }
}
