using System;
using System.Text;

namespace TelriNia.Xrm.PowerPack
{
    /// <summary>
    /// Token that names an organization to the product's cloud services (tracking links, web forms,
    /// web traffic): its id and unique name, packed as "id_name" in Base64.
    /// </summary>
    public class OrgToken
    {
        private readonly Guid m_idOrg;
        private readonly string m_strOrgName;

        public OrgToken(Guid idOrg, string strOrgName)
        {
            m_idOrg = idOrg;
            m_strOrgName = strOrgName;
        }

        /// <summary>
        /// The id holds no "_", so the first one separates the id from the name.
        /// </summary>
        public string ToTokenString()
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(m_idOrg.ToString() + "_" + m_strOrgName));
        }
    }
}
