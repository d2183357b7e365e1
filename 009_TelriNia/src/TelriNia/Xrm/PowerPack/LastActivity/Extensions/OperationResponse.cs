/*
 * Wraps the result of an operation of any type T together with a success flag and an error
 * message, for data-contract serialization.
 */
using System.Collections.Concurrent;
using System.ServiceModel;
using System.Runtime;
using System.Runtime.Serialization;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Extensions;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.WebServiceClient;
using SMAX = Microsoft.Crm.Sdk.Messages;

namespace TelriNia.Xrm.PowerPack.LastActivity.Extensions
{
    [DataContract]
    public class OperationResponse<T>
    {
        /// <summary>
        /// Success and ErrorMessage have internal setters, so only code in this assembly can set
        /// them, while any caller can set Data.
        /// </summary>
        [DataMember]
        public bool Success
        {
            get;
            internal set;
        }

        [DataMember]
        public string ErrorMessage
        {
            get;
            internal set;
        }

        [DataMember]
        public T Data
        {
            get;
            set;
        }
    }
}
