namespace TelriNia.Xrm.PowerPack.PowerScore
{
    /// <summary>
    /// WebForm's names: the pre-image of the quick-form action, its regarding lead or contact, and the attributes of a
    /// rule in the step's secure configuration.
    /// </summary>
    internal static class PowerScoreSetting
    {
        internal static class Schema
        {
            internal const string PreImageName = "PreImage";
            internal static class Attributes
            {
                internal const string Regarding = "regardingobjectid";
                internal const string Id = "Id";
                internal const string Rule = "Rule";
                internal const string ApplyRuleTo = "ApplyRuleTo";
                internal const string Weight = "Weight";
                internal const string ScoreName = "ScoreName";
                internal const string Field = "Field";
                internal const string Operator = "Operator";
                internal const string Value = "Value";
                internal const string CampaignName = "CampaignName";
            }
        }
    }
}
