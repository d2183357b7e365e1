namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Operations
{
    /// <summary>
    /// Resource values PluginSurvey reads: the feature code it confirms the registration of, the
    /// survey product's ("PowerSurveyPlus", as PluginQuestion and GetSurveyActivityCompletedHTML name it).
    /// </summary>
    public static class Resource
    {
        public static class BusinessUnitName
        {
            public const string BaseBU = "PowerSurveyPlus";
        }
    }
}
