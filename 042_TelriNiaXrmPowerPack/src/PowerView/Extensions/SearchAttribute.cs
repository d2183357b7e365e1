/*
 * Serializable pair of an attribute name and its metadata type code, exchanged as JSON.
 */
using Microsoft.Xrm.Sdk.Metadata;
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerView.Extensions
{
    [DataContract]
    public class SearchAttribute
    {
        [DataMember]
        public String Name { get; set; }
        [DataMember]
        public AttributeTypeCode Type { get; set; }
    }
}
