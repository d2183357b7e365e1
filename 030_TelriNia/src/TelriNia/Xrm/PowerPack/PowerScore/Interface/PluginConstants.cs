namespace TelriNia.Xrm.PowerPack.PowerScore.Interface
{
    /// <summary>
    /// PowerShare's names: the access record of a shared document (pops_powershareattachment), its bundle
    /// (pops_powersharebundle) and the attributes of a rule in the step's secure configuration.
    /// </summary>
    internal static class PluginConstants
    {
        internal const string MessageUpdate = "Update";
        internal const string PreImageKey = "PreImage";
        internal const string PowerShareAccess = "pops_powershareattachment";
        internal const string OpenedCount = "pops_openedcount";
        internal const string Name = "pops_name";
        internal const string ParentClonedBundle = "pops_parentbundleid";
        internal const string PowerShareDocumentBundle = "pops_powersharebundle";
        internal const string ParentContact = "pops_contactid";
        internal const string ParentLead = "pops_leadid";

        internal const string RuleId = "Id";
        internal const string RuleName = "Rule";
        internal const string Points = "Points";
        internal const string ScoreName = "ScoreName";
        internal const string ApplyRuleTo = "ApplyRuleTo";

        internal const string InvalidRule = "The PowerShare score rule is not valid.";
        internal const string InvalidAttributesToMap = "The PowerShare score rule applies to neither a lead nor a contact.";
    }

    internal static class EntityNames
    {
        internal const string Contact = "contact";
        internal const string Lead = "lead";
    }
}
