/*
 * Serializable record of one note: its Guid id, title and text, who created and last modified it
 * and when, and file details for attachments.
 */
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.ReadingPane
{
    [DataContract]
    public class NoteItem
    {
        [DataMember]
        public Guid Id { get; set; }
        [DataMember]
        public string Title { get; set; }
        [DataMember]
        public string Note { get; set; }
        /// <summary>
        /// Held as text rather than DateTime, so the format it is given passes through
        /// serialization unchanged.
        /// </summary>
        [DataMember]
        public string CreatedOn { get; set; }
        [DataMember]
        public string CreatedBy { get; set; }
        [DataMember]
        public string ModifiedOn { get; set; }
        [DataMember]
        public string ModifiedBy { get; set; }
        [DataMember]
        public bool IsAttachment { get; set; }
        [DataMember]
        public string FileName { get; set; }
        /// <summary>
        /// Also text, not a number.
        /// </summary>
        [DataMember]
        public string FileSizeText { get; set; }
    }
}
