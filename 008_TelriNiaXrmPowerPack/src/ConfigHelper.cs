namespace TelriNia.Xrm.PowerPack
{
    /// <summary>
    /// What RegistrationClient shares with the registration plug-in (RegistrationHandler): the postfix of an OData set
    /// name that a configuration entity's name may carry, and the marker of the reply row that holds the Data.
    /// </summary>
    public static class ConfigHelper
    {
        public const string EntityNamePostFix = "Set";

        public const string s_dataValueKey = "{po}";
    }
}
