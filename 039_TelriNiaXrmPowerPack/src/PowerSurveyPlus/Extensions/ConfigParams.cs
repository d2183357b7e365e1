/*
 * Holds settings as plain properties marked for data-contract serialization: display texts, photo
 * resize flags and dimensions, original-file options and a file-size limit. The class has no logic
 * of its own.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Extensions
{
    [DataContract]
    public class ConfigParams
    {
        [DataMember]
        public string AddText { get; set; }
        [DataMember]
        public bool DisplayOriginalFile { get; set; }
        [DataMember]
        public string RemoveText { get; set; }
        [DataMember]
        public int ResizeHeight { get; set; }
        [DataMember]
        public bool ResizePhoto { get; set; }
        [DataMember]
        public int ResizeWidth { get; set; }
        [DataMember]
        public bool SaveOriginalFile { get; set; }
        [DataMember]
        public string ThumbnailText { get; set; }
        [DataMember]
        public string ViewText { get; set; }
        /// <summary>
        /// MaximumFileSize is a string, unlike the numeric resize dimensions, and this class does
        /// no parsing of it.
        /// </summary>
        [DataMember]
        public string MaximumFileSize { get; set; }
        [DataMember]
        public string SetDefaultText { get; set; }
        [DataMember]
        public string SetRecordImageText { get; set; }
    }

}
