using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.ReadingPane
{
    [DataContract]
    public class Regarding
    {
        [DataMember]
        public Guid ID { get; set; }
        [DataMember]
        public int Type { get; set; }
        [DataMember]
        public string TypeName { get; set; }
        [DataMember]
        public string Name { get; set; }
    }

    [DataContract]
    public class RetrieveConfigResponse
    {
        [DataMember]
        public bool Success { get; internal set; }
        [DataMember]
        public string ErrorMessage { get; internal set; }
        [DataMember]
        public List<ConfigEntity> EntityConfigList { get; internal set; }
    }

    [DataContract]
    public class RetrieveRecordResponse
    {
        [DataMember]
        public bool Success { get; internal set; }
        [DataMember]
        public string ErrorMessage { get; internal set; }
        [DataMember]
        public Record Record { get; internal set; }
        [DataMember]
        public string NotesMessage { get; internal set; }
        /// <summary>
        /// NotesRetrieveCount is how many notes came back; NotesTotalRecordCount is the count the
        /// service reported, flagged by NotesTotalRecordCountLimitExceeded when that count hit a
        /// limit.
        /// </summary>
        [DataMember]
        public int NotesRetrieveCount { get; internal set; }
        [DataMember]
        public int NotesTotalRecordCount { get; internal set; }
        [DataMember]
        public bool NotesTotalRecordCountLimitExceeded { get; internal set; }
    }
}
