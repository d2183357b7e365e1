/*
 * Answers configuration requests by reading a command string, calling ConfigHandler to load or
 * save setup data, and returning this instance passed through ToJSONString. Execute picks a
 * handler from an exact keyword or from a prefix that ends in a pipe. Each handler creates its own
 * organization service from the provider, fills some of the private lists through out parameters,
 * and sets the success flag. Exceptions from the handlers are caught in Execute and their message
 * is stored, so callers read Success and ErrorMessage to learn the outcome.
 */
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.Common;
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;
using TelriNia.Xrm.PowerPack.PowerView.Extensions;
using AttributeMetadata = TelriNia.Xrm.PowerPack.PowerSearch.Extensions.FrontEnd.AttributeMetadata;

namespace TelriNia.Xrm.PowerPack.PowerView.Extensions
{
    [System.Runtime.Serialization.DataContractAttribute()]
    public class ConfigExtension : DrariVan
    {
        /// <summary>
        /// The exact keywords are compared case-sensitively, so "ALL" matches no branch. The
        /// pipe-ended values are prefixes, and the text after the pipe is the argument.
        /// </summary>
        private const string CONST_RequestAll = "all";
        private const string CONST_RequestMappingAndEntities = "mappingandentities";
        private const string CONST_RequestAttributes = "attributes|";
        private const string CONST_RequestRelationships = "relationships|";
        private const string CONST_Save = "save|";

        public ConfigExtension()
            : base()
        {

        }
        /// <summary>
        /// The DataMember properties below have empty setters, so their values change only through
        /// these backing fields inside the class.
        /// </summary>
        bool boolSuccess = false;

        [DataMember]
        public bool Success
        {
            get { return boolSuccess; }
            set { }
        }
        string strErrorMessage = "";
        [DataMember]
        public string ErrorMessage
        {
            get { return strErrorMessage; }
            set { }
        }

        /// <summary>
        /// Lists that a request does not fill stay null.
        /// </summary>
        private List<EntityMetadata> entities;
        [DataMember]
        public List<EntityMetadata> EntityList
        {
            get { return entities; }
            set { }
        }

        private List<EntityOneViewConfig> listconfig;
        [DataMember]
        public List<EntityOneViewConfig> EntityOneViewConfigList
        {
            get { return listconfig; }
            set { }
        }

        private List<RelationshipMetadata> relationships;
        [DataMember]
        public List<RelationshipMetadata> RelationshipList
        {
            get { return relationships; }
            set { }
        }

        private List<ConfigMapping> mappings;
        [DataMember]
        public List<ConfigMapping> MappingList
        {
            get { return mappings; }
            set { }
        }

        private List<AttributeMetadata> attributes;

        [DataMember]
        public List<AttributeMetadata> AttributeList
        {
            get { return attributes; }
            set { }
        }

