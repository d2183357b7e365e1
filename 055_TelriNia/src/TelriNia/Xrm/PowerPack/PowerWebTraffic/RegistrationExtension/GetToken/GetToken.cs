/*
 * Answers a request with a JSON token for the organization the plugin runs in. Execute takes the
 * execution context from the service provider, builds an OrgToken from its organization id and
 * name, and stores the token string in a TokenWrapper. The shared JSONserializable base then turns
 * the wrapper into a reply with a Success flag and a Value.
 */
using Org.BouncyCastle.Crypto;
using TelriNia.Xrm.Common;
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace TelriNia.Xrm.PowerPack.PowerWebTraffic.RegistrationExtension.GetToken
{
    public class GetToken : DrariVan
    {
        public override string Execute(string strParams, IServiceProvider pvdr, Microsoft.Xrm.Sdk.IOrganizationService svc)
        {
            TokenWrapper tw = new TokenWrapper();

            Microsoft.Xrm.Sdk.IPluginExecutionContext exCtxt = (Microsoft.Xrm.Sdk.IPluginExecutionContext)pvdr.GetService(typeof(Microsoft.Xrm.Sdk.IPluginExecutionContext));

            OrgToken ot = new OrgToken(exCtxt.OrganizationId, exCtxt.OrganizationName);
            tw.Value =ot.ToTokenString();

            return tw.ToJSONString();
        }
    }

    [DataContract]
    abstract public class JSONserializable
    {
        /// <summary>
        /// Serializes this instance using the DataContractJsonSerializer
        /// </summary>
        /// <returns>A string containing the JSON for this instance</returns>
        public string ToJSONString()
        {
            using (var mems = new MemoryStream())
            {
                // GetType() gives the runtime type, so a subclass such as TokenWrapper is written
                // with its own data members.
                DataContractJsonSerializer ser = new DataContractJsonSerializer(GetType());
                ser.WriteObject(mems, this);
                // Rewinds the stream after writing so the reader starts at the first byte; without
                // this ReadToEnd would return an empty string.
                mems.Position = 0;
                using (StreamReader sr = new StreamReader(mems))
                {
                    return sr.ReadToEnd();
                }
            }
        }
    }

    [DataContract]
    public class TokenWrapper : JSONserializable
    {
        string _value;

        /// <summary>
        /// Success is always written as true; any value assigned to it, including one set during
        /// deserialization, is discarded.
        /// </summary>
        [DataMember]
        public bool Success
        {
            get { return true; }
            set { }
        }

        [DataMember]
        public string Value { get => _value; set => _value = value; }
    }


}
