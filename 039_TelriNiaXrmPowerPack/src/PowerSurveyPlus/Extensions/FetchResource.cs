namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Extensions
{
    /// <summary>
    /// The designer's template queries (getAll): the pages, sections and questions marked as
    /// templates, in the entities of the Page, Section and Question fetch strings.
    /// </summary>
    internal static class FetchResource
    {
        internal const string PageTemplates = "<fetch><entity name='pps_page'><all-attributes /><filter><condition attribute='pps_template' operator='eq' value='1' /></filter></entity></fetch>";
        internal const string SectionTemplates = "<fetch><entity name='pssd_section'><all-attributes /><filter><condition attribute='pssd_template' operator='eq' value='1' /></filter></entity></fetch>";
        internal const string QuestionTemplates = "<fetch><entity name='sqs_question'><all-attributes /><filter><condition attribute='sqs_template' operator='eq' value='1' /></filter></entity></fetch>";
    }
}
