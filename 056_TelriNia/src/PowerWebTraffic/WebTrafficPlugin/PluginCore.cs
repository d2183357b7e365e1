namespace TelriNia.PowerWebTraffic.WebTrafficPlugin
{
    /// <summary>
    /// Names the aggregation plug-in reads from its context: the input parameter, the page-visit
    /// entity whose records the summaries count, and the attribute naming the visit's website.
    /// </summary>
    public static class PluginCore
    {
        public static class ReceivingParameters
        {
            public const string Target = "Target";
            public const string Webpage = "po_webtraffic";
            public const string WebsiteID = "po_domainname";
        }
    }
}
