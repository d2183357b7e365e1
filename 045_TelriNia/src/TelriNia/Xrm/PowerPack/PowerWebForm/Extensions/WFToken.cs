/*
 * Builds a workflow token for the current organization from its id and name and returns the token
 * string directly, not as JSON. An empty token string counts as failure and is raised as a
 * DrariVanException. Every exception is rethrown to the caller, so unlike ConfigExtension nothing
 * is reported through ErrorMessage.
 */
namespace TelriNia.Xrm.PowerPack.PowerWebForm.Extensions
{
    using System;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;

    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Client;
    using Microsoft.Xrm.Sdk.Query;
    using Microsoft.Xrm.Sdk.Messages;

    using TelriNia.Xrm.Common;

    using Org.BouncyCastle.Crypto;



    [DataContract]
    public class WFToken : DrariVan
    {
        /// <summary>
        /// Starts at ready and is moved to success only after a non-empty token is produced; this
        /// class never assigns error.
        /// </summary>
        protected WFTokenState m_state = WFTokenState.ready;
        protected string m_strErrorMessage = null;

        [DataMember]
        public string ErrorMessage
        {
            get { return m_strErrorMessage; }
            // Assignments are ignored; the value comes from m_strErrorMessage only.
            set { }
        }

        protected enum WFTokenState
        {
            ready,
            success,
            error
        };

        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            var context = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));

            string strWFToken = string.Empty;
            try
            {
                string strGenerateToken = string.Empty;
                OrgToken token = new OrgToken(context.OrganizationId, context.OrganizationName);
                // An empty string means tokenizing failed, which is turned into a
                // DrariVanException below.
                strWFToken = token.ToTokenString();

                // If tokenization succeeded a token string was generated, otherwise an empty string returned
                if (!string.IsNullOrEmpty(strWFToken))
                {
                    m_state = WFTokenState.success;
                }
                else
                {
                    throw new DrariVanException("Failed to tokenize");
                }
            }
            catch (DrariVanException poex)
            {
                throw poex;
            }
            catch (Exception ex)
            {
                throw ex;
            }

            // Only reached with a non-empty token, since the empty case throws above.
            return strWFToken;
        }
    }
}
