namespace TelriNia.Xrm.PowerPack
{
    /// <summary>
    /// Plain settings holder; every property is a string and unset ones stay null.
    /// </summary>
    public class ConfigurationEntity
    {
        public string EntityName { get; set; }

        public string PrimaryKey { get; set; }

        /// <summary>
        /// The settings entity's id attribute: PrimaryKey where it is set, else the entity's name and "id", as CRM
        /// names an entity's key (the reading pane's callers name no PrimaryKey).
        /// </summary>
        public string IdAttribute
        {
            get { return string.IsNullOrEmpty(PrimaryKey) ? EntityName + "id" : PrimaryKey; }
        }

        public string POName { get; set; }

        public string PONameValue { get; set; }

        public string POValue { get; set; }

        public string POValueValue { get; set; }

        /// <summary>
        /// Whether the registration plug-in answers RegistrationClient in JSON; defaults to false.
        /// </summary>
        public bool JsonResponse { get; set; }
    }
}
