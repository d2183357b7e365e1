/*
 * Builds the exact byte sequence that a license signature covers: organization id, expiration
 * date, feature code and organization unique name. LicenseKeyStatus hashes these bytes with
 * SHA-512 and compares the result with the digest recovered from the RSA signature. The layout
 * must therefore match the one used when the key was signed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TelriNia.Xrm.PowerPack.Registration
{
    public class LicenseInfo
    {
        #region Public properties

        public Guid OrgId
        {
            get
            {
                return m_idOrg;
            }
            set
            {
                m_idOrg = value;
            }
        }


        public String OrgUniqueName
        {
            get
            {
                return m_strOrgUniqueName;
            }
            set
            {
                m_strOrgUniqueName = value;
            }
        }

        public String FeatureCode
        {
            get
            {
                return m_strFeatureCode;
            }
            set
            {
                m_strFeatureCode = value;
            }
        }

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

        #endregion
        #region Public methods

        /// <summary>
        /// The layout is 16 Guid bytes, then 8 bytes from DateTime.ToBinary in BitConverter byte
        /// order, then UTF-16 text "FeatureCode:OrgUniqueName" with no byte-order mark. For feature
        /// "F" and name "org" the text "F:org" adds 10 bytes, for 34 in total. A null part becomes
        /// empty text.
        /// </summary>
        public byte[] ToByteArray()
        {
            List<byte> lstbyt = new List<byte>();
            lstbyt.AddRange(OrgId.ToByteArray());
            lstbyt.AddRange(BitConverter.GetBytes(ExpirationDate.ToBinary()));

            UnicodeEncoding unienc = new UnicodeEncoding();
            lstbyt.AddRange(unienc.GetBytes(FeatureCode + ":" + OrgUniqueName));
            return lstbyt.ToArray();
        }

        #endregion
        #region Private data

        Guid m_idOrg;
        String m_strOrgUniqueName;
        String m_strFeatureCode;
        DateTime m_dtExpiration;

        #endregion
    }
}
