/*
 * Holds the values for one plugin run: gateway strings, flags and the record those strings are
 * read from, so each run's values stay apart from every other run's.
 */
namespace TelriNia.Xrm.PowerCharge.Plugins
{
    using Microsoft.Xrm.Sdk;

    public class LocalSettings
    {
        public LocalSettings()
        {
        }

        public string accountNumber { get; set; }

        public string gateway { get; set; }

        public string password { get; set; }

        public string restrictKey { get; set; }

        public string apiPasskey { get; set; }

        public bool debug { get; set; }

        public string key { get; set; }

        public string rgb { get; set; }

        public string transactionNumber { get; set; }

        public string operation { get; set; }

        public int test { get; set; }

        /// <summary>
        /// The record retrieved for this run; it stays null when a run fails before or without a
        /// retrieve.
        /// </summary>
        public Entity Entity { get; set; }
    }
}
