using TelriNia.PowerWebTraffic.FetchQueries;

namespace TelriNia.PowerWebTraffic.WebTrafficPlugin.FetchQueries
{
    /// <summary>
    /// The summary queries of the web-traffic plug-ins (settings, daily summaries, last run);
    /// FetchData2013 holds them.
    /// </summary>
    public class FetchData : FetchData2013
    {
    }
}
