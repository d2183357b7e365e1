/*
 * Carries twelve photo-handling settings as a WCF data contract, with every property a DataMember
 * so all of them serialize. Nothing here validates values, so ResizeHeight and ResizeWidth arrive
 * as 0 when unset.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerWebForm.Extensions.LandingPageExtension {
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
        /// Kept as a string rather than a number, so whoever reads it must parse it and handle text
        /// that is not a size.
        /// </summary>
        [DataMember]
        public string MaximumFileSize { get; set; }


        [DataMember]
        public string SetDefaultText { get; set; }

        [DataMember]
        public string SetRecordImageText { get; set; }

    }




}
