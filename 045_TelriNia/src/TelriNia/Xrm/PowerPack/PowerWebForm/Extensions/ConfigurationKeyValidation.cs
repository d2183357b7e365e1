/*
 * Holds seven boolean flags, each starting false, that callers set to record which credential and
 * key settings were found; the class only stores them and does no checking itself.
 */
namespace TelriNia.Xrm.PowerPack.PowerWebForm.Extensions
{
    public class ConfigurationKeyValidation
    {
        public bool UserNameExists { get; set; } = false;
        public bool PasswordExists { get; set; } = false;
        public bool EncryptionKeyExists { get; set; } = false;
        public bool EncryptionRGBExists { get; set; } = false;
        public bool ConsumerKeyExists { get; set; } = false;
        public bool AccessTokenKeyExists { get; set; } = false;
        public bool OrganizerKeyExists { get; set; } = false;
    }
}
