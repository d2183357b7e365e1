/*
 * Holds five settable boolean flags, one per credential or key setting; it has no logic, and every
 * flag starts false.
 */
namespace TelriNia.Xrm.PowerPack.PowerWebForm
{
    public class ConfigurationKeyValidation
    {
        public bool UserNameExists { get; set; }
        public bool PasswordExists { get; set; }
        public bool EncryptionKeyExists { get; set; }
        public bool EncryptionRGBExists { get; set; }
        public bool ConsumerKeyExists { get; set; }
    }
}
