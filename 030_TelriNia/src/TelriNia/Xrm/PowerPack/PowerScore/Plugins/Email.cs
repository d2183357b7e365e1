/*
 * Implements a Dynamics CRM plugin that awards score records to a contact or lead when an email,
 * appointment or attachment is created. The constructor parses the secure configuration XML once,
 * and each Execute call reads the target entity from the execution context. Execute runs a check
 * through UtilFunctions and then hands off to BeginCodeLogic. BeginCodeLogic works out the
 * regarding record, message type, subject or attachment body for the triggering entity. It then
 * walks every configured rule element and calls UtilFunctions.CreateScoreEntity for each rule the
 * event satisfies.
 */
using System;
using System.Xml;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerPack.PowerScore.Plugins
{
    public class Email : IPlugin
    {
        /// <summary>
        /// Parsed rule set, built once in the constructor; the shown code only reads it afterwards,
        /// so one instance can serve every Execute call.
        /// </summary>
        private XmlDocument _secureConfig;

        /// <summary>
        /// A null or empty secure configuration leaves _secureConfig null, and Execute then does
        /// nothing. Malformed XML makes LoadXml throw here, so the plugin cannot be constructed at
        /// all.
        /// </summary>
        public Email(string unsecureConfig, string secureConfig)
        {
            if (String.IsNullOrEmpty(secureConfig)) return;

            if (!string.IsNullOrEmpty(secureConfig))
            {
                _secureConfig = new XmlDocument();
                _secureConfig.LoadXml(secureConfig);
            }

        }

        public void Execute(IServiceProvider serviceProvider)
        {
            // Without a parsed configuration root there are no rules to apply, so the event is
            // ignored silently rather than failing.
            if (_secureConfig == null || _secureConfig.DocumentElement == null) return;

            // The tracing service is fetched outside the try block so that the catch handler can
            // always log with it.
            var tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            try
            {
                // Obtain the execution context service from the service provider.
                var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

                // The InputParameters collection contains all the data passed in the message request.                
                if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
                {
                    // Obtain the target entity from the input parameters.
                    var entity = (Entity)context.InputParameters["Target"];

                    // Obtain the organization service reference.
                    var serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                    // Passing null creates the service for the system user rather than for the
                    // calling user.
                    var organizationService = serviceFactory.CreateOrganizationService(null);

                    // validate license
                    if (!UtilFunctions.HadRecentPositiveResult())
                    {
                        // The check is skipped while HadRecentPositiveResult returns true.
                        // SetLastPositiveResult is reached only if ValidateLicense returns without
                        // throwing, so a failed check is retried on the next call.
                        UtilFunctions.ValidateLicense(serviceProvider);
                        UtilFunctions.SetLastPositiveResult();
                    }

                    // code logic
                    BeginCodeLogic(organizationService, entity, tracingService, context);
                }
            }
            catch (Exception ex)
            {
                // The full exception, including its stack trace, goes to the trace log, while the
                // caller only sees the shorter message from GetExceptionMessage.
                tracingService.Trace("PowerScoreEmail: {0}", new object[] { ex.ToString() });
                throw new InvalidPluginExecutionException(UtilFunctions.GetExceptionMessage(ex));
            }
        }

        /// <summary>
        /// Fills regardingObject, messageType, subject and attachmentBody from one of three
        /// branches chosen by entity and message. It then stops unless the regarding record is a
        /// contact or lead, and finally scores each matching rule from _secureConfig. For any other
        /// entity/message pair, regardingObject stays a fresh EntityReference whose LogicalName is
        /// null, so the check before the rule loop returns.
        /// </summary>
        private void BeginCodeLogic(IOrganizationService organizationService, Entity entity, ITracingService tracingService, IPluginExecutionContext context)
        {
            tracingService.Trace("PowerScoreEmail: BeginCodeLogic", new object[] { });

            var attachmentBody = string.Empty;
            var preImage = new Entity();
            var regardingObject = new EntityReference();
            // Zero means no message type was found. The non-workflow email rules only score when
            // this is nonzero.
            int messageType = 0;

            // configuration options
            int scoreValue = 0;
            int validationRule = 0;
            int rulesApplyTo = 0;
            Guid parameterDataId;
            string scoreReason = string.Empty;
            string contentSource = string.Empty;
            string uniqueCharacteristic = string.Empty;
            string subject = string.Empty;
            bool fromWorkflow = false;

            // get the message type information
            string messageInfo = GetMessageInfo(organizationService);
            // Split always yields at least one element, so the index 0 test below cannot throw
            // even for an empty string. For example, "a.b.c.3" sets fromWorkflow, while "" and
            // "a.b.3" do not.
            tracingService.Trace("PowerScoreEmail: MessageInfo=" + messageInfo, new object[] { });

            // Run on workflow
            string[] messageTypeInfo = messageInfo.Split('.');
            // messageInfo is split on '.', and only a fourth segment equal to "3" sets fromWorkflow; an
            // empty or short value leaves it false. When the first segment is "null", fromWorkflow stays
            // false whatever follows.
            if (messageTypeInfo[0] != "null" && messageTypeInfo.Length > 3 && messageTypeInfo[3] == "3") fromWorkflow = true;
            // Appointments are only handled on this workflow path; an appointment create with
            // fromWorkflow false matches no branch.
            if ((context.PrimaryEntityName == "email" || context.PrimaryEntityName == "appointment") && context.MessageName == "Create" && fromWorkflow)
            {
                tracingService.Trace("PowerScoreEmail: run from workflow", new object[] { });
                if (context.PrimaryEntityName == "appointment")
                {
                    tracingService.Trace("PowerScoreEmail: Calendar (appointment)", new object[] { });
                    // The appointment is re-read by its id, and the regarding reference and
                    // subject come from that stored copy rather than from the target.
                    var result = GetAppointmentEntity(entity.Id.ToString(), organizationService);
                    if (result == null) return;
                    regardingObject = result.Contains("regardingobjectid") ? result.GetAttributeValue<EntityReference>("regardingobjectid") : null;
                    // Here the message type is read from the target entity, not from the retrieved
                    // appointment.
                    messageType = entity.Contains("messagetypecode") ? entity.GetAttributeValue<int>("messagetypecode") : 0;
                    subject = result.Contains("subject") ? result.GetAttributeValue<string>("subject") : string.Empty;
                }
                else
                {
                    tracingService.Trace("PowerScoreEmail: Outlook (Email)", new object[] { });
                    if (context.PreEntityImages.Contains("emailsync"))
                    {
                        preImage = context.PreEntityImages["emailsync"];
                    }

                    // preImage starts as a new Entity and is null only if the registered
                    // pre-image is null. Without an "emailsync" image the lookups below fall back
                    // to an empty entity.
                    if (preImage == null) return;

                    // The reference is taken from the target first and then from the pre-image; if
                    // neither holds the attribute, nothing is scored.
                    EntityReference regardingobjectid = entity.Contains("email_activity_parties") ? entity.GetAttributeValue<EntityReference>("email_activity_parties") : preImage.Contains("email_activity_parties") ? preImage.GetAttributeValue<EntityReference>("email_activity_parties") : null;
                    if (regardingobjectid == null)
                    {
                        tracingService.Trace("PowerScoreEmail: return no regardingobjectid", new object[] { });
                        return;
                    }

                    // Only messagetypecode is requested, since the retrieved record serves solely
                    // as the source of the message type below.
                    Entity regardingobjectEntity = organizationService.Retrieve(regardingobjectid.LogicalName, regardingobjectid.Id, new ColumnSet(new string[] { "messagetypecode" }));
                    if (regardingobjectEntity == null)
                    {
                        tracingService.Trace("PowerScoreEmail: return no regardingobjectEntity", new object[] { });
                        return;
                    }

                    // Target values win over pre-image values, so an attribute in the create
                    // request overrides the synchronized copy.
                    regardingObject = entity.Contains("regardingobjectid") ? entity.GetAttributeValue<EntityReference>("regardingobjectid") : preImage.Contains("regardingobjectid") ? preImage.GetAttributeValue<EntityReference>("regardingobjectid") : null;
                    messageType = regardingobjectEntity.Contains("messagetypecode") ? regardingobjectEntity.GetAttributeValue<int>("messagetypecode") : 0;
                    subject = entity.Contains("subject") ? entity.GetAttributeValue<string>("subject") : string.Empty;
                }
            }
            else if (context.PrimaryEntityName == "email" && context.MessageName == "Create" && !fromWorkflow)
            {
                // email
                if (context.PreEntityImages.Contains("emailsync"))
                {
                    preImage = context.PreEntityImages["emailsync"];
                }
                if (preImage == null) return;
                regardingObject = entity.Contains("regardingobjectid") ? entity.GetAttributeValue<EntityReference>("regardingobjectid") : preImage.Contains("regardingobjectid") ? preImage.GetAttributeValue<EntityReference>("regardingobjectid") : null;
                // Unlike subject on the next line, the message type has no pre-image fallback, so
                // it stays 0 when the target lacks it.
                messageType = entity.Contains("messagetypecode") ? entity.GetAttributeValue<int>("messagetypecode") : 0;
                subject = entity.Contains("subject") ? entity.GetAttributeValue<string>("subject") : preImage.Contains("subject") ? preImage.GetAttributeValue<string>("subject") : string.Empty;

            }
            else if (context.PrimaryEntityName == "activitymimeattachment" && context.MessageName == "Create")
            {
                // An attachment without a parent activity cannot be tied to a person, so it is
                // ignored.
                EntityReference to_activityid = entity.Contains("activityid") ? entity.GetAttributeValue<EntityReference>("activityid") : null;
                if (to_activityid == null)
                {
                    return;
                }
                else
                {
                    // The attachment's activity is retrieved as the entity its reference names.
                    regardingObject = this.GetRegardingObject(to_activityid, organizationService);
                    // The body is kept as the raw string stored on the attachment;
                    // SpecificClickThrough rules search it as text.
                    attachmentBody = entity.Contains("attachmentbody") ? entity.GetAttributeValue<string>("attachmentbody") : string.Empty;
                }

            }

            // Null here means the attachment's activity, or the synced email or appointment, had
            // no regarding record.
            if (regardingObject == null) return;

            if (regardingObject.LogicalName != "contact" && regardingObject.LogicalName != "lead") return;

            // scoreValue, parameterDataId, scoreReason and the other options are written once per
            // rule, and an optional attribute missing from a rule keeps the value left by the
            // previous rule.
            foreach (XmlElement childnode in _secureConfig.DocumentElement.ChildNodes)
            {
                // A rule element lacking any of these three attributes is skipped entirely, and it
                // does not update the carried-over option values.
                if (childnode.Attributes["act_parameterdataid"] == null || childnode.Attributes["act_rule"] == null || childnode.Attributes["act_value"] == null) continue;

                // A non-numeric act_value makes Convert.ToInt32 throw. Execute's catch then
                // reports it as a plugin failure and no further rules run.
                if (childnode.Attributes["act_value"] != null) scoreValue = Convert.ToInt32(childnode.Attributes["act_value"].Value);

                // A malformed act_parameterdataid likewise throws a FormatException here.
                if (childnode.Attributes["act_parameterdataid"] != null) parameterDataId = new Guid(childnode.Attributes["act_parameterdataid"].Value);
                if (childnode.Attributes["act_characteristic"] != null) scoreReason = childnode.Attributes["act_characteristic"].Value;
                if (childnode.Attributes["appliestocode"] != null) rulesApplyTo = Convert.ToInt32(childnode.Attributes["appliestocode"].Value);
                if (childnode.Attributes["act_rule"] != null) validationRule = Convert.ToInt32(childnode.Attributes["act_rule"].Value);
                if (childnode.Attributes["act_messagetype"] != null) contentSource = childnode.Attributes["act_messagetype"].Value;
                if (childnode.Attributes["act_subject"] != null) uniqueCharacteristic = childnode.Attributes["act_subject"].Value;

                Rule rule;
                // validationRule is always an integer string at this point, so parsing goes by
                // numeric value rather than by enum name.
                if (!Enum.TryParse(validationRule.ToString(), true, out rule)) throw new InvalidPluginExecutionException("Invalid validation rule.");

                ApplyRuleTo applyRuleTo;
                if (!Enum.TryParse(rulesApplyTo.ToString(), true, out applyRuleTo)) throw new InvalidPluginExecutionException("Invalid rule target.");

                // A rule whose target is the other record type is skipped, so scoring only
                // continues when the target matches. For example, a Lead rule is
                // not applied to a contact.
                if (regardingObject.LogicalName == "contact" && applyRuleTo.Equals(ApplyRuleTo.Lead))
                {
                    // Skipping with continue moves on to the next rule element; score records
                    // already created by earlier rules remain.
                    continue;
                }
                if (regardingObject.LogicalName == "lead" && applyRuleTo.Equals(ApplyRuleTo.Contact))
                {
                    continue;
                }
                // A rule value that matches none of the four cases creates no score.
                switch (rule)
                {
                    case Rule.EmailOpened:
                        // Outside a workflow, an opened email only counts when it carries a
                        // nonzero message type. The workflow path below has no message type
                        // condition and also accepts appointments.
                        if (context.MessageName == "Create" && (context.PrimaryEntityName == "email") && messageType != 0 && !fromWorkflow)
                        {
                            UtilFunctions.CreateScoreEntity(regardingObject, organizationService, scoreReason, scoreValue);
                        }
                        else if (((context.PrimaryEntityName == "email") || ((context.PrimaryEntityName == "appointment"))) && context.MessageName == "Create" && fromWorkflow)
                        {
                            UtilFunctions.CreateScoreEntity(regardingObject, organizationService, scoreReason, scoreValue);
                        }
                        break;
                    case Rule.SpecificEmailOpened:
                        if (context.MessageName == "Create" && (context.PrimaryEntityName == "email") && messageType != 0 && !fromWorkflow)
                        {
                            // Contains is a case-sensitive ordinal test. For example, subject
                            // "Spring offer" with act_messagetype "offer" scores, but "Offer"
                            // would not. An empty act_messagetype matches every non-empty subject.
                            if (!string.IsNullOrEmpty(subject) && subject.Contains(contentSource))
                            {
                                UtilFunctions.CreateScoreEntity(regardingObject, organizationService, scoreReason, scoreValue);
                            }
                        }
                        else if (((context.PrimaryEntityName == "email") || ((context.PrimaryEntityName == "appointment"))) && context.MessageName == "Create" && fromWorkflow)
                        {
                            if (!string.IsNullOrEmpty(subject) && subject.Contains(contentSource))
                            {
                                UtilFunctions.CreateScoreEntity(regardingObject, organizationService, scoreReason, scoreValue);
                            }
                        }
                        break;
                    case Rule.ClickThrough:
                        // Any attachment created under a contact's or lead's activity scores,
                        // whatever its content.
                        if (context.MessageName == "Create" && context.PrimaryEntityName == "activitymimeattachment")
                        {
                            UtilFunctions.CreateScoreEntity(regardingObject, organizationService, scoreReason, scoreValue);
                        }
                        break;
                    case Rule.SpecificClickThrough:
                        if (context.MessageName == "Create" && context.PrimaryEntityName == "activitymimeattachment")
                        {
                            // This test uses the act_subject value, not act_messagetype, and
                            // searches the attachment body instead of the subject.
                            if (!string.IsNullOrEmpty(attachmentBody) && attachmentBody.Contains(uniqueCharacteristic))
                            {
                                UtilFunctions.CreateScoreEntity(regardingObject, organizationService, scoreReason, scoreValue);
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Looks up the parent activity by the logical name and id in the reference and returns its
        /// regardingobjectid. The result is null when that attribute is unset.
        /// </summary>
        private EntityReference GetRegardingObject(EntityReference activity, IOrganizationService organizationService)
        {
            var retVal = default(EntityReference);
            // Retrieve throws if the activity does not exist.
            var result = organizationService.Retrieve(activity.LogicalName, activity.Id, new Microsoft.Xrm.Sdk.Query.ColumnSet(new string[] { "regardingobjectid" }));
            retVal = result.Contains("regardingobjectid") ? result.GetAttributeValue<EntityReference>("regardingobjectid") : null;
            return retVal;
        }

        /// <summary>
        /// Reads the powerscore_scoreminfo string from the powerscore_scoreinfo record with a fixed
        /// powerscore_scoreid. An empty string is returned when no record matches or the attribute
        /// is unset, and the caller then treats the event as not coming from a workflow.
        /// </summary>
        private string GetMessageInfo(IOrganizationService organizationService)
        {
            QueryExpression query = new QueryExpression();
            query.EntityName = "powerscore_scoreinfo";
            query.ColumnSet = new ColumnSet(new string[] { "powerscore_scoreminfo" });
            query.Criteria = new FilterExpression();
            // Only the first matching record is used; if it lacks the attribute, the result is
            // empty.
            query.Criteria.AddCondition("powerscore_scoreid", ConditionOperator.Equal, "777ED540-CEBE-E311-9A0F-00155DBA0718");
            // Every matching record is fetched, but only the first one in the result collection is
            // read.
            var result = organizationService.RetrieveMultiple(query);

            if (result.Entities != null && result.Entities.Count > 0)
                return result.Entities[0].GetAttributeValue<string>("powerscore_scoreminfo") ?? "";
            else
                return "";
        }
        /// <summary>
        /// Fetches the appointment whose activityid equals ParentID, with the id wrapped in braces
        /// inside the condition value. The subject, createdon and messagetypecode columns are
        /// requested. The first returned record is used, or null if there is none, and the caller
        /// stops scoring in that case.
        /// </summary>
        private Entity GetAppointmentEntity(string ParentID, IOrganizationService organizationService)
        {
           string FetchXMLString = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
              <entity name='appointment'>
              <attribute name='subject' />
              <attribute name='createdon' />
              <attribute name='messagetypecode' />
              <order attribute='subject' descending='false' />
              <filter type='and'>
                <condition attribute='activityid' operator='eq' uitype='appointment' value='{" + ParentID + "}' />" +
               "</filter></entity></fetch>";
           // The filter is on the primary key, so at most one row is expected; the ordering by
           // subject only matters if more come back.
           EntityCollection EntColl = organizationService.RetrieveMultiple(new FetchExpression(FetchXMLString));
           if (EntColl != null)
               if (EntColl.Entities != null)
                   if (EntColl.Entities.Count > 0)
                       return EntColl.Entities[0];
                   else
                       return null;
               else
                   return null;
           else
               return null;
        }
    }
}
