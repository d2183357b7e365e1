namespace TelriNia.Xrm.PowerPack.PowerWebForm
{
    /// <summary>
    /// Holds the access token used for webinar registration (and, for 045's WebinarExtensions, the
    /// GoTo user name and organizer key).
    /// </summary>
    public class WebinarInfo
    {
        public WebinarInfo() { }

        private string m_OauthToken;
        public string OauthToken
        {
            get { return m_OauthToken; }
            set { m_OauthToken = value; }
        }

        public string UserName { get; set; }

        public string OrganizerKey { get; set; }
    }
}
