namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Operations
{
    /// <summary>
    /// Names of the plug-in messages the sync plug-ins compare with the context's MessageName.
    /// </summary>
    public static class MessageName
    {
        public const string Create = "Create";
        public const string Update = "Update";
    }
}
