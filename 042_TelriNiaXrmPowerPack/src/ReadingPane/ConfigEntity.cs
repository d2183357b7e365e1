/*
 * Serializable settings for one entity: which attributes supply subject, regarding and body text,
 * whether notes are included, and a list of ConfigAttribute entries.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace TelriNia.Xrm.PowerPack.ReadingPane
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
        /// Null until assigned; ordering comes from each entry's DisplayOrder, as nothing here
        /// sorts the list.
        /// </summary>
        [DataMember]
        public List<ConfigAttribute> Attributes { get; set; }
    }
}
