/*
 * Holds the twelve PowerPhoto settings plus MaximumFileSize as a property bag that ConfigExtension
 * fills from setting rows and returns to the caller. Because the class is marked Serializable
 * rather than DataContract, the data-contract JSON serializer used on save reads its fields, so
 * JSON member names follow field names such as _addText or include_ResizePhoto, and renaming a
 * field changes the JSON that is accepted.
 */
using System;

namespace TelriNia.Xrm.PowerPack.PowerPhoto.Extensions.Config
{
    [Serializable]
    public class ConfigParams
    {

        string _remove;
        string _addText;
        string _setDefaultText;
        string _setRecordImageText;
        string _viewText;
        string _thumbnailText;

        /// <summary>
        /// These starting values differ from the stored defaults; ConfigExtension supplies its own,
        /// e.g. ResizePhoto true, when no row exists.
        /// </summary>
        bool include_ResizePhoto = false;
        bool include_DisplayOriginalFile = false;
        bool include_SaveOriginalFile = false;
        bool include_SaveImageLocal = false;
        bool include_ImageQuality = false;
        int _resizeHeight;
        int _resizeWidth;
        /// <summary>
        /// Text rather than a number, because ConfigExtension stores either a formatted size or
        /// "-N/A-" here.
        /// </summary>
        string _max;


        /// <summary>
        /// Overwritten by ConfigExtension at the end of every refresh, so a value sent in saved
        /// JSON is never kept or stored as a setting row.
        /// </summary>
        public string MaximumFileSize
        {
            get { return _max; }
            set { _max = value; ; }
        }

        public string AddText
        {
            get { return _addText; }
            set { _addText = value; }
        }

        public string SetDefaultText
        {
            get { return _setDefaultText; }
            set { _setDefaultText = value; }
        }

        public string SetRecordImageText
        {
            get { return _setRecordImageText; }
            set { _setRecordImageText = value; }
        }
        public string ViewText
        {
            get { return _viewText; }
            set { _viewText = value; }
        }
        public string ThumbnailText
        {
            get { return _thumbnailText; }
            set { _thumbnailText = value; }
        }
        public string RemoveText
        {
            get { return _remove; }
            set { _remove = value; }
        }

        public bool ResizePhoto
        {
            get { return include_ResizePhoto; }
            set { include_ResizePhoto = value; }
        }

        public bool DisplayOriginalFile
        {
            get { return include_DisplayOriginalFile; }
            set { include_DisplayOriginalFile = value; }
        }
        public bool SaveOriginalFile
        {
            get { return include_SaveOriginalFile; }
            set { include_SaveOriginalFile = value; }
        }
        public bool SaveImageLocal
        {
            get { return include_SaveImageLocal; }
            set { include_SaveImageLocal = value; }
        }
        public int ResizeHeight
        {
            get { return _resizeHeight; }
            set { _resizeHeight = value; }
        }
        public int ResizeWidth
        {
            get { return _resizeWidth; }
            set { _resizeWidth = value; }
        }
    }
}
