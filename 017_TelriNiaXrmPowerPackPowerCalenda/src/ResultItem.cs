/*
 * Holds the data for one calendar result as a data contract. Dates and times are kept as strings,
 * not DateTime values, and ids are Guids.
 */
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerCalendar.Extensions.FrontEnd
{
    /// <summary>
    /// A search result item.
    /// </summary>
    [DataContract]
    public class ResultItem
    {
        [DataMember]
        public Guid Id { get; set; }
        [DataMember]
        public string Title { get; set; }
        [DataMember]
        public string Detail { get; set; }
        [DataMember]
        public string ModifiedOn { get; set; }
        /// <summary>
        /// Start and End are kept apart from SchStart and SchEnd, so an entry can carry two pairs
        /// of times.
        /// </summary>
        [DataMember]
        public string Start { get; set; }
        [DataMember]
        public string End { get; set; }
        [DataMember]
        public string SchStart { get; set; }
        [DataMember]
        public string SchEnd { get; set; }
        [DataMember]
        public string Color { get; set; }
        [DataMember]
        public string TextColor { get; set; }
        [DataMember]
        public string CreatedOn { get; set; }
        /// <summary>
        /// The property name is lowercase and the DataMember has no Name, so the serialized member
        /// name is also lowercase "status".
        /// </summary>
        [DataMember]
        public int status { get; set; }
        [DataMember]
        public string ActivityTypeCode { get; set; }
        [DataMember]
        public bool IsAllDayEvent { get; set; }
        [DataMember]
        public string OwnerName { get; set; }
        /// <summary>
        /// OwnerId goes with OwnerName, so a result can name its owner and also refer to it by id.
        /// </summary>
        [DataMember]
        public Guid OwnerId { get; set; }
        [DataMember]
        public bool Deleted { get; set; }
        [DataMember]
        public string DateStringFormat { get; set; }
    }
}
