/*
 * Serializable request and result shapes for the reading-pane extension. The [DataContract] and
 * [DataMember] attributes mark which properties DataContractJsonSerializer reads from and writes
 * to JSON, and only marked members take part.
 */
using System;
using System.Runtime.Serialization;
using TelriNia.Xrm.PowerPack.ReadingPane;

namespace TelriNia.Xrm.PowerPack.PowerView.Extensions
{
    /// <summary>
    /// Request parsed from the incoming JSON string; its two members are passed straight to
    /// ReadingPaneService.RetrieveRecord. A JSON object without EntityId leaves it at Guid.Empty.
    /// </summary>
    [DataContract]
    public class ReadingPaneQuery
    {
        [DataMember]
        public Guid EntityId { get; set; }

        [DataMember]
        public ConfigEntity ConfigEntity { get; set; }
    }

    /// <summary>
    /// Describes a link between two entities as two entity/attribute pairs (Entity1/Attribute1,
    /// Entity2/Attribute2), with an optional IntersectEntity.
    /// </summary>
    [DataContract]
    public class RelationshipMetadata
    {
        [DataMember]
        public string SchemaName { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string ChildDisplayName { get; set; }

        [DataMember]
        public bool IsActivity { get; set; }

        [DataMember]
        public string IconUrl { get; set; }

        [DataMember]
        public string Type { get; set; }

        [DataMember]
        public string Entity1 { get; set; }

        [DataMember]
        public string Attribute1 { get; set; }

        [DataMember]
        public string Entity2 { get; set; }

        [DataMember]
        public string Attribute2 { get; set; }

        [DataMember]
        public IntersectEntity IntersectEntity { get; set; }
    }

    [DataContract]
    public class ResultItem
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Detail { get; set; }

        [DataMember]
        public string DateText { get; set; }

        /// <summary>
        /// Nullable so a record with no date serializes as null, whereas CreatedOnDate and
        /// ModifiedOnDate default to DateTime.MinValue when unset.
        /// </summary>
        [DataMember]
        public DateTime? Date { get; set; }

        [DataMember]
        public string Status { get; set; }

        /// <summary>
        /// Each timestamp is carried twice: as display text here and as a DateTime in the following
        /// member.
        /// </summary>
        [DataMember]
        public string CreatedOn { get; set; }

        [DataMember]
        public DateTime CreatedOnDate { get; set; }

        [DataMember]
        public string ModifiedOn { get; set; }

        [DataMember]
        public DateTime ModifiedOnDate { get; set; }
    }
}
