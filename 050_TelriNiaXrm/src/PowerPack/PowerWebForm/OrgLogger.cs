namespace TelriNia.Xrm.PowerPack.PowerWebForm
{
    /// <summary>
    /// The Logger of one organization's operations: its trace source is named after the organization.
    /// </summary>
    public class OrgLogger : Logger
    {
        public OrgLogger(string orgId, string orgName)
            : base(string.Format("{0} ({1})", orgName, orgId))
        { }
    }
}
