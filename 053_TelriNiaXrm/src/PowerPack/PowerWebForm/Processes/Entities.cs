namespace TelriNia.Xrm.PowerPack.PowerWebForm.Processes.Entities
{
    /// <summary>
    /// The web form post (050's ppfm_webformpost): the submitted field list as JSON, its state and web form.
    /// </summary>
    public static class PowerWebForm_Activity
    {
        public const string EntityLogicalName = "ppfm_webformpost";

        public static class Fields
        {
            public const string ActivityDetailsJson = "ppfm_name";
            public const string StatusCode = "ppfm_state";
            public const string PowerWebForm = "ppfm_webform";
            public const string PowerWebFormName = "ppfm_name";
            public const string CreatedOn = "createdon";
            public const string Subject = "subject";
        }

        public static class RelationshipNames
        {
            public const string PowerWebForm_Activity_Detail_PowerWebForm_Activity_Detail_ActivityId = "ppfm_webformpost_ppfm_webformpostdetail_activityid";
        }
    }

    /// <summary>
    /// One submitted field value of a web form post.
    /// </summary>
    public static class PowerWebForm_Activity_Detail
    {
        public const string EntityLogicalName = "ppfm_webformpostdetail";

        public static class Fields
        {
            public const string FormFieldId = "ppfm_webformfield";
            public const string Name = "ppfm_name";
            public const string Value = "ppfm_value";
            public const string CreatedOn = "createdon";
        }
    }

    /// <summary>
    /// A field of a web form.
    /// </summary>
    public static class FormField
    {
        public const string EntityLogicalName = "powerf_webformfield";

        public static class Fields
        {
            public const string PowerWebForm = "ppfm_webform";
        }
    }
}
