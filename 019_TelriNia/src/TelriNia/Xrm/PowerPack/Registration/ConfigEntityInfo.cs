namespace TelriNia.Xrm.PowerPack.Registration
{
    /// <summary>
    /// Says how to look up one setting: find the row in EntityName whose NameField equals
    /// NameFieldValue, then read ValueField from it.
    /// </summary>
    public class ConfigEntityInfo
    {
        /// <summary>
        /// Name of config entity
        /// </summary>
        public string EntityName { get; set; }
        /// <summary>
        /// Value field to return
        /// </summary>
        public string ValueField { get; set; }
        /// <summary>
        /// Field to match
        /// </summary>
        public string NameField { get; set; }
        /// <summary>
        /// What to match it to
        /// </summary>
        public string NameFieldValue { get; set; }
    }
}
