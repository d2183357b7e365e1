/*
 * Turns updates of activity records into score records for a related contact or lead, driven by
 * rules held in the plugin's secure configuration XML. The constructor parses that XML once, and
 * each Execute reads it without changing it. Execute checks that the target is an activity,
 * refreshes the licence check when needed, and only for the Update message passes the target to
 * ProcessCallbackActivity. That method reads the activity's type, regarding record and HTML body,
 * then walks each rule element and calls UtilFunctions.CreateScoreEntity for every rule that
 * matches. Several rules can match one activity, and each match creates its own score.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System.Xml;

namespace TelriNia.Xrm.PowerPack.PowerScore.Plugins
{
    /// <summary>
    /// Plugin registered with an unsecure and a secure configuration string; only the secure one is
    /// used.
    /// </summary>
    public class MailChimp : IPlugin
    {
        #region "Variable Declarations"

        /// <summary>
        /// Stays null when no secure configuration was supplied, which turns Execute into a no-op.
        /// </summary>
        readonly XmlDocument _secureConfiguration;

        #endregion

        /// <summary>
        /// LoadXml throws on malformed XML, so a bad secure configuration fails when the plugin is
        /// constructed rather than at execution.
        /// </summary>
        public MailChimp(string unsecureConfig, string secureConfig)
        {
            if (!string.IsNullOrEmpty(secureConfig))
            {
                _secureConfiguration = new XmlDocument();
                _secureConfiguration.LoadXml(secureConfig);
            }
        }

        public void Execute(IServiceProvider serviceProvider)
        {
            // Without a configuration root there are no rules to apply, so the plugin returns
            // before touching any service.
            if (_secureConfiguration == null || _secureConfiguration.DocumentElement == null) return;

            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            try
            {
                // Messages whose Target is absent or is only an EntityReference carry no
                // attributes to score, so they are ignored.
                if (!context.InputParameters.Contains("Target") ||
                    !(context.InputParameters["Target"] is Entity)) return;

                var entity = (Entity)context.InputParameters["Target"];

                if (entity.LogicalName != Activity.EntityLogicalName) return;

                var serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                var service = serviceFactory.CreateOrganizationService(null);
                
                tracer.Trace("AllowActivitiesFrom: " + context.PrimaryEntityName);
                tracer.Trace("messageName: " + context.MessageName);

                // The licence is validated only when there is no recent positive result;
                // SetLastPositiveResult runs only if ValidateLicense completes without throwing.
                if (!UtilFunctions.HadRecentPositiveResult())
                {
                    UtilFunctions.ValidateLicense(serviceProvider);
                    UtilFunctions.SetLastPositiveResult();
                }

                // Other messages still pass the licence check but award no points.
                if (context.MessageName == "Update")
                {
                    tracer.Trace("in update step");
                    ProcessCallbackActivity(service, entity, tracer);
                    tracer.Trace("exiting update step");
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a rule attribute that cannot be parsed, is traced in full
                // and then surfaced to the platform as an InvalidPluginExecutionException.
                tracer.Trace("MailChimpTracking: {0}", ex.ToString());
                throw new InvalidPluginExecutionException(UtilFunctions.GetExceptionMessage(ex));
            }
        }

        private void ProcessCallbackActivity(IOrganizationService service, Entity entity, ITracingService tracer)
        {
            tracer.Trace("ProcessCallbackActivity starting");

            var statusCode = 0;
            var activityTypeCode = 0;
            var durationMinutes = 0;
            var extendedDataHtml = string.Empty;
            var subject = string.Empty;

            // An Update target carries only the attributes that changed, so an update that leaves
            // regardingobjectid unchanged ends here without scoring.
            EntityReference regardingRecord = entity.Contains("regardingobjectid") ? entity.GetAttributeValue<EntityReference>("regardingobjectid") : null;

            if (regardingRecord == null) return;

            // Absent attributes fall back to 0 or an empty string, so an activity without
            // activitytypecode matches none of the rule cases.
            activityTypeCode = entity.Contains("activitytypecode") ? entity.GetAttributeValue<OptionSetValue>("activitytypecode").Value : 0;
            statusCode = entity.Contains("statuscode") ? entity.GetAttributeValue<OptionSetValue>("statuscode").Value : 0;
            durationMinutes = entity.Contains("actualdurationminutes") ? entity.GetAttributeValue<int>("actualdurationminutes") : 0;
            subject = entity.Contains("subject") ? entity.GetAttributeValue<string>("subject") : string.Empty;
            extendedDataHtml = entity.Contains("descriptionhtml") ? entity.GetAttributeValue<string>("descriptionhtml") : string.Empty;

            tracer.Trace("ActivityTypeCode: " + activityTypeCode);
            tracer.Trace("ActivityStatusCode: " + statusCode);
            tracer.Trace("actualdurationminutes: " + durationMinutes);
            tracer.Trace("description: " + subject);
            tracer.Trace("descriptionhtml: " + extendedDataHtml);
            tracer.Trace("patientEntity.LogicalName: " + regardingRecord.LogicalName);

            // Only contacts and leads can receive scores.
            if (regardingRecord.LogicalName != "contact" && regardingRecord.LogicalName != "lead") return;

            // Every child node is cast to XmlElement, so the configuration root must contain only
            // elements.
            foreach (XmlElement scoreElement in _secureConfiguration.DocumentElement.ChildNodes)
            {
                // Per-rule values are kept local so rules and concurrent executions do not share them.
                int _pointValue = 0, _applyTo = 0, _rule = 0;
                string _associateField = null, _emailName = string.Empty, _linkUrl = string.Empty;
                Guid _mapping;

                // A rule without Mapping, RuleEntityLookupFieldName or Points is skipped silently
                // instead of failing.
                if (scoreElement.Attributes["Mapping"] == null ||
                    scoreElement.Attributes["RuleEntityLookupFieldName"] == null ||
                    scoreElement.Attributes["Points"] == null) continue;

                // Convert.ToInt32 throws on non-numeric text, which aborts all remaining rules for
                // this activity.
                if (scoreElement.Attributes["Points"] != null)
                    _pointValue = Convert.ToInt32(scoreElement.Attributes["Points"].Value);

                // Mapping must parse as a Guid, otherwise a FormatException aborts the execution.
                if (scoreElement.Attributes["Mapping"] != null)
                    _mapping = new Guid(scoreElement.Attributes["Mapping"].Value);

                if (scoreElement.Attributes["associatefield"] != null)
                    _associateField = scoreElement.Attributes["associatefield"].Value;

                // This attribute holds the numeric rule code that is cast to Rule below.
                if (scoreElement.Attributes["RuleEntityLookupFieldName"] != null)
                    _rule = Convert.ToInt32(scoreElement.Attributes["RuleEntityLookupFieldName"].Value);

                if (scoreElement.Attributes["ApplyTo"] != null)
                    _applyTo = Convert.ToInt32(scoreElement.Attributes["ApplyTo"].Value);

                if (scoreElement.Attributes["MCLink.subject"] != null)
                    _emailName = scoreElement.Attributes["MCLink.subject"].Value;

                if (scoreElement.Attributes["MCLink.url"] != null)
                    _linkUrl = scoreElement.Attributes["MCLink.url"].Value;

                // The casts do not validate their values; a code with no matching case in the
                // switch awards nothing.
                var rule = (Rule)_rule;
                var applyRuleTo = (ApplyRuleTo)_applyTo;

                // For example, a rule with ApplyTo set to Lead never scores a contact; any ApplyTo
                // value other than Lead or Contact lets the rule apply to both.
                if (regardingRecord.LogicalName == "contact" && applyRuleTo.Equals(ApplyRuleTo.Lead)) continue;
                if (regardingRecord.LogicalName == "lead" && applyRuleTo.Equals(ApplyRuleTo.Contact)) continue;

                switch (rule)
                {
                    case Rule.MCEmailOpened:

                        if (activityTypeCode == (int)ActivityTypeCode.Open)
                        {
                            UtilFunctions.CreateScoreEntity(regardingRecord, service, _associateField, _pointValue);
                        }

                        break;

                    case Rule.MCSpecificEMailOpened:

                        // Same event as MCEmailOpened, but it also requires the rule's
                        // MCLink.subject text to appear in the activity's HTML body.
                        if (activityTypeCode == (int)ActivityTypeCode.Open)
                        {
                            // The comparison is a case-sensitive substring search, not an equality
                            // test on the subject attribute.
                            if (!string.IsNullOrEmpty(extendedDataHtml) && extendedDataHtml.Contains(_emailName))
                            {
                                UtilFunctions.CreateScoreEntity(regardingRecord, service, _associateField, _pointValue);
                            }
                        }

                        break;

                    case Rule.MCClickThrough:

                        if (activityTypeCode == (int)ActivityTypeCode.Click)
                        {
                            UtilFunctions.CreateScoreEntity(regardingRecord, service, _associateField, _pointValue);
                        }
                        break;

                    case Rule.MCSpecificClickThrough:

                        // Click rules react only to activities whose type code equals
                        // ActivityTypeCode.Click.
                        if (activityTypeCode == (int)ActivityTypeCode.Click)
                        {
                            tracer.Trace("extendedDataHtml: " + extendedDataHtml);
                            tracer.Trace("_linkNameHiddenAttribute: " + _linkUrl);
                            // The link filter is matched against the HTML body.
                            if (!string.IsNullOrEmpty(extendedDataHtml) && extendedDataHtml.Contains(_linkUrl))
                            {
                                UtilFunctions.CreateScoreEntity(regardingRecord, service, _associateField, _pointValue);
                            }

                        }
                        break;
                }
            }

            tracer.Trace("ProcessCallbackActivity exiting");
        }

        /// <summary>
        /// Option values compared with the activity's activitytypecode; None matches the 0 used
        /// when that attribute is absent.
        /// </summary>
        public enum ActivityTypeCode
        {
            None = 0,
            Open = 936710001,
            Click = 936710002
        }
    }
}
