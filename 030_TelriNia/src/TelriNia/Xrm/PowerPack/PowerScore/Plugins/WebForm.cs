/*
 * Scores leads and contacts when a quick form action record is created, using rules from the XML
 * secure configuration that the constructor loads. Execute checks the target and the license,
 * resets the per-run member state under a lock on allFields, and then calls
 * ExecutePowerScoreWebFormRule. That method walks each rule element, copies its attributes into
 * member fields, drops rules meant for the other record type, and dispatches on the rule type.
 * Field rules load the submitted form items once per run into allFields through a fetch query and
 * test them with AppliesCondition. Scores are created through UtilFunctions.CreateScoreEntity, and
 * any error is traced and rethrown as InvalidPluginExecutionException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerPack.PowerScore.Plugins
{
    /// <summary>
    /// This Webform plugin corresponds to rules with the type of WebForms and is responsible for executing rule and creating 
    /// corresponding score entity if condition is satisfied otherwise it provides appropriate message in CRM system if any exception occurs.
    /// It provides following three possibilities for the webform type.
    /// 1. Submitted Specific Web Form
    ///    The name of the submitted form's campaign must match the campaign name configured in the rule.
    /// 2. Submitted web form
    ///    Gives the referenced lead/contact X amount of points.
    /// 3. Lead/Contact filled in specific field with certain value
    ///    The submitted form fields are validated against the field, operator and value configured in the rule.
    /// </summary>
    public class WebForm : IPlugin
    {
        /// <summary>
        /// Parsed secure configuration; it stays null when the secure config string is null or
        /// empty, and then Execute returns without doing anything.
        /// </summary>
        XmlDocument config;
        /// <summary>
        /// Set once a SubmittedWebForm rule or a matching field rule has scored in the current run,
        /// so later SubmittedWebForm rules in the same run add no further score; it is cleared at
        /// the start of each Create.
        /// </summary>
        bool isSubmitRuleProcessed;
        /// <summary>
        /// Rule values from the XML element being evaluated; each element overwrites only the
        /// members whose attributes it carries, and the rest keep the value they last held.
        /// </summary>
        Guid ruleId;
        int applyRuleTo;
        int weight;
        int operatorType;
        int ruleType;
        string scoreName;
        string campaignName;

        /// <summary>
        /// Replaced with an empty entity at each Create so the Contains check on the regarding
        /// attribute works when no image is registered.
        /// </summary>
        Entity preImage = new Entity();
        /// <summary>
        /// Field name and comparison value of the current specific-field rule, matched against form
        /// item names and values in ValidateAgainstSpecificField.
        /// </summary>
        string contactAttribute = string.Empty;
        string contactValue = string.Empty;
        /// <summary>
        /// Campaign of the target, set in Execute and read as the title in
        /// ExecutePowerScoreWebFormRule; null when the target has no campaign attribute.
        /// </summary>
        EntityReference campaignRef = new EntityReference();

        /// <summary>
        /// Name and value pairs of the submitted form items, filled lazily by
        /// RetrieveKeyValuesForAllFileds; the list also serves as the lock object for the Create
        /// path in Execute.
        /// </summary>
        List<KeyValuePair<string, string>> allFields = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// WebForm constructor loads the secure configuration.
        /// </summary>
        /// <param name="unsecureConfig"></param>
        /// <param name="secureConfig"></param>
        public WebForm(string unsecureConfig, string secureConfig)
        {
            // The unsecure configuration is ignored; LoadXml throws an XmlException on malformed
            // XML, so the plugin cannot be constructed with bad rules.
            if (!string.IsNullOrEmpty(secureConfig))
            {
                config = new XmlDocument();
                config.LoadXml(secureConfig);
            }
        }

        /// <summary>
        /// On execution of this plugin system reads particular webform rule and then validates the same against different possible conditions 
        /// as discussed in class details and if necessary creates score entity.
        /// </summary>
        /// <param name="serviceProvider"></param>
        /// <exception cref="InvalidPluginExecutionException"></exception>
        public void Execute(IServiceProvider serviceProvider)
        {
            // An absent configuration, or one without a root element, means there are no rules, so
            // the method returns before any service is resolved.
            if (config == null || config.DocumentElement == null)
                return;

            var context = (IPluginExecutionContext)
                serviceProvider.GetService(typeof(IPluginExecutionContext));

            var trace = (ITracingService)
                        serviceProvider.GetService(typeof(ITracingService));

            // The tracing service is required because the catch block below uses it to record the
            // full exception.
            if (trace == null)
                throw new InvalidPluginExecutionException("No Tracing Service found in Service Provider.");

            if (context.InputParameters.Contains("Target")
               && context.InputParameters["Target"] is Entity)
            {
                Entity quickFormAction = (Entity)context.InputParameters["Target"];

                // Targets of any other entity return here, outside the try, so no error is raised
                // for them.
                if (quickFormAction.LogicalName != Msdyn_quickformaction.EntityLogicalName) return;
                try
                {
                    var serviceFactory = (IOrganizationServiceFactory)
                        serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                    // A null user id gives a service that runs in the SYSTEM user context rather
                    // than as the calling user.
                    var service = serviceFactory.CreateOrganizationService(null);

                    // The license is checked only when no recent positive result is recorded; a
                    // failing check throws into the catch below and stops the whole run.
                    if (!UtilFunctions.HadRecentPositiveResult())
                    {
                        UtilFunctions.ValidateLicense(serviceProvider);
                        UtilFunctions.SetLastPositiveResult();
                    }

                    // Only Create leads to scoring; other messages pass the license step and then
                    // do nothing.
                    if (context.MessageName == MessageName.Create)
                    {
                        // These fields live on the plugin instance, so they are reset here;
                        // otherwise items, images and the submit flag from an earlier run would
                        // carry over.
                        lock (allFields)
                        {
                            isSubmitRuleProcessed = false;
                            allFields.Clear();
                            preImage = new Entity();

                            if (context.PreEntityImages.Contains(PowerScore.PowerScoreSetting.Schema.PreImageName))
                            {
                                preImage = context.PreEntityImages[PowerScore.PowerScoreSetting.Schema.PreImageName];
                            }

                            var existingRegardingRef = preImage.Contains(PowerScore.PowerScoreSetting.Schema.Attributes.Regarding)
                                ? preImage.GetAttributeValue<EntityReference>(PowerScore.PowerScoreSetting.Schema.Attributes.Regarding) : null;

                            // The campaign is read from the target, as a Create has no pre-image, and
                            // is kept in a member field for ExecutePowerScoreWebFormRule.
                            campaignRef = quickFormAction.Contains(Campaign.Schema.Attributes.name)
                                ? quickFormAction.GetAttributeValue<EntityReference>(Campaign.Schema.Attributes.name) : null;

                            // When the pre-image already holds a regarding reference, the method
                            // returns before any rule is evaluated.
                            if (existingRegardingRef != null) return;
                            ExecutePowerScoreWebFormRule(service, quickFormAction);
                        }
                    }
                }
                catch (Exception em)
                {
                    // The full exception text goes to the trace, while the user sees only the
                    // message built by GetExceptionMessage.
                    trace.Trace("Error occured from WebForm plugin due to: {0}.", em.ToString());
                    throw new InvalidPluginExecutionException(UtilFunctions.GetExceptionMessage(em));
                }
            }
        }

        /// <summary>
        /// This method executes rule and validates the same against webform types and its corresponding conditions.
        /// </summary>
        /// <param name="service"></param>
        /// <param name="quickFormAction"></param>
        private void ExecutePowerScoreWebFormRule(IOrganizationService service, Entity quickFormAction)
        {
            // The record to score comes from the target's regarding attribute; without it, no rule
            // is evaluated.
            var regardingRef = quickFormAction.Contains(PowerScore.PowerScoreSetting.Schema.Attributes.Regarding)
                     ? quickFormAction.GetAttributeValue<EntityReference>(PowerScore.PowerScoreSetting.Schema.Attributes.Regarding) : null;

            var title = string.Empty;

            // The title stays an empty string when there is no campaign, which only
            // SubmittedSpecificWebForm rules check.
            if (campaignRef != null)
            {
                title = campaignRef.Name;
            }

            if (regardingRef != null)
            {
                // Only leads and contacts are scored; a reference to any other entity ends the
                // method.
                if (regardingRef.LogicalName != Lead.EntityLogicalName && regardingRef.LogicalName != Contact.EntityLogicalName) return;

                // Each child of the root is cast to XmlElement, so the root is expected to hold
                // only element nodes.
                foreach (XmlElement e in config.DocumentElement.ChildNodes)
                {
                    // Elements lacking an Id, Rule or Weight attribute are skipped entirely.
                    if (e.Attributes[PowerScore.PowerScoreSetting.Schema.Attributes.Id] != null
                        && e.Attributes[PowerScore.PowerScoreSetting.Schema.Attributes.Rule] != null
                        && e.Attributes[PowerScore.PowerScoreSetting.Schema.Attributes.Weight] != null)
                    {
                        // Convert.ToInt32 and the Guid constructor throw on malformed attribute
                        // text, which Execute turns into a plugin error.
                        if (e.Attributes[PowerScore.PowerScoreSetting.Schema.Attributes.ApplyRuleTo] != null)
                            applyRuleTo = Convert.ToInt32(e.Attributes[PowerScore.PowerScoreSetting.Schema.Attributes.ApplyRuleTo].Value);
                        if (e.Attributes[PowerScore.PowerScoreSetting.Schema.Attributes.Id] != null)
                            ruleId = new Guid(e.Attributes[PowerScore.PowerScoreSetting.Schema.Attributes.Id].Value);
                        if (e.Attributes[PowerScore.PowerScoreSetting.Schema.Attributes.ScoreName] != null)
                            scoreName = e.Attributes[PowerScore.PowerScoreSetting.Schema.Attributes.ScoreName].Value;
                        if (e.Attributes[PowerScore.PowerScoreSetting.Schema.Attributes.Rule] != null)
                            ruleType = Convert.ToInt32(e.Attributes[PowerScore.PowerScoreSetting.Schema.Attributes.Rule].Value);
                        if (e.Attributes[PowerScore.PowerScoreSetting.Schema.Attributes.Field] != null)
                            contactAttribute = e.Attributes[PowerScore.PowerScoreSetting.Schema.Attributes.Field].Value;
                        if (e.Attributes[PowerScore.PowerScoreSetting.Schema.Attributes.Operator] != null)
                            operatorType = Convert.ToInt32(e.Attributes[PowerScore.PowerScoreSetting.Schema.Attributes.Operator].Value);
                        if (e.Attributes[PowerScore.PowerScoreSetting.Schema.Attributes.Weight] != null)
                            weight = Convert.ToInt32(e.Attributes[PowerScore.PowerScoreSetting.Schema.Attributes.Weight].Value);
                        if (e.Attributes[PowerScore.PowerScoreSetting.Schema.Attributes.Value] != null)
                            contactValue = e.Attributes[PowerScore.PowerScoreSetting.Schema.Attributes.Value].Value;
                        if (e.Attributes[PowerScore.PowerScoreSetting.Schema.Attributes.CampaignName] != null)
                            campaignName = e.Attributes[PowerScore.PowerScoreSetting.Schema.Attributes.CampaignName].Value;

                        Rule type;
                        if (!Enum.TryParse<Rule>(ruleType.ToString(), true, out type))
                            throw new InvalidPluginExecutionException("Unknown rule type.");
                        ApplyRuleTo rulePlace;
                        if (!Enum.TryParse<ApplyRuleTo>(applyRuleTo.ToString(), true, out rulePlace))
                            throw new InvalidPluginExecutionException("Unknown rule place.");

                        // A Contact-only rule is skipped for a lead and a Lead-only rule for a
                        // contact; any other place value lets the rule run for both.
                        if (regardingRef.LogicalName == Lead.EntityLogicalName && rulePlace.Equals(ApplyRuleTo.Contact)) continue;
                        if (regardingRef.LogicalName == Contact.EntityLogicalName && rulePlace.Equals(ApplyRuleTo.Lead)) continue;

                        switch (type)
                        {
                            case Rule.WFFilledInSpecificField:
                                // The target id is passed so that the form items belonging to this
                                // submission can be fetched.
                                ValidateAgainstSpecificField(regardingRef, service, quickFormAction.Id);
                                break;

                            case Rule.SubmittedWebForm:
                                // Example: with two SubmittedWebForm rules of weight 10 and 5,
                                // only the first in document order creates a score of 10.
                                if (!isSubmitRuleProcessed)
                                {
                                    UtilFunctions.CreateScoreEntity(regardingRef, service, scoreName, weight);
                                    isSubmitRuleProcessed = true;
                                }
                                break;

                            // The campaign name in the rule is compared exactly and
                            // case-sensitively against the campaign reference name from the
                            // target. With no campaign, the title is empty, so this rule never
                            // scores.
                            case Rule.SubmittedSpecificWebForm:
                                if (!string.IsNullOrEmpty(title))
                                {
                                    if (campaignName == title)
                                    {
                                        UtilFunctions.CreateScoreEntity(regardingRef, service, scoreName, weight);
                                    }
                                }
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Numeric operator codes as stored in the rule's Operator attribute; they start at 1, so 0
        /// matches no case below.
        /// </summary>
        public enum ConditionOperator
        {
            equals = 1,
            contains,
            doesNotContain,
            beginsWith,
            endsWith,
            containsData
        }

        /// <summary>
        /// Applies the configured condition operator to the value of a form field.
        /// </summary>
        /// <param name="item"></param>
        /// <param name="contactAttributeSchemaValue"></param>
        /// <param name="contactValue"></param>
        /// <param name="operatorType"></param>
        /// <returns></returns>
        private bool AppliesCondition(KeyValuePair<string, string> item, string contactAttributeSchemaValue, string contactValue, int operatorType)
        {
            bool appliesCondition = false;
            // Any integer is cast without checking; an unlisted value leaves the result false.
            // Example: for a form value of "Alpha Beta" and a rule value of "Beta", contains and
            // endsWith give true, while equals and beginsWith give false.
            switch ((ConditionOperator)operatorType)
            {
                // Equals and Contains compare ordinally and case-sensitively; StartsWith and
                // EndsWith without a comparison argument use the current culture and are also
                // case-sensitive.
                case ConditionOperator.equals:
                    if (item.Value.Equals(contactValue))
                    {
                        appliesCondition = true;
                    }
                    break;
                case ConditionOperator.contains:
                    if (item.Value.Contains(contactValue))
                    {
                        appliesCondition = true;
                    }
                    break;
                // An empty rule value is contained in every string, so doesNotContain is then
                // false for every item.
                case ConditionOperator.doesNotContain:
                    if (!item.Value.Contains(contactValue))
                    {
                        appliesCondition = true;
                    }
                    break;
                case ConditionOperator.beginsWith:
                    if (item.Value.StartsWith(contactValue))
                    {
                        appliesCondition = true;
                    }
                    break;
                case ConditionOperator.endsWith:
                    if (item.Value.EndsWith(contactValue))
                    {
                        appliesCondition = true;
                    }
                    break;
                // The rule value is ignored here; since only non-blank values are ever loaded,
                // this operator holds for any item whose name matched.
                case ConditionOperator.containsData:
                    if (!string.IsNullOrEmpty(item.Value))
                    {
                        appliesCondition = true;
                    }
                    break;
            }
            return appliesCondition;
        }

        /// <summary>
        /// Retrieves the key value pairs for all applicable attributes.
        /// </summary>
        /// <param name="service"></param>
        /// <param name="quickFormActionId"></param>
        private void RetrieveKeyValuesForAllFileds(IOrganizationService service, Guid quickFormActionId)
        {
            // The query runs only on the first field rule of a run; later field rules reuse the
            // list, which Execute clears at each Create.
            if (allFields.Count == 0)
            {
                const string fetchXml = @"<fetch version=""1.0"" output-format=""xml-platform"" 
                                                        mapping=""logical"" distinct=""false"">
                                          <entity name=""msdyn_quickformactionitem"">
                                            <all-attributes />
                                            <filter type=""and"">
                                              <condition attribute=""msdyn_quickformactionid"" operator=""eq"" value=""{0}"" />
                                            </filter>
                                          </entity>
                                         </fetch>";
                // The form action id is inserted as the value of the equality condition on
                // msdyn_quickformactionid.
                string fetch = string.Format(fetchXml, quickFormActionId.ToString());
                var result = service.RetrieveMultiple(new FetchExpression(fetch));

                if (result != null && result.Entities.Count != 0)
                {
                    foreach (var entity in result.Entities)
                    {
                        // Name and value are read with attribute names taken from
                        // Msdyn_quickformaction.Schema.Fields; a missing attribute yields an empty
                        // string.
                        string key = entity.Contains(Msdyn_quickformaction.Schema.Fields.Name)
                            ? entity.GetAttributeValue<string>(Msdyn_quickformaction.Schema.Fields.Name) : string.Empty;

                        string value = entity.Contains(Msdyn_quickformaction.Schema.Fields.FieldValue)
                            ? entity.GetAttributeValue<string>(Msdyn_quickformaction.Schema.Fields.FieldValue) : string.Empty;

                        // Items with a blank name or value are dropped; all others, duplicates
                        // included, are kept in the order returned.
                        if (!string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(value))
                        {
                            allFields.Add(new KeyValuePair<string, string>(key, value));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Validates rule against WFFilledInSpecificField type.
        /// </summary>
        /// <param name="contactRef"></param>
        /// <param name="service"></param>
        /// <param name="quickFormActionId"></param>
        private void ValidateAgainstSpecificField(EntityReference contactRef, IOrganizationService service, Guid quickFormActionId)
        {
            bool appliesCondition = false;
            // The current rule's member values are copied into locals before the items are
            // scanned.
            string contactAttributeSchemaValue = contactAttribute;
            string contactValue = this.contactValue;
            int operatorType = this.operatorType;
            RetrieveKeyValuesForAllFileds(service, quickFormActionId);
            // With no usable form items, the rule cannot match and no score is created.
            if (allFields.Count == 0) return;

            foreach (var item in allFields)
            {
                // Item names are matched by substring, so a rule field of "email" also matches an
                // item named "emailaddress1", and an empty rule field matches every item. The loop
                // stops at the first item that meets the condition.
                if (item.Key.Contains(contactAttributeSchemaValue))
                {
                    appliesCondition = AppliesCondition(item, contactAttributeSchemaValue, contactValue, this.operatorType);
                }
                if (appliesCondition)
                {
                    break;
                }
            }
            if (appliesCondition)
            {
                // At most one score is created per field rule, and setting the flag stops later
                // SubmittedWebForm rules in this run from scoring.
                UtilFunctions.CreateScoreEntity(contactRef, service, scoreName, weight);
                this.isSubmitRuleProcessed = true;
            }
        }

    }
}
