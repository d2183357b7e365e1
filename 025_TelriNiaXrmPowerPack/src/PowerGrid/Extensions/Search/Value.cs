/*
 * Serializable field value for search results with names, display text and a type string. The
 * KnownType attributes let the object-typed Data round-trip as Reference, Option or a list of
 * Reference.
 */
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerGrid.Extensions.Search
{
    [DataContract]
    [KnownType(typeof(Reference))]
    [KnownType(typeof(Option))]
    [KnownType(typeof(System.Collections.Generic.List<Reference>))]
    public class Value
    {
        [DataMember]
        public string LogicalName { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string DisplayValue { get; set; }

        /// <summary>
        /// Declared as object, so it serializes correctly only for the types listed above or
        /// primitive values.
        /// </summary>
        [DataMember]
        public object Data { get; set; }

        [DataMember]
        public string Type { get; set; }
    }
}
