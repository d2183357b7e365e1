/*
 * Holds the JSON result that ComponentValidator.AnyExist reads from a stored record, whose
 * AnyExist flag decides that method's answer. It has no data-contract attributes, so
 * DataContractJsonSerializer maps its public read/write properties by name.
 */
using System.Runtime.Serialization.Json;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.Common.SolutionCleanup
{
    public class ComponentValidationResponse
    {
        /// <summary>
        /// Stays false when the JSON lacks this key, so a missing flag reads as nothing existing.
        /// </summary>
        private bool m_AnyExist;
        private bool m_Success;
        private string m_ErrorMessage;

        public ComponentValidationResponse()
        {
        }

        public bool AnyExist
        {
            get { return m_AnyExist; }
            set { m_AnyExist = value; }
        }

        public bool Success
        {
            get { return m_Success; }
            set { m_Success = value; }
        }

        public string ErrorMessage
        {
            get { return m_ErrorMessage; }
            set { m_ErrorMessage = value; }
        }
    }
}
