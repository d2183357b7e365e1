namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm
{
    /// <summary>
    /// Early-bound names of the survey page entity (pps_page) that PluginPage reads: its logical
    /// name and the logical names of its attributes.
    /// </summary>
    public static class pps_page
    {
        public static class EntityInfo
        {
            public const string EntityLogicalName = "pps_page";
        }

        public static class Fields
        {
            public const string pps_Action = "pps_action";
            public const string pps_DisplayOrder = "pps_displayorder";
            public const string pps_Footer = "pps_footer";
            public const string pps_Header = "pps_header";
            public const string pps_LinkToImage = "pps_linktoimage";
            public const string pps_name = "pps_name";
            public const string pps_pageId = "pps_pageid";
            public const string pps_Paragraph = "pps_paragraph";
            public const string pps_Subheader = "pps_subheader";
            public const string pps_Subtitle = "pps_subtitle";
            public const string pps_Survey = "pps_survey";
            public const string pps_Template = "pps_template";
            public const string pps_Visible = "pps_visible";
        }
    }
}
