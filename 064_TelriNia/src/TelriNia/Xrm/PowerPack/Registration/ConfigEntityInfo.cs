/*
 * Property bag naming an entity, its value and name fields, and a name value; it holds no logic.
 */
namespace TelriNia.Xrm.PowerPack.Registration
{
    public class ConfigEntityInfo
    {
        public ConfigEntityInfo() { }
        public string EntityName { get; set; }
        public string ValueField { get; set; }
        public string NameField { get; set; }
        public string NameFieldValue { get; set; } 
    }
}
