/*
 * Shapes of the reply GetAccountWebTraffic serializes: paging totals, and one string-only record
 * per web traffic row. With no contract attributes, the serializer writes their public read/write
 * properties under these names.
 */
namespace TelriNia.Xrm.PowerPack.PowerWebTraffic2013.Plugins.Json
{
    public class PagingInformation
    {
        public int TotalRecords { get; set; }

        public bool MoreRecords { get; set; }
    }

    public class WebTrafficRecord
    {
        public string CreatedOn { get; set; }

        public string PageTitle { get; set; }

        public string Page { get; set; }

        public string TimeonPage { get; set; }

        public string Referrer { get; set; }

        public string SearchKeyword { get; set; }

        public string Browser { get; set; }

        /// <summary>
        /// Holds the contact lookup's display name, not an id.
        /// </summary>
        public string ContactId { get; set; }

        public string LeadId { get; set; }

        public string ISP { get; set; }

        public string City { get; set; }

        public string State { get; set; }

        public string Country { get; set; }

        public string Bounced { get; set; }

        public string Newuser { get; set; }

    }
}
