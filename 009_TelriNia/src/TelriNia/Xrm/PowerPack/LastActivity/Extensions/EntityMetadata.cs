/*
 * Describes one entity type as a data contract for JSON serialization. Each DataMember property is
 * written and read under a JSON key that matches its own name. Members missing from the input keep
 * their default values.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.LastActivity.Extensions
{
    [DataContract]
    public class EntityMetadata
    {
        [DataMember]
        public string LogicalName
        {
            get;
            set;
        }

        [DataMember]
        public string DisplayName
        {
            get;
            set;
        }

        [DataMember]
        public int TypeCode
        {
            get;
            set;
        }

        [DataMember]
        public string IconUrl
        {
            get;
            set;
        }

        [DataMember]
        public bool IsCustomEntity
        {
            get;
            set;
        }

        /// <summary>
        /// Because display and value are lowercase, their JSON keys are lowercase too.
        /// </summary>
        [DataMember]
        public string display
        {
            get;
            set;
        }

        [DataMember]
        public string value
        {
            get;
            set;
        }
    }
}
