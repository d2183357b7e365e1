/*
 * Plain carrier for a signed operation token: organization id and name, feature code, creation
 * time and the signature in Token. Signature.Sign hashes the other four fields, and
 * OperationValidator.Validate compares Token against that hash and checks the time against a
 * two-minute window.
 */
using System;
using Microsoft.Xrm.Sdk;
using System.Security.Cryptography;

namespace TelriNia.Xrm.PowerPack.PowerWebForm
{
    public class OperationId
    {
        private string m_Token;
        private string m_OrgId;
        private string m_OrgName;
        private string m_FeatureCode;
        private DateTime m_Timestamp;

        public OperationId() { }

        public string Token
        {
            get { return m_Token; }
            set { m_Token = value; }
        }

        public string OrgId
        {
            get { return m_OrgId; }
            set { m_OrgId = value; }
        }

        public string OrgName
        {
            get { return m_OrgName; }
            set { m_OrgName = value; }
        }

        public string FeatureCode
        {
            get { return m_FeatureCode; }
            set { m_FeatureCode = value; }
        }

        public DateTime Timestamp
        {
            get { return m_Timestamp; }
            set { m_Timestamp = value; }
        }
    }
}
