using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerPhoto.Extensions.Photo
{
    /// <summary>
    /// A photo as the front end sends and receives it. On "save", Oid, Entity and WebResourceName are
    /// stored in the photo record's Oid, ParentCRMRecordId and EntityId fields, which GetPhotos
    /// matches against its parentid, entityId and parentEntityName options; on "saveuploadedphoto",
    /// Entity and Id name the record whose entity image is set.
    /// </summary>
    [DataContract]
    public class PhotoRecord
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Image { get; set; }

        [DataMember]
        public string MimeType { get; set; }

        [DataMember]
        public bool DefaultImage { get; set; }

        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public string Oid { get; set; }

        [DataMember]
        public string Entity { get; set; }

        [DataMember]
        public string WebResourceName { get; set; }
    }
}
