/*
 * Declares what a power pack has to expose: its code, its configuration key and settings, and two
 * callbacks, one for the load outcome and one for status messages.
 */
using System.ComponentModel.DataAnnotations;
using TelriNia.Xrm;

namespace TelriNia.Xrm.PowerPack
{
    public interface IPowerPack
    {
        string PowerPackCode { get; }
        ConfigurationEntity ConfigKey { get; }
        PowerPackConfig PowerPackConfig { get; set; }
        void PowerPackLoaded(bool success, string message);
        void PowerPackMessage(string message);
    }
}
