/*
 * Holds one entity's settings for data-contract serialization: which attribute names supply
 * subject, regarding and body text, whether notes are included, and a list of extra attributes.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using ConfigAttribute = TelriNia.Xrm.PowerPack.ReadingPane.ConfigAttribute;

namespace TelriNia.Xrm.PowerPack.PowerFind.Extensions.Config
{
    [DataContract]
    public class ConfigEntity
    {
        [DataMember]
        public string EntityName { get; set; }
        [DataMember]
        public string SubjectAttribute { get; set; }
        [DataMember]
        public string RegardingAttribute { get; set; }
        [DataMember]
        public string BodyAttribute { get; set; }
        [DataMember]
        public bool IncludeNotes { get; set; }
        /// <summary>
        /// Nothing initializes this list, so it stays null unless a caller sets it or the
        /// serialized data contains it.
        /// </summary>
        [DataMember]
        public List<ConfigAttribute> Attributes { get; set; }
    }
}
