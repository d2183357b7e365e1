/*
 * Request shape deserialized from the front end's JSON by CalendarActionExtension. CallOperation
 * selects the branch there, and the whole object is passed on to OperationService.
 */
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerCalendar.Extensions.FrontEnd
{
    [DataContract]
    public class ReadingDataQuery
    {
        [DataMember]
        public Guid EntityId { get; set; }

        [DataMember]
        public string EntityName { get; set; }

        [DataMember]
        public int Seconds { get; set; }

        [DataMember]
        public int Mins { get; set; }

        [DataMember]
        public int Hours { get; set; }

        [DataMember]
        public int Days { get; set; }

        [DataMember]
        public int Months { get; set; }

        [DataMember]
        public int Year { get; set; }

        [DataMember]
        public bool AllDay { get; set; }

        [DataMember]
        public string StartDate { get; set; }

        [DataMember]
        public string EndDate { get; set; }

        /// <summary>
        /// Matched exactly and case-sensitively against "Teams", "TeamMembers" and
        /// "RetrieveRegistration". Any other value, including null, goes to OperationQuery.
        /// </summary>
        [DataMember]
        public string CallOperation { get; set; }

    }
}
