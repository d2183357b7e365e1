/*
 * Names a configuration entity, its name and value fields, and the name to match.
 */
namespace TelriNia.Xrm.PowerPack.Registration
{
    public class ConfigEntityInfo
    {
        public string EntityName { get; set; }
        public string ValueField { get; set; }
        public string NameField { get; set; }
        public string NameFieldValue { get; set; }
    }
}
