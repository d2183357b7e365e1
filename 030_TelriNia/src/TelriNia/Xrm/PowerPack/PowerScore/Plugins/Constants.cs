namespace TelriNia.Xrm.PowerPack.PowerScore.Plugins
{
    /// <summary>
    /// The names WebTraffic uses: the web-visit record (po_webtraffic, as the PowerWebTraffic parts name it), the
    /// attribute names of its rules in the step's secure configuration, and the score record it writes
    /// (dnc_scorecardresult, the record ProcessScore sums).
    /// </summary>
    internal static class Constants
    {
        internal const string TargetEntity = "Target";
        internal const string Create = "Create";
        internal const string Update = "Update";
        internal const string Contact = "contact";
        internal const string Lead = "lead";

        internal const string WebTraffic = "po_webtraffic";
        internal const string PreImageName = "PreImage";
        internal const string Attribute_Contact = "po_contactid";
        internal const string Attribute_Lead = "po_leadid";
        internal const string Attribute_SessionId = "po_sessionid";
        internal const string Attribute_UrlAddress = "po_page";
        internal const string Attribute_TimeOnPage = "po_timeonpage";

        internal const string ScoreCardResult = "dnc_scorecardresult";
        internal const string Attribute_RegardingContact = "dnc_regardingcontactid";
        internal const string Attribute_RegardingLead = "dnc_regardingleadid";
        internal const string Attribute_RegardingType = "dnc_regardingtype";
        internal const string Attribute_EffectiveDate = "dnc_reportson";
        internal const string Attribute_PointsAwarded = "dnc_score";

        internal const string XmlAttribute_Id = "Id";
        internal const string XmlAttribute_Name = "Name";
        internal const string XmlAttribute_ApplyRuleto = "ApplyRuleTo";
        internal const string XmlAttribute_PointsAwarded = "PointsAwarded";
        internal const string XmlAttribute_PointsAwardedOptional = "PointsAwardedOptional";
        internal const string XmlAttribute_Duration = "Duration";
        internal const string XmlAttribute_DurationOptional = "DurationOptional";
        internal const string XmlAttribute_PageView = "PageView";
    }
}
