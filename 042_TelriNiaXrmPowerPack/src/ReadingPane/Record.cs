/*
 * Serializable data contract for one reading-pane record, carrying its id, subject, regarding
 * item, labelled fields, body and notes. Every member is a DataMember, and the fields start as
 * empty strings, an empty Regarding and empty lists. As a result, a record that is only partly
 * filled still serializes with no null values unless a setter assigns null.
 */
namespace TelriNia.Xrm.PowerPack.ReadingPane
{
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;
    using System.Collections.Generic;

    /// <summary>
    /// A record loaded for the reading pane: its id, entity name, subject, regarding item,
    /// labelled field values, body and notes.
    /// </summary>
    [DataContract]
    public class Record
    {
        /// <summary>
        /// No initializer, so it is Guid.Empty until it is set. RetrieveRecord sets it at
        /// construction.
        /// </summary>
        private System.Guid _objectID;
        private string _entityName = "";
        private string _subject = "";
        private Regarding _regarding = new Regarding();
        /// <summary>
        /// Exposed through a settable property, so callers may replace the list. RetrieveRecord
        /// adds to the existing instance.
        /// </summary>
        private List<LabelItem> _labels = new List<LabelItem>();
        private string _body = "";
        /// <summary>
        /// ProcessNotesResponse appends to this list and relies on it being non-null.
        /// </summary>
        private List<NoteItem> _notes = new List<NoteItem>();

        [DataMember]
        public System.Guid ObjectId
        {
            get { return _objectID; }
            set { _objectID = value; }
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
            set { _notes = value; }
        }
    }
}
