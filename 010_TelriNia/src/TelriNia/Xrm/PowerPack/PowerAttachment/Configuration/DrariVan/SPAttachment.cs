/*
 * Describes one SharePoint-stored attachment for data-contract serialization: the record it
 * belongs to, its parent kind, and its file name, URL, size and modification details. The parent
 * kind is held as a ParentEntity but serialized as its name string.
 */
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerAttachment.Configuration.DrariVan
{
    /// <summary>
    /// Used as the data contract for serializing the result from the WPC service 'GetAttachmentsBySPRecord... methods to the outlook client.
    /// </summary>
    [DataContract]
    public class SPAttachment
    {
        // Constructor
        public SPAttachment()
        {
            // Text members start as empty strings, so they serialize as "" rather than null;
            // Subject is omitted only if it is later set to null.
            Subject = string.Empty;
            FileName = string.Empty;
            Description = string.Empty;
            RegardingObjectName = string.Empty;
        }

        [DataMember]
        public Guid RegardingObjectId { get; set; }

        [DataMember]
        public string RegardingObjectName { get; set; }

        /// <summary>
        /// This property is not a DataMember and goes over the wire only through
        /// AttachmentParentName.
        /// </summary>
        public ParentEntity AttachmentParent { get; set; }

        [DataMember(Name = "AttachmentParent")]
        public string AttachmentParentName
        {
            get
            {
                // Enum.GetName returns null for a value that is not a defined ParentEntity member.
                return Enum.GetName(typeof(ParentEntity), AttachmentParent);
            }
            set
            {
                // Parsing ignores case, so "email" gives Email; an unknown name throws
                // ArgumentException.
                AttachmentParent = (ParentEntity)Enum.Parse(typeof(ParentEntity), value, true);
            }
        }

        [DataMember]
        public Guid RecordId { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Subject { get; set; }

        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public string FileURL { get; set; }

        [DataMember]
        public string PreViewURLId { get; set; }

        [DataMember]
        public int FileSize { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string ModifiedBy { get; set; }

        [DataMember]
        public string ModifiedOn { get; set; }
    }
}
