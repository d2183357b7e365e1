/*
 * Serializable record pairing an attribute name with a label and an integer display order.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.ReadingPane
{
    [DataContract]
    public class ConfigAttribute
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Label { get; set; }
        /// <summary>
        /// Defaults to zero when not set.
        /// </summary>
        [DataMember]
        public int DisplayOrder { get; set; }
    }
}
