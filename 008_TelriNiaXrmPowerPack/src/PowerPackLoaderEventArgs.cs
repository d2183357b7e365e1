/*
 * Immutable event data that carries a success flag and a message; the constructor sets both once
 * and the properties only read them back.
 */
using System.Windows.Browser;
using System.Json;

namespace TelriNia.Xrm.PowerPack
{
    public class PowerPackLoaderEventArgs
    {
        private bool _success;
        private string _message;

        public PowerPackLoaderEventArgs(bool success, string message)
        {
            _success = success;
            _message = message;
        }

        public bool Success { get { return _success; } }
        public string Message { get { return _message; } }
    }
}
