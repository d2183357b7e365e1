/*
 * Data contract for a reading pane: three named attribute slots for subject, regarding and
 * description, plus a list of further attributes, all serialized.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerGrid.Extensions.Config
{
    [DataContract]
    public class ReadingPane
    {
        [DataMember]
        public AttributeMetadata Subject { get; set; }

        [DataMember]
        public AttributeMetadata Regarding { get; set; }

        [DataMember]
        public AttributeMetadata Description { get; set; }

        [DataMember]
        public List<AttributeMetadata> Attributes { get; set; }
    }
}
