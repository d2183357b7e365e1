/*
 * Holds ten configuration values, six strings and four flags; each one is a DataMember, so a data
 * contract serializer reads and writes all of them.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerPhone.Extensions.Config
{
    [DataContract]
    public class Settings
    {
        [DataMember]
        public string RecordPage { get; set; }

        [DataMember]
        public string SearchPage { get; set; }

        [DataMember]
        public string FindInstalled { get; set; }

        [DataMember]
        public string GlobalInstalled { get; set; }

        [DataMember]
        public string StripPrefix { get; set; }

        /// <summary>
        /// When a value is missing from the serialized data, a flag stays false and a string stays
        /// null.
        /// </summary>
        [DataMember]
        public bool OpenNewPhone { get; set; }

        [DataMember]
        public bool UseWildcard { get; set; }

        [DataMember]
        public bool LogIncomingPhoneCall { get; set; }

        [DataMember]
        public bool OpenIncomingPhoneCallLog { get; set; }

        [DataMember]
        public string SearchResultParameters { get; set; }
    }
}
