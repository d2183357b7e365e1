/*
 * Carries calendar query fields as a data contract. Every property has [DataMember], so a
 * DataContract serializer reads and writes each one under its property name.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerCalendar.Extensions.FrontEnd
{
    [DataContract]
    public class QueryParameters
    {
        [DataMember]
        public string Text { get; set; }
        [DataMember]
        public string Status { get; set; }
        [DataMember]
        public string Filter { get; set; }
        [DataMember]
        public string OwnerShip { get; set; }
        [DataMember]
        public string Activities { get; set; }
        [DataMember]
        public string EntityName { get; set; }
        [DataMember]
        public string EntityId { get; set; }
        [DataMember]
        public string ActivityCode { get; set; }
        [DataMember]
        public bool GetToday { get; set; }
        /// <summary>
        /// The start and end dates are plain strings, so the serializer does no date parsing or
        /// checking, and each consumer must parse them itself.
        /// </summary>
        [DataMember]
        public string StartDate { get; set; }
        [DataMember]
        public string EndDate { get; set; }
        [DataMember]
        public int CalView { get; set; }
    }
}
