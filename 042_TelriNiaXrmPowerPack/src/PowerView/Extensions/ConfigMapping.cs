/*
 * Data contract pairing one AttributeMapping with a reading-pane ConfigEntity, so both serialize
 * together as one item.
 */
using TelriNia.Xrm.PowerPack.ReadingPane;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerView.Extensions
{
    [DataContract]
    public class ConfigMapping
    {
        [DataMember]
        public AttributeMapping Attribute { get; set; }

        [DataMember]
        public ConfigEntity ReadingPane { get; set; }
    }
}
