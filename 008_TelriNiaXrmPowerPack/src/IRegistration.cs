/*
 * Declares what a registering component exposes: its power pack code and configuration key, plus
 * callbacks for the registration outcome with a message and for plain status messages.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using TelriNia.Xrm.PowerPack.Service;

namespace TelriNia.Xrm.PowerPack
{
    public interface IRegistration
    {
        string PowerPackCode { get; }
        ConfigurationEntity ConfigKey { get; }
        void RegistrationResponse(bool success, string message);
        void RegistrationMessage(string message);
    }
}
