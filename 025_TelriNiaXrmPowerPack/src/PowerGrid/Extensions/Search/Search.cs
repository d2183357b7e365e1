/*
 * Serializable grid query request naming the view, entity, columns, page and page size, free-text
 * input, sort list and filter string, plus the user, edit right, and for sub-grids the primary
 * record and referencing attribute.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using TelriNia.Xrm.PowerPack.PowerGrid.Extensions.Config;


namespace TelriNia.Xrm.PowerPack.PowerGrid.Extensions.Search
{
    using ReadingPane = Config.ReadingPane;

    [DataContract]
    public class Search
    {
        [DataMember]
        public Guid ViewId { get; set; }
        [DataMember]
        public bool Personal { get; set; }
        [DataMember]
        public string[] Columns { get; set; }
        /// <summary>
        /// ReadingPane resolves, through the alias above, to the type in the Config namespace.
        /// </summary>
        [DataMember]
        public ReadingPane ReadingPane { get; set; }
        [DataMember]
        public int Page { get; set; }
        [DataMember]
        public string Input { get; set; }
        [DataMember]
        public Guid UserId { get; set; }
        [DataMember]
        public string Entity { get; set; }
        [DataMember]
        public List<Sort> Sort { get; set; }
        [DataMember]
        public string Filter { get; set; }
        [DataMember]
        public int PageSize { get; set; }
        [DataMember]
        public bool CanEdit { get; set; }
        [DataMember]
        public bool SubGrid { get; set; }
        [DataMember]
        public string PrimaryEntityType { get; set; }
        /// <summary>
        /// The primary record id is kept as a string here, unlike the Guid ViewId and UserId.
        /// </summary>
        [DataMember]
        public string PrimaryEntityId { get; set; }
        [DataMember]
        public string ReferencingAttribute { get; set; }
    }
}
