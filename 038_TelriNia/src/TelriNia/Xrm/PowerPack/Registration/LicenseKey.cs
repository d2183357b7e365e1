/*
 * Converts a license key between its Base64 text and its two parts: an 8-byte expiration date
 * followed by the signature bytes. ToByteArray and ParseByteArray are inverses. The string
 * constructor and the KeyString setter both parse through ParseByteArray, so validation signs
 * against the date carried inside the key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TelriNia.Xrm.PowerPack.Registration
{
    public class LicenseKey
    {
        #region Ctor/Dtor

        public LicenseKey()
        {

        }

        /// <summary>
        /// Throws FormatException when the text is not valid Base64.
        /// </summary>
        public LicenseKey(String strKey)
        {
            ParseByteArray(Convert.FromBase64String(strKey));
        }
        #endregion
        #region Public properties

        public DateTime ExpirationDate
        {
            get
            {
                return m_dtExpiration;
            }
            set
            {
                m_dtExpiration = value;
            }
        }


        public byte[] Signature
        {
            get
            {
                return m_abytSignature;
            }
            set
            {
                m_abytSignature = value;
            }
        }

        public String KeyString
        {
            get
            {
                return Convert.ToBase64String(ToByteArray());
            }
            set
            {
                ParseByteArray(Convert.FromBase64String(value));
            }
        }

        #endregion
        #region Public methods

        public byte[] ToByteArray()
        {
            List<byte> lstbyt = new List<byte>();
            lstbyt.AddRange(BitConverter.GetBytes(ExpirationDate.ToBinary()));
            // Signature must be set first, because AddRange throws on null.
            lstbyt.AddRange(Signature);
            return lstbyt.ToArray();
        }

        /// <summary>
        /// Needs at least 8 bytes, since ToInt64 throws on fewer. Exactly 8 bytes yields an empty
        /// signature, and 136 bytes yields a 128-byte one.
        /// </summary>
        public void ParseByteArray(byte[] bytes)
        {
            ExpirationDate = DateTime.FromBinary(BitConverter.ToInt64(bytes, 0));
            Signature = new byte[bytes.Length - 8];
            Array.Copy(bytes, 8, Signature, 0, bytes.Length - 8);
        }

        #endregion
        #region Private data

        DateTime m_dtExpiration;
        byte[] m_abytSignature;

        #endregion
    }
}