        /// <summary>
        /// If strParams matches no keyword or prefix, no handler runs and the result keeps Success
        /// false and ErrorMessage empty.
        /// </summary>
        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(strParams))
                {
                    throw new ArgumentException("strParams cannot be blank!");
                }
                // None of the prefixes is a prefix of another, so the order of these checks does
                // not change which handler runs.
                if (strParams == CONST_RequestAll)
                {
                    ExecuteRequestAll(strParams, pvdr, svc);
                }
                else if (strParams == CONST_RequestMappingAndEntities)
                {
                    ExecuteRequestMappingAndEntities(strParams, pvdr, svc);
                }
                else if (strParams.StartsWith(CONST_RequestAttributes))
                {
                    ExecuteRequestAttributes(strParams, CONST_RequestAttributes, pvdr, svc);
                }
                else if (strParams.StartsWith(CONST_RequestRelationships))
                {
                    ExecuteRequestRelationships(strParams, CONST_RequestRelationships, pvdr, svc);
                }
                else if (strParams.StartsWith(CONST_Save))
                {
                    ExecuteUpdateMapping(strParams, CONST_Save, pvdr, svc);
                }
            }
            catch (System.ServiceModel.FaultException<OrganizationServiceFault> ex)
            {
                strErrorMessage = ex.Message;
                if (ex.Detail != null && !string.IsNullOrWhiteSpace(ex.Detail.Message))
                {
                    strErrorMessage = strErrorMessage + " Inner: " + ex.Detail.Message;
                }
            }
            catch (System.Exception ex)
            {
                strErrorMessage = ex.Message;
            }
            // The JSON string is returned after success and after a caught error alike.
            return this.ToJSONString();
        }

        private void ExecuteUpdateMapping(string strParams, string strRequestType, IServiceProvider pvdr, IOrganizationService svc)
        {
            // For "save|{...}" startPos is 5, so the JSON is everything from index 5 onward.
            // Exactly "save|" fails the length test and throws.
            int startPos = strRequestType.Length;
            if (strParams.Length > startPos)
            {
                IOrganizationServiceFactory fac = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
                // In the SDK, a null user id gives a service that runs as the system user rather
                // than as the caller. The same call is made in every handler.
                IOrganizationService service = fac.CreateOrganizationService(null);
                string strConfigJson = strParams.Substring(startPos);
                ConfigHandler.SaveOneViewConfig(FromEntityStringToConfig(strConfigJson), service);

                this.boolSuccess = true;
            }
            else
            {
                // ArgumentNullException takes this text as its parameter name, so ErrorMessage
                // holds the standard null-value message with this text appended as the name.
                throw new ArgumentNullException("No Json object found to save!");
            }
        }

        private void ExecuteRequestAll(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            IOrganizationServiceFactory fac = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService service = fac.CreateOrganizationService(null);

            // A single call fills the view config, relationship, mapping and entity lists. The
            // attribute list is left untouched.
            ConfigHandler.RetrieveSetup(service, out listconfig, out relationships, out mappings, out entities);

            this.boolSuccess = true;
        }
        private void ExecuteRequestMappingAndEntities(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            IOrganizationServiceFactory fac = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService service = fac.CreateOrganizationService(null);

            // Fills only the mapping and entity lists.
            ConfigHandler.RetrieveMapping(service, out mappings, out entities);

            this.boolSuccess = true;
        }
        private void ExecuteRequestAttributes(string strParams, string strRequestType, IServiceProvider pvdr, IOrganizationService svc)
        {
            // "attributes|" has 11 characters, so "attributes|account" yields the entity name
            // "account". Exactly "attributes|" goes to the else branch.
            int startPos = strRequestType.Length;
            if (strParams.Length > startPos)
            {
                string strEntityName = strParams.Substring(startPos);

                IOrganizationServiceFactory fac = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
                IOrganizationService service = fac.CreateOrganizationService(null);

                ConfigHandler.RetrieveAttributes(strEntityName, service, out attributes);

                this.boolSuccess = true;
            }
            else
            {
                throw new ArgumentNullException("No entity name provided");
            }
        }
        private void ExecuteRequestRelationships(string strParams, string strRequestType, IServiceProvider pvdr, IOrganizationService svc)
        {
            // "relationships|" has 14 characters, so "relationships|contact" yields "contact".
            int startPos = strRequestType.Length;
            if (strParams.Length > startPos)
            {
                string strEntityName = strParams.Substring(startPos);

                IOrganizationServiceFactory fac = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
                IOrganizationService service = fac.CreateOrganizationService(null);

                ConfigHandler.RetrieveRelationships(strEntityName, service, out relationships);

                this.boolSuccess = true;
            }
            else
            {
                throw new ArgumentNullException("No entity name provided");
            }
        }
        /// <summary>
        /// Deserializes the save payload into a ConfigSaveRequest with the data contract JSON
        /// serializer.
        /// </summary>
        private ConfigSaveRequest FromEntityStringToConfig(string strConfigJson)
        {
            ConfigSaveRequest saveRequest = null;
            // The string is encoded as UTF-16, and the serializer's JSON reader detects that
            // encoding from the bytes.
            using (MemoryStream ms = new MemoryStream(System.Text.UnicodeEncoding.Unicode.GetBytes(strConfigJson)))
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(ConfigSaveRequest));

                // The "as" cast gives null instead of throwing if the object read is not a
                // ConfigSaveRequest.
                saveRequest = serializer.ReadObject(ms) as ConfigSaveRequest;
            }
            return saveRequest;
        }
    }
}
