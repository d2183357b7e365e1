namespace TelriNia.Xrm.PowerPack.PowerAutoNumber.Plugins.Helpers
{
    /// <summary>
    /// Values that PatternFormatter writes in place of a token it cannot fill.
    /// </summary>
    public static class DynamicFields
    {
        public const string NotAvailable = "N/A";
    }
}
