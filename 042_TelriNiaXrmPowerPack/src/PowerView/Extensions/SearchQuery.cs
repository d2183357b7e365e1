/*
 * Request contract for PowerView search and tree queries, deserialized from client JSON by
 * SearchExtension and TreeExtension; members missing from the JSON keep their type defaults, such
 * as null lists and zero paging numbers.
 */
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerView.Models;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerView.Extensions
{
    [DataContract]
    public class SearchQuery
    {
        [DataMember]
        public Guid OneViewId { get; set; }

        [DataMember]
        public String OneViewIdName { get; set; }

        [DataMember]
        public String Text { get; set; }

        /// <summary>
        /// Null when the JSON omits it, since the serializer runs no constructor or initializer
        /// here.
        /// </summary>
        [DataMember]
        public List<String> SelectedStatus { get; set; }

        [DataMember]
        public bool AllStatus { get; set; }

        [DataMember]
        public String DateFilter { get; set; }

        [DataMember]
        public DateRange DateRange { get; set; }

        [DataMember]
        public String Filter { get; set; }

        [DataMember]
        public List<SortDescription> SortDescriptions { get; set; }

        [DataMember]
        public SearchEntity SearchEntity { get; set; }

        [DataMember]
        public int PageNumber { get; set; }

        [DataMember]
        public int PagingCount { get; set; }

        /// <summary>
        /// Request-side counterpart of the PagingCookie that both extensions return in their
        /// responses.
        /// </summary>
        [DataMember]
        public String PagingCookie { get; set; }
    }
}
