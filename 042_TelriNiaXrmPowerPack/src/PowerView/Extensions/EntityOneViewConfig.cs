/*
 * Data contract for one entity's one-view setup, holding its related entities and attribute
 * mappings, with a helper that turns the instance into a JSON string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace TelriNia.Xrm.PowerPack.PowerView.Extensions
{
    [DataContract]
    public class EntityOneViewConfig
    {
        [DataMember]
        public string EntityName { get; set; }
        [DataMember]
        public string PrimaryIdName { get; set; }
        [DataMember]
        public List<RelatedEntity> RelatedEntityList { get; set; }
        [DataMember]
        public List<AttributeMapping> AttributeMappingList { get; set; }

        public String ToJsonString()
        {
            var stream = new MemoryStream();
            // Using GetType() rather than a fixed type means a subclass is serialized with its own
            // contract.
            var serializer = new DataContractJsonSerializer(this.GetType());
            serializer.WriteObject(stream, this);
            // Rewinds the stream after writing; without this, ReadToEnd would start at the end and
            // return an empty string.
            stream.Position = 0;
            var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
    }
}
