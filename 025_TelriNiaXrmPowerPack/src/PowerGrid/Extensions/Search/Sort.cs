/*
 * Serializable sort instruction naming a field and an order value, both kept as strings that are
 * not checked here.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Metadata;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.Registration;

namespace TelriNia.Xrm.PowerPack.PowerGrid.Extensions.Search
{
    [DataContract]
    public class Sort
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Order { get; set; }
    }
}
