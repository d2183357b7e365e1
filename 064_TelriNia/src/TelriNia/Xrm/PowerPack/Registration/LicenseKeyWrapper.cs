using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.Registration
{
    [DataContractAttribute]
    public class LicenseKeyWrapper : JSONserializable
    {
        /// <summary>
        /// An empty string is accepted; only null is refused.
        /// </summary>
        public LicenseKeyWrapper(string strLicenseKey)
        {
            if (strLicenseKey == null)
            { 
                throw new Exception( "A license key is required.");
            }
            this.LicenseKey = strLicenseKey;
        }

        [DataMemberAttribute]
        public bool Success
        {
            get { return true; }
            set { }
        }

        [DataMemberAttribute]
        public string LicenseKey { get; set; }
    }
}
