/*
 * Manages the plugin registration records behind score rules: it looks up messages, filters,
 * plugin types and steps, creates or deletes steps with their secure configurations and images,
 * and edits the XML kept in each step's secure configuration as rules are added, changed or
 * removed. Switch helpers map a Rule and ApplyRuleTo value to a Plugin, entity keys, step names,
 * filtering attributes and image attributes. The dispatchers PluginSpecificCreateOperation,
 * RemoveStepsForPlugin, AddAttributeForPlugin, RemoveAttributeForPluginStep and
 * PluginSpecificOperation pass those values to the query and write helpers. Email paths branch on
 * the version string from GetBaseCrmVersion, and two static timestamps, each behind its own lock,
 * cache a recent positive result and the last aging run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.Registration;
using System.Xml;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using System.ServiceModel;
using Handlers;

namespace TelriNia.Xrm.PowerPack.PowerScore.Plugins
{
    /// <summary>
    /// Apart from the two static timestamps below, the members keep no state between calls. Those
    /// timestamps are static, so every caller in the same process shares them.
    /// </summary>
    public static class UtilFunctions
    { 
        /// <summary>
        /// Fixed comma-separated list of attribute logical names, kept as one constant string.
        /// </summary>
        private const string incidentSimilarAttributes = "address2_primarycontactname,originatingleadid,numberofchildren,fullname,address1_upszone,address2_line1,annualincome,telephone2,address1_latitude,address1_fax,address1_name,aging30_base,preferredsystemuserid,familystatuscode,parentcustomerid,importsequencenumber,anniversary,yomifirstname,preferredserviceid,preferredappointmentdaycode,address1_postalcode,salutation,annualincome_base,createdby,address1_line2,address1_primarycontactname,donotphone,defaultpricelevelid,address2_longitude,address2_fax,yomimiddlename,assistantname,fax,address1_line3,address1_telephone3,address1_telephone2,address1_telephone1,managername,transactioncurrencyid,jobtitle,createdonbehalfby,nickname,preferredcontactmethodcode,address1_stateorprovince,managerphone,modifiedon,address1_country,accountrolecode,overriddencreatedon,aging60,yomilastname,middlename,emailaddress1,address2_name,ftpsiteurl,lastname,address2_telephone3,address2_telephone2,address2_telephone1,address2_postofficebox,pager,donotemail,creditlimit_base,modifiedonbehalfby,preferredequipmentid,address1_county,modifiedby,description,address2_line3,governmentid,employeeid,lastusedincampaign,address2_postalcode,firstname,aging90_base,childrensnames,address1_longitude,donotfax,createdon,address2_latitude,address1_postofficebox,address2_city,telephone3,exchangerate,customertypecode,preferredappointmenttimecode,birthdate,donotsendmm,creditlimit,address1_freighttermscode,address2_upszone,assistantphone,aging60_base,address2_line2,address2_country,mobilephone,department,address2_stateorprovince,suffix,gendercode,paymenttermscode,address1_shippingmethodcode,spousesname,creditonhold,address2_county,aging30,address1_addresstypecode,telephone1,yomifullname,donotpostalmail,websiteurl,aging90,address1_line1,address1_city,emailaddress2,emailaddress3";
        /// <summary>
        /// Fixed comma-separated list of attribute logical names, in the same form as the constant
        /// above.
        /// </summary>
        private const string leadSimilarAttributes = "fullname,address1_upszone,sic,address2_line1,estimatedamount_base,yomicompanyname,address1_latitude,address1_fax,address1_name,telephone2,importsequencenumber,yomifirstname,address2_telephone2,address2_upszone,address1_postalcode,salutation,revenue,revenue_base,createdby,donotsendmm,address1_line2,donotphone,address2_longitude,companyname,merged,address2_fax,yomimiddlename,fax,address1_line3,address1_city,address1_postofficebox,address1_telephone3,address1_telephone2,address1_telephone1,transactioncurrencyid,jobtitle,createdonbehalfby,preferredcontactmethodcode,address1_stateorprovince,subject,customerid,overriddencreatedon,address2_name,industrycode,leadsourcecode,estimatedvalue,address2_telephone3,yomilastname,address2_telephone1,pager,donotemail,donotpostalmail,modifiedonbehalfby,address1_county,modifiedby,description,address2_line3,address2_postalcode,firstname,address1_longitude,donotfax,donotbulkemail,createdon,address2_latitude,address2_city,telephone3,yomifullname,exchangerate,numberofemployees,middlename,estimatedclosedate,lastname,address2_line2,address2_country,mobilephone,address2_stateorprovince,address1_country,address2_postofficebox,campaignid,address2_county,telephone1,websiteurl,estimatedamount,modifiedon,address1_line1,emailaddress1,emailaddress2,emailaddress3";

        /// <summary>
        /// Local time at which SetLastPositiveResult last ran. MinValue means it has never run,
        /// which keeps HadRecentPositiveResult false until the first call.
        /// </summary>
        static DateTime _lastRun = DateTime.MinValue;
        /// <summary>
        /// Lock object for _lastRun, so concurrent plugin executions read and write the timestamp
        /// one at a time.
        /// </summary>
        static object _threadLock = new object();
        /// <summary>
        /// Ten-minute window used by HadRecentPositiveResult. Changing it changes how long a
        /// recorded positive result counts as recent.
        /// </summary>
        static readonly TimeSpan _cachePeriod = new TimeSpan(0, 10, 0);

        /// <summary>
        /// Cached UTC time of the last aging run. MinValue means nothing has been loaded yet, so
        /// the next HasAgingBeenProcessed call reads it through GetAgingLastProcessedOn.
        /// </summary>
        static DateTime _lastAgingProcessedOn = DateTime.MinValue;
        /// <summary>
        /// Lock object for _lastAgingProcessedOn, shared by the load-and-compare in
        /// HasAgingBeenProcessedInternal and the write in SetAgingProcessedInternal.
        /// </summary>
        static object _lockAgingProcessLock = new object();

        #region MessageUtils Section

        /// <summary>
        /// This method is used to retrieve the plugin type records for a type name.
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="pluginTypeName">type name of the plugin type</param>
        /// <returns>returns the plugin type entity collection</returns>
        public static EntityCollection GetPluginType(IOrganizationService service, string pluginTypeName)
        {
            // Queries one entity for two columns, keeping records whose second column equals
            // pluginTypeName. Several matching records are all returned, and no match gives an
            // empty collection, so callers must check the count.
            QueryExpression query = new QueryExpression(StringDecoder.ReadEncodedString(17236));
            query.ColumnSet.AddColumns(StringDecoder.ReadEncodedString(17257), StringDecoder.ReadEncodedString(17282));
            query.Criteria = new FilterExpression();
            // The name is compared as given, with a single equality condition and no other filter.
            query.Criteria.AddCondition(StringDecoder.ReadEncodedString(17282), ConditionOperator.Equal, new object[] { pluginTypeName });
            return service.RetrieveMultiple(query);
        }

        /// <summary>
        /// This method is used to retrieve the SdkMessage for a specific message.
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="message">name of the sdk message</param>
        /// <returns>return Sdkmessage Entity</returns>
        public static EntityCollection GetMessage(IOrganizationService service, string message)
        {
            // The name column is both returned and filtered on. CreateSteps uses the result only
            // when exactly one record comes back.
            QueryExpression query = new QueryExpression(StringDecoder.ReadEncodedString(17299));
            query.ColumnSet.AddColumns(StringDecoder.ReadEncodedString(17320), StringDecoder.ReadEncodedString(2064));
            query.Criteria = new FilterExpression();
            // A message name matching no record gives an empty collection, and CreateSteps then
            // skips that message without creating anything.
            query.Criteria.AddCondition(StringDecoder.ReadEncodedString(2064), ConditionOperator.Equal, new object[] { message });
            return service.RetrieveMultiple(query);
        }

        /// <summary>
        /// This method is used to retrieve the SdkmessageFilter for a specific message and entity.
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="messageGuid">Guid of the message</param>
        /// <param name="objectTypeCode">primary object type code of the filter</param>
        /// <returns>returns SdkmessageFilter Entity</returns>
        public static EntityCollection GetMessageFilter(IOrganizationService service, Guid messageGuid, string objectTypeCode)
        {
            // The two conditions are combined with And, the default of a new FilterExpression, so
            // a filter must match both the message and the object type key.
            QueryExpression query = new QueryExpression(StringDecoder.ReadEncodedString(17345));
            query.ColumnSet.AddColumns(StringDecoder.ReadEncodedString(17320), StringDecoder.ReadEncodedString(17378), StringDecoder.ReadEncodedString(17421));
            query.Criteria = new FilterExpression();
            // The message id is passed in its string form. The third returned column is the one
            // that GetMessageFilterId reads as the filter id.
            query.Criteria.AddCondition(StringDecoder.ReadEncodedString(17320), ConditionOperator.Equal, new object[] { messageGuid.ToString() });
            // objectTypeCode comes from the caller or from GetPrimaryObjectTypeName. An empty
            // string matches only filters whose column holds that same value.
            query.Criteria.AddCondition(StringDecoder.ReadEncodedString(17378), ConditionOperator.Equal, new object[] { objectTypeCode });
            return service.RetrieveMultiple(query);
        }

        /// <summary>
        /// This method is used to retrieve any particular type
        /// of SdkMessageProcessingStep for a message and entity.
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="messagefilterid">SdkMessageFilter of the SdkMessageProcessingStep</param>
        /// <param name="messageGuid">SdkMessage of the SdkMessageProcessingStep</param>
        /// <param name="pluginId">PluginType of the SdkMessageProcessingStep</param>
        /// <returns>returns the SdkMessageProcessingStep Entity</returns>
        public static EntityCollection GetSdkMessageProcessingStep(IOrganizationService service, Guid messagefilterid, Guid messageGuid, Guid pluginId)
        {
            // Finds steps that match a message, a plugin type and a message filter at once, with
            // all three ids passed as strings.
            QueryExpression query = new QueryExpression(StringDecoder.ReadEncodedString(17458));
            query.ColumnSet.AddColumns(StringDecoder.ReadEncodedString(17320), StringDecoder.ReadEncodedString(17257), StringDecoder.ReadEncodedString(14905), StringDecoder.ReadEncodedString(2064), StringDecoder.ReadEncodedString(17507));
            query.Criteria = new FilterExpression();
            query.Criteria.AddCondition(StringDecoder.ReadEncodedString(17320), ConditionOperator.Equal, new object[] { messageGuid.ToString() });
            query.Criteria.AddCondition(StringDecoder.ReadEncodedString(17257), ConditionOperator.Equal, new object[] { pluginId.ToString() });
            // The filter id takes part in the criteria but is not among the returned columns, so
            // callers cannot read it from the results.
            query.Criteria.AddCondition(StringDecoder.ReadEncodedString(17421), ConditionOperator.Equal, new object[] { messagefilterid.ToString() });
            return service.RetrieveMultiple(query);
        }

        /// <summary>
        /// This method is used to retrieve the SdkMessageProcessingStep entity for 
        /// a registered plugin,message and entityname combination.
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="pluginName">plugin name of the SdkMessageProcessingStep</param>
        /// <param name="entityLogicalName">entity logical name of the SdkMessageProcessingStep</param>
        /// <param name="messageName">plugin message like create,delete etc</param>
        /// <returns>returns the SdkMessageProcessingStep Entity</returns>
        public static EntityCollection getSdkMessageProcessingStep(IOrganizationService service, string pluginName, string entityLogicalName, string messageName)
        {
            // Finds steps by exact name, not by ids. The name is built from a fixed prefix, the
            // plugin name, a separator, the message, a second separator and the entity name.
            QueryExpression query = new QueryExpression(StringDecoder.ReadEncodedString(17458));
            query.ColumnSet.AddColumns(StringDecoder.ReadEncodedString(14905), StringDecoder.ReadEncodedString(17320), StringDecoder.ReadEncodedString(2064), StringDecoder.ReadEncodedString(17507));
            query.Criteria = new FilterExpression();
            // Only a record whose name equals this composed string matches.
            // RemoveStepsForOneEntity, RemoveAttributeFromSecureConfigAsEntityDeleted and
            // AddAttributeFromSecureConfigAsEntityCreated act only when exactly one record is
            // found, so two steps sharing a name leave both untouched.
            query.Criteria.AddCondition(StringDecoder.ReadEncodedString(2064), ConditionOperator.Equal, new object[] { StringDecoder.ReadEncodedString(17560) + pluginName + StringDecoder.ReadEncodedString(17653) + messageName + StringDecoder.ReadEncodedString(17658) + entityLogicalName });
            return service.RetrieveMultiple(query);
        }

        /// <summary>
        /// This method is used to create a new SdkMessageProcessingStep
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="mode">It can be 0 (Synchronous) or 1 (Aynchronous)</param>
        /// <param name="filteringattributes">It is a string containing 
        /// comma seperated attribute names.These are the attributes for which the plugin fires during Updates.</param>
        /// <param name="name">name of the SdkMessageProcessingStep</param>
        /// <param name="pluginId">plugintype guid</param>
        /// <param name="rank">rank of the SdkMessageProcessingStep</param>
        /// <param name="messageId">SdkMessage guid for the message you register this plugin for</param>
        /// <param name="stage">Represents execution stage of the SdkMessageProcessingStep.Values can be    
        /// 10 (Pre-validation), 20 (Pre-Operation), 40 (Post-Operation)</param>
        /// <param name="sdkMessageProcessingStepSecureConfigId">guid of the sdkmessageprocessingstepSecure data entity</param>
        /// <param name="messageFilterId">guid of the message filter.This is of the SdkMessageFilter data entity</param>
        /// <returns>return SdkMessageProcessingStep guid</returns>
        public static Guid CreateSDKMessageProcessingStep(IOrganizationService service, int mode,
            string filteringattributes, string name, Guid pluginId, int rank,
            Guid messageId, int stage,
            Guid sdkMessageProcessingStepSecureConfigId,
            Guid messageFilterId, string message)
        {
            // Builds the full step record in memory and creates it with a single Create call.
            // CreateSteps supplies rank 1, stage 40, and mode 1 or 0 from its async flags.
            Entity entity = new Entity(StringDecoder.ReadEncodedString(17458));
            // Two option columns are fixed at 0 and two managed flags are fixed at true and false,
            // whatever the arguments.
            entity[StringDecoder.ReadEncodedString(17667)] = new OptionSetValue(0);
            entity[StringDecoder.ReadEncodedString(17700)] = new BooleanManagedProperty(true);
            entity[StringDecoder.ReadEncodedString(17729)] = new BooleanManagedProperty(false);
            entity[StringDecoder.ReadEncodedString(17746)] = new OptionSetValue(mode);
            entity[StringDecoder.ReadEncodedString(2064)] = name;
            // The plugin type, message, message filter and secure configuration are all linked by
            // reference, so each of those records must already exist when Create runs.
            entity[StringDecoder.ReadEncodedString(17257)] = new EntityReference(StringDecoder.ReadEncodedString(17236), pluginId);
            // Rank is stored exactly as passed.
            entity[StringDecoder.ReadEncodedString(17755)] = rank;
            entity[StringDecoder.ReadEncodedString(17320)] = new EntityReference(StringDecoder.ReadEncodedString(17299), messageId);
            entity[StringDecoder.ReadEncodedString(17764)] = new OptionSetValue(stage);
            entity[StringDecoder.ReadEncodedString(17775)] = new OptionSetValue(0);
            entity[StringDecoder.ReadEncodedString(17421)] = new EntityReference(StringDecoder.ReadEncodedString(17345), messageFilterId);
            entity[StringDecoder.ReadEncodedString(14905)] = new EntityReference(StringDecoder.ReadEncodedString(17814), sdkMessageProcessingStepSecureConfigId);
            // Filtering attributes are written only when non-empty. CreateSteps passes null for
            // create steps, so that column stays unset on them.
            if (!string.IsNullOrEmpty(filteringattributes))
            {
                entity[StringDecoder.ReadEncodedString(17887)] = filteringattributes;
            }
            // Returns the id that the service assigns to the new step. CreateSteps uses it to
            // attach the update image.
            return service.Create(entity);
        }

        /// <summary>
        /// This method is used to create the SdkMessageProcessingStepImage entity
        /// The image created by this method will only contain attributes specified in the parameters.
        /// In other words,there would be no attribute called imagetype,entityid etc unless passed in this method.
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="name">name of the SdkMessageProcessingStepImage</param>
        /// <param name="messageProcessingStepId">guid of SdkMessageProcessingStep</param>
        /// <param name="entityAlias">alias name of the image</param>
        /// <param name="imageType">Image type can assume one of the following values: 
        /// PreImage(0), PostImage(1) or Both(2)
        /// </param>
        /// <param name="attributes">Required string containing comma seperated attribute names</param>
        /// <returns></returns>
        public static Guid CreateSdkMessageProcessingStepImage(IOrganizationService service, string name,
            Guid messageProcessingStepId, string entityAlias, int imageType, string attributes)
        {
            // Creates the image record from the arguments plus a managed flag set to true and one
            // column set to a fixed string. CreateSteps passes the image name as both name and
            // alias, and image type 0.
            Entity e = new Entity(StringDecoder.ReadEncodedString(17926));
            e[StringDecoder.ReadEncodedString(2064)] = name;
            // Links the image to its step by reference, so the step must already exist.
            e[StringDecoder.ReadEncodedString(17507)] = new EntityReference(StringDecoder.ReadEncodedString(17458), messageProcessingStepId);
            e[StringDecoder.ReadEncodedString(17985)] = entityAlias;
            e[StringDecoder.ReadEncodedString(17700)] = new BooleanManagedProperty(true);
            e[StringDecoder.ReadEncodedString(18008)] = new OptionSetValue(imageType);
            e[StringDecoder.ReadEncodedString(18027)] = StringDecoder.ReadEncodedString(45);
            // The attribute list is stored as given. An empty string from GetImageAttributes is
            // written unchanged.
            e[StringDecoder.ReadEncodedString(18066)] = attributes;
            return service.Create(e);
        }

        /// <summary>
        /// This is used for retrieving SdkMessageProcessingStepImage register with a SdkMessageProcessingStep 
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="sdkmessageprocessingStepId">guid of SdkMessageProcessingStep</param>
        /// <returns>returns the EntityCollection of SdkMessageProcessingStepImage</returns>
        public static EntityCollection GetSdkMessageProcessingStepImage(IOrganizationService service, Guid sdkmessageprocessingStepId)
        {
            // Returns every image linked to the step, with no filter on name.
            // RemoveStepsForOneEntity deletes each record it returns.
            QueryExpression query = new QueryExpression(StringDecoder.ReadEncodedString(17926));
            query.ColumnSet.AddColumns(StringDecoder.ReadEncodedString(18087), StringDecoder.ReadEncodedString(17507));
            query.Criteria = new FilterExpression();
            // The step id is compared in its string form against the step link column.
            query.Criteria.AddCondition(StringDecoder.ReadEncodedString(17507), ConditionOperator.Equal, new object[] { sdkmessageprocessingStepId.ToString() });
            return service.RetrieveMultiple(query);
        }

        /// <summary>
        /// This method creates the SDK Message Processing Step Secure Configuration.
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="secureconfig">string containing attributes and their values</param>
        /// <returns>returns Guid of  SDK Message Processing Step Secure Configuration entity</returns>
        public static Guid CreateStepConfiguration(IOrganizationService service, string secureconfig)
        {
            // Creates a new configuration record that holds the given string. CreateSteps calls
            // this once for each message it handles, so steps never share a configuration record.
            Entity entity = new Entity(StringDecoder.ReadEncodedString(17814));
            // The string is stored as passed; nothing here parses it or checks that it is valid
            // XML.
            entity[StringDecoder.ReadEncodedString(18150)] = secureconfig;
            return service.Create(entity);
        }

        /// <summary>
        /// This method will add one or more attribute to the secure configuration string of a sdkmessageprocessingstep
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="stepConfigurationID">Guid of  SDKMessageProcessingStep Secure Configuration entity</param>
        /// <param name="attributenamevalueCollection">List of key value pair where the first element is 
        /// the attributename and second is the attribute value</param>
        /// <returns>returns boolean.If true success else failure.</returns>
        public static bool AddAttributeToStepConfiguration(IOrganizationService service, Guid stepConfigurationID,
           List<KeyValuePair<string, string>> attributenamevalueCollection)
        {
            // Any exception from the retrieve, the XML parse or the update is caught and returned
            // as false, so callers see only a boolean and no cause.
            try
            {
                // Only the configuration column is requested, so the later Update writes back that
                // column alone, together with the record id.
                Entity entity = service.Retrieve(StringDecoder.ReadEncodedString(17814), stepConfigurationID,
                    new ColumnSet(StringDecoder.ReadEncodedString(18150)));
                if (entity == null) return false;
                // A column the service omits reads as null.
                object data = entity.GetAttributeValue<string>(StringDecoder.ReadEncodedString(18150));
                if (data == null)
                {
                    // With no stored string, the pairs first seed a new document through
                    // CreateSecureConfigurationString. They are then added again as the new child,
                    // so they appear twice in the saved text.
                    data = CreateSecureConfigurationString(attributenamevalueCollection);
                }
                string tempXMLString = data.ToString();
                XmlDocument xmlDoc = new XmlDocument();
                // LoadXml throws on malformed text, and the catch turns that into false without
                // changing the record.
                xmlDoc.LoadXml(tempXMLString);
                if (xmlDoc == null) return false;
                // One new element receives all pairs as attributes. SetNamedItem replaces an
                // attribute with the same name, so a repeated key keeps its last value.
                XmlElement e = xmlDoc.CreateElement(StringDecoder.ReadEncodedString(18175));
                foreach (KeyValuePair<string, string> item in attributenamevalueCollection)
                {
                    // The attribute is created with no namespace, using the key as its qualified
                    // name.
                    XmlNode node = xmlDoc.CreateNode(XmlNodeType.Attribute, item.Key, null);
                    node.Value = item.Value;
                    e.Attributes.SetNamedItem(node);
                    // Appending a node that is already a child moves it to the end, so the
                    // repeated call in each pass still leaves one new child. An empty collection
                    // appends nothing.
                    xmlDoc.DocumentElement.AppendChild(e);
                }

                // Only the root element's markup is kept, so an XML declaration or any node
                // outside the root is dropped.
                tempXMLString = xmlDoc.DocumentElement.OuterXml;

                entity[StringDecoder.ReadEncodedString(18150)] = tempXMLString;

                // Writes the reworked XML back onto the retrieved record.
                service.Update(entity);
                return true;
            }
            catch
            {
                // Any failure reaches this point, including a collection or document with no root
                // element.
                return false;
            }

        }

        /// <summary>
        /// This method returns the Plugin type entity name for  a particular Plugin enum
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public static string GetPluginTypeName(Plugin entity)
        {
            // Maps a Plugin value to a fixed plugin type name. None and PowerEmailDetail have no
            // case and return the empty string.
            string typename = string.Empty;
            switch (entity)
            {
                case Plugin.BaseCRM:
                    typename = StringDecoder.ReadEncodedString(18194);
                    break;
                case Plugin.Mailchimp:
                    typename = StringDecoder.ReadEncodedString(18301);
                    break;
                case Plugin.PowerShare:
                    typename = StringDecoder.ReadEncodedString(18412);
                    break;
                case Plugin.Survey:
                    typename = StringDecoder.ReadEncodedString(18525);
                    break;
                case Plugin.WebForm:
                    typename = StringDecoder.ReadEncodedString(18630);
                    break;
                case Plugin.WebTraffic:
                    typename = StringDecoder.ReadEncodedString(18737);
                    break;
                case Plugin.Email:
                    typename = StringDecoder.ReadEncodedString(18850);
                    break;
                default:
                    break;
            }
            // The empty default reaches callers unchanged, so a plugin type lookup with it matches
            // only a record stored under the empty name.
            return typename;
        }

        /// <summary>
        /// This method returns the SdkMessageProcessingStep name for a particular plugin and message
        /// </summary>
        /// <param name="entity">Plugin entity</param>
        /// <param name="entityLogicalname">entity logical name</param>
        /// <returns></returns>
        public static string GetStepNameForCreate(Plugin entity, string entityLogicalname)
        {
            // Appends the entity name to a fixed prefix chosen per plugin. PowerShare,
            // PowerEmailDetail and None leave the name empty, so no entity name is appended for
            // them.
            string stepname = string.Empty;
            switch (entity)
            {
                case Plugin.BaseCRM:
                    stepname = StringDecoder.ReadEncodedString(18953) + entityLogicalname;
                    break;
                case Plugin.Mailchimp:
                    stepname = StringDecoder.ReadEncodedString(19085) + entityLogicalname;
                    break;
                case Plugin.PowerShare:
                    // PowerShare has no create-step name here, although GetStepNameForUpdate gives
                    // it one.
                    break;
                case Plugin.Survey:
                    stepname = StringDecoder.ReadEncodedString(19221) + entityLogicalname;
                    break;
                case Plugin.WebForm:
                    stepname = StringDecoder.ReadEncodedString(19351) + entityLogicalname;
                    break;
                case Plugin.WebTraffic:
                    stepname = StringDecoder.ReadEncodedString(19483) + entityLogicalname;
                    break;
                case Plugin.Email:
                    stepname = StringDecoder.ReadEncodedString(19621) + entityLogicalname;
                    break;
                default:
                    break;
            }
            return stepname; 
        }

        /// <summary>
        /// This method returns the primaryobjecttypecode for the message filter used 
        /// for steps related to plugins specified in the parameters
        /// </summary>
        /// <param name="entity">Plugin entity</param>
        /// <param name="applyRuleTo">Apply Rule to value</param>
        /// <param name="scoreRule">Score Rule</param>
        /// <param name="service">IOrganizationService instance</param>
        /// <returns></returns>
        public static string GetPrimaryObjectTypeName(Plugin entity, ApplyRuleTo applyRuleTo, Rule scoreRule, IOrganizationService service)
        {
            // Picks the entity key used as a filter's object type when GetMessageFilterId looks up
            // a message filter. BaseCRM depends on the rule, and for FieldUpdated also on lead or
            // contact. Email and PowerEmailDetail depend on the rule, and every other combination
            // gives the empty string.
            string typename = string.Empty;
            switch (entity)
            {
                case Plugin.BaseCRM:
                    // For FieldUpdated with an ApplyRuleTo other than Lead or Contact, the result
                    // stays empty.
                    if (scoreRule.Equals(Rule.FieldUpdated))
                    {
                        if(applyRuleTo.Equals(ApplyRuleTo.Lead))
                           typename = StringDecoder.ReadEncodedString(73);
                        else if (applyRuleTo.Equals(ApplyRuleTo.Contact))
                           typename = StringDecoder.ReadEncodedString(58);
                    }
                    else if (scoreRule.Equals(Rule.NewCase))
                        typename = StringDecoder.ReadEncodedString(82);
                    else if (scoreRule.Equals(Rule.NewOpportunity))
                        typename = StringDecoder.ReadEncodedString(99);
                    break;
                // Mailchimp, PowerShare, Survey, WebForm and WebTraffic each return one fixed key,
                // whatever the rule and ApplyRuleTo.
                case Plugin.Mailchimp:
                    typename = StringDecoder.ReadEncodedString(4534);
                    break;
                case Plugin.PowerShare:
                    typename = StringDecoder.ReadEncodedString(5322);
                    break;
                case Plugin.Survey:
                    typename = StringDecoder.ReadEncodedString(14870);
                    break;
                case Plugin.WebForm:
                    typename = StringDecoder.ReadEncodedString(14802);
                    break;
                case Plugin.WebTraffic:
                    typename = StringDecoder.ReadEncodedString(14843);
                    break;
                case Plugin.Email:
                    // Email rules split into an open key and a click-through key, and any other
                    // rule under Email stays empty.
                    if (scoreRule.Equals(Rule.EmailOpened) || (scoreRule.Equals(Rule.SpecificEmailOpened)))
                        typename = StringDecoder.ReadEncodedString(2223);
                    else if (scoreRule.Equals(Rule.ClickThrough) || (scoreRule.Equals(Rule.SpecificClickThrough)))
                        typename = StringDecoder.ReadEncodedString(2659);
                    break;
                case Plugin.PowerEmailDetail:
                    // PowerEmailDetail maps only the two open rules, so click-through rules return
                    // empty here.
                    if (scoreRule.Equals(Rule.EmailOpened) || (scoreRule.Equals(Rule.SpecificEmailOpened)))
                        typename = StringDecoder.ReadEncodedString(2234);
                    break;
                default:
                    break;
            }
            return typename;
        }
        #endregion

        /// <summary>
        /// This method returns the Plugin Enum entity for a rule.
        /// </summary>
        /// <param name="rule"></param>
        /// <returns></returns>
        public static Plugin GetEntityFromRuleTypeCode(Rule rule)
        {
            // Groups rules by the plugin that handles them. An unlisted rule returns Plugin.None,
            // which every dispatcher in this class ignores through its default case.
            Plugin entity = Plugin.None;
            switch (rule)
            {
                case Rule.SubmittedWebForm:
                case Rule.SubmittedSpecificWebForm:
                case Rule.WFFilledInSpecificField:
                    entity = Plugin.WebForm;
                    break;
                // The four rules with the MC prefix all map to Mailchimp, apart from the Email
                // group further down.
                case Rule.MCEmailOpened:
                case Rule.MCSpecificEMailOpened:
                case Rule.MCClickThrough:
                case Rule.MCSpecificClickThrough:
                    entity = Plugin.Mailchimp;
                    break;
                case Rule.PageVisit:
                case Rule.SpecificPageVisit:
                case Rule.MultiplePagesInASession:
                case Rule.TimeOnPage:
                    entity = Plugin.WebTraffic;
                    break;
                case Rule.SubmittedSurvey:
                case Rule.SubmittedSpecificSurvey:
                case Rule.SubmittedSpecificSurveyQuestion:
                    entity = Plugin.Survey;
                    break;
                case Rule.OpenedBundle:
                case Rule.OpenedSpecificBundle:
                case Rule.OpenedDocument:
                case Rule.OpenedSpecificDocument:
                    entity = Plugin.PowerShare;
                    break;
                case Rule.FieldUpdated:
                case Rule.NewCase:
                case Rule.NewOpportunity:
                    entity = Plugin.BaseCRM;
                    break;
                // Only these four rules map to Email. No rule maps to PowerEmailDetail, which the
                // Email create path uses directly.
                case Rule.EmailOpened:
                case Rule.SpecificEmailOpened:
                case Rule.ClickThrough:
                case Rule.SpecificClickThrough:
                    entity = Plugin.Email;
                    break;
                default:
                    break;
            }
            return entity;
        }

        /// <summary>
        /// This method returns the SdkMessageProcessingStep name for a particular plugin and message
        /// </summary>
        /// <param name="entity">Plugin entity</param>
        /// <param name="entityLogicalname">entity logical name</param>
        /// <returns></returns>
        public static string GetStepNameForUpdate(Plugin entity, string entityLogicalname)
        {
            // Appends the entity name to a fixed prefix chosen per plugin. Unlike
            // GetStepNameForCreate, PowerShare has a name here. Email and PowerEmailDetail share
            // one prefix, so their names differ only by the entity appended.
            string stepname = string.Empty;
            switch (entity)
            {
                case Plugin.BaseCRM:
                    stepname = StringDecoder.ReadEncodedString(19748) + entityLogicalname;
                    break;
                case Plugin.Mailchimp:
                    stepname = StringDecoder.ReadEncodedString(19880) + entityLogicalname;
                    break;
                case Plugin.PowerShare:
                    stepname = StringDecoder.ReadEncodedString(20016) + entityLogicalname;
                    break;
                case Plugin.Survey:
                    stepname = StringDecoder.ReadEncodedString(20154) + entityLogicalname;
                    break;
                case Plugin.WebForm:
                    stepname = StringDecoder.ReadEncodedString(20284) + entityLogicalname;
                    break;
                case Plugin.WebTraffic:
                    stepname = StringDecoder.ReadEncodedString(20416) + entityLogicalname;
                    break;
                case Plugin.Email:
                    stepname = StringDecoder.ReadEncodedString(20554) + entityLogicalname;
                    break;
                // Same prefix as Email. A step for this plugin differs from an Email step only
                // through the entity name passed in.
                case Plugin.PowerEmailDetail:
                    stepname = StringDecoder.ReadEncodedString(20554) + entityLogicalname;
                    break;
                default:
                    break;
            }
            return stepname; 
        }

        /// <summary>
        /// This method retrieves all the attribute of a  logicalname which are valid for advance find and customizable
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="entityLogicalname">logicalname of the entity</param>
        /// <returns>returns comma seperated string of all attributes</returns>
        private static string GetCommaSeperatedAttributesForStepFilteringAttributes(IOrganizationService service, string entityLogicalname)
        {
            // Asks the metadata service for the entity's attributes and keeps those that are
            // usable in Advanced Find, customizable, and not of the excluded system types. Lead
            // and contact use the result both as the update filtering attributes and as the image
            // attribute list.
            string attributelist = string.Empty;

            // Only attribute metadata is requested, which is all the loop reads.
            RetrieveEntityRequest request = new RetrieveEntityRequest()
            {
                EntityFilters = EntityFilters.Attributes,
                LogicalName = entityLogicalname
            };

            // Execute throws for an unknown entity name. Nothing here catches it, so the caller's
            // whole operation fails.
            RetrieveEntityResponse response = (RetrieveEntityResponse)service.Execute(request);

            // A response without metadata or attributes gives an empty list.
            if ((response != null) && (response.EntityMetadata != null) && (response.EntityMetadata.Attributes != null))
            {
                foreach (AttributeMetadata attmd in response.EntityMetadata.Attributes)
                {
                    // Reads the flag held in each managed property. Attributes that fail either
                    // check are skipped.
                    if (!attmd.IsValidForAdvancedFind.Value)
                        continue;
                    if (!attmd.IsCustomizable.Value)
                        continue;
                    // Attributes without a type code are never added, because the append sits
                    // inside this branch.
                    if (attmd.AttributeType.HasValue)
                    {
                        AttributeTypeCode typecode = attmd.AttributeType.Value;
                        switch (typecode)
                        {
                            // For these types, continue leaves the inner switch and moves the
                            // foreach on to the next attribute, so the name is never appended.
                            case AttributeTypeCode.CalendarRules:
                            case AttributeTypeCode.ManagedProperty:
                            case AttributeTypeCode.EntityName:
                            case AttributeTypeCode.Owner:
                            case AttributeTypeCode.PartyList:
                            case AttributeTypeCode.Uniqueidentifier:
                            case AttributeTypeCode.State:
                            case AttributeTypeCode.Status:
                            case AttributeTypeCode.BigInt:
                                continue;
                            default:
                                break;
                        }
                        if(attmd != null && attmd.LogicalName != null)
                        {
                        // Each name goes in front of the existing text, followed by a separator,
                        // so the list comes out in reverse metadata order. For metadata order a
                        // then b, the string becomes b, separator, a, separator before the trim.
                        attributelist = attmd.LogicalName + StringDecoder.ReadEncodedString(20681) + attributelist;
                        }
                    }
                }
            }


            if (!string.IsNullOrWhiteSpace(attributelist))
            {
                // TrimEnd removes only trailing comma characters.
                attributelist = attributelist.TrimEnd(new char[] { ',' });
            }
            // Returns the empty string when no attribute qualifies.
            return attributelist;
        }

        /// <summary>
        /// This method retrieves the stepfilteringattributes string for a message.
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="entity">Plugin entity</param>
        /// <param name="applyRuleToTypeCode">Apply this Rule To entity</param>
        /// <returns></returns>
        public static string GetUpdateStepFilteringAttributes(IOrganizationService service,
            Plugin entity, ApplyRuleTo applyRuleToTypeCode)
        {
            // Gives the filtering attributes for the update steps that CreateSteps creates. Lead
            // and contact lists come from metadata at call time, and the other plugins use fixed
            // strings, with WebForm and Mailchimp sharing one.
            string stepfilteringattributes = string.Empty;

            switch (entity)
            {
                case Plugin.BaseCRM:
                    // An ApplyRuleTo other than Contact or Lead leaves BaseCRM with an empty
                    // string, and CreateSDKMessageProcessingStep then writes no filtering
                    // attributes.
                    if (applyRuleToTypeCode.Equals(ApplyRuleTo.Contact))
                        stepfilteringattributes = GetCommaSeperatedAttributesForStepFilteringAttributes(service, StringDecoder.ReadEncodedString(58));
                    else if (applyRuleToTypeCode.Equals(ApplyRuleTo.Lead))
                        stepfilteringattributes = GetCommaSeperatedAttributesForStepFilteringAttributes(service, StringDecoder.ReadEncodedString(73));
                    break;
                case Plugin.Mailchimp:
                    stepfilteringattributes = StringDecoder.ReadEncodedString(2369);
                    break;
                case Plugin.PowerShare:
                    stepfilteringattributes = StringDecoder.ReadEncodedString(5495);
                    break;
                case Plugin.Survey:
                    stepfilteringattributes = StringDecoder.ReadEncodedString(20684);
                    break;
                case Plugin.WebForm:
                    stepfilteringattributes = StringDecoder.ReadEncodedString(2369);
                    break;
                case Plugin.WebTraffic:
                    stepfilteringattributes = StringDecoder.ReadEncodedString(20721);
                    break;
                case Plugin.Email:
                    // Email picks one of two fixed lists by the version string. When the test
                    // fails, Email gets the same list as PowerEmailDetail.
                    string version = GetBaseCrmVersion(service);
                    string[] values = version.Split('.');
                    // Split must yield at least four dot-separated parts for values[3]. An empty
                    // version string yields a single part, and the version check fails.
                    if (values[0] != StringDecoder.ReadEncodedString(2211) && values.Length > 3 && values[3] == StringDecoder.ReadEncodedString(2214))
                        stepfilteringattributes = StringDecoder.ReadEncodedString(2506);
                    else
                        stepfilteringattributes = StringDecoder.ReadEncodedString(2404);
                    break;
                case Plugin.PowerEmailDetail:
                    stepfilteringattributes = StringDecoder.ReadEncodedString(2404);
                    break;
                default:
                    break;
            }
            // None and unlisted values return the empty string.
            return stepfilteringattributes;
        }

        /// <summary>
        /// This method retrieves the image attributes to be registed for a message.
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="entity">Plugin entity</param>
        /// <param name="applyRuleTo">Apply this Rule To entity</param>
        /// <returns></returns>
        public static string GetImageAttributes(IOrganizationService service,
            Plugin entity, ApplyRuleTo applyRuleTo)
        {
            // Gives the image attribute list for update steps, used by CreateSteps and by
            // UpdateStepSecureConfiguration. Lead and contact read metadata, Email branches on the
            // version, and the other plugins use fixed lists.
            string imageattributes = string.Empty;
            switch (entity)
            {
                case Plugin.BaseCRM:
                    // Uses the same metadata list as the lead and contact filtering attributes, so
                    // the image holds every attribute that can trigger the step.
                    if (applyRuleTo == ApplyRuleTo.Contact)
                        imageattributes = GetCommaSeperatedAttributesForStepFilteringAttributes(service, StringDecoder.ReadEncodedString(58));
                    else if (applyRuleTo == ApplyRuleTo.Lead)
                        imageattributes = GetCommaSeperatedAttributesForStepFilteringAttributes(service, StringDecoder.ReadEncodedString(73));
                    break;
                case Plugin.Mailchimp:
                    imageattributes = StringDecoder.ReadEncodedString(20836);
                    break;
                case Plugin.PowerShare:
                    imageattributes = StringDecoder.ReadEncodedString(20917);
                    break;
                case Plugin.Survey:
                    imageattributes = StringDecoder.ReadEncodedString(21010);
                    break;
                case Plugin.WebForm:
                    imageattributes = StringDecoder.ReadEncodedString(21107);
                    break;
                case Plugin.WebTraffic:
                    imageattributes = StringDecoder.ReadEncodedString(21168);
                    break;
                case Plugin.Email:
                    // Same four-part version test as the filtering attributes. Here the failing
                    // branch gives a list that differs from the PowerEmailDetail one.
                    string version = GetBaseCrmVersion(service);
                    string[] values = version.Split('.');
                    if (values[0] != StringDecoder.ReadEncodedString(2211) && values.Length > 3 && values[3] == StringDecoder.ReadEncodedString(2214))
                        imageattributes = StringDecoder.ReadEncodedString(21304);
                    else
                        imageattributes = StringDecoder.ReadEncodedString(21438);
                    break;
                case Plugin.PowerEmailDetail:
                    imageattributes = StringDecoder.ReadEncodedString(21523);
                    break;
                default:
                    break;
            }
            // None and unlisted values give the empty string, which
            // CreateSdkMessageProcessingStepImage would store as is.
            return imageattributes;
        }

        /// <summary>
        /// This method retirieves the image name
        /// </summary>
        /// <param name="entity">Plugin entity</param>
        /// <returns></returns>
        public static string GetImageNameForUpdate(Plugin entity)
        {
            // Gives the image name for a plugin's update step. GetSdkMessageProcessingStepImage
            // filters images by this name, so it must equal the name used when CreateSteps created
            // the image.
            string imagename = string.Empty;
            switch (entity)
            {
                case Plugin.BaseCRM:
                    imagename = StringDecoder.ReadEncodedString(373);
                    break;
                case Plugin.Mailchimp:
                    // Mailchimp has no image name. Its only step is a create step, which gets no
                    // image.
                    imagename = "";
                    break;
                case Plugin.PowerShare:
                    imagename = StringDecoder.ReadEncodedString(5446);
                    break;
                case Plugin.Survey:
                    imagename = StringDecoder.ReadEncodedString(15054);
                    break;
                case Plugin.WebForm:
                    imagename = StringDecoder.ReadEncodedString(21622);
                    break;
                case Plugin.WebTraffic:
                    imagename = StringDecoder.ReadEncodedString(21665);
                    break;

                case Plugin.Email:
                    imagename = StringDecoder.ReadEncodedString(2467);
                    break;
                case Plugin.PowerEmailDetail:
                    imagename = StringDecoder.ReadEncodedString(21714);
                    break;
                default:
                    break;
            }
            return imagename;
        }

        /// <summary>
        /// This method returns entity logical name for a entity,apply rule to value and Rule value specified.
        /// This is particularly used during creation of steps.
        /// </summary>
        /// <param name="entity">Plugin entity</param>
        /// <param name="applyRuleTo">Apply rule to value</param>
        /// <param name="rule">Score Rule value</param>
        /// <param name="service">IOrganizationService instance</param>
        /// <returns></returns>
        public static string GetEntityLogicalNameForStepCreate(Plugin entity, ApplyRuleTo applyRuleTo, Rule rule, IOrganizationService service)
        {
            // Gives the entity key used to name create steps. It matches GetPrimaryObjectTypeName
            // in every case except PowerShare, which returns empty here. GetStepNameForCreate also
            // returns empty for PowerShare.
            string stepname = string.Empty;
            switch (entity)
            {
                case Plugin.BaseCRM:
                    // For BaseCRM the rule decides the key: FieldUpdated goes by lead or contact,
                    // and NewCase and NewOpportunity each have their own key.
                    if (rule.Equals(Rule.FieldUpdated))
                    {
                        if (applyRuleTo.Equals(ApplyRuleTo.Lead))
                            stepname = StringDecoder.ReadEncodedString(73);
                        else if (applyRuleTo.Equals(ApplyRuleTo.Contact))
                            stepname = StringDecoder.ReadEncodedString(58);
                    }
                    else if (rule.Equals(Rule.NewCase))
                        stepname = StringDecoder.ReadEncodedString(82);
                    else if (rule.Equals(Rule.NewOpportunity))
                        stepname = StringDecoder.ReadEncodedString(99);
                    break;
                case Plugin.Mailchimp:
                    stepname = StringDecoder.ReadEncodedString(4534);
                    break;
                case Plugin.PowerShare:
                    break;
                case Plugin.Survey:
                    stepname = StringDecoder.ReadEncodedString(14870);
                    break;
                case Plugin.WebForm:
                    stepname = StringDecoder.ReadEncodedString(14802);
                    break;
                case Plugin.WebTraffic:
                    stepname = StringDecoder.ReadEncodedString(14843);
                    break;
                case Plugin.Email:
                    if (rule.Equals(Rule.EmailOpened) || (rule.Equals(Rule.SpecificEmailOpened)))
                        stepname = StringDecoder.ReadEncodedString(2223);
                    else if (rule.Equals(Rule.ClickThrough) || (rule.Equals(Rule.SpecificClickThrough)))
                        stepname = StringDecoder.ReadEncodedString(2659);
                    break;
                case Plugin.PowerEmailDetail:
                    if (rule.Equals(Rule.EmailOpened) || (rule.Equals(Rule.SpecificEmailOpened)))
                        stepname = StringDecoder.ReadEncodedString(2234);
                    break;
                default:
                    break;
            }
            return stepname; 
        }

        /// <summary>
        /// This method returns entity logical name of any entity,applyRuleTo(contact or lead)
        /// and rule(score rule type).Particularly used during update of steps
        /// </summary>
        /// <param name="entity">Plugin entity</param>
        /// <param name="applyRuleTo">Apply rule to value</param>
        /// <param name="rule">Score Rule value</param>
        /// <param name="service">IOrganizationService instance</param>
        /// <returns></returns>
        public static string GetEntityLogicalNameForStepUpdate(Plugin entity, ApplyRuleTo applyRuleTo, Rule rule,IOrganizationService service)
        {
            // Gives the entity key used to name update steps. BaseCRM ignores the rule here and
            // picks only by lead or contact, so NewCase and NewOpportunity also map to the lead or
            // contact key.
            string stepname = string.Empty;
            switch (entity)
            {
                case Plugin.BaseCRM:
                    if (applyRuleTo.Equals(ApplyRuleTo.Lead))
                        stepname = StringDecoder.ReadEncodedString(73);
                    else if (applyRuleTo.Equals(ApplyRuleTo.Contact))
                        stepname = StringDecoder.ReadEncodedString(58);
                    break;
                case Plugin.Mailchimp:
                    stepname = StringDecoder.ReadEncodedString(4534);
                    break;
                case Plugin.PowerShare:
                    // Unlike the create-time mapping, PowerShare returns a key here, the same one
                    // GetPrimaryObjectTypeName returns for it.
                    stepname = StringDecoder.ReadEncodedString(5322);
                    break;
                case Plugin.Survey:
                    stepname = StringDecoder.ReadEncodedString(14870);
                    break;
                case Plugin.WebForm:
                    stepname = StringDecoder.ReadEncodedString(14802);
                    break;
                case Plugin.WebTraffic:
                    stepname = StringDecoder.ReadEncodedString(14843);
                    break;
                case Plugin.Email:
                    if (rule.Equals(Rule.EmailOpened) || (rule.Equals(Rule.SpecificEmailOpened)))
                        stepname = StringDecoder.ReadEncodedString(2223);
                    else if (rule.Equals(Rule.ClickThrough) || (rule.Equals(Rule.SpecificClickThrough)))
                        stepname = StringDecoder.ReadEncodedString(2659);
                    break;
                case Plugin.PowerEmailDetail:
                    if (rule.Equals(Rule.EmailOpened) || (rule.Equals(Rule.SpecificEmailOpened)))
                        stepname = StringDecoder.ReadEncodedString(2234);
                    break;
                default:
                    break;
            }
            return stepname; 
        }

        /// <summary>
        /// This method  returns equivalent plugin's name for a rule.
        /// </summary>
        /// <param name="rule">a value of enum Rule seprated into Entity Forms Rule,Score Rule and Web Analytics.</param>
        /// <returns></returns>
        public static string GetPluginName(Rule rule)
        {
            // Uses the same rule grouping as GetEntityFromRuleTypeCode but returns a fixed plugin
            // name string. An unlisted rule gives the empty string.
            string pluginname = string.Empty;
            switch (rule)
            {
                case Rule.SubmittedWebForm:
                case Rule.SubmittedSpecificWebForm:
                case Rule.WFFilledInSpecificField:
                    pluginname = StringDecoder.ReadEncodedString(13923);
                    break;
                case Rule.MCEmailOpened:
                case Rule.MCSpecificEMailOpened:
                case Rule.MCClickThrough:
                case Rule.MCSpecificClickThrough:
                    pluginname = StringDecoder.ReadEncodedString(21775);
                    break;
                case Rule.PageVisit:
                case Rule.SpecificPageVisit:
                case Rule.MultiplePagesInASession:
                case Rule.TimeOnPage:
                    pluginname = StringDecoder.ReadEncodedString(13902);
                    break;
                case Rule.SubmittedSurvey:
                case Rule.SubmittedSpecificSurvey:
                case Rule.SubmittedSpecificSurveyQuestion:
                    pluginname = StringDecoder.ReadEncodedString(13859);
                    break;
                case Rule.OpenedBundle:
                case Rule.OpenedSpecificBundle:
                case Rule.OpenedDocument:
                case Rule.OpenedSpecificDocument:
                    pluginname = StringDecoder.ReadEncodedString(13838);
                    break;
                case Rule.FieldUpdated:
                case Rule.NewCase:
                case Rule.NewOpportunity:
                    pluginname = StringDecoder.ReadEncodedString(21794);
                    break;
                case Rule.EmailOpened:
                case Rule.SpecificEmailOpened:
                case Rule.ClickThrough:
                case Rule.SpecificClickThrough:
                    pluginname = StringDecoder.ReadEncodedString(13891);
                    break;
                default:
                    break;
            }
            return pluginname;
        }

        /// <summary>
        ///  This method is used to get entity logical name for a rule value.
        /// </summary>
        /// <param name="rule">rule is a enum of multiple values of category EntityForms,Score Rule and Web Analytics</param>
        /// <param name="applyRuleTo">applyRuleTo indicates towards lead or contact entity.</param>
        /// <param name="service">IOrganizationService instance</param>
        /// <returns>returns entity name</returns>
        public static string GetEntityLogicalNameForRuleValue(Rule rule, ApplyRuleTo applyRuleTo,IOrganizationService service)
        {
            // Maps a rule to the entity key that its records are kept under. Every non-empty key
            // this can return has a branch in GetRuleValuesForAnEntity.
            string entityname = string.Empty;
            switch (rule)
            {
                case Rule.SubmittedWebForm:
                case Rule.SubmittedSpecificWebForm:
                case Rule.WFFilledInSpecificField:
                    entityname = StringDecoder.ReadEncodedString(21809);
                    break;
                case Rule.MCEmailOpened:
                case Rule.MCSpecificEMailOpened:
                case Rule.MCClickThrough:
                case Rule.MCSpecificClickThrough:
                    entityname = StringDecoder.ReadEncodedString(21834);
                    break;
                case Rule.PageVisit:
                case Rule.SpecificPageVisit:
                case Rule.MultiplePagesInASession:
                case Rule.TimeOnPage:
                    entityname = StringDecoder.ReadEncodedString(14843);
                    break;
                case Rule.SubmittedSurvey:
                case Rule.SubmittedSpecificSurvey:
                case Rule.SubmittedSpecificSurveyQuestion:
                    entityname = StringDecoder.ReadEncodedString(21875);
                    break;
                case Rule.OpenedBundle:
                case Rule.OpenedSpecificBundle:
                case Rule.OpenedDocument:
                case Rule.OpenedSpecificDocument:
                    entityname = StringDecoder.ReadEncodedString(5687);
                    break;
                case Rule.FieldUpdated:
                    // FieldUpdated is the only rule whose key depends on ApplyRuleTo. Any value
                    // other than Lead or Contact leaves it empty.
                    if (applyRuleTo.Equals(ApplyRuleTo.Lead))
                        entityname = StringDecoder.ReadEncodedString(73);
                    else if (applyRuleTo.Equals(ApplyRuleTo.Contact))
                        entityname = StringDecoder.ReadEncodedString(58);
                    break;
                case Rule.NewCase:
                    entityname = StringDecoder.ReadEncodedString(82);
                    break;
                case Rule.NewOpportunity:
                    entityname = StringDecoder.ReadEncodedString(99);
                    break;
                case Rule.EmailOpened:
                case Rule.SpecificEmailOpened:
                    // The open rules consult GetBaseCrmVersion and switch between two entity keys.
                    // The click-through rules do not depend on the version.
                    string version = GetBaseCrmVersion(service);
                    string[] values = version.Split('.');
                    if (values[0] != StringDecoder.ReadEncodedString(2211) && values.Length > 3 && values[3] == StringDecoder.ReadEncodedString(2214))
                        entityname = StringDecoder.ReadEncodedString(2234);
                    else
                        entityname = StringDecoder.ReadEncodedString(2223);
                    break;
                case Rule.ClickThrough:
                case Rule.SpecificClickThrough:
                    entityname = StringDecoder.ReadEncodedString(2659);
                    break;
                default:
                    break;
            }
            return entityname;
        }

        /// <summary>
        /// This method is used to remove an attribute from the secure configuration string for
        /// a SdkMessageProcessingStepSecureConfig entity
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="stepConfigurationID">Guid of SdkMessageProcessingStepSecureConfig entity</param>
        /// <param name="entityGuid">guid of the destned entity,rulevalueentity i.e formid,surveyid etc</param>
        /// <param name="entityIdAttributeName">This is logicalname of entity in the xml tag</param>
        /// <returns>status message of the operation</returns>
        public static string RemoveAttributeFromStepConfiguration(IOrganizationService service, Guid stepConfigurationID, Guid entityGuid, string entityIdAttributeName)
        {
            // Returns one fixed status string when the record, its stored value or its root
            // element is missing, and another after a successful update.
            Entity entity = service.Retrieve(StringDecoder.ReadEncodedString(17814), stepConfigurationID,
                new ColumnSet(StringDecoder.ReadEncodedString(18150)));
            if (entity == null) { return StringDecoder.ReadEncodedString(21918); }
            // A stored value that is not a string reads as null here, and the method returns the
            // failure status without parsing anything.
            object data = entity.GetAttributeValue<string>(StringDecoder.ReadEncodedString(18150));
            if (data == null) { return StringDecoder.ReadEncodedString(21918); }
            string tempXMLString = entity.Attributes[StringDecoder.ReadEncodedString(18150)].ToString();
            XmlDocument xmlDoc = new XmlDocument();
            // LoadXml throws on malformed text. Nothing here catches it, unlike the add methods.
            xmlDoc.LoadXml(tempXMLString);
            if (xmlDoc != null && xmlDoc.DocumentElement != null)
            {
                // Each child element whose attribute named by entityIdAttributeName equals
                // entityGuid.ToString() is removed. The comparison is ordinal and case-sensitive
                // against the default lowercase hyphenated form, so an id stored in uppercase does
                // not match.
                foreach (XmlElement e in xmlDoc.DocumentElement.ChildNodes)
                {
                    if (e.Attributes[entityIdAttributeName] != null)
                    {
                        if (e.Attributes[entityIdAttributeName].Value == entityGuid.ToString())
                        {
                            xmlDoc.DocumentElement.RemoveChild(e);
                        }
                    }
                }
                // The record is updated even when no child matched, which rewrites the same
                // markup.
                tempXMLString = xmlDoc.DocumentElement.OuterXml;
                entity[StringDecoder.ReadEncodedString(18150)] = tempXMLString;
                service.Update(entity);
                // Returns the success status once the update call has returned.
                return StringDecoder.ReadEncodedString(21929);
            }
            else
            {
                return StringDecoder.ReadEncodedString(21918);
            }

        }

        /// <summary>
        /// Method used to check the presence of entity in the current crm org.
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="entityLogicalName">Logical name of the entity</param>
        /// <returns></returns>
        public static bool CheckIfEntityExists(IOrganizationService service, string entityLogicalName)
        {
            // Treats any exception from the metadata request as absence, so a permission or
            // connection failure also returns false.
            bool entityExists = false;
            try
            {
                // EntityFilters.All asks for the complete metadata, although only the success or
                // failure of the call decides the result.
                RetrieveEntityRequest request = new RetrieveEntityRequest()
                {
                    EntityFilters = EntityFilters.All,
                    LogicalName = entityLogicalName,
                };

                RetrieveEntityResponse response = (RetrieveEntityResponse)service.Execute(request);
                EntityMetadata entityMetadata = response.EntityMetadata;
                // Reached only when Execute and the cast both succeed.
                entityExists = true;
            }
            catch
            {
            }
            return entityExists;
        }

        /// <summary>
        /// Method used to retrieve score entity records for 
        /// an entity 
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="rulevalues">Array of string values containing rule values from
        /// score entity</param>
        /// <param name="applyRuleToTypeCode">This int specifies towards lead and contact</param>
        /// <returns>returns score entity collection</returns>
        public static EntityCollection RetrieveRulesForEntityBaseCRM(IOrganizationService service, string[] rulevalues, int applyRuleToTypeCode)
        {
            // Returns one column of the rule records whose rule value is in rulevalues, whose
            // apply-to value equals applyRuleToTypeCode, and whose further option column equals 0.
            QueryExpression query = new QueryExpression(StringDecoder.ReadEncodedString(12910));
            query.ColumnSet.AddColumns(StringDecoder.ReadEncodedString(1042));
            query.Criteria = new FilterExpression();
            query.Criteria.FilterOperator = LogicalOperator.And;
            // The whole array is passed to the In condition, so the rule values from
            // GetRuleValuesForAnEntity can be used directly.
            query.Criteria.AddCondition(StringDecoder.ReadEncodedString(1085), ConditionOperator.In, rulevalues);
            query.Criteria.AddCondition(StringDecoder.ReadEncodedString(1188), ConditionOperator.Equal, new object[] { applyRuleToTypeCode });
            // The And operator set above requires all three conditions at once.
            query.Criteria.AddCondition(StringDecoder.ReadEncodedString(13016), ConditionOperator.Equal, new object[] { 0 });
            return service.RetrieveMultiple(query);
        }

        /// <summary>
        /// Thie methods fetches all active records for powerscore entity based
        /// on the active rule values
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="rulevalues">Array of string values containing rule values from
        /// score entity</param>
        /// <returns>returns score entity collection</returns>
        public static EntityCollection RetrieveRulesForEntity(IOrganizationService service, string[] rulevalues)
        {
            // Same query as RetrieveRulesForEntityBaseCRM without the apply-to condition, so rules
            // for both lead and contact come back.
            QueryExpression query = new QueryExpression(StringDecoder.ReadEncodedString(12910));
            query.ColumnSet.AddColumns(StringDecoder.ReadEncodedString(1042));
            query.Criteria = new FilterExpression();
            query.Criteria.AddCondition(StringDecoder.ReadEncodedString(1085), ConditionOperator.In, rulevalues);
            query.Criteria.AddCondition(StringDecoder.ReadEncodedString(13016), ConditionOperator.Equal, new object[] { 0 });
            return service.RetrieveMultiple(query);
        }

        /// <summary>
        /// This method retrieves the rule values as an array of string.
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="entityLogicalname">entity name in string</param>
        /// <returns></returns>
        public static string[] GetRuleValuesForAnEntity(IOrganizationService service,string entityLogicalname)
        {
            // Returns null for any name not listed here, so callers must check the result before
            // passing it to the rule queries.
            string[] rulevalues = null;
            if (entityLogicalname == StringDecoder.ReadEncodedString(21809))
            {
                rulevalues = new string[] { StringDecoder.ReadEncodedString(2211), StringDecoder.ReadEncodedString(21938), StringDecoder.ReadEncodedString(21941) };
            }
            else if (entityLogicalname == StringDecoder.ReadEncodedString(21834))
            {
                rulevalues = new string[] { StringDecoder.ReadEncodedString(21944), StringDecoder.ReadEncodedString(21947), StringDecoder.ReadEncodedString(21950), StringDecoder.ReadEncodedString(21953) };
            }
            else if (entityLogicalname == StringDecoder.ReadEncodedString(14843))
            {
                rulevalues = new string[] { StringDecoder.ReadEncodedString(21956), StringDecoder.ReadEncodedString(21959), StringDecoder.ReadEncodedString(21962), StringDecoder.ReadEncodedString(21967) };
            }
            else if (entityLogicalname == StringDecoder.ReadEncodedString(21875))
            {
                rulevalues = new string[] { StringDecoder.ReadEncodedString(21972), StringDecoder.ReadEncodedString(21977), StringDecoder.ReadEncodedString(21982) };
            }
            else if (entityLogicalname == StringDecoder.ReadEncodedString(5687))
            {
                rulevalues = new string[] { StringDecoder.ReadEncodedString(21987), StringDecoder.ReadEncodedString(21992), StringDecoder.ReadEncodedString(21997), StringDecoder.ReadEncodedString(22002) };
            }
            else if (entityLogicalname == StringDecoder.ReadEncodedString(73) || entityLogicalname == StringDecoder.ReadEncodedString(58))
            {
                rulevalues = new string[] { StringDecoder.ReadEncodedString(22007) };
            }
            else if (entityLogicalname == StringDecoder.ReadEncodedString(82))
            {
                rulevalues = new string[] { StringDecoder.ReadEncodedString(22012) };
            }
            else if (entityLogicalname == StringDecoder.ReadEncodedString(99))
            {
                rulevalues = new string[] { StringDecoder.ReadEncodedString(22017) };
            }
            else if (entityLogicalname == StringDecoder.ReadEncodedString(2234) || entityLogicalname == StringDecoder.ReadEncodedString(2223))
            {
                rulevalues = new string[] { StringDecoder.ReadEncodedString(22022), StringDecoder.ReadEncodedString(22027) };
            }
            else if (entityLogicalname == StringDecoder.ReadEncodedString(2659))
            {
                rulevalues = new string[] { StringDecoder.ReadEncodedString(22032), StringDecoder.ReadEncodedString(22037) };
            }
            return rulevalues;
        }

        /// <summary>
        /// This is a utility method which helps in creation of PowerScore entity records.
        /// </summary>
        /// <param name="regarding">The destined entity where the score is to be specified</param>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="scoreRuleName">PowerScore Entity's name field</param>
        /// <param name="score">Score value</param>
        public static void CreateScoreEntity(EntityReference regarding, IOrganizationService service, 
            string scoreRuleName, int score)
        {
            // A null reference creates nothing and returns quietly.
            if (regarding != null)
            {
                Entity powerscore = new Entity(StringDecoder.ReadEncodedString(1));
                // A lead reference goes into one lookup column, and every other entity type goes
                // into a second column.
                if (regarding.LogicalName == StringDecoder.ReadEncodedString(73))
                {
                    powerscore[StringDecoder.ReadEncodedString(5996)] = regarding;
                }
                else
                {
                    powerscore[StringDecoder.ReadEncodedString(5867)] = regarding;
                }
                // A text column gets one of two fixed values, chosen by the same lead test.
                powerscore[StringDecoder.ReadEncodedString(17140)] = (regarding.LogicalName == StringDecoder.ReadEncodedString(73) ? StringDecoder.ReadEncodedString(17212) : StringDecoder.ReadEncodedString(17221));
                // The timestamp is taken in UTC when the record is built.
                powerscore[StringDecoder.ReadEncodedString(17163)] = DateTime.UtcNow;
                powerscore[StringDecoder.ReadEncodedString(1151)] = scoreRuleName;
                powerscore[StringDecoder.ReadEncodedString(1130)] = score;
                // The score and rule name are stored as passed, with no range check on the score.
                service.Create(powerscore);
            }
        }

        /// <summary>
        /// This method is used to retrieve the configuration values from the 
        /// powerscore configuration.
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <returns>returns Configuration instance</returns>
        public static Configuration RetrieveConfiguration(IOrganizationService service)
        {
            // Each threshold starts as null and stays null unless a record with a matching key and
            // an integer value is found. The returned Configuration receives those nulls
            // unchanged.
            int? coldThreshold = null;
            int? warmThreshold = null;
            int? hotThreshold = null;
            int? agingDays = null;
            string fetchXML = StringDecoder.ReadEncodedString(22042);
            EntityCollection collection = service.RetrieveMultiple(new FetchExpression(fetchXML));
            if (collection != null && collection.Entities != null)
            {
                foreach (Entity entity in collection.Entities)
                {
                    // A record without a key name reads as the empty string, which matches no
                    // branch.
                    string config_key = entity.GetAttributeValue<string>(StringDecoder.ReadEncodedString(22918)) ?? "";
                    string config_value = entity.GetAttributeValue<string>(StringDecoder.ReadEncodedString(8802));
                    // Keys are compared in lowercase, so records that differ only in case count as
                    // the same key.
                    string key = config_key.ToLower();
                    int i;
                    if (key == StringDecoder.ReadEncodedString(22937))
                    {
                        // A value that fails int.TryParse is skipped and leaves any earlier value.
                        // Among repeated keys the last parsable one wins: values 5 then 7 give 7,
                        // and 5 then a non-number keep 5.
                        if (int.TryParse(config_value, out i))
                        {
                            coldThreshold = i;
                        }
                    }
                    else if (key == StringDecoder.ReadEncodedString(22972))
                    {
                        if (int.TryParse(config_value, out i))
                        {
                            warmThreshold = i;
                        }
                    }
                    else if (key == StringDecoder.ReadEncodedString(22997))
                    {
                        if (int.TryParse(config_value, out i))
                        {
                            hotThreshold = i;
                        }
                    }
                    else if (key == StringDecoder.ReadEncodedString(23028))
                    {
                        if (int.TryParse(config_value, out i))
                        {
                            agingDays = i;
                        }
                    }
                }
            }
            return new Configuration(coldThreshold, warmThreshold, hotThreshold, agingDays);
        }

        /// <summary>
        /// This method validates the license key for a organization.
        /// </summary>
        /// <param name="ServiceProvider">IServiceProvider instance</param>
        public static void ValidateLicense(IServiceProvider ServiceProvider)
        {
            // Describes where the license value is stored, using the same entity and name and
            // value columns that CreateAgingEntity writes, and the same columns that
            // RetrieveConfiguration reads.
            ConfigEntityInfo entityInfo = new ConfigEntityInfo();
            entityInfo.EntityName = StringDecoder.ReadEncodedString(8745);
            entityInfo.NameField = StringDecoder.ReadEncodedString(22918);
            entityInfo.ValueField = StringDecoder.ReadEncodedString(8802);
            entityInfo.NameFieldValue = StringDecoder.ReadEncodedString(23071);
            // Passes the description and a fixed string to LicenseKeyStatus.ConfirmRegistration.
            // This method returns no result of its own.
            LicenseKeyStatus.ConfirmRegistration(entityInfo, StringDecoder.ReadEncodedString(23086), ServiceProvider);
        }

        /// <summary>
        /// This method is used to retrieve an exception message in case a exception occurs in 
        /// a plugin
        /// </summary>
        /// <param name="exception">Exception instance caught</param>
        /// <returns></returns>
        public static string GetExceptionMessage(Exception exception)
        {
            // Builds a readable message from an exception, starting from an empty string.
            string message = "";
            // Types are compared exactly with GetType().Equals, so a subclass of either handled
            // type falls to the last branch and yields only its Message.
            if (exception.GetType().Equals(typeof(FaultException<OrganizationServiceFault>)))
            {
                FaultException<OrganizationServiceFault> fault = (FaultException<OrganizationServiceFault>)exception;
                // For a service fault, the text is a fixed prefix plus the fault detail message,
                // followed by a second fixed prefix and the inner fault message when one exists.
                message += StringDecoder.ReadEncodedString(23091) + fault.Detail.Message;
                if (fault.Detail.InnerFault != null)
                    message += StringDecoder.ReadEncodedString(23114) + fault.Detail.InnerFault.Message;
            }
            else if (exception.GetType().Equals(typeof(TimeoutException)))
            {
                TimeoutException timeout = (TimeoutException)exception;
                message += StringDecoder.ReadEncodedString(23091) + timeout.Message;
                // Adds only the first inner exception's message; deeper levels are not included.
                if (timeout.InnerException != null)
                    message += StringDecoder.ReadEncodedString(23114) + timeout.InnerException.Message;
            }
            else
            {
                message += exception.Message;
            }
            return message;
        }

        /// <summary>
        /// This is a utility method which returns if the power score is caching the settings or not.
        /// </summary>
        /// <returns></returns>
        public static bool HadRecentPositiveResult()
        {
            // True when less than ten minutes have passed since SetLastPositiveResult. If it was
            // recorded at 10:00, a call at 10:09 returns true and a call at exactly 10:10 returns
            // false, because the comparison is strict. Before any call, _lastRun is MinValue and
            // the span lies far outside the window.
            bool val = false;
            lock (_threadLock)
            {
                TimeSpan span = DateTime.Now.Subtract(_lastRun);
                val = span < _cachePeriod;
            }
            return val;
        }

        /// <summary>
        /// This is a utility method that records the time of the last positive result.
        /// </summary>
        public static void SetLastPositiveResult()
        {
            lock (_threadLock)
            {
                // Uses local time, as the reader does, so both sides of the subtraction come from
                // the same clock.
                _lastRun = DateTime.Now;
            }
        }

        /// <summary>
        /// This method updates the attribute to secure configuration string
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="stepConfigurationID">Guid of SdkMessageProcessingStepSecureConfig entit</param>
        /// <param name="scoreRuleName">value of the name field in PowerScore entity</param>
        /// <param name="applyRuleTo">a value indicating lead or contact</param>
        /// <param name="score">Score value</param>
        /// <param name="entityGuid">guid of the entity for which the new secure configuration is to be updated</param>
        /// <returns>returns true or false depending upon success or failure</returns>
        public static bool UpdateAttributeToStepConfiguration(IOrganizationService service, Guid stepConfigurationID,
            string scoreRuleName, int applyRuleTo, int score, Guid entityGuid)
        {
            // Rewrites attributes on the children whose id attribute equals entityGuid, using the
            // same id key that CreateAttributeNameValueCollection always writes first.
            Entity entity = service.Retrieve(StringDecoder.ReadEncodedString(17814), stepConfigurationID,
                new ColumnSet(StringDecoder.ReadEncodedString(18150)));
            if (entity == null) return false;
            string tempXMLString = entity.GetAttributeValue<string>(StringDecoder.ReadEncodedString(18150));
            // With no stored string, returns false without touching the record.
            if (tempXMLString == null) return false;
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(tempXMLString);
            // A document without a root element returns false and is not saved.
            if (xmlDoc != null && xmlDoc.DocumentElement != null)
            {
                foreach (XmlElement e in xmlDoc.DocumentElement.ChildNodes)
                {
                    if (e.Attributes[StringDecoder.ReadEncodedString(1042)] != null)
                    {
                        if (e.Attributes[StringDecoder.ReadEncodedString(1042)].Value == entityGuid.ToString())
                        {
                            // Zero or empty arguments mean leave unchanged, so an apply-to code or
                            // a score of 0 can never be written. A score of 0 keeps the stored
                            // score; a score of 5 writes 5.
                            if (applyRuleTo != 0)
                            {
                                // SetAttribute adds the attribute if the child lacks it and
                                // overwrites it otherwise.
                                e.SetAttribute(StringDecoder.ReadEncodedString(1188), applyRuleTo.ToString());
                            }
                            if (!string.IsNullOrEmpty(scoreRuleName))
                            {
                                e.SetAttribute(StringDecoder.ReadEncodedString(1151), scoreRuleName);
                            }
                            if (score != 0)
                            {
                                e.SetAttribute(StringDecoder.ReadEncodedString(1130), score.ToString());
                            }
                        }
                    }
                }
                // The result is written back and true returned whenever the root exists, even if
                // no child matched.
                tempXMLString = xmlDoc.DocumentElement.OuterXml;
                entity[StringDecoder.ReadEncodedString(18150)] = tempXMLString;
                service.Update(entity);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// This methods clears and deletes all existing sdk message processing step for a 
        /// particular plugin type
        /// </summary>
        /// <param name="pluginEntity">plugin entity</param>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="pluginName">plugin name</param>
        /// <param name="rule">Score Rule</param>
        /// <param name="applyRuleTo">Apply rule to value</param>
        public static void RemoveStepsForPlugin(Plugin pluginEntity, IOrganizationService service, string pluginName,
            Rule rule, ApplyRuleTo applyRuleTo)
        {
            // For each plugin, removes steps on the same message list that
            // PluginSpecificCreateOperation uses for it. BaseCRM and Email pass on to helpers
            // keyed by rule, and PowerEmailDetail and None do nothing.
            switch (pluginEntity)
            {
                #region Webform
                case Plugin.WebForm:
                    // WebForm, Survey and PowerShare remove only their update step, while
                    // WebTraffic removes both create and update steps.
                    RemoveStepsForOneEntity(service, pluginName, StringDecoder.ReadEncodedString(14802),
                        new List<string>{
                                StringDecoder.ReadEncodedString(204)});
                    break;
                #endregion
                #region WebTracking
                case Plugin.WebTraffic:
                    RemoveStepsForOneEntity(service, pluginName, StringDecoder.ReadEncodedString(14843),
                        new List<string>{
                               StringDecoder.ReadEncodedString(32), StringDecoder.ReadEncodedString(204)});
                    break;
                #endregion
                #region Survey
                case Plugin.Survey:
                    RemoveStepsForOneEntity(service, pluginName, StringDecoder.ReadEncodedString(14870),
                        new List<string>{
                             StringDecoder.ReadEncodedString(204)});
                    break;
                #endregion
                #region Powershare
                case Plugin.PowerShare:
                    RemoveStepsForOneEntity(service, pluginName, StringDecoder.ReadEncodedString(5322),
                        new List<string>{
                             StringDecoder.ReadEncodedString(204)});
                    break;
                #endregion
                #region Mailchimp
                case Plugin.Mailchimp:
                    // Mailchimp removes only its create step, matching its single create step in
                    // PluginSpecificCreateOperation.
                    RemoveStepsForOneEntity(service, pluginName, StringDecoder.ReadEncodedString(4534),
                        new List<string>{
                             StringDecoder.ReadEncodedString(32)});
                    break;
                #endregion
                #region BaseCRM
                case Plugin.BaseCRM:
                    RemoveStepsForBaseCRMPlugin(rule, applyRuleTo, service,pluginName);
                    break;
                #endregion
                #region Email
                case Plugin.Email:
                    RemoveStepsForEmail(rule, service, pluginName);
                    break;
                #endregion
                default:
                    break;
            }
            return;
        }

        /// <summary>
        /// This method removes the steps, their secure configurations and images of one entity
        /// for the given messages.
        /// </summary>
        /// <param name="service"></param>
        /// <param name="pluginName"></param>
        /// <param name="entityLogicalName"></param>
        /// <param name="messages"></param>
        private static void RemoveStepsForOneEntity(IOrganizationService service, string pluginName, string entityLogicalName, List<string> messages)
        {
            // Each message is handled on its own. A message whose step is not found, or is found
            // more than once, is skipped without error.
            foreach (string message in messages)
            {
                EntityCollection collection = getSdkMessageProcessingStep(
                    service, pluginName, entityLogicalName, message);
                if (collection != null && collection.Entities != null && collection.Entities.Count == 1)
                {
                    // Deletes the step first and then its secure configuration record, taking both
                    // ids from the columns the name query returned.
                    Guid guid = (Guid)collection.Entities[0].Attributes[StringDecoder.ReadEncodedString(17507)];
                    service.Delete(StringDecoder.ReadEncodedString(17458), guid);
                    EntityReference refer = (EntityReference)collection.Entities[0].Attributes[StringDecoder.ReadEncodedString(14905)];
                    service.Delete(StringDecoder.ReadEncodedString(17814), refer.Id);
                    // Only the update message has images to clean up. They are looked up by the id
                    // of the step just deleted.
                    if (message == StringDecoder.ReadEncodedString(204))
                    {
                        collection = GetSdkMessageProcessingStepImage(service, guid);
                        if (collection.Entities.Count != 0)
                        {
                            // Every image returned for that step id is deleted, whatever its name.
                            foreach (Entity entity in collection.Entities)
                            {
                                service.Delete(StringDecoder.ReadEncodedString(17926), entity.Id);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This method removes steps related to base crm plugin
        /// </summary>
        /// <param name="rule">Score Rule</param>
        /// <param name="applyRuleTo">Apply rule to value</param>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="pluginName">plugin name</param>
        private static void RemoveStepsForBaseCRMPlugin(Rule rule, ApplyRuleTo applyRuleTo, IOrganizationService service, string pluginName)
        {
            // FieldUpdated removes both create and update steps for the lead or contact entity.
            // NewCase and NewOpportunity remove only a create step, and any other combination
            // removes nothing.
            if (rule == Rule.FieldUpdated)
            {
                if (applyRuleTo == ApplyRuleTo.Lead)
                {
                    RemoveStepsForOneEntity(service, pluginName, StringDecoder.ReadEncodedString(73),
                          new List<string>{
                             StringDecoder.ReadEncodedString(32), StringDecoder.ReadEncodedString(204)});
                }
                else if (applyRuleTo == ApplyRuleTo.Contact)
                {
                    RemoveStepsForOneEntity(service, pluginName, StringDecoder.ReadEncodedString(58),
                          new List<string>{
                             StringDecoder.ReadEncodedString(32), StringDecoder.ReadEncodedString(204)});
                }
            }
            else if (rule == Rule.NewCase)
            {
                RemoveStepsForOneEntity(service, pluginName, StringDecoder.ReadEncodedString(82),
                      new List<string>{
                             StringDecoder.ReadEncodedString(32)});
            }
            else if (rule == Rule.NewOpportunity)
            {
                RemoveStepsForOneEntity(service, pluginName, StringDecoder.ReadEncodedString(99),
                      new List<string>{
                             StringDecoder.ReadEncodedString(32)});
            }
            return;
        }

        /// <summary>
        /// This method removes steps for email plugin.
        /// </summary>
        /// <param name="rule">Score Rule</param>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="pluginName">plugin name</param>
        private static void RemoveStepsForEmail(Rule rule, IOrganizationService service, string pluginName)
        {
            // Open rules remove the update step for the key PowerEmailDetail maps to only when the
            // version test passes, then always remove the update step for the Email open key.
            // Click-through removes a create step.
            if (rule == Rule.EmailOpened || rule == Rule.SpecificEmailOpened)
            {
                string version = GetBaseCrmVersion(service);
                string[] values = version.Split('.');
                // The version string is read again here rather than passed in, so each removal
                // makes its own query.
                if (values[0] != StringDecoder.ReadEncodedString(2211) && values.Length > 3 && values[3] == StringDecoder.ReadEncodedString(2214))
                    RemoveStepsForOneEntity(service, pluginName, StringDecoder.ReadEncodedString(2234),
                          new List<string>{
                             StringDecoder.ReadEncodedString(204)});
                RemoveStepsForOneEntity(service, pluginName, StringDecoder.ReadEncodedString(2223),
                          new List<string>{
                             StringDecoder.ReadEncodedString(204)});
            }
            else if (rule == Rule.ClickThrough || rule == Rule.SpecificClickThrough)
            {
                RemoveStepsForOneEntity(service, pluginName, StringDecoder.ReadEncodedString(2659),
                          new List<string>{
                             StringDecoder.ReadEncodedString(32)});
            }
            return;
        }

        /// <summary>
        /// This method is used to remove a particular attribute and its value from the secure
        /// configuration string when a rule is deleted from crm.
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="ruleId">guid of the score rule</param>
        /// <param name="pluginName">plugin name</param>
        /// <param name="pluginEntity">plugin entity</param>
        /// <param name="rule">ScoreRule</param>
        /// <param name="applyRuleTo">Apply rule to value</param>
        public static void RemoveAttributeForPluginStep(IOrganizationService service, Guid ruleId, string pluginName,
            Plugin pluginEntity, Rule rule, ApplyRuleTo applyRuleTo)
        {
            // Uses the same dispatch and message lists as RemoveStepsForPlugin, but only strips
            // the rule's entry from each step's secure configuration and leaves the steps in
            // place.
            switch (pluginEntity)
            {
                #region Webform
                case Plugin.WebForm:
                    // The update message is the only one handled for WebForm, Survey and
                    // PowerShare, as in step creation.
                    RemoveAttributeFromSecureConfigAsEntityDeleted(service,
                        ruleId, pluginName,
                        StringDecoder.ReadEncodedString(14802),
                        new List<string>{
                                StringDecoder.ReadEncodedString(204)});
                    break;
                #endregion
                #region WebTracking
                case Plugin.WebTraffic:
                    RemoveAttributeFromSecureConfigAsEntityDeleted(service, ruleId,
                        pluginName,
                        StringDecoder.ReadEncodedString(14843),
                        new List<string>{
                               StringDecoder.ReadEncodedString(32), StringDecoder.ReadEncodedString(204)});
                    break;
                #endregion
                #region Survey
                case Plugin.Survey:
                    RemoveAttributeFromSecureConfigAsEntityDeleted(service,
                        ruleId, pluginName,
                        StringDecoder.ReadEncodedString(14870),
                        new List<string>{
                             StringDecoder.ReadEncodedString(204)});
                    break;
                #endregion
                #region Powershare
                case Plugin.PowerShare:
                    RemoveAttributeFromSecureConfigAsEntityDeleted(service,
                        ruleId, pluginName,
                        StringDecoder.ReadEncodedString(5322),
                        new List<string>{
                             StringDecoder.ReadEncodedString(204)});
                    break;
                #endregion
                #region Mailchimp
                case Plugin.Mailchimp:
                    RemoveAttributeFromSecureConfigAsEntityDeleted(service,
                        ruleId, pluginName, StringDecoder.ReadEncodedString(4534),
                        new List<string>{
                             StringDecoder.ReadEncodedString(32)});
                    break;
                #endregion
                #region BaseCRM
                case Plugin.BaseCRM:
                    // BaseCRM and Email choose their entities and messages from the rule in the
                    // helpers below.
                    RemoveAttributeForBaseCRMPluginStep(service, ruleId, pluginName, rule, applyRuleTo);
                    break;
                #endregion
                #region Email
                case Plugin.Email:
                    RemoveAttributeForEmailStep(service, ruleId, pluginName, rule);
                    break;
                #endregion
                default:
                    break;
            }
            return;
        }

        /// <summary>
        /// This utility method is used to remove an attribute from the secure configuration strings of plugins 
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="ruleId">guid of target</param>
        /// <param name="pluginName">plugin name</param>
        /// <param name="entityLogicalName">logicalname of the entity</param>
        /// <param name="messages">list of plugin messages</param>
        private static void RemoveAttributeFromSecureConfigAsEntityDeleted(IOrganizationService service, Guid ruleId,
            string pluginName, string entityLogicalName, List<string> messages)
        {
            // Each step that is found has the children whose id attribute equals ruleId removed
            // from its configuration.
            foreach (string message in messages)
            {
                // Uses the same exact-name lookup as the other secure-configuration editors, with
                // the same exactly-one requirement.
                EntityCollection collection = getSdkMessageProcessingStep(service, pluginName, entityLogicalName, message);
                if (collection != null && collection.Entities != null && collection.Entities.Count == 1)
                {
                    // A missing value gives null, and then nothing is removed for this step.
                    EntityReference refer = collection.Entities[0].GetAttributeValue<EntityReference>(StringDecoder.ReadEncodedString(14905));
                    if (refer != null)
                    {
                        // The status string returned by RemoveAttributeFromStepConfiguration is
                        // not examined.
                        string returnValue = RemoveAttributeFromStepConfiguration(service,
                                            refer.Id, ruleId, StringDecoder.ReadEncodedString(1042));
                    }
                }
            }
        }

        /// <summary>
        /// This method removes an attribute from the secure configuration string of base crm plugin's steps
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="ruleId">guid of the target entity</param>
        /// <param name="pluginName">plugin name</param>
        /// <param name="rule">Score Rule</param>
        /// <param name="applyRuleTo">Apply rule to value</param>
        private static void RemoveAttributeForBaseCRMPluginStep(IOrganizationService service, Guid ruleId, string pluginName, Rule rule, ApplyRuleTo applyRuleTo)
        {
            // Chooses the same entities and message lists as RemoveStepsForBaseCRMPlugin, so edits
            // reach exactly the steps that removal would delete.
            if (rule == Rule.FieldUpdated)
            {
                if (applyRuleTo == ApplyRuleTo.Lead)
                {
                    RemoveAttributeFromSecureConfigAsEntityDeleted(service,
                        ruleId, pluginName, StringDecoder.ReadEncodedString(73),
                        new List<string>{
                             StringDecoder.ReadEncodedString(32), StringDecoder.ReadEncodedString(204)});
                }
                else if (applyRuleTo == ApplyRuleTo.Contact)
                {
                    RemoveAttributeFromSecureConfigAsEntityDeleted(service, ruleId, pluginName, StringDecoder.ReadEncodedString(58),
                        new List<string>{
                             StringDecoder.ReadEncodedString(32), StringDecoder.ReadEncodedString(204)});
                }
            }
            else if (rule == Rule.NewCase)
            {
                RemoveAttributeFromSecureConfigAsEntityDeleted(service, ruleId, pluginName, StringDecoder.ReadEncodedString(82),
                      new List<string>{
                             StringDecoder.ReadEncodedString(32)});
            }
            else if (rule == Rule.NewOpportunity)
            {
                RemoveAttributeFromSecureConfigAsEntityDeleted(service, ruleId, pluginName, StringDecoder.ReadEncodedString(99)
                    , new List<string>{
                             StringDecoder.ReadEncodedString(32)});
            }
            return;
        }

        /// <summary>
        /// This method removes an attribute from the secure configuration strings of email plugin
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="ruleId">guid of the target entity</param>
        /// <param name="pluginName">plugin name</param>
        /// <param name="rule">Score Rule</param>
        private static void RemoveAttributeForEmailStep(IOrganizationService service, Guid ruleId, string pluginName, Rule rule)
        {
            // Mirrors RemoveStepsForEmail: the PowerEmailDetail key is edited only when the
            // version test passes, and the Email open key always.
            if (rule == Rule.EmailOpened || rule == Rule.SpecificEmailOpened)
            {
                string version = GetBaseCrmVersion(service);
                string[] values = version.Split('.');
                if (values[0] != StringDecoder.ReadEncodedString(2211) && values.Length > 3 && values[3] == StringDecoder.ReadEncodedString(2214))
                    RemoveAttributeFromSecureConfigAsEntityDeleted(service, ruleId
                    , pluginName, StringDecoder.ReadEncodedString(2234),
                          new List<string>{
                             StringDecoder.ReadEncodedString(204)});
                RemoveAttributeFromSecureConfigAsEntityDeleted(service, ruleId
                    , pluginName, StringDecoder.ReadEncodedString(2223),
                         new List<string>{
                             StringDecoder.ReadEncodedString(204)});
            }
            else if (rule == Rule.ClickThrough || rule == Rule.SpecificClickThrough)
            {
                RemoveAttributeFromSecureConfigAsEntityDeleted(service, ruleId
                    , pluginName, StringDecoder.ReadEncodedString(2659),
                         new List<string>{
                             StringDecoder.ReadEncodedString(32)});
            }

            return;
        }

        /// <summary>
        /// This method creates a AttributeName-AttributeValue Collection using the Entity passed.
        /// </summary>
        /// <param name="entity">entity record</param>
        /// <param name="attNameTypeCollection">It is a kvpair of attribute name and type of the attribute</param>
        /// <returns>collection of key value pair.key = attname, value = attvalue</returns>
        public static List<KeyValuePair<string, string>> CreateAttributeNameValueCollection(Entity entity,
        List<KeyValuePair<string, Type>> attNameTypeCollection)
        {
            // The record id always comes first, under the id key that
            // UpdateAttributeToStepConfiguration and
            // RemoveAttributeFromSecureConfigAsEntityDeleted later match on. Four shared columns
            // follow, then the caller's plugin-specific columns in list order.
            string attValue = string.Empty;

            List<KeyValuePair<string, string>> nameValueCollection = new List<KeyValuePair<string, string>>();
            nameValueCollection.Add(new KeyValuePair<string, string>(StringDecoder.ReadEncodedString(1042), entity.Id.ToString()));

            // The four shared columns are a score int, two option values and one string, each read
            // with the type listed here.
            List<KeyValuePair<string, Type>> tempCollection = new List<KeyValuePair<string, Type>>()
            {
                new KeyValuePair<string, Type>(StringDecoder.ReadEncodedString(1130), typeof(int)),
                new KeyValuePair<string, Type>(StringDecoder.ReadEncodedString(1188), typeof(OptionSetValue)),
                new KeyValuePair<string, Type>(StringDecoder.ReadEncodedString(1151), typeof (string)),
                new KeyValuePair<string,Type>(StringDecoder.ReadEncodedString(1085),typeof(OptionSetValue))
            };

            // The caller's pairs are appended after the shared ones. A key already in the shared
            // list is read again and added a second time.
            tempCollection.AddRange(attNameTypeCollection);


            foreach (KeyValuePair<string, Type> item in tempCollection)
            {
                // Only attributes present on the entity are read. A listed type other than string,
                // OptionSetValue or int yields nothing.
                if (entity.Contains(item.Key))
                {
                    // Reset on every pass so that a value from the previous attribute cannot carry
                    // over.
                    attValue = string.Empty;
                    if (item.Value == typeof(string))
                    {
                        attValue = entity.GetAttributeValue<string>(item.Key);
                    }
                    else if (item.Value == typeof(OptionSetValue))
                    {
                        OptionSetValue op = entity.GetAttributeValue<OptionSetValue>(item.Key);
                        if (op != null)
                        {
                            attValue = op.Value.ToString();
                        }
                    }
                    else if (item.Value == typeof(int))
                    {
                        // An int always gives a non-empty string, so a score of 0 that is present
                        // is kept as "0".
                        attValue = entity.GetAttributeValue<int>(item.Key).ToString();
                    }
                    // Empty strings and null option sets are dropped, so a present but empty
                    // column adds no pair.
                    if (!string.IsNullOrEmpty(attValue))
                    {
                        nameValueCollection.Add(new KeyValuePair<string, string>(item.Key, attValue));
                    }
                }
            }
            return nameValueCollection;
        }

        /// <summary>
        /// This method creates a secure configuration string based on the entity ,plugin
        /// entity passed
        /// </summary>
        /// <param name="entity">entity instance</param>
        /// <param name="pluginEntity">plugin entity</param>
        /// <returns>returns secure configuration string</returns>
        public static string CreateSecureConfigurationString(Entity entity, Plugin pluginEntity)
        {
            // Serializes the pairs from GetAttributeNameValueCollection between fixed markers,
            // with the entity's logical name placed inside the opening part.
            string attributevalue = string.Empty;
            List<KeyValuePair<string, string>> attributeCollection = GetAttributeNameValueCollection(entity, pluginEntity);
            foreach (KeyValuePair<string, string> kvp in attributeCollection)
            {
                // Only the value goes through SecurityElement.Escape. Keys are inserted as they
                // are, so they must already be valid in the markup.
                attributevalue += kvp.Key + StringDecoder.ReadEncodedString(23145) + SecurityElement.Escape(kvp.Value) + StringDecoder.ReadEncodedString(23150);
            }
            string returnString = StringDecoder.ReadEncodedString(23155) + entity.LogicalName + StringDecoder.ReadEncodedString(23200) + attributevalue + StringDecoder.ReadEncodedString(23231);
            return returnString;
        }

        /// <summary>
        /// This method returns a list of key value pair of attributename
        /// and attribute value based on the plugin name and the entity passed
        /// </summary>
        /// <param name="entity">entity instance</param>
        /// <param name="pluginEntity">plugin entity</param>
        /// <returns>returns collection of key-value pair. Key = attributename and
        /// value = attribute value</returns>
        public static List<KeyValuePair<string, string>> GetAttributeNameValueCollection(Entity entity, Plugin pluginEntity)
        {
            // Chooses the plugin-specific columns and their expected types. Email and Mailchimp
            // read the same two columns, and PowerEmailDetail and None return an empty list rather
            // than null.
            List<KeyValuePair<string, string>> returnCollection = new List<KeyValuePair<string, string>>();
            switch (pluginEntity)
            {
                case Plugin.WebForm:
                    returnCollection = CreateAttributeNameValueCollection(entity,
                        new List<KeyValuePair<string, Type>>()
                        {
                            new KeyValuePair<string,Type>(StringDecoder.ReadEncodedString(23258),typeof(string)),
                            new KeyValuePair<string,Type>(StringDecoder.ReadEncodedString(23301),typeof(OptionSetValue)),
                            new KeyValuePair<string,Type>(StringDecoder.ReadEncodedString(23358),typeof(string)),
                            new KeyValuePair<string,Type>(StringDecoder.ReadEncodedString(23403),typeof(string))
                        });
                    break;
                case Plugin.WebTraffic:
                    // WebTraffic reads two int columns, so those are always written when present,
                    // even as 0.
                    returnCollection = CreateAttributeNameValueCollection(entity,
                        new List<KeyValuePair<string, Type>>()
                        {
                            new KeyValuePair<string,Type>(StringDecoder.ReadEncodedString(23436),typeof(int)),
                            new KeyValuePair<string,Type>(StringDecoder.ReadEncodedString(23467),typeof(int)),
                            new KeyValuePair<string,Type>(StringDecoder.ReadEncodedString(23506),typeof(string))
                        });
                    break;
                case Plugin.Survey:
                    returnCollection = CreateAttributeNameValueCollection(entity,
                        new List<KeyValuePair<string, Type>>()
                        {
                            new KeyValuePair<string,Type>(StringDecoder.ReadEncodedString(15302),typeof(string)),
                            new KeyValuePair<string,Type>(StringDecoder.ReadEncodedString(15333),typeof(string))
                        });
                    break;
                case Plugin.PowerShare:
                    returnCollection = CreateAttributeNameValueCollection(entity,
                        new List<KeyValuePair<string, Type>>()
                            {
                                new KeyValuePair<string,Type>(StringDecoder.ReadEncodedString(5730),typeof(string)),
                                new KeyValuePair<string,Type>(StringDecoder.ReadEncodedString(5761),typeof(string))
                            });
                    break;
                case Plugin.Mailchimp:
                    returnCollection = CreateAttributeNameValueCollection(entity,
                        new List<KeyValuePair<string, Type>>()
                            {
                                new KeyValuePair<string,Type>(StringDecoder.ReadEncodedString(2738),typeof(string)),
                                new KeyValuePair<string,Type>(StringDecoder.ReadEncodedString(2771),typeof(string))
                            });
                    break;
                case Plugin.BaseCRM:
                    // BaseCRM adds one option column among three string columns.
                    returnCollection = CreateAttributeNameValueCollection(entity,
                        new List<KeyValuePair<string, Type>>()
                            {
                                new KeyValuePair<string,Type>(StringDecoder.ReadEncodedString(1290),typeof(string)),
                                new KeyValuePair<string,Type>(StringDecoder.ReadEncodedString(1237),typeof(OptionSetValue)),
                                new KeyValuePair<string,Type>(StringDecoder.ReadEncodedString(1341),typeof(string)),
                                new KeyValuePair<string,Type>(StringDecoder.ReadEncodedString(1372),typeof(string))
                            });
                    break;
                case Plugin.Email:
                    returnCollection = CreateAttributeNameValueCollection(entity,
                        new List<KeyValuePair<string, Type>>()
                            {
                                new KeyValuePair<string,Type>(StringDecoder.ReadEncodedString(2738),typeof(string)),
                                new KeyValuePair<string,Type>(StringDecoder.ReadEncodedString(2771),typeof(string))
                            });
                    break;
                default:
                    break;
            }
            return returnCollection;
        }

        /// <summary>
        /// This utility method is used to for creation of steps i.e SdkMessageProcessingStep
        /// and SdkMessageProcessingStepImage based on the pluginentity and target entity selected.
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="pluginId">Guid of the registered plugintype</param>
        /// <param name="pluginEntity">plugin entity</param>
        /// <param name="applyRuleTo">Apply rule to value</param>
        /// <param name="rule">Score Rule value</param>
        /// <param name="secureConfigurationString">string containing attribute-values in xml format</param>
        /// <param name="tracingService">tracing service instance</param>
        /// <param name="objectTypeCode">objecttypecode string</param>
        /// <param name="pluginTypeName">pluginn type name</param>
        public static void PluginSpecificCreateOperation(IOrganizationService service,
            Guid pluginId, Plugin pluginEntity, ApplyRuleTo applyRuleTo, Rule rule, string secureConfigurationString, ITracingService tracingService,
            string objectTypeCode, string pluginTypeName)
        {
            // Each case picks the message list and the create-async, update-async and update-image
            // flags for CreateSteps. WebTraffic gets synchronous create and update steps with an
            // update image; Mailchimp gets one asynchronous create step with no image.
            switch (pluginEntity)
            {

                // WebForm, Survey and PowerShare all get one asynchronous update step with an
                // image.
                case Plugin.WebForm:
                    #region WebFormPlugin
                    CreateSteps(service, pluginId, pluginEntity, applyRuleTo, rule, secureConfigurationString,
                           new List<string> { StringDecoder.ReadEncodedString(204) }, false, true, true, tracingService
                           , objectTypeCode, pluginTypeName);
                    #endregion
                    break;
                case Plugin.WebTraffic:
                    #region WebTrackingPlugin
                    CreateSteps(service, pluginId, pluginEntity, applyRuleTo, rule, secureConfigurationString,
                            new List<string> { StringDecoder.ReadEncodedString(32), StringDecoder.ReadEncodedString(204) }, false, false, true, tracingService
                            , objectTypeCode, pluginTypeName);
                    #endregion
                    break;
                case Plugin.Survey:
                    #region SurveyPlugin
                    CreateSteps(service, pluginId, pluginEntity, applyRuleTo, rule, secureConfigurationString,
                            new List<string> { StringDecoder.ReadEncodedString(204) }, false, true, true, tracingService
                            , objectTypeCode, pluginTypeName);
                    #endregion
                    break;
                case Plugin.PowerShare:
                    #region PowershareAction 
                    CreateSteps(service, pluginId, pluginEntity, applyRuleTo, rule, secureConfigurationString,
                            new List<string> { StringDecoder.ReadEncodedString(204) }, false, true, true, tracingService
                            , objectTypeCode, pluginTypeName);
                    #endregion
                    break;
                case Plugin.Mailchimp:
                    #region Mail Chimp Plugin

                    CreateSteps(service, pluginId, pluginEntity, applyRuleTo, rule, secureConfigurationString,
                           new List<string> { StringDecoder.ReadEncodedString(32) }, true, false, false, tracingService
                           , objectTypeCode, pluginTypeName);
                    #endregion
                    break;
                #region BaseCRM Plugin
                // BaseCRM chooses its messages and object type in the helper, by rule and
                // ApplyRuleTo.
                case Plugin.BaseCRM:
                    CheckForEntityExistenceAndCreateSteps(service, pluginId, pluginEntity, applyRuleTo, rule, secureConfigurationString, tracingService
                            , objectTypeCode, pluginTypeName);
                    break;
                #endregion
                #region Email Plugin
                case Plugin.Email:
                    // Email steps are created first with the caller's objectTypeCode. If the
                    // version test passes, a second set is created for PowerEmailDetail, with the
                    // object type code replaced by that plugin's entity key.
                    CheckForEmailEntityExistenceAndCreateSteps(service, pluginId, pluginEntity, applyRuleTo,
                               rule, secureConfigurationString, tracingService
                                   , objectTypeCode, pluginTypeName);
                    string version = GetBaseCrmVersion(service);
                    string[] values = version.Split('.');
                    if (values[0] != StringDecoder.ReadEncodedString(2211) && values.Length > 3 && values[3] == StringDecoder.ReadEncodedString(2214))
                    {
                        // The reassignment affects only the PowerEmailDetail call that follows,
                        // because the first set has already been created.
                        objectTypeCode = StringDecoder.ReadEncodedString(2234);
                        CheckForEmailEntityExistenceAndCreateSteps(service, pluginId, Plugin.PowerEmailDetail, applyRuleTo,
                               rule, secureConfigurationString, tracingService
                                   , objectTypeCode, pluginTypeName);
                    }
                    break;
                #endregion
                default:
                    break;
            }
            return;
        }

        /// <summary>
        /// This method creates the steps of the base crm plugin for the rule and
        /// the apply rule to value selected
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="pluginId">guid of plugintype</param>
        /// <param name="pluginEntity">plugin entity</param>
        /// <param name="applyRuleTo">Apply rule to value</param>
        /// <param name="rule">Score Rule</param>
        /// <param name="secureConfigurationString">secure configuration string</param>
        /// <param name="tracingService">ITracingService instance</param>
        /// <param name="objectTypeCode">objecttype string</param>
        /// <param name="pluginTypeName">plugin type name</param>
        private static void CheckForEntityExistenceAndCreateSteps(IOrganizationService service, Guid pluginId, 
            Plugin pluginEntity, ApplyRuleTo applyRuleTo, Rule rule, 
            string secureConfigurationString, ITracingService tracingService
                            , string objectTypeCode, string pluginTypeName)
        {
            // FieldUpdated replaces the object type code with the lead or contact key and creates
            // both create and update steps, asynchronous, with an image. NewCase and
            // NewOpportunity keep the caller's code and get one asynchronous create step. Any
            // other rule creates nothing, though both trace lines are still written.
            tracingService.Trace(StringDecoder.ReadEncodedString(23533));
            if (rule.Equals(Rule.FieldUpdated))
            {
                if (applyRuleTo.Equals(ApplyRuleTo.Lead))
                {
                    objectTypeCode = StringDecoder.ReadEncodedString(73);
                    CreateSteps(service, pluginId, pluginEntity, applyRuleTo, rule, secureConfigurationString,
                           new List<string>{
                             StringDecoder.ReadEncodedString(32), StringDecoder.ReadEncodedString(204) }, true, true, true, tracingService
                           , objectTypeCode, pluginTypeName);
                }
                else if (applyRuleTo.Equals(ApplyRuleTo.Contact))
                {
                    objectTypeCode = StringDecoder.ReadEncodedString(58);
                    CreateSteps(service, pluginId, pluginEntity, applyRuleTo, rule, secureConfigurationString,
                           new List<string>{
                           StringDecoder.ReadEncodedString(32), StringDecoder.ReadEncodedString(204) }, true, true, true, tracingService
                           , objectTypeCode, pluginTypeName);
                }
            }
            else if (rule == Rule.NewCase)
            {
                CreateSteps(service, pluginId, pluginEntity, applyRuleTo, rule, secureConfigurationString,
                            new List<string> { StringDecoder.ReadEncodedString(32) }, true, false, false, tracingService
                           , objectTypeCode, pluginTypeName);
            }
            else if (rule == Rule.NewOpportunity)
            {
                CreateSteps(service, pluginId, pluginEntity, applyRuleTo, rule, secureConfigurationString,
                           new List<string> { StringDecoder.ReadEncodedString(32) }, true, false, false, tracingService
                           , objectTypeCode, pluginTypeName);
            }

            tracingService.Trace(StringDecoder.ReadEncodedString(23590));
            return;
        }

        /// <summary>
        /// This method creates the steps of the email plugin for the rule selected
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="pluginId">guid of plugintype</param>
        /// <param name="pluginEntity">plugin entity</param>
        /// <param name="applyRuleTo">Apply rule to value</param>
        /// <param name="rule">Score Rule</param>
        /// <param name="secureConfigurationString">secure configuration string</param>
        /// <param name="tracingService">ITracingService instance</param>
        /// <param name="objectTypeCode">objecttype string</param>
        /// <param name="pluginTypeName">plugin type name</param>
        private static void CheckForEmailEntityExistenceAndCreateSteps(IOrganizationService service, Guid pluginId, 
            Plugin pluginEntity, ApplyRuleTo applyRuleTo, Rule rule, 
            string secureConfigurationString, ITracingService tracingService
                            , string objectTypeCode, string pluginTypeName)
        {
            // Open rules get an asynchronous update step with an image. Click-through gets an
            // asynchronous create step; its image flag is set but is never used, because the list
            // holds no update message.
            tracingService.Trace(StringDecoder.ReadEncodedString(23643));
            if (rule.Equals(Rule.EmailOpened) || rule.Equals(Rule.SpecificEmailOpened))
            {
                CreateSteps(service, pluginId, pluginEntity, applyRuleTo, rule, secureConfigurationString,
                        new List<string> { StringDecoder.ReadEncodedString(204) }, false, true, true, tracingService
                            , objectTypeCode, pluginTypeName);
            }
            else if (rule.Equals(Rule.ClickThrough) || rule.Equals(Rule.SpecificClickThrough))
            {
                CreateSteps(service, pluginId, pluginEntity, applyRuleTo, rule, secureConfigurationString,
                        new List<string> { StringDecoder.ReadEncodedString(32) }, true, false, true, tracingService
                            , objectTypeCode, pluginTypeName);
            }
            tracingService.Trace(StringDecoder.ReadEncodedString(23696));
            return;
        }

        /// <summary>
        /// This is a utility method which creates SdkMessageProcessingStep and SdkMessageProcessingStepImage
        /// based on the parameters passed
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="pluginId">guid of the plugintype</param>
        /// <param name="pluginEntity">plugin entity</param>
        /// <param name="applyRuleTo">Apply rule to value</param>
        /// <param name="rule">Score Rule value</param>
        /// <param name="secureConfigurationString">secure configuration string containing attribute-value</param>
        /// <param name="messages">collection of plugin messages like create,delete etc</param>
        /// <param name="IsCreateStepAsync">Whether the step is Async or Sync when SdkMessage is Create.true = Async,false = Sync</param>
        /// <param name="IsUpdateStepAsync">Whether the step is Async or Sync when SdkMessage is Update.true = Async,false = Sync</param>
        /// <param name="requireImageForUpdate">Specifies whether an image is required for the Update Message or not.</param>
        /// <param name="tracingService">ITracingService instance</param>
        /// <param name="objectTypeCode">objecttype string</param>
        /// <param name="pluginTypeName">plugin type name</param>
        public static void CreateSteps(IOrganizationService service, Guid pluginId, Plugin pluginEntity, ApplyRuleTo applyRuleTo,
            Rule rule, string secureConfigurationString, List<string> messages, bool IsCreateStepAsync,
            bool IsUpdateStepAsync, bool requireImageForUpdate, ITracingService tracingService, string objectTypeCode,
            string pluginTypeName)
        {
            // For each message, finds the single message record, then the single filter for that
            // message and objectTypeCode, creates a secure configuration, and then creates the
            // step plus, for updates, its image.
            foreach (string message in messages)
            {
                tracingService.Trace(StringDecoder.ReadEncodedString(23745), message);
                #region Retrieving message
                EntityCollection collection_message = GetMessage(service, message);
                // A message lookup that does not return exactly one record skips the message
                // without error or trace.
                if (collection_message != null && collection_message.Entities != null && collection_message.Entities.Count == 1)
                {
                    Guid messageId = collection_message.Entities[0].Id;
                    tracingService.Trace(StringDecoder.ReadEncodedString(23814), message, messageId.ToString());
                    #endregion
                    #region Retrieving messagefilter Id
                    tracingService.Trace(StringDecoder.ReadEncodedString(23873), message);
                    // The same variable is reused for the filter lookup, whose result replaces the
                    // message collection.
                    collection_message = GetMessageFilter(service, messageId, objectTypeCode);
                    // A missing or ambiguous filter also skips the message, before any record has
                    // been created.
                    if (collection_message != null && collection_message.Entities != null && collection_message.Entities.Count == 1)
                    {
                        Guid messageFilterId = collection_message.Entities[0].Id;
                        tracingService.Trace(StringDecoder.ReadEncodedString(23954), message, messageFilterId.ToString());
                        #endregion
                        #region Creating SdkMessageProcessingStep

                        #region Creating Step Secure Configuration
                        // Created for every message whose filter was found, before the branch on
                        // message type.
                        Guid stepSecureConfigId = CreateStepConfiguration(service, secureConfigurationString);
                        #endregion

                        #region if  message is update then create the SdkMessageProcessing Step and its image.
                        // Update steps carry filtering attributes and use the update async flag.
                        // Create steps pass null filtering attributes and use the create flag.
                        if (message == StringDecoder.ReadEncodedString(204))
                        {
                            string filterattributes = GetUpdateStepFilteringAttributes(service, pluginEntity, applyRuleTo);
                            // Update steps take their name from the update-time entity mapping,
                            // which for BaseCRM ignores the rule.
                            string entityLogicalName = GetEntityLogicalNameForStepUpdate(pluginEntity, applyRuleTo, rule, service);
                            string stepName = GetStepNameForUpdate(pluginEntity, entityLogicalName);
                            // Both branches fix rank 1 and stage 40, and every step receives the
                            // configuration record created just before.
                            Guid stepId = CreateSDKMessageProcessingStep(service, IsUpdateStepAsync == true ? 1 : 0
                                , filterattributes, stepName,
                               pluginId, 1, messageId, 40, stepSecureConfigId, messageFilterId, message);
                            if (requireImageForUpdate)
                            {
                                string imageName = GetImageNameForUpdate(pluginEntity);
                                string imageAttributes = GetImageAttributes(service, pluginEntity, applyRuleTo);
                                // Image type 0, with the image name reused as its alias. The
                                // returned id is not used further.
                                Guid imageId = CreateSdkMessageProcessingStepImage(service, imageName, stepId, imageName, 0, imageAttributes);
                            }
                        }
                        #endregion
                            #region if message is create then create only the Sdk Message Processing Step
                        else if (message == StringDecoder.ReadEncodedString(32))
                        {
                            // Create steps take their name from the create-time mapping, which is
                            // empty for PowerShare.
                            string entityLogicalName = GetEntityLogicalNameForStepCreate(pluginEntity, applyRuleTo, rule, service);
                            string stepName = GetStepNameForCreate(pluginEntity, entityLogicalName);
                            Guid stepId = CreateSDKMessageProcessingStep(service, IsCreateStepAsync == true ? 1 : 0
                                , null, stepName,
                               pluginId, 1, messageId, 40, stepSecureConfigId, messageFilterId, message);
                        }
                        #endregion
                        #endregion
                    }
                }
            }

        }

        /// <summary>
        /// This method is responsible for adding attributes(i.e normally containing a guid)
        /// to the secure configuration string of the sdkmessageprocessingstep.
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="plugInName">plugin name</param>
        /// <param name="attributeNameValueCollection">collection of Key-Value pair. Key = AttributeName,
        /// Value = Actual value for the Key</param>
        /// <param name="applyRuleTo">Apply rule to value</param>
        /// <param name="rule">ScoreRule</param>
        /// <param name="pluginEntity">plugin entity</param>
        public static void AddAttributeForPlugin(IOrganizationService service, string plugInName,
                                            List<KeyValuePair<string, string>> attributeNameValueCollection,
                                            ApplyRuleTo applyRuleTo, Rule rule, Plugin pluginEntity)
        {
            // Adds a new rule entry to the secure configuration of each matching existing step,
            // using the same per-plugin message lists and entity keys as the other dispatchers.
            switch (pluginEntity)
            {
                case Plugin.WebForm:
                    AddAttributeFromSecureConfigAsEntityCreated(service, plugInName, attributeNameValueCollection,
                        StringDecoder.ReadEncodedString(14802), new List<string> { StringDecoder.ReadEncodedString(204) });
                    break;
                case Plugin.WebTraffic:
                    AddAttributeFromSecureConfigAsEntityCreated(service, plugInName, attributeNameValueCollection,
                       StringDecoder.ReadEncodedString(14843), new List<string> { StringDecoder.ReadEncodedString(32), StringDecoder.ReadEncodedString(204) });
                    break;
                case Plugin.Survey:
                    AddAttributeFromSecureConfigAsEntityCreated(service, plugInName, attributeNameValueCollection,
                     StringDecoder.ReadEncodedString(14870), new List<string> { StringDecoder.ReadEncodedString(204) });
                    break;
                case Plugin.PowerShare:
                    AddAttributeFromSecureConfigAsEntityCreated(service, plugInName, attributeNameValueCollection,
                      StringDecoder.ReadEncodedString(5322), new List<string> { StringDecoder.ReadEncodedString(204) });
                    break;
                case Plugin.Mailchimp:
                    AddAttributeFromSecureConfigAsEntityCreated(service, plugInName, attributeNameValueCollection,
                      StringDecoder.ReadEncodedString(4534), new List<string> { StringDecoder.ReadEncodedString(32) });
                    break;
                case Plugin.BaseCRM:

                    // BaseCRM and Email pick their entity keys from the rule in the helpers below.
                    AddAttributeFromSecureConfigAsEntityCreatedBaseCRM(service, plugInName, attributeNameValueCollection
                        , applyRuleTo, rule);

                    break;
                case Plugin.Email:
                    AddAttributeFromSecureConfigAsEntityCreatedEmail(service, plugInName, attributeNameValueCollection
                        , applyRuleTo, rule);

                    break;
                default:
                    break;
            }
            return;
        }

        /// <summary>
        /// This method adds an attribute value to the secure configuration string of the 
        /// base crm plugin
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="plugInName">plugin name</param>
        /// <param name="attributeNameValueCollection">collection of Key-Value pair. Key = AttributeName,
        /// Value = Actual value for the Key</param>
        /// <param name="applyRuleTo">Apply rule to value</param>
        /// <param name="rule">Score Rule</param>
        private static void AddAttributeFromSecureConfigAsEntityCreatedBaseCRM(IOrganizationService service, string plugInName,
                                            List<KeyValuePair<string, string>> attributeNameValueCollection,
                                            ApplyRuleTo applyRuleTo, Rule rule)
        {
            // Uses the same entity and message choices as the BaseCRM removal helpers, so the
            // entry is added to the steps that removal would later edit.
            if (rule == Rule.FieldUpdated)
            {
                if (applyRuleTo == ApplyRuleTo.Lead)
                {
                    AddAttributeFromSecureConfigAsEntityCreated(service, plugInName, attributeNameValueCollection,
                       StringDecoder.ReadEncodedString(73), new List<string> { StringDecoder.ReadEncodedString(32), StringDecoder.ReadEncodedString(204) });
                }
                else if (applyRuleTo == ApplyRuleTo.Contact)
                {
                    AddAttributeFromSecureConfigAsEntityCreated(service, plugInName, attributeNameValueCollection,
                     StringDecoder.ReadEncodedString(58), new List<string> { StringDecoder.ReadEncodedString(32), StringDecoder.ReadEncodedString(204) });
                }
            }
            else if (rule == Rule.NewCase)
            {
                AddAttributeFromSecureConfigAsEntityCreated(service, plugInName, attributeNameValueCollection,
                   StringDecoder.ReadEncodedString(82), new List<string> { StringDecoder.ReadEncodedString(32) });
            }
            else if (rule == Rule.NewOpportunity)
            {
                AddAttributeFromSecureConfigAsEntityCreated(service, plugInName, attributeNameValueCollection,
                 StringDecoder.ReadEncodedString(99), new List<string> { StringDecoder.ReadEncodedString(32) });
            }
            return;
        }

        /// <summary>
        /// This method adds an attribute value to the secure configuration string of the 
        /// email plugin
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="plugInName">plugin name</param>
        /// <param name="attributeNameValueCollection">collection of Key-Value pair. Key = AttributeName,
        /// Value = Actual value for the Key</param>
        /// <param name="applyRuleTo">Apply rule to value</param>
        /// <param name="rule">Score Rule</param>
        private static void AddAttributeFromSecureConfigAsEntityCreatedEmail(IOrganizationService service, string plugInName,
                                            List<KeyValuePair<string, string>> attributeNameValueCollection,
                                            ApplyRuleTo applyRuleTo, Rule rule)
        {
            // The PowerEmailDetail key is edited only when the version test passes; the Email open
            // key always is.
            if (rule == Rule.EmailOpened || rule == Rule.SpecificEmailOpened)
            {
                string version = GetBaseCrmVersion(service);
                string[] values = version.Split('.');
                if (values[0] != StringDecoder.ReadEncodedString(2211) && values.Length > 3 && values[3] == StringDecoder.ReadEncodedString(2214))
                    AddAttributeFromSecureConfigAsEntityCreated(service, plugInName, attributeNameValueCollection,
                       StringDecoder.ReadEncodedString(2234), new List<string> { StringDecoder.ReadEncodedString(204) });
                AddAttributeFromSecureConfigAsEntityCreated(service, plugInName, attributeNameValueCollection,
                       StringDecoder.ReadEncodedString(2223), new List<string> { StringDecoder.ReadEncodedString(204) });
            }
            else if (rule == Rule.ClickThrough || rule == Rule.SpecificClickThrough)
            {
                AddAttributeFromSecureConfigAsEntityCreated(service, plugInName, attributeNameValueCollection,
                       StringDecoder.ReadEncodedString(2659), new List<string> { StringDecoder.ReadEncodedString(32) });
            }
            return;
        }

        /// <summary>
        /// This is a utility method which helps in adding an attribute value to the secure
        /// configuration string.
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="plugInName">plugin name</param>
        /// <param name="attributeNameValueCollection">collection of Key-Value pair. Key = AttributeName,
        /// Value = Actual value for the Key</param>
        /// <param name="entityLogicalName">logical name of the entity attribute is supposed to be added 
        /// to</param>
        /// <param name="messages">messages like create,delete,update etc</param>
        private static void AddAttributeFromSecureConfigAsEntityCreated(IOrganizationService service, string plugInName,
                                            List<KeyValuePair<string, string>> attributeNameValueCollection,
                                             string entityLogicalName, List<string> messages)
        {
            // Edits the configuration record referenced by each step found by exact name.
            foreach (string message in messages)
            {
                EntityCollection collection = getSdkMessageProcessingStep(
                    service, plugInName, entityLogicalName, message);
                if (collection != null && collection.Entities != null && collection.Entities.Count == 1)
                {
                    Entity entity = collection.Entities[0];
                    // A step without a secure configuration is left unchanged.
                    EntityReference refer = entity.GetAttributeValue<EntityReference>(StringDecoder.ReadEncodedString(14905));
                    // The short-circuit keeps AddAttributeToStepConfiguration from running for a
                    // step without a reference.
                    bool AttributeAddSucceeded = refer != null && AddAttributeToStepConfiguration(service, refer.Id,
                        attributeNameValueCollection);
                    // On success the step is updated with the fields it was retrieved with, none
                    // of which change here.
                    if (AttributeAddSucceeded)
                    {
                        service.Update(entity);
                    }
                }
            }
        }

        /// <summary>
        /// This method retrieves a SdkMessageProcessingStep entity's record.
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="pluginname">plugin name</param>
        /// <param name="message">message like create,delete etc</param>
        /// <param name="entityLogicalName">entity logical name</param>
        /// <returns></returns>
        public static Entity GetSdkMessageProcessingStep(IOrganizationService service, string pluginname,
            string message, string entityLogicalName)
        {
            // The composed step name is XML-escaped and placed into the fetch template with
            // string.Format, so a name containing characters such as & or < cannot break the query
            // markup.
            string fetchXML = StringDecoder.ReadEncodedString(24025);
            var name = StringDecoder.ReadEncodedString(17560) + pluginname + StringDecoder.ReadEncodedString(17653) + message + StringDecoder.ReadEncodedString(17658) + entityLogicalName;
            EntityCollection collection = service.RetrieveMultiple(new FetchExpression(string.Format(fetchXML, SecurityElement.Escape(name))));
            // Exactly one match returns that record; no match or several matches return null.
            if (collection != null && collection.Entities != null && collection.Entities.Count == 1)
            {
                return collection.Entities[0];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// This methods adds additional attributes and their values to the secure configuration string 
        /// of a plugin step
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="stepSecureConfigurationID">guid of the SdkMessageProcessingStepSecureConfig entity</param>
        /// <param name="attributenamevalueCollection">collection of Key-Value pair. Key = AttributeName,
        /// Value = Actual value for the Key</param>
        /// <param name="secureConfig">retrieved secure config in the form of string</param>
        /// <returns>returns true or false depending upon whether attribute was successfully added or note</returns>
        public static bool AddAttributeToStepConfiguration(IOrganizationService service, Guid stepSecureConfigurationID,
           List<KeyValuePair<string, string>> attributenamevalueCollection, string secureConfig)
        {
            // Unlike the overload above, the caller supplies the stored string, so nothing is
            // retrieved here.
            try
            {
                // Null or empty text returns false without contacting the service.
                if (string.IsNullOrEmpty(secureConfig)) return false;
                string tempXMLString = secureConfig;
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(tempXMLString);
                if (xmlDoc == null) return false;
                // The new child is built the same way as in the other overload, with one element
                // carrying all pairs and later duplicate keys overwriting earlier ones.
                XmlElement e = xmlDoc.CreateElement(StringDecoder.ReadEncodedString(18175));
                foreach (KeyValuePair<string, string> item in attributenamevalueCollection)
                {
                    XmlNode node = xmlDoc.CreateNode(XmlNodeType.Attribute, item.Key, null);
                    node.Value = item.Value;
                    e.Attributes.SetNamedItem(node);
                    xmlDoc.DocumentElement.AppendChild(e);
                }

                tempXMLString = xmlDoc.DocumentElement.OuterXml;
                // The write goes through a new entity that carries the given id in one column and
                // the new XML in the configuration column.
                Entity entity = new Entity(StringDecoder.ReadEncodedString(17814));
                entity[StringDecoder.ReadEncodedString(14905)] = stepSecureConfigurationID;
                entity[StringDecoder.ReadEncodedString(18150)] = tempXMLString;
                service.Update(entity);
                return true;
            }
            catch
            {
                // Parse and update failures both end here as false.
                return false;
            }

        }

        /// <summary>
        /// This method is responsible for updating the secure configuration of a plugin's steps
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="pluginEntity">plugin entity</param>
        /// <param name="messages">collection of plugin messages like create,delete etc</param>
        /// <param name="atrributeNameValueCollection">collection of Key-Value pair. Key = AttributeName,
        /// Value = Actual value for the Key</param>
        /// <param name="applyRuleTo">Apply rule to value</param>
        /// <param name="rule">Score Rule</param>
        /// <param name="pluginname">plugin name</param>
        /// <param name="entityLogicalName">entity logical name</param>
        public static void UpdateStepSecureConfiguration(IOrganizationService service,
            Plugin pluginEntity, List<string> messages,
            List<KeyValuePair<string, string>> atrributeNameValueCollection,
            ApplyRuleTo applyRuleTo, Rule rule, string pluginname, string entityLogicalName)
        {
            // Brings each existing step in line with a changed rule: adds the rule's pairs to its
            // configuration, repoints the message filter when the stored entity differs, refills
            // empty filtering attributes, re-enables a flagged step, and saves the step. Steps the
            // fetch does not find are skipped.
            foreach (string message in messages)
            {
                Entity step = GetSdkMessageProcessingStep(service, pluginname, message, entityLogicalName);
                if (step != null)
                {
                    Guid sdkMessageProcessingStepId = step.Id;
                    // The fetch must return this option column for val.Value to be read. A flag of
                    // 1 triggers re-enabling the step further on.
                    OptionSetValue val = step.GetAttributeValue<OptionSetValue>(StringDecoder.ReadEncodedString(13016));
                    int isentitydeleted = val.Value;
                    // The previous entity name comes from an aliased column of the fetch. A null
                    // name, or one that differs from entityLogicalName, triggers the filter
                    // update.
                    string oldentityvalue = step.Contains(StringDecoder.ReadEncodedString(26397))
                                ? (string)step.GetAttributeValue<AliasedValue>(StringDecoder.ReadEncodedString(26397)).Value
                                : null;
                    string oldfilteringattributes = step.Contains(StringDecoder.ReadEncodedString(17887))
                        ? step.GetAttributeValue<string>(StringDecoder.ReadEncodedString(17887)) : null;
                    // A step without a message link gives Guid.Empty, which GetMessageFilterId
                    // then uses in its filter lookup.
                    Guid oldmessageId = step.Contains(StringDecoder.ReadEncodedString(17320)) ?
                                        step.GetAttributeValue<EntityReference>(StringDecoder.ReadEncodedString(17320)).Id : Guid.Empty;
                    EntityReference stepSecureConfigReference = step.GetAttributeValue<EntityReference>(StringDecoder.ReadEncodedString(14905));
                    // A step without a configuration gets a new record seeded from the pairs and
                    // linked on the step. Otherwise the pairs are appended to the existing record,
                    // and the boolean result is not checked.
                    if (stepSecureConfigReference == null)
                    {
                        Guid guid = CreateStepConfiguration(service, CreateSecureConfigurationString(atrributeNameValueCollection));
                        step[StringDecoder.ReadEncodedString(14905)] = new EntityReference(StringDecoder.ReadEncodedString(17814), guid);
                    }
                    else
                    {
                        bool AttributeAddSucceeded = AddAttributeToStepConfiguration(service, stepSecureConfigReference.Id,
                            atrributeNameValueCollection);
                    }
                    if (oldentityvalue == null || oldentityvalue != entityLogicalName)
                    {
                        // The new filter is looked up for the step's existing message id. If no
                        // single filter matches, Guid.Empty is stored in the reference.
                        step[StringDecoder.ReadEncodedString(17421)] = new EntityReference(StringDecoder.ReadEncodedString(17345), GetMessageFilterId(
                            service, pluginEntity, applyRuleTo, rule, oldmessageId));
                        if (message == StringDecoder.ReadEncodedString(204))
                        {
                            // For update steps, the image named for this plugin is fetched, and
                            // its attribute list is filled only when it has none.
                            Entity image = GetSdkMessageProcessingStepImage(service, sdkMessageProcessingStepId, pluginEntity);
                            string imageAttributes = image.Contains(StringDecoder.ReadEncodedString(18066))
                                                                             ? image.GetAttributeValue<string>(StringDecoder.ReadEncodedString(18066))
                                                                                 : null;
                            if (imageAttributes == null)
                            {
                                image[StringDecoder.ReadEncodedString(18066)] = GetImageAttributes(service, pluginEntity, applyRuleTo);
                                service.Update(image);
                            }
                        }
                    }
                    #region if the filter atrributes of the step is null then populate based on entity
                    // Filtering attributes are refilled only when empty. For BaseCRM,
                    // GetStepFilteringAttributes returns an empty string, so the column is set to
                    // empty.
                    if (string.IsNullOrEmpty(oldfilteringattributes))
                    {
                        step[StringDecoder.ReadEncodedString(17887)] =
                                        GetStepFilteringAttributes(service, pluginEntity, applyRuleTo, message);
                    }
                    #endregion

                    #region If the plugin step was first deleted by user then enable the step
                    // Re-enabling runs as a separate SetState request before the step's own
                    // update.
                    if (isentitydeleted == 1)
                    {
                        EnableOrDisableSdkMessageProcessingStep(service, sdkMessageProcessingStepId, 0, 1);
                    }
                    #endregion
                    #region Update the step.
                    // Saves every column change made above in one update of the step.
                    service.Update(step);
                    #endregion
                }
            }
        }

        /// <summary>
        /// Utility method used to enable or disable a SdkMessageProcessingStep entity in case
        /// the record is deleted through UI(physically not from database).
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="sdkmessageProcessingStepId">guid of the entity</param>
        /// <param name="stateCode">state code</param>
        /// <param name="statusCode">status code</param>
        public static void EnableOrDisableSdkMessageProcessingStep(IOrganizationService service, Guid sdkmessageProcessingStepId, int stateCode, int statusCode)
        {
            // Sends a SetStateRequest for the step with the given state and status. The response
            // is assigned but not read.
            SetStateRequest request = new SetStateRequest();
            request.State = new OptionSetValue(stateCode);
            request.Status = new OptionSetValue(statusCode);
            request.EntityMoniker = new EntityReference(StringDecoder.ReadEncodedString(17458),
                sdkmessageProcessingStepId);

            OrganizationResponse response = service.Execute(request);
        }

        /// <summary>
        /// This method returns the message filter guid used a a  
        /// sdkmessageprocessing step based on the options for entity,apply rule to,rule specified.
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="pluginEntity">plugin entity</param>
        /// <param name="applyRuleTo">Apply rule to value</param>
        /// <param name="rule">Score Rule</param>
        /// <param name="sdkMessageId">guid of the sdkMessage</param>
        /// <returns></returns>
        public static Guid GetMessageFilterId(IOrganizationService service, Plugin pluginEntity,
           ApplyRuleTo applyRuleTo, Rule rule, Guid sdkMessageId)
        {
            // Resolves the object type key with GetPrimaryObjectTypeName, then reads the filter id
            // column from the single matching filter.
            Guid messageFilterId = Guid.Empty;
            string objecttypecode = GetPrimaryObjectTypeName(pluginEntity, applyRuleTo, rule, service);
            EntityCollection collection = GetMessageFilter(service, sdkMessageId, objecttypecode);
            if (collection != null && collection.Entities != null && collection.Entities.Count == 1)
            {
                // GetAttributeValue returns Guid.Empty when the column is missing, just as zero or
                // several matches do.
                messageFilterId = collection.Entities[0].GetAttributeValue<Guid>(
                                                StringDecoder.ReadEncodedString(17421));
            }
            return messageFilterId;
        }

        /// <summary>
        /// This methods updates the secure configuration string for a plugin depending upon the 
        /// plugin entity and rule value selection.
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="pluginEntity">plugin entity</param>
        /// <param name="atrributeNameValueCollection">collection of Key-Value pair. Key = AttributeName,
        /// Value = Actual value for the Key</param>
        /// <param name="applyRuleTo">Apply rule to value</param>
        /// <param name="rule">Score Rule</param>
        /// <param name="pluginname">plugin name</param>
        public static void PluginSpecificOperation(IOrganizationService service, Plugin pluginEntity,
            List<KeyValuePair<string, string>> atrributeNameValueCollection, ApplyRuleTo applyRuleTo, Rule rule, string pluginname)
        {
            // Passes a rule change to UpdateStepSecureConfiguration with the same per-plugin
            // message lists, and the same entity keys that RemoveStepsForPlugin uses.
            switch (pluginEntity)
            {
                case Plugin.WebForm:
                    UpdateStepSecureConfiguration(service, pluginEntity,
                        new List<string> { StringDecoder.ReadEncodedString(204) }, atrributeNameValueCollection, applyRuleTo, rule, pluginname, StringDecoder.ReadEncodedString(14802));
                    break;
                case Plugin.WebTraffic:
                    UpdateStepSecureConfiguration(service, pluginEntity,
                        new List<string> { StringDecoder.ReadEncodedString(32), StringDecoder.ReadEncodedString(204) }, atrributeNameValueCollection, applyRuleTo, rule, pluginname, StringDecoder.ReadEncodedString(14843));
                    break;
                case Plugin.Survey:
                    UpdateStepSecureConfiguration(service, pluginEntity,
                       new List<string> { StringDecoder.ReadEncodedString(204) }, atrributeNameValueCollection, applyRuleTo, rule, pluginname, StringDecoder.ReadEncodedString(14870));
                    break;
                case Plugin.PowerShare:
                    UpdateStepSecureConfiguration(service, pluginEntity,
                      new List<string> { StringDecoder.ReadEncodedString(204) }, atrributeNameValueCollection, applyRuleTo, rule, pluginname, StringDecoder.ReadEncodedString(5322));
                    break;
                case Plugin.Mailchimp:
                    UpdateStepSecureConfiguration(service, pluginEntity,
                      new List<string> { StringDecoder.ReadEncodedString(32) }, atrributeNameValueCollection, applyRuleTo, rule, pluginname, StringDecoder.ReadEncodedString(4534));
                    break;
                // BaseCRM and Email choose the entity key and message list from the rule in their
                // own helpers.
                case Plugin.BaseCRM:
                    UpdateStepAndSecureConfigurationForBaseCRM(service,
                        pluginEntity, atrributeNameValueCollection, applyRuleTo, rule,
                        pluginname);
                    break;
                case Plugin.Email:
                    UpdateStepAndSecureConfigurationForEmail(service,
                        pluginEntity, atrributeNameValueCollection, applyRuleTo, rule,
                        pluginname);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// This method is used to update the steps and secureconfigurations of 
        /// base crm plugin
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="pluginEntity">plugin entity</param>
        /// <param name="atrributeNameValueCollection">collection of Key-Value pair. Key = AttributeName,
        /// Value = Actual value for the Key</param>
        /// <param name="applyRuleTo">Apply rule to value</param>
        /// <param name="rule">Score Rule</param>
        /// <param name="pluginname">plugin name</param>
        public static void UpdateStepAndSecureConfigurationForBaseCRM(IOrganizationService service,
            Plugin pluginEntity, List<KeyValuePair<string, string>> atrributeNameValueCollection, ApplyRuleTo applyRuleTo, Rule rule, string pluginname)
        {
            // Updates the lead or contact steps for FieldUpdated, or one create step for NewCase
            // or NewOpportunity. Any other combination updates nothing.
            if (rule == Rule.FieldUpdated)
            {
                if (applyRuleTo == ApplyRuleTo.Lead)
                {
                    UpdateStepSecureConfiguration(service, pluginEntity,
                        new List<string> { StringDecoder.ReadEncodedString(32), StringDecoder.ReadEncodedString(204) }, atrributeNameValueCollection, applyRuleTo, rule, pluginname, StringDecoder.ReadEncodedString(73));
                }
                else if (applyRuleTo == ApplyRuleTo.Contact)
                {
                    UpdateStepSecureConfiguration(service, pluginEntity,
                       new List<string> { StringDecoder.ReadEncodedString(32), StringDecoder.ReadEncodedString(204) }, atrributeNameValueCollection, applyRuleTo, rule, pluginname, StringDecoder.ReadEncodedString(58));
                }
            }
            else if (rule == Rule.NewCase)
            {
                UpdateStepSecureConfiguration(service, pluginEntity,
                       new List<string> { StringDecoder.ReadEncodedString(32) }, atrributeNameValueCollection, applyRuleTo, rule, pluginname, StringDecoder.ReadEncodedString(82));
            }
            else if (rule == Rule.NewOpportunity)
            {
                UpdateStepSecureConfiguration(service, pluginEntity,
                      new List<string> { StringDecoder.ReadEncodedString(32) }, atrributeNameValueCollection, applyRuleTo, rule, pluginname, StringDecoder.ReadEncodedString(99));
            }
            return;
        }

        /// <summary>
        /// This method is used to update the steps and secureconfigurations of 
        /// email plugin
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="pluginEntity">plugin entity</param>
        /// <param name="atrributeNameValueCollection">collection of Key-Value pair. Key = AttributeName,
        /// Value = Actual value for the Key</param>
        /// <param name="applyRuleTo">Apply rule to value</param>
        /// <param name="rule">Score Rule</param>
        /// <param name="pluginname">plugin name</param>
        public static void UpdateStepAndSecureConfigurationForEmail(IOrganizationService service,
            Plugin pluginEntity, List<KeyValuePair<string, string>> atrributeNameValueCollection, ApplyRuleTo applyRuleTo, Rule rule, string pluginname)
        {
            // The PowerEmailDetail key is updated only when the version test passes; the Email
            // open key always is, and click-through updates a create step.
            if (rule == Rule.EmailOpened || rule == Rule.SpecificEmailOpened)
            {
                string version = GetBaseCrmVersion(service);
                string[] values = version.Split('.');
                if (values[0] != StringDecoder.ReadEncodedString(2211) && values.Length > 3 && values[3] == StringDecoder.ReadEncodedString(2214))
                    UpdateStepSecureConfiguration(service, pluginEntity,
                        new List<string> { StringDecoder.ReadEncodedString(204) }, atrributeNameValueCollection, applyRuleTo, rule, pluginname, StringDecoder.ReadEncodedString(2234));
                UpdateStepSecureConfiguration(service, pluginEntity,
                        new List<string> { StringDecoder.ReadEncodedString(204) }, atrributeNameValueCollection, applyRuleTo, rule, pluginname, StringDecoder.ReadEncodedString(2223));
            }
            else if (rule == Rule.ClickThrough || rule == Rule.SpecificClickThrough)
            {
                UpdateStepSecureConfiguration(service, pluginEntity,
                       new List<string> { StringDecoder.ReadEncodedString(32) }, atrributeNameValueCollection, applyRuleTo, rule, pluginname, StringDecoder.ReadEncodedString(2659));
            }
            return;
        }

        /// <summary>
        /// This methods helps in fetching  appropriate step filteringattributes for any type of plugin
        /// and for one message.
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="entity">Plugin entity</param>
        /// <param name="applyRuleToTypeCode">Apply rule to value</param>
        /// <param name="message">message for which the step filter attributes need to be retireved</param>
        /// <returns></returns>
        public static string GetStepFilteringAttributes(IOrganizationService service,
            Plugin entity, ApplyRuleTo applyRuleToTypeCode, string message)
        {
            // Returns a list only for the update message. Any other message, PowerEmailDetail and
            // None give the empty string.
            string stepfilteringattributes = string.Empty;

            if (message == StringDecoder.ReadEncodedString(204))
            {
                switch (entity)
                {
                    case Plugin.BaseCRM:
                        // Both BaseCRM branches give an empty string, unlike
                        // GetUpdateStepFilteringAttributes, which reads metadata for lead and
                        // contact.
                        if (applyRuleToTypeCode.Equals(ApplyRuleTo.Contact))
                            stepfilteringattributes = "";
                        else if (applyRuleToTypeCode.Equals(ApplyRuleTo.Lead))
                            stepfilteringattributes = "";
                        break;
                    case Plugin.Mailchimp:
                        stepfilteringattributes = StringDecoder.ReadEncodedString(2369);
                        break;
                    case Plugin.PowerShare:
                        stepfilteringattributes = StringDecoder.ReadEncodedString(5495);
                        break;
                    case Plugin.Survey:
                        stepfilteringattributes = StringDecoder.ReadEncodedString(20684);
                        break;
                    case Plugin.WebForm:
                        stepfilteringattributes = StringDecoder.ReadEncodedString(2369);
                        break;
                    case Plugin.WebTraffic:
                        stepfilteringattributes = StringDecoder.ReadEncodedString(20721);
                        break;
                    case Plugin.Email:
                        // Same version test and lists as GetUpdateStepFilteringAttributes.
                        string version = GetBaseCrmVersion(service);
                        string[] values = version.Split('.');
                        if (values[0] != StringDecoder.ReadEncodedString(2211) && values.Length > 3 && values[3] == StringDecoder.ReadEncodedString(2214))
                            stepfilteringattributes = StringDecoder.ReadEncodedString(2506);
                        else
                            stepfilteringattributes = StringDecoder.ReadEncodedString(2404);
                        break;
                    default:
                        break;
                }
            }
            return stepfilteringattributes;
        }

        /// <summary>
        /// This method retrieves any one type(registered for a specific entity filter) of 
        /// sdkmessageprocessingstepsimage from a sdkmessageprocessingstepguid and plugin type
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="sdkmessageprocessingStepId">guid of SdkMessageProcessingStep</param>
        /// <param name="pluginEntity">plugin entity</param>
        /// <returns></returns>
        public static Entity GetSdkMessageProcessingStepImage(IOrganizationService service, Guid sdkmessageprocessingStepId
            , Plugin pluginEntity)
        {
            // Narrows the step's images to the one whose name matches GetImageNameForUpdate for
            // the plugin.
            QueryExpression query = new QueryExpression(StringDecoder.ReadEncodedString(17926));
            query.ColumnSet.AddColumns(StringDecoder.ReadEncodedString(18087), StringDecoder.ReadEncodedString(18066), StringDecoder.ReadEncodedString(17507));
            query.Criteria = new FilterExpression();
            query.Criteria.AddCondition(StringDecoder.ReadEncodedString(17507), ConditionOperator.Equal, new object[] { sdkmessageprocessingStepId.ToString() });
            query.Criteria.AddCondition(StringDecoder.ReadEncodedString(2064), ConditionOperator.Equal, new object[] { GetImageNameForUpdate(pluginEntity) });
            EntityCollection returnCollection = service.RetrieveMultiple(query);
            // Returns null unless exactly one image matches. UpdateStepSecureConfiguration reads
            // the result directly.
            if (returnCollection != null && returnCollection.Entities != null && returnCollection.Entities.Count == 1)
            {
                return returnCollection.Entities[0];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// This method creates a secure configuration string based on a collection
        /// of Namevalue pairs
        /// </summary>
        /// <param name="attributeNameValueCollection">collection of Key-Value pair. Key = AttributeName,
        /// Value = Actual value for the Key</param>
        /// <returns></returns>
        public static string CreateSecureConfigurationString(List<KeyValuePair<string, string>> attributeNameValueCollection)
        {
            // Uses the same pair serialization as the entity overload, but with a fixed opening
            // part that carries no entity name.
            string attributevalue = string.Empty;
            foreach (KeyValuePair<string, string> kvp in attributeNameValueCollection)
            {
                attributevalue += kvp.Key + StringDecoder.ReadEncodedString(23145) + SecurityElement.Escape(kvp.Value) + StringDecoder.ReadEncodedString(23150);
            }
            // An empty list gives only the opening and closing parts.
            string returnString = StringDecoder.ReadEncodedString(26424) + attributevalue + StringDecoder.ReadEncodedString(23231);
            return returnString;
        }

        /// <summary>
        /// This method retrieves a count of steps registered for a pluginname
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="pluginName">plugin name</param>
        /// <returns></returns>
        public static int GetSdkMessageProcessingStepCount(IOrganizationService service, string pluginName)
        {
            // Counts the records that the fetch template returns for the escaped prefix plus
            // plugin name.
            string fetchXML = StringDecoder.ReadEncodedString(26537);
            var name = StringDecoder.ReadEncodedString(17560) + pluginName;
            EntityCollection collection = service.RetrieveMultiple(new FetchExpression(string.Format(fetchXML, SecurityElement.Escape(name))));
            if (collection != null && collection.Entities != null)
            {
                // A null result counts as 0.
                return collection.Entities.Count;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// This method returns ans sdkmessageprocessingstep entity record for a specific pluginname
        /// and entity combination.
        /// </summary>
        /// <param name="service">IOrganizationService instance</param>
        /// <param name="pluginName">plugin name</param>
        /// <param name="entityLogicalName">logicalname of the entity</param>
        /// <returns></returns>
        public static EntityCollection GetSdkMessageProcessingStep(IOrganizationService service, string pluginName, string entityLogicalName)
        {
            // Both conditions test the name column: it must start with the fixed prefix plus
            // pluginName and end with entityLogicalName. An entity name that is the tail of a
            // longer one therefore matches steps of both.
            QueryExpression query = new QueryExpression(StringDecoder.ReadEncodedString(17458));
            query.ColumnSet.AddColumns(StringDecoder.ReadEncodedString(14905), StringDecoder.ReadEncodedString(17320)
                , StringDecoder.ReadEncodedString(2064), StringDecoder.ReadEncodedString(17507));
            query.Criteria = new FilterExpression();
            query.Criteria.AddCondition(StringDecoder.ReadEncodedString(2064), ConditionOperator.BeginsWith, new object[] { StringDecoder.ReadEncodedString(17560) + pluginName });
            query.Criteria.AddCondition(StringDecoder.ReadEncodedString(2064), ConditionOperator.EndsWith, new object[] { entityLogicalName });
            return service.RetrieveMultiple(query);
        }

        /// <summary>
        /// True when the last aging run lies within checkFreshness of the current UTC time.
        /// agingLastProcessedOnId is set only by the call that loads the value from the service;
        /// later calls leave it untouched.
        /// </summary>
        public static bool HasAgingBeenProcessed(TimeSpan checkFreshness, IOrganizationService service, ITracingService tracingService, ref Guid agingLastProcessedOnId)
        {
            return HasAgingBeenProcessedInternal(checkFreshness, service, tracingService, ref agingLastProcessedOnId);
        }

        /// <summary>
        /// The service is read only while the cached value is MinValue, normally once per process;
        /// after that the cached value, or the one from SetAgingProcessed, is used. With freshness
        /// set to one hour, a run 30 minutes ago gives true and one 90 minutes ago gives false.
        /// </summary>
        static bool HasAgingBeenProcessedInternal(TimeSpan checkFreshness, IOrganizationService service, ITracingService tracingService, ref Guid agingLastProcessedOnId)
        {
            TimeSpan span;
            lock (_lockAgingProcessLock)
            {               
                // The load happens inside the lock, so concurrent first callers cannot both query
                // the service and create records.
                if (_lastAgingProcessedOn == DateTime.MinValue)
                {
                    _lastAgingProcessedOn = GetAgingLastProcessedOn(service, tracingService, ref agingLastProcessedOnId);
                }
                span = DateTime.UtcNow.Subtract(_lastAgingProcessedOn);
            }

            // The comparison is strict, so a span exactly equal to checkFreshness returns false.
            return span < checkFreshness;
        }
        /// <summary>
        /// Only the in-memory time changes; the stored record is not updated here. The value is
        /// compared with DateTime.UtcNow, so it should be a UTC time.
        /// </summary>
        public static void SetAgingProcessed(DateTime utcNow)
        {
            SetAgingProcessedInternal(utcNow);
        }

        static void SetAgingProcessedInternal(DateTime utcNow)
        {
            lock (_lockAgingProcessLock)
            {
                // Overwrites any earlier value, including one loaded from the service.
                _lastAgingProcessedOn = utcNow;
            }
        }

        /// <summary>
        /// Exactly one stored record gives its timestamp. Several records are all deleted and
        /// replaced by one stamped now, and no record also leads to a new one stamped now.
        /// </summary>
        public static DateTime GetAgingLastProcessedOn(IOrganizationService service, ITracingService _tracingService, ref Guid agingLastProcessedOnId)
        {

            _tracingService.Trace(StringDecoder.ReadEncodedString(27599));

            DateTime timestamp;
            Entity entity = null;
            string fetchXml = StringDecoder.ReadEncodedString(27652);
            EntityCollection configs = service.RetrieveMultiple(new FetchExpression(fetchXml));

            _tracingService.Trace(StringDecoder.ReadEncodedString(28698));
            if (configs != null && configs.Entities != null && configs.Entities.Count == 1)
            {
                entity = configs.Entities[0];
                agingLastProcessedOnId = entity.Id;

                _tracingService.Trace(StringDecoder.ReadEncodedString(28745) + agingLastProcessedOnId.ToString());
                // long.Parse and DateTime.FromBinary reverse the ToBinary form that
                // CreateAgingEntity writes. long.Parse throws if the value is missing or not
                // numeric.
                timestamp = DateTime.FromBinary(long.Parse(entity.GetAttributeValue<string>(StringDecoder.ReadEncodedString(8802))));
                return timestamp;
            }
            else if (configs != null && configs.Entities != null && configs.Entities.Count > 1)
            {
                // Duplicates are deleted before the new record is created, so exactly one remains
                // afterwards.
                foreach (Entity power_processing in configs.Entities)
                {
                    service.Delete(power_processing.LogicalName, power_processing.Id);
                }
                // A newly created record counts as processed now, so HasAgingBeenProcessed returns
                // true until checkFreshness has passed.
                timestamp = DateTime.UtcNow;
                agingLastProcessedOnId = CreateAgingEntity(timestamp, service);
                return timestamp;
            }
            else
            {
                timestamp = DateTime.UtcNow;
                agingLastProcessedOnId = CreateAgingEntity(timestamp, service);
                return timestamp;
            }
        }

        private static Guid CreateAgingEntity(DateTime timestamp, IOrganizationService service)
        {
            // Stores the time as the string form of DateTime.ToBinary, which keeps the DateTime
            // Kind, so FromBinary later restores the same UTC instant.
            Entity config = new Entity(StringDecoder.ReadEncodedString(8745));
            // The name column gets a fixed key, and the value column the binary timestamp.
            config[StringDecoder.ReadEncodedString(22918)] = StringDecoder.ReadEncodedString(28792);
            config[StringDecoder.ReadEncodedString(8802)] = timestamp.ToBinary().ToString();
            return service.Create(config);
        }

        /// <summary>
        /// Reads one column from the first record that matches a single equality condition and
        /// returns its text, or the empty string when nothing matches. Every version test in this
        /// class splits this string on dots and needs at least four parts.
        /// </summary>
        private static string GetBaseCrmVersion(IOrganizationService service)
        {
            QueryExpression overallQuery;
            EntityCollection returnEntity;
            string fileType = StringDecoder.ReadEncodedString(2903);
            overallQuery = new QueryExpression()
            {
                EntityName = StringDecoder.ReadEncodedString(2886),
                ColumnSet = new ColumnSet(fileType),
                Criteria = new FilterExpression()
            };
            overallQuery.Criteria.AddCondition(StringDecoder.ReadEncodedString(2918), ConditionOperator.Equal, StringDecoder.ReadEncodedString(2939));
            returnEntity = service.RetrieveMultiple(overallQuery);
            // The first record is taken when several match, with no ordering set on the query.
            if ((returnEntity.Entities != null) && (returnEntity.Entities.Count > 0))
                return returnEntity.Entities[0].Attributes[fileType].ToString();
            else
                return "";
        }

        /// <summary>
        /// Integer values for the plugins handled by the switches above. None is what
        /// GetEntityFromRuleTypeCode returns for an unmapped rule, and PowerEmailDetail never comes
        /// from that method; it appears only through the Email paths.
        /// </summary>
        public enum Plugin : int
        {
            None = 0,
            WebForm = 1,
            Mailchimp = 2,
            WebTraffic = 3,
            Survey = 4,
            PowerShare = 5,
            BaseCRM = 6,
            Email = 7,
            PowerEmailDetail = 8,
        }
    }

}
