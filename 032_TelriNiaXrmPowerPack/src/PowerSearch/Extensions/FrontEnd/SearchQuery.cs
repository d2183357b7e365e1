/*
 * Carries a search request as a serializable data contract: free text, a status number, a filter
 * string, sort descriptions, the target entity and paging settings.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerSearch.Extensions.FrontEnd
{
    [DataContract]
    public class SearchQuery
    {
        [DataMember]
        public string Text { get; set; }
        [DataMember]
        public int Status { get; set; }
        [DataMember]
        public string Filter { get; set; }
        [DataMember]
        public List<SortDescription> SortDescriptions { get; set; }
        [DataMember]
        public SearchEntity SearchEntity { get; set; }
        /// <summary>
        /// The class sets no initial values, so unset paging fields arrive as 0, 0 and null.
        /// </summary>
        [DataMember]
        public int PageNumber { get; set; }
        [DataMember]
        public int PagingCount { get; set; }
        [DataMember]
        public string PagingCookie { get; set; }
    }
}
