/*
 * Serializable description of one grid column: display text, name, width, flags, alignment, an
 * untyped Data payload, and attribute and type details.
 */
using System.Runtime.Serialization;


namespace TelriNia.Xrm.PowerPack.PowerGrid.Extensions.Search
{
    /// <summary>
    /// The KnownType entries let the data contract serializer accept a List&lt;Option&gt; or
    /// List&lt;Interval&gt; stored in the object-typed Data member.
    /// </summary>
    [DataContract]
    [KnownType(typeof(System.Collections.Generic.List<Option>))]
    [KnownType(typeof(System.Collections.Generic.List<Interval>))]
    public class Column
    {
        [DataMember]
        public string Display { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public int Width { get; set; }
        [DataMember]
        public bool Sortable { get; set; }
        [DataMember]
        public bool Required { get; set; }
        [DataMember]
        public string Align { get; set; }
        [DataMember]
        public bool Editable { get; set; }
        /// <summary>
        /// Typed as object, so the runtime value must be a type the serializer knows, such as the
        /// two lists named above.
        /// </summary>
        [DataMember]
        public object Data { get; set; }
        [DataMember]
        public string Attribute { get; set; }
        [DataMember]
        public string LinkAttribute { get; set; }
        [DataMember]
        public string Type { get; set; }
        [DataMember]
        public int TypeCode { get; set; }
    }
}
