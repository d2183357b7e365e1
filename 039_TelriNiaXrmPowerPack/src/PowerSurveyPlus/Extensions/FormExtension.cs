/*
 * Resolves the display name and email address of a record named in a pipe-delimited parameter
 * string, using the attribute names stored on a ps_entityconfiguration row for that entity type.
 * Execute parses the string and calls GetRecordDetails, which queries the configuration, retrieves
 * the record and writes the private fields behind RecordName and RecordEmailAddress. Execute
 * catches any exception and turns it into Success false plus ErrorMessage. The object's state is
 * then returned through the inherited ToJSONString.
 */
using System;
using System.Runtime.Serialization;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using System.Net;
using TelriNia.Xrm.Common;
using System.ServiceModel;
using Microsoft.Xrm.Sdk.Query;
using System.Linq;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Extensions
{
    /// <summary>
    /// Form extension that retrieves a record's name and email address using the entity configuration
    /// </summary>
    [DataContract]
    public class FormExtension : DrariVan
    {
        #region Public Properties
        /// <summary>
        /// Only Execute sets this. It becomes true when parsing and lookup finish without an
        /// exception, including when the prefix does not match or no configuration exists.
        /// </summary>
        private bool _success = false;
        [DataMember]
        public bool Success
        {
            get => _success;
            set
            {
            }
        }
        private string _errorMessage = "";
        [DataMember]
        public string ErrorMessage
        {
            get => _errorMessage;
            set
            {
            }
        }


        /// <summary>
        /// Stays empty unless the record is found and contains the configured name attribute.
        /// </summary>
        private string _recordName = "";
        [DataMember]
        public string RecordName
        {
            get => _recordName;
            set
            {
            }
        }

        private string _recordEmailAddress = "";
        [DataMember]
        public string RecordEmailAddress
        {
            get => _recordEmailAddress;
            set
            {
            }
        }

        #endregion

        /// <summary>
        /// Only a strParams starting with the prefix does any lookup, and other input returns
        /// Success true with a blank name and email. A null strParams, or fewer than two
        /// pipe-separated parts, throws inside the try and ends as an error result.
        /// </summary>
        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            // Sets the process-wide protocol for ServicePointManager connections to TLS 1.2 before
            // any service call is made.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            try
            {
                if (strParams.StartsWith("ps_ImageFileUploadControlFn"))
                {
                    // 27 is the length of the prefix, so argsText is everything after it:
                    // "ps_ImageFileUploadControlFn<id>|contact" gives args[0] "<id>" and args[1]
                    // "contact".
                    var argsText = strParams.Substring(27);
                    var args = argsText.Split('|');
                    var entityId = args[0];
                    var entityLogicalName = args[1];
                    GetRecordDetails(entityLogicalName, entityId, svc);
                }
                _success = true;

            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                // A service fault keeps its outer message and appends the fault detail's message
                // when that has text.
                _errorMessage = ex.Message;
                _success = false;
                if (ex.Detail != null && !string.IsNullOrWhiteSpace(ex.Detail.Message))
                {
                    _errorMessage = _errorMessage + " (Detail: " + ex.Detail.Message;
                }
                _success = false;
            }
            catch (Exception ex)
            {
                _errorMessage = ex.Message;
                _success = false;
            }

            return ToJSONString();
        }

        /// <summary>
        /// Determines /retrieves the record's name and email address to be used as validator for allowing access to an anonymous response
        /// </summary>
        /// <param name="entityLogicalName"></param>
        /// <param name="idString"></param>
        /// <param name="service"></param>
        private void GetRecordDetails(string entityLogicalName, string idString, IOrganizationService service)
        {
            try
            {
                #region Get the lookup fields config for this entity
                // Matches configuration rows whose ps_entitylogicalname equals the requested
                // entity.
                ConditionExpression condition = new ConditionExpression
                {
                    AttributeName = "ps_entitylogicalname",
                    Operator = ConditionOperator.Equal,
                    Values = { entityLogicalName }
                };
                FilterExpression filter = new FilterExpression();
                filter.Conditions.Add(condition);

                QueryExpression queryForEntityConfig = new QueryExpression
                {
                    EntityName = "ps_entityconfiguration",
                    ColumnSet = new ColumnSet("ps_entitylogicalname", "ps_nameattribute", "ps_emailaddressattribute")
                };
                queryForEntityConfig.Criteria.AddFilter(filter);
                var entityConfigResults = service.RetrieveMultiple(queryForEntityConfig);

                var nameAttribute = "";
                var emailAddressAttribute = "";
                if ((entityConfigResults != null) && (entityConfigResults.Entities != null) && (entityConfigResults.Entities.Count > 0))
                {
                    // The loop breaks after its first pass, so only the first returned
                    // configuration row is used even if several match.
                    for (int i = 0; i < entityConfigResults.Entities.Count; i++)
                    {
                        Entity entity = entityConfigResults.Entities.ElementAt(i);
                        nameAttribute = entity.GetAttributeValue<string>("ps_nameattribute");
                        emailAddressAttribute = entity.GetAttributeValue<string>("ps_emailaddressattribute");
                        break;
                    }
                }
                else
                {
                    return; // if we can't get this entity's config, just exit, leaving the email address blank
                }
                // A missing name attribute is treated as an error, but a missing email attribute
                // only leaves the email address blank.
                if (string.IsNullOrEmpty(nameAttribute)) throw new Exception("No Name Attribute configured for entity " + entityLogicalName);

                #endregion

                ColumnSet cols = new ColumnSet(nameAttribute);
                if (!string.IsNullOrEmpty(emailAddressAttribute)) cols.AddColumn(emailAddressAttribute);
                // The record is retrieved with only the configured columns. An idString that is
                // not a valid Guid throws here and reaches Execute's generic catch.
                Entity thisEntity = service.Retrieve(entityLogicalName, new Guid(idString), cols);
                if (thisEntity != null)
                {
                    // Values are converted with ToString, so a non-string attribute gives its text
                    // form instead of failing.
                    if (thisEntity.Contains(nameAttribute)) _recordName = thisEntity.Attributes[nameAttribute].ToString();
                    if (!string.IsNullOrEmpty(emailAddressAttribute) && thisEntity.Contains(emailAddressAttribute)) _recordEmailAddress = thisEntity.Attributes[emailAddressAttribute].ToString();
                }

            }
            catch (Exception ex)
            {
                // Rethrows so that Execute's handlers build the error result.
                throw ex;
            }

        }

    }


}
