/*
 * Holds an RGB string and a key, both fixed at construction; null, empty or whitespace inputs are
 * stored as empty strings.
 */
namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.Common.Models
{
    public class EncryptionValuesItem
    {
        public EncryptionValuesItem (string rgb, string key)
        {
            if (string.IsNullOrWhiteSpace(rgb))
                rgb = string.Empty;
            if (string.IsNullOrWhiteSpace(key))
                key = string.Empty;

            RGB = rgb;
            Key = key;
        }

        public string RGB { get; private set; }
        public string Key { get; private set; }
    }
}
