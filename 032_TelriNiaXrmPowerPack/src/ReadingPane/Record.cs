/*
 * Describes one record as a data-contract object: its id, entity name, subject, regarding
 * reference, labels, body and notes. Field initializers give a newly constructed instance empty
 * strings, empty lists and a new Regarding. DataContractSerializer skips constructors and
 * initializers when it deserializes, so a member missing from the input stays null or default.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.ReadingPane
{
    [DataContract]
    public class Record
    {
        private Guid _objectId = new Guid();
        private string _entityName = "";
        private string _subject = "";
        private Regarding _regarding = new Regarding();
        /// <summary>
        /// The getter returns this list itself, so callers who add to Labels change the record.
        /// </summary>
        private List<LabelItem> _labels = new List<LabelItem>();
        private string _body = "";
        private List<NoteItem> _notes = new List<NoteItem>();

        [DataMember]
        public Guid ObjectId
        {
            get { return _objectId; }
            set { _objectId = value; }
        }
        [DataMember]
        public string EntityName
        {
            get { return _entityName; }
            set { _entityName = value; }
        }
        [DataMember]
        public string Subject
        {
            get { return _subject; }
            set { _subject = value; }
        }
        [DataMember]
        public Regarding Regarding
        {
            get { return _regarding; }
            set { _regarding = value; }
        }
        [DataMember]
        public List<LabelItem> Labels
        {
            get { return _labels; }
            // The setter keeps the caller's list rather than copying it, and accepts null.
            set { _labels = value; }
        }
        [DataMember]
        public string Body
        {
            get { return _body; }
            set { _body = value; }
        }
        [DataMember]
        public List<NoteItem> Notes
        {
            get { return _notes; }
            // Like Labels, the stored list is shared with the caller and a null value is accepted.
            set { _notes = value; }
        }
    }
}
