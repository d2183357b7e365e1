namespace TelriNia.Xrm.PowerPack.PowerPhoto.Extensions.Photo
{
    /// <summary>
    /// The photo record: a pw_pofile row whose pw_blobdata holds the image (PostCreateExecuteFile
    /// re-saves that field after a photo is created).
    /// </summary>
    public static class PhotoProperties
    {
        public const string EntityName = "pw_pofile";
        public const string PrimaryKey = "pw_pofileid";
        public const string Image = "pw_blobdata";
        public const string Default = "pw_default";
        public const string MimeType = "pw_mimetype";
        public const string ParentCRMRecordId = "pw_parentcrmrecordid";
        public const string EntityId = "pw_entityid";
        public const string Oid = "pw_oid";
    }

    /// <summary>
    /// The note (annotation) that keeps an original file, attached to a photo or a configuration record.
    /// </summary>
    public static class PhotoEntity
    {
        public const string EntityName = "annotation";
        public const string Body = "documentbody";
        public const string CreatedOn = "createdon";
        public const string FileName = "filename";
        public const string IsDocument = "isdocument";
        public const string MimeType = "mimetype";
        public const string RegardingObjectId = "objectid";
        public const string Subject = "subject";
    }

    public static class PhotoParameters
    {
        public const string Delimiter = "|";
        public const string ContentTypeJpeg = "image/jpeg";
        public const string ContentTypeJpegJpg = "image/jpg";
        public const string ContentTypePng = "image/png";
        public const string ContentTypeGif = "image/gif";
        public const string ContentTypeBmp = "image/bmp";
    }
}
