using Helpers;
using Microsoft.Xrm.Sdk;

namespace TelriNia.Xrm.PowerPack.PowerAttachment.DrariVan
{
    /// <summary>
    /// The names SPAttachmentExtension reads: the notes (annotation), the activities that hold
    /// attachments, the cwp_attachment records that link each attachment to its file in SharePoint,
    /// and the settings kept on the extension's own configuration entity.
    /// </summary>
    public partial class SPAttachmentExtension
    {
        private const string _AnnotationEntityName = "annotation";
        private const string _IdField = "annotationid";
        private const string _RegardingObjectId = "objectid";
        private const string _SubjectField = "subject";
        private const string _DescriptionField = "notetext";
        private const string _ModifiedByField = "modifiedby";
        private const string _ModifiedOnField = "modifiedon";

        private const string _AttachmentEntityName = "cwp_attachment";
        private const string _AttachmentAlias = "attachment";
        private const string filename = "cwp_name";
        private const string attachmentbodyfieldname = "cwp_url";
        private const string filesize = "cwp_filesize";
        private const string _ObjectIdField = "cwp_annotationid";
        private const string _FileAttachmentField = "cwp_activitymimeattachmentid";
        private const string _EmailAttachmentField = "cwp_emailid";

        private const string IdField = "activityid";
        private const string RegardingObjectId = "regardingobjectid";
        private const string DescriptionField = "description";
        private const string EmailEntityName = "email";
        private const string EmailModifiedByField = "modifiedby";
        private const string EmailModifiedOnField = "modifiedon";

        public const string SharePointSiteUrl = "SharePointSiteUrl";
        public const string SharePointDocumentLibraryName = "SharePointDocumentLibraryName";
        public const string SharePointUser = "SharePointUser";
        public const string SharePointPassword = "SharePointPassword";
        public const string SharePointDomain = "SharePointDomain";
        public const string ProxyURL = "ProxyURL";
        public const string AuthenticationPolicyType = "AuthenticationPolicyType";
        public const string SPDeployedOnPremise = "SPDeployedOnPremise";

        // The configuration entity and its name and value fields, as DrariVanPlugin hands them in.
        private string _xrmconfiguration { get { return _parameters["EntityName"]; } }
        private string _Key { get { return _parameters["NameField"]; } }
        private string _SettingField { get { return _parameters["ValueField"]; } }

        private static class _SettingsFactory
        {
            public static string SharePointSiteUrl(IOrganizationService service)
            {
                return SiteUrlCache.GetSiteUrl(service);
            }
        }
    }
}
