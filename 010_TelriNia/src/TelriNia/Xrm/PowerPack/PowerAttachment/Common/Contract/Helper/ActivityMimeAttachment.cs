namespace TelriNia.Xrm.PowerPack.PowerAttachment.Common.Contract.Helper
{
    /// <summary>
    /// Names of the CRM entity that holds an e-mail's or appointment's attachment.
    /// </summary>
    public static class ActivityMimeAttachment
    {
        public const string EntityName = "activitymimeattachment";

        public static class Fields
        {
            public const string Id = "activitymimeattachmentid";
            public const string Body = "body";
        }
    }

    /// <summary>
    /// Names of the CRM activity that an attachment belongs to.
    /// </summary>
    public static class Activity
    {
        public const string EntityName = "activitypointer";
        public const string EntityAlias = "activity";
    }
}
