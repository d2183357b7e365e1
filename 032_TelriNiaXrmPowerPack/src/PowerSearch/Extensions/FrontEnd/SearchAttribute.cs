/*
 * Describes one searchable attribute by its name and SDK attribute type code.
 */
using System.Runtime.Serialization;
using Microsoft.Xrm.Sdk.Metadata;

namespace TelriNia.Xrm.PowerPack.PowerSearch.Extensions.FrontEnd
{
    [DataContract]
    public class SearchAttribute
    {
        [DataMember]
        public string Name { get; set; }
        /// <summary>
        /// Type uses AttributeTypeCode from the Xrm SDK metadata.
        /// </summary>
        [DataMember]
        public AttributeTypeCode Type { get; set; }
    }
}
