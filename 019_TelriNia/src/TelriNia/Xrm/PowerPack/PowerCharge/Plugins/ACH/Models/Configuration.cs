/*
 * Holds four settings as plain properties: three strings and a debug flag that defaults to false.
 */
using System;
namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Models
{
    public class Configuration 
    {
        public string rgb { get; set; }
        public string key { get; set; }
        public Boolean debug { get; set; }
        public string accountNumber { get; set; }
    }
}
