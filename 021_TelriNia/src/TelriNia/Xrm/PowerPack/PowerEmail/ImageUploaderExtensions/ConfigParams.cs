/*
 * Holds a flat bag of uploader settings (text labels, resize dimensions and flags, and a maximum
 * file size) that moves through data contract serialization. Each public property only reads or
 * writes its own private field, with no validation or conversion.
 */
namespace TelriNia.Xrm.PowerPack.PowerEmail.ImageUploaderExtensions
{
    using System.Diagnostics;
    using System.Runtime.Serialization;

    /// <summary>
    /// With no Name or Namespace given, the contract name is the class name and its XML namespace
    /// is derived from the CLR namespace, so renaming either changes the serialized form.
    /// </summary>
    [DataContract()]
    public class ConfigParams
    {
        /// <summary>
        /// The backing fields are hidden from the debugger so only the properties appear there; the
        /// fields carry no DataMember, so each value is serialized once, under its property name.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _AddText;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _DisplayOriginalFile;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _RemoveText;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int _ResizeHeight;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _ResizePhoto;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int _ResizeWidth;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _SaveOriginalFile;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _ThumbnailText;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _ViewText;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _MaximumFileSize;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _SetDefaultText;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _SetRecordImageText;

        #region Public Properties

        /// <summary>
        /// No Order is set, so members are written in alphabetical order. They are not IsRequired,
        /// so a member absent from the input keeps its default: null, false or 0.
        /// </summary>
        [DataMember()]
        public string AddText
        {
            get { return this._AddText; }
            set { this._AddText = value; }
        }

        [DataMember()]
        public bool DisplayOriginalFile
        {
            get { return this._DisplayOriginalFile; }
            set { this._DisplayOriginalFile = value; }
        }

        [DataMember()]
        public string RemoveText
        {
            get { return this._RemoveText; }
            set { this._RemoveText = value; }
        }

        /// <summary>
        /// Any int is stored as given, including 0 or negative values; checking the range is up to
        /// whoever reads it.
        /// </summary>
        [DataMember()]
        public int ResizeHeight
        {
            get { return this._ResizeHeight; }
            set { this._ResizeHeight = value; }
        }

        [DataMember()]
        public bool ResizePhoto
        {
            get { return this._ResizePhoto; }
            set { this._ResizePhoto = value; }
        }

        [DataMember()]
        public int ResizeWidth
        {
            get { return this._ResizeWidth; }
            set { this._ResizeWidth = value; }
        }

        [DataMember()]
        public bool SaveOriginalFile
        {
            get { return this._SaveOriginalFile; }
            set { this._SaveOriginalFile = value; }
        }

        [DataMember()]
        public string ThumbnailText
        {
            get { return this._ThumbnailText; }
            set { this._ThumbnailText = value; }
        }

        [DataMember()]
        public string ViewText
        {
            get { return this._ViewText; }
            set { this._ViewText = value; }
        }

        /// <summary>
        /// This is a string, not a number, and nothing here parses it, so consumers must interpret
        /// its format.
        /// </summary>
        [DataMember()]
        public string MaximumFileSize
        {
            get { return this._MaximumFileSize; }
            set { this._MaximumFileSize = value; }
        }

        [DataMember()]
        public string SetDefaultText
        {
            get { return this._SetDefaultText; }
            set { this._SetDefaultText = value; }
        }

        [DataMember()]
        public string SetRecordImageText
        {
            get { return this._SetRecordImageText; }
            set { this._SetRecordImageText = value; }
        }

        #endregion Public Properties
    }
}
