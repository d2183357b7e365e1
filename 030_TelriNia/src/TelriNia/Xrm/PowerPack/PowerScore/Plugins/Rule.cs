namespace TelriNia.Xrm.PowerPack.PowerScore.Plugins
{
    /// <summary>
    /// The scoring rules a solution record (its rule option set) and a step's secure configuration name, in the
    /// order UtilFunctions maps them to their plug-ins.
    /// </summary>
    public enum Rule
    {
        SubmittedWebForm,
        SubmittedSpecificWebForm,
        WFFilledInSpecificField,
        MCEmailOpened,
        MCSpecificEMailOpened,
        MCClickThrough,
        MCSpecificClickThrough,
        PageVisit,
        SpecificPageVisit,
        MultiplePagesInASession,
        TimeOnPage,
        SubmittedSurvey,
        SubmittedSpecificSurvey,
        SubmittedSpecificSurveyQuestion,
        OpenedBundle,
        OpenedSpecificBundle,
        OpenedDocument,
        OpenedSpecificDocument,
        FieldUpdated,
        NewCase,
        NewOpportunity,
        EmailOpened,
        SpecificEmailOpened,
        ClickThrough,
        SpecificClickThrough
    }

    /// <summary>
    /// The record kind a rule scores (its apply-to option set).
    /// </summary>
    public enum ApplyRuleTo
    {
        Lead,
        Contact
    }
}
