/*
 * Data contract for the JSON reply stored in the registration row: a success flag, an error
 * message and a license key. DeserializeJSON turns the stored text into an instance.
 * LicenseKeyStatus throws with ErrorMessage when Success is false and otherwise uses LicenseKey as
 * the refreshed key.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace TelriNia.Xrm.PowerPack.Registration
{
    [DataContract]
    public class UpdateKeyResponse
    {
        #region Public properties

        [DataMember]
        public bool Success
        {
            get
            {
                return m_bSuccess;
            }
            set
            {
                m_bSuccess = value;
            }
        }

        [DataMember]
        public String ErrorMessage
        {
            get
            {
                return m_strError;
            }
            set
            {
                m_strError = value;
            }
        }

        [DataMember]
        public String LicenseKey
        {
            get
            {
                return m_strLicenseKey;
            }
            set
            {
                m_strLicenseKey = value;
            }
        }

        #endregion
        #region Public methods

        /// <summary>
        /// Encodes the text as UTF-8 before reading. A null string makes GetBytes throw, and
        /// members absent from the JSON keep their defaults of false and null.
        /// </summary>
        public static UpdateKeyResponse DeserializeJSON(string strJSON)
        {
            using (MemoryStream msIn = new MemoryStream(Encoding.UTF8.GetBytes(strJSON)))
            {
                DataContractJsonSerializer js = new DataContractJsonSerializer(typeof(UpdateKeyResponse));
                return (UpdateKeyResponse)js.ReadObject(msIn);
            }
        }

        #endregion
        #region Private data

        bool m_bSuccess;
        String m_strError;
        String m_strLicenseKey;

        #endregion
    }
}
