/*
 * Declares a data-contract cleanup extension that passes two fixed lists of message names to
 * CleanupExtensionBase.
 */
using System.Collections.Concurrent;
using System.ServiceModel;
using System.Runtime;
using System.Runtime.Serialization;
using System.Xml.Linq;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Extensions;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.WebServiceClient;
using SMAX = Microsoft.Crm.Sdk.Messages;
using TelriNia.Xrm.PowerPack.Configuration;

namespace TelriNia.Xrm.PowerPack.LastActivity.Extensions
{
    [DataContract]
    public class CleanupExtension : CleanupExtensionBase
    {
        private static readonly string[] DeleteMessages =
        {
            "Delete"
        };

        /// <summary>
        /// Lists RetrieveMultiple, Create, Delete and DeleteAll; it is passed as the base
        /// constructor's second argument.
        /// </summary>
        private static readonly string[] RetrieveMultipleOrDeleteMessages =
        {
            "RetrieveMultiple",
            "Create",
            "Delete",
            "DeleteAll"
        };

        /// <summary>
        /// The order of the arguments matters: the Delete-only list goes first and the four-message
        /// list second.
        /// </summary>
        public CleanupExtension() : base(DeleteMessages, RetrieveMultipleOrDeleteMessages) { }
    }
}
