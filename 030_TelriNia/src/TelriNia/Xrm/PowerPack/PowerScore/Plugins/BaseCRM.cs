/*
 * Scores account, contact, case (incident) and opportunity records against rules kept in the
 * plug-in's secure configuration XML, and writes a score record through
 * UtilFunctions.CreateScoreEntity when a rule matches. The constructor parses that XML once.
 * Execute filters by message, stage and entity, then passes the target and pre-image to
 * GetAndApplyScore. GetAndApplyScore copies each rule's XML attributes into instance fields and
 * dispatches on the rule type. Field rules go through CheckFieldUpdated, CheckEntityValue and
 * CheckConditionFulfilled, which call PicklistCheck and GetRecordName to turn option values and
 * lookups into text. Because those instance fields carry the current rule from one method to the
 * next, Execute holds a lock for the whole run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Microsoft.Xrm.Sdk.Metadata;
using System.Xml;
using System.ServiceModel.Description;

namespace TelriNia.Xrm.PowerPack.PowerScore.Plugins
{
    /// <summary>
    /// The platform builds this class with the two configuration strings and may call Execute on
    /// the same instance many times, so every field below outlives a single execution.
    /// </summary>
    public class BaseCRM : IPlugin
    {
        #region "Variables"      
        /// <summary>
        /// Parsed secure configuration, in which each child of the root element is one scoring rule
        /// read by GetAndApplyScore. It stays null when no secure configuration was given, and
        /// Execute then returns at once.
        /// </summary>
        public XmlDocument document;

        #region "PassParameters Variables"
        string passToScore;
        /// <summary>
        /// These are filled from the current rule's XML attributes in GetAndApplyScore, and the
        /// names cross over: PassComparisonType fills passRuleType (cast to Rule), PassRuleType
        /// fills comparisonType (cast to ApplyRuleTo), PassApplyRuleTo fills applyRuleTo (passed to
        /// CreateScoreEntity), and PassFieldType fills valueSelected, which is later read as the
        /// ConditionOperatorLocal number.
        /// </summary>
        Int32 passRuleType;
        Int32 applyRuleTo;
        Int32 valueSelected;
        Int32 comparisonType;
        /// <summary>
        /// Parsed from PassParamId with new Guid, so a malformed id throws FormatException, which
        /// Execute rewraps and the whole run fails.
        /// </summary>
        Guid customRuleId;
        #endregion

        #region "Entity Variables"
        /// <summary>
        /// The Target of the current message. It is replaced on each Execute whose target is an
        /// entity.
        /// </summary>
        Entity targetEntity = new Entity();
        /// <summary>
        /// Pre-image of an account or contact Update at stage 40. It is replaced only on such
        /// Updates, so on a Create it still holds an empty entity or an earlier call's image. The
        /// Create path of CheckFieldUpdated does not read it.
        /// </summary>
        Entity preImage = new Entity();
        #endregion

        #region "GetEntityValue Variables"
        /// <summary>
        /// Further per-rule values: attributeField is the column the rule tests
        /// (PassFieldToUpdate), comparisonOperator is the text the value is compared with
        /// (PassOperatorSelect), valueToCompare is the type name such as "string" or "int" that
        /// picks how the column is read (PassTextToApply), and customRuleName (PassName) is passed
        /// to the score record.
        /// </summary>
        string attributeField = string.Empty;
        string comparisonOperator = string.Empty;
        string attributeType = string.Empty;
        string valueToCompare = string.Empty;
        string entityName = string.Empty;
        string customRuleName = string.Empty;

        /// <summary>
        /// The comparison operators a field rule can use, numbered as in the rule's PassFieldType
        /// attribute. CheckConditionFulfilled casts that number to this enum; a number with no
        /// member here matches no case, so the condition is false.
        /// </summary>
        public enum ConditionOperatorLocal
        {
            equals = 1,
            contains = 2,
            doesNotContainData = 3,
            containsData = 4,
            islessthan = 5,
            isgreaterthan = 6,
            isgreaterthanequal = 7,
            islessthanequal = 8,
            doesnotequal = 9,
            doesnotcontain = 10,
            beginswith = 11,
            endswith = 12,
            doesnotbeginwith = 13,
            doesnotendwith = 14,
            onorafter = 15,
            onorbefore = 16
        }
        #endregion

        private List<KeyValuePair<string, string>> _componentOutputs = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Guards Execute so that two runs on the same instance cannot interleave their writes to
        /// the shared rule and entity fields.
        /// </summary>
        private readonly object executeLock = new object();

        #endregion

        /// <summary>
        /// A non-empty secureConfig must be well-formed XML, or LoadXml throws an XmlException and
        /// the plug-in cannot be constructed. An empty or null value leaves document null.
        /// </summary>
        public BaseCRM(string unsecureConfig, string secureConfig)
        {
            if (!String.IsNullOrEmpty(secureConfig))
            {
                document = new XmlDocument();
                document.LoadXml(secureConfig);
            }
        }

        /// <summary>
        /// Executes the plug-in.
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        /// <remarks>
        /// </remarks>
        public void Execute(IServiceProvider serviceProvider)
        {
            // The lock is held for the whole run, including the license check and every service
            // call, so runs on this instance are handled one after another.
            lock (executeLock)
            {
            try
            {
                // With no configured rules there is nothing to score, so the plug-in exits before
                // it reads the context.
                if (document == null || document.DocumentElement == null) 
                {
                    return;
                }
                             
                // Obtain the execution context from the service provider.
                IPluginExecutionContext context = (IPluginExecutionContext)
                    serviceProvider.GetService(typeof(IPluginExecutionContext));

                // Skips the work when this message runs inside the Create of a lead. Only the
                // immediate parent context is checked.
                if ((context.ParentContext != null) && (context.ParentContext.PrimaryEntityName == "lead") && (context.ParentContext.MessageName == "Create"))
                {
                    return;
                }

                //// The InputParameters collection contains all the data passed in the message request.
                if (context.InputParameters.Contains("Target") &&
                    context.InputParameters["Target"] is Entity)
                {
                    // Obtain the target entity from the input parmameters.
                    targetEntity = (Entity)context.InputParameters["Target"];
                    
                    // Only these four entity types are scored; any other target ends the run
                    // before a service is created.
                    if ((targetEntity.LogicalName != "account") && (targetEntity.LogicalName != "opportunity") && (targetEntity.LogicalName != "contact") && (targetEntity.LogicalName != "incident"))
                    {
                        return;
                    }
                                      
                    // Obtain the IOrganizationServiceFactory service from the service provider.
                    IOrganizationServiceFactory serviceFactory =
                        (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                    // A null user id gives a service that runs as the system user rather than the
                    // caller, so the lookups and score writes below are not limited by the
                    // caller's privileges.
                    IOrganizationService service = serviceFactory.CreateOrganizationService(null);

                    //// Obtain the tracing service from the service provider.
                    ITracingService trace = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

                    // The license is validated only when no recent positive result is recorded,
                    // and a result is recorded only after ValidateLicense returns. If
                    // ValidateLicense throws, nothing is recorded and the catch below fails the
                    // run.
                    if (!UtilFunctions.HadRecentPositiveResult())
                    {
                        UtilFunctions.ValidateLicense(serviceProvider);
                        UtilFunctions.SetLastPositiveResult();
                    }

                    trace.Trace("Stage:" + context.Stage.ToString());
                    trace.Trace("Message:" + context.MessageName);
                    // Accounts and contacts are scored on Create at any stage, and on Update only
                    // at stage 40 (post-operation). That Update needs a pre-image registered under
                    // the name "Image", or reading it throws. An Update at any other stage does
                    // nothing.
                    if (targetEntity.LogicalName == "account")
                    {
                         if (context.Stage == 40 && context.MessageName == "Update")
                         {
                             trace.Trace("PreImage:");
                             // Kept in the preImage field so that CheckFieldUpdated can tell
                             // whether the column was already empty before the update.
                             preImage = context.PreEntityImages["Image"];
                            
                             GetAndApplyScore(service, targetEntity, preImage, context.MessageName, trace);
                         }
                         else if (context.MessageName == "Create")
                         {
                              // Create has no pre-image, so preImage keeps whatever it held, and
                              // the Create path never reads it. The trace records how many child
                              // nodes the rule root has.
                              trace.Trace("No PreImage:" + document.DocumentElement.ChildNodes.Count.ToString());
                              GetAndApplyScore(service, targetEntity, preImage, context.MessageName, trace);
                         }
                    }
                    else if (targetEntity.LogicalName == "contact")
                    {
                        // Same stage and message rules as for accounts.
                        if (context.Stage == 40 && context.MessageName == "Update")
                        {
                            trace.Trace("PreImage:");
                            preImage = context.PreEntityImages["Image"];
                            GetAndApplyScore(service, targetEntity, preImage, context.MessageName, trace);
                        }
                        else if (context.MessageName == "Create")
                        {
                            trace.Trace("No PreImage:" + document.DocumentElement.ChildNodes.Count.ToString());
                            GetAndApplyScore(service, targetEntity, preImage, context.MessageName, trace);
                        }

                    }
                    else if (targetEntity.LogicalName == "incident")
                    {
                        // Cases are scored only on Create; their Updates pass through without any
                        // rule being checked.
                        if (context.MessageName == "Create")
                        {
                            trace.Trace("No PreImage:" + document.DocumentElement.ChildNodes.Count.ToString());
                            GetAndApplyScore(service, targetEntity, preImage, context.MessageName, trace);
                        }
                    }
                    else if (targetEntity.LogicalName == "opportunity")
                    {
                        // Opportunities, like cases, are scored only on Create.
                        if (context.MessageName == "Create")
                        {
                            trace.Trace("No PreImage:" + document.DocumentElement.ChildNodes.Count.ToString());
                            GetAndApplyScore(service, targetEntity, preImage, context.MessageName, trace);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure in the run, such as a non-numeric rule attribute, a bad rule Guid
                // or a failed service call, is rewrapped as InvalidPluginExecutionException with
                // the text UtilFunctions.GetExceptionMessage builds, and the platform reports it
                // as a plug-in error.
                throw new InvalidPluginExecutionException(UtilFunctions.GetExceptionMessage(ex));
            }
            }
        }

        /// <summary>
        /// Becomes true once any rule has scored in this call, and also after every FieldUpdated
        /// rule whether or not it matched. NewCase and NewOpportunity rules run only while it is
        /// false. GetAndApplyScore resets it, and CheckFieldUpdated also sets it.
        /// </summary>
        bool fieldW4Pass;

        /// <summary>
        /// Method created for PassParameters related code only. Inuput: service, target entity, preimage, message. 
        /// </summary>
        private void GetAndApplyScore(IOrganizationService service, Entity targetedEntity, Entity preEntity, string messageName, ITracingService _trace)
        {
            // Works out the record to score (regardingTo) from the target. It then walks every
            // rule in document order and skips any rule that lacks required attributes, has
            // another rule type or applies to the wrong kind of record. The remaining rules are
            // dispatched. Scores are written only through UtilFunctions.CreateScoreEntity, either
            // here or in CheckFieldUpdated.
            _trace.Trace("GetandApplyScore:");
            // Cleared on each call so that a match from an earlier execution does not block
            // NewCase and NewOpportunity rules now.
            fieldW4Pass = false;
            EntityReference regardingTo = null;
            // Execute always passes a non-null target. The else branch runs only for a null
            // target, and then only an account or contact pre-image gives a record to score.
            if (targetedEntity != null)
            {
                if ((targetedEntity.LogicalName != "account") && (targetedEntity.LogicalName != "contact") && (targetedEntity.LogicalName != "incident") && (targetedEntity.LogicalName != "opportunity"))
                {
                    return;
                }
                // A case or opportunity scores its customer, but only when customerid is part of
                // the target. Otherwise regardingTo stays null and the account and contact
                // filters further down do not apply.
                if (targetedEntity.LogicalName == "incident" || targetedEntity.LogicalName == "opportunity")
                {
                    regardingTo = targetedEntity.Contains("customerid") ? targetedEntity.GetAttributeValue<EntityReference>("customerid") : null;
                }
                else
                {
                    // An account or contact scores itself, under its own id.
                    if (targetedEntity.LogicalName == "account")
                    {
                        regardingTo = new EntityReference("account", targetedEntity.Id); 
                    }
                    else if (targetedEntity.LogicalName == "contact")
                    {
                        regardingTo = new EntityReference("contact", targetedEntity.Id); 
                    }
                }
            }
            else
            {
                if ((preEntity.LogicalName != "account") && (preEntity.LogicalName != "contact"))
                {
                    return;                    
                }
                if (preEntity.LogicalName == "account")
                {
                    regardingTo = new EntityReference("account", preEntity.Id);
                }
                else if (preEntity.LogicalName == "contact")
                {
                    regardingTo = new EntityReference("contact", preEntity.Id);
                }
            }
            // Rules are checked in document order, and that order matters because of fieldW4Pass.
            // The loop casts each child of the root to XmlElement, so every child node must be an
            // element.
            foreach (XmlElement passParams in document.DocumentElement.ChildNodes)
            {
                // PassParamId, PassComparisonType and PassApplyRuleTo are required. A rule that
                // lacks any of them is skipped before any shared field changes.
                if ((passParams.Attributes["PassParamId"] == null) || (passParams.Attributes["PassComparisonType"] == null) || (passParams.Attributes["PassApplyRuleTo"] == null))
                {
                    continue;
                }

                if (passParams.Attributes["PassApplyRuleTo"] != null)
                {
                    // Convert.ToInt32 throws FormatException on empty or non-numeric text, which
                    // fails the whole run instead of skipping the rule.
                    applyRuleTo = Convert.ToInt32(passParams.Attributes["PassApplyRuleTo"].Value);
                }

                if (passParams.Attributes["PassParamId"] != null)
                {
                    customRuleId = new Guid(passParams.Attributes["PassParamId"].Value);
                }

                // The optional attributes from here on are assigned only when present. Otherwise
                // the field keeps its value from an earlier rule in this loop or from an earlier
                // execution.
                if (passParams.Attributes["PassName"] != null)
                {
                    customRuleName = passParams.Attributes["PassName"].Value;
                }

                if (passParams.Attributes["PassComparisonType"] != null)
                {
                    passRuleType = Convert.ToInt32(passParams.Attributes["PassComparisonType"].Value);
                }

                if (passParams.Attributes["PassRuleType"] != null)
                {
                    comparisonType = Convert.ToInt32(passParams.Attributes["PassRuleType"].Value);
                }

                if (passParams.Attributes["PassFieldType"] != null)
                {
                    valueSelected = Convert.ToInt32(passParams.Attributes["PassFieldType"].Value);
                }

                if (passParams.Attributes["PassFieldToUpdate"] != null)
                {
                    attributeField = passParams.Attributes["PassFieldToUpdate"].Value;
                }

                if (passParams.Attributes["PassOperatorSelect"] != null)
                {
                    comparisonOperator = passParams.Attributes["PassOperatorSelect"].Value;
                }

                if (passParams.Attributes["PassTextToApply"] != null)
                {
                    valueToCompare = passParams.Attributes["PassTextToApply"].Value;
                }
                // Both casts accept any number. A value with no Rule member fails the next test
                // and the rule is skipped, while an unknown ApplyRuleTo value passes both
                // record-kind filters.
                Rule ruleType = (Rule)passRuleType;
                ApplyRuleTo ruleApply = (ApplyRuleTo)comparisonType;

                _trace.Trace("Rule Type: " + ruleType.ToString());
                _trace.Trace("Rule Apply To: " + ruleApply.ToString());

                // Only the three rule types the switch handles go on; any other rule type is
                // skipped.
                if ((!ruleType.Equals(Rule.FieldUpdated)) && (!ruleType.Equals(Rule.NewCase)) && (!ruleType.Equals(Rule.NewOpportunity)))
                {
                    continue;
                }

                if (regardingTo != null)
                {
                    // An account skips rules whose ApplyRuleTo is Contact, and a contact skips
                    // rules whose ApplyRuleTo is Lead. Every other pairing passes.
                    if (((regardingTo.LogicalName == "account") && (ruleApply.Equals(ApplyRuleTo.Contact))))
                    {
                        continue;
                    }

                    if (((regardingTo.LogicalName == "contact")) && (ruleApply.Equals(ApplyRuleTo.Lead)))
                    {
                        continue;
                    }
                } 

                switch (ruleType)
                {
                    case Rule.FieldUpdated:
                        {
                           // The field test runs for every FieldUpdated rule, whatever fieldW4Pass
                           // holds, so several field rules can each score in one call. Setting the
                           // flag afterwards, match or not, blocks later NewCase and
                           // NewOpportunity rules. Example: the order FieldUpdated then NewCase
                           // gives at most one score, from the field rule, while NewCase then
                           // FieldUpdated can give two.
                           CheckFieldUpdated(service, targetedEntity, preEntity, _trace, messageName,regardingTo);
                           fieldW4Pass = true;
                        }
                        break;
                    case Rule.NewCase:
                        {
                            // Scores only when regardingTo is a contact and the rule applies to
                            // Contact. The target's own type is not checked, so a contact Create
                            // or Update meets this as well as a case whose customer is a contact.
                            // Setting the flag stops any later NewCase or NewOpportunity rule in
                            // this call.
                            if (!fieldW4Pass)
                            {
                                if (regardingTo != null)
                                {
                                    if (((regardingTo.LogicalName == "contact") && (ruleApply.Equals(ApplyRuleTo.Contact))))
                                    {
                                        UtilFunctions.CreateScoreEntity(regardingTo, service, customRuleName, applyRuleTo); fieldW4Pass = true;
                                    }
                                }
                            }
                        }
                        break;

                    case Rule.NewOpportunity:
                        {
                            // Same test as NewCase: only a contact record with a Contact rule
                            // scores, and at most once per call together with NewCase.
                            if (!fieldW4Pass)
                            {
                                if (regardingTo != null)
                                {
                                    if (((regardingTo.LogicalName == "contact") && (ruleApply.Equals(ApplyRuleTo.Contact))))
                                    {
                                        UtilFunctions.CreateScoreEntity(regardingTo, service, customRuleName, applyRuleTo); fieldW4Pass = true;
                                    }
                                   
                              }
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Method created for the Field Updated Rule Type
        /// </summary>
        private void CheckFieldUpdated(IOrganizationService service, Entity targetedEntity, Entity preEntity, ITracingService _trace, string messageName,EntityReference regardingTo)
        {
            // Applies one FieldUpdated rule using values already copied into the fields: the
            // column in attributeField, the compared text in comparisonOperator, the type name in
            // valueToCompare and the operator number in valueSelected. When the column is in the
            // target, its new value is tested. When it is absent, only doesNotContainData can
            // score. The score goes to regardingTo, which is null for a case or opportunity
            // without customerid.
            _trace.Trace("CheckField Update");
            string passToScore = attributeField; 
            string passComparisonOperator = comparisonOperator;
            EntityReference regardingToRecord = regardingTo;
            int passTextTo = valueSelected;

            // Message names other than Create and Update do nothing here.
            if (messageName == "Create")
            {
                _trace.Trace("Create Occurring:");

                if (targetedEntity.Contains(passToScore))  
                {
                    if (CheckEntityValue(targetedEntity, targetedEntity.LogicalName, passToScore, passComparisonOperator, valueToCompare, passTextTo, messageName, service, _trace))
                    {
                        UtilFunctions.CreateScoreEntity(regardingToRecord, service, customRuleName, applyRuleTo);
                        fieldW4Pass = true;
                    }
                }
                else if (!targetedEntity.Contains(passToScore) && passTextTo == (int)ConditionOperatorLocal.doesNotContainData)
                {
                    UtilFunctions.CreateScoreEntity(regardingToRecord, service, customRuleName, applyRuleTo);
                    fieldW4Pass = true;
                }
            }
            else if (messageName == "Update")
            {
                _trace.Trace("Update Occurring:");

                // An Update target carries only the columns being changed, so a present column
                // means this update set it, possibly to null.
                if (targetedEntity.Contains(passToScore))
                {
                    if (CheckEntityValue(targetedEntity, targetedEntity.LogicalName, passToScore, passComparisonOperator, valueToCompare, passTextTo, messageName, service, _trace))
                    {
                        UtilFunctions.CreateScoreEntity(regardingToRecord, service, customRuleName, applyRuleTo);
                        fieldW4Pass = true;
                    }
                }
                else if ((!preEntity.Contains(passToScore) && !targetedEntity.Contains(passToScore)) && passTextTo == (int)ConditionOperatorLocal.doesNotContainData)
                {
                    UtilFunctions.CreateScoreEntity(regardingToRecord, service, customRuleName, applyRuleTo);
                    fieldW4Pass = true;
                }
            }
        }

        /// <summary>
        /// Method created to retrieve the label name for the Picklist or Two Options value and return the it. 
        /// </summary>
        private string PicklistCheck(IOrganizationService service, string logicalName, string attributeName, string addColumn, Entity targetEntity)
        {
            // Returns the display label of the column's current Boolean or Picklist value by
            // reading its metadata with RetrieveAttributeRequest. Any other attribute type, a null
            // value or an option value with no match gives "".
            string passColumnsValue = "";

            // One metadata request is made per call, so each Picklist or Boolean rule costs a
            // service round trip on every check.
            RetrieveAttributeRequest retrieveAttributeRequest = new RetrieveAttributeRequest();
            retrieveAttributeRequest.EntityLogicalName = logicalName;
            retrieveAttributeRequest.LogicalName = attributeName;
            RetrieveAttributeResponse retrieveAttributeResponse = (RetrieveAttributeResponse)
            service.Execute(retrieveAttributeRequest);
            if (retrieveAttributeResponse.AttributeMetadata.AttributeType.Value.ToString() == "Boolean")
            {
                // The attribute's ToString gives "True" or "False", and this choice picks the
                // matching option label. A cleared value finds no label.
                bool? booleanValue = targetEntity.GetAttributeValue<bool?>(attributeName);
                if (booleanValue == null) return passColumnsValue;
                string booleanColumnValue = booleanValue.ToString();
                BooleanAttributeMetadata booleanAttributeMetadata = (BooleanAttributeMetadata)
                retrieveAttributeResponse.AttributeMetadata;
                if (booleanColumnValue == "False")
                {
                    // Takes the first entry of LocalizedLabels for the False option, and the else
                    // branch does the same for True. Picklists below use UserLocalizedLabel
                    // instead.
                    passColumnsValue = booleanAttributeMetadata.OptionSet.FalseOption.Label.LocalizedLabels[0].Label.ToString();
                }
                else
                {
                    passColumnsValue = booleanAttributeMetadata.OptionSet.TrueOption.Label.LocalizedLabels[0].Label.ToString();
                }
            }
            else if (retrieveAttributeResponse.AttributeMetadata.AttributeType.Value.ToString() == "Picklist")
            {
                // The new PicklistAttributeMetadata serves only to hold the option set copied from
                // the response.
                EnumAttributeMetadata picklistAttributeMetadata = new PicklistAttributeMetadata();
                // The first value in the response's Results is taken as the attribute's metadata
                // and cast to EnumAttributeMetadata.
                ICollection<object> AttributeMetaObj = retrieveAttributeResponse.Results.Values;
                // Clearing a picklist sends null, and a cleared value finds no label.
                OptionSetValue selectedOption = targetEntity.GetAttributeValue<OptionSetValue>(attributeName);
                if (selectedOption == null) return passColumnsValue;

                if (AttributeMetaObj != null)
                {
                    if (AttributeMetaObj.Count > 0)
                    {
                        picklistAttributeMetadata.OptionSet =
                       ((EnumAttributeMetadata)AttributeMetaObj.ElementAt(0)).OptionSet;
                        // A linear scan finds the option whose number equals the stored value and
                        // returns its UserLocalizedLabel text. Example: a stored value of 2
                        // returns the label of option 2. If no option matches, "" is returned.
                        for (int i = 0; i < picklistAttributeMetadata.OptionSet.Options.Count; i++)
                        {

                            if (picklistAttributeMetadata.OptionSet.Options[i].Value == selectedOption.Value)
                            {
                                passColumnsValue = picklistAttributeMetadata.OptionSet.Options[i].Label.UserLocalizedLabel.Label;
                                break;
                            }

                        }
                    }
                }
            }
            return passColumnsValue;
        }

        /// <summary>
        /// Method created to read the field value according to its type and check it against the condition.
        /// </summary>
        private bool CheckEntityValue(Entity targetedEntity, string logicalName, string passToScore, string passComparisonType, string passFieldType, Int32 passRuleType, string messageName, IOrganizationService service, ITracingService _trace)
        {
            // Reads the rule's column from the target into the GetEntityValues member for its
            // type, then tests it with CheckConditionFulfilled. As CheckFieldUpdated calls it,
            // passComparisonType is the rule's compared text, passFieldType is the type name and
            // passRuleType is the operator number. A type name not listed below leaves valueFound
            // false, and the result is false.
            _trace.Trace("Check Entity Value-Start: ");
            bool flagForResult = false;
            bool valueFound = false;
            string passColumnsValue = string.Empty;
            GetEntityValues entityValues = new GetEntityValues();
            _trace.Trace("Reading Field Value: ");

            // Type names match exactly and with case: "Picklist" and "Boolean" are capitalized and
            // the rest are lowercase, so "String" matches nothing.
            switch (passFieldType)
            {
                // For every type, a column that is present but null still sets valueFound and
                // leaves the GetEntityValues member at its default (null, zero or
                // DateTime.MinValue) for the condition check.
                case "customer":
                case "lookup":
                    if (targetedEntity.Contains(passToScore))
                    {
                        if (targetedEntity.Attributes[passToScore] != null)
                        {
                            // The cast expects an EntityReference; a value of any other type
                            // throws InvalidCastException.
                            entityValues.entityReferenceType = (EntityReference)targetedEntity[passToScore];
                        }
                        valueFound = true;
                    }
                    break;
                case "Picklist":
                case "Boolean":
                    if (targetedEntity.Contains(passToScore))
                    {
                        passColumnsValue = PicklistCheck(service, logicalName, passToScore, passComparisonType, targetedEntity);
                        // A Picklist or Boolean column set to null, or holding a value with no
                        // label, returns false here before any operator is checked, so even
                        // doesNotContainData does not match it.
                        if (string.IsNullOrEmpty(passColumnsValue))
                        {
                            return false;
                        }
                        entityValues.sStringType = passColumnsValue;
                        valueFound = true;
                    }
                    break;
                case "money":
                    if (targetedEntity.Contains(passToScore))
                    {
                        if (targetedEntity.Attributes[passToScore] != null)
                        {
                            // Money columns are unwrapped to their decimal amount, so money and
                            // decimal rules compare the same way.
                            entityValues.dDecimalType = ((Money)targetedEntity.Attributes[passToScore]).Value;
                        }
                        valueFound = true;
                    }
                    break;
                case "datetime":
                    if (targetedEntity.Contains(passToScore))
                    {
                        if (targetedEntity.Attributes[passToScore] != null)
                        {
                            // ToLocalTime converts the stored value to the server's time zone,
                            // treating a value of unspecified kind as UTC, and then the time of
                            // day is dropped. The compared date can therefore differ from the UTC
                            // date; for example, 23:30 UTC becomes the next day in a zone one hour
                            // or more ahead of UTC.
                            entityValues.dtDateTimeType = ((DateTime)targetedEntity.Attributes[passToScore]).ToLocalTime().Date;
                        }
                        valueFound = true;
                    }
                    break;
                case "decimal":
                    if (targetedEntity.Contains(passToScore))
                    {
                        if (targetedEntity.Attributes[passToScore] != null)
                        {
                            // Going through ToString accepts any numeric column type. For example,
                            // an int column holding 5 read under "decimal" becomes 5m.
                            entityValues.dDecimalType = Convert.ToDecimal(targetedEntity.Attributes[passToScore].ToString());
                        }
                        valueFound = true;
                    }
                    break;
                case "int":
                    if (targetedEntity.Contains(passToScore))
                    {
                        if (targetedEntity.Attributes[passToScore] != null)
                        {
                            // Text with a fraction, such as "5.5" from a decimal column read under
                            // "int", throws FormatException here.
                            entityValues.iIntegerType = Convert.ToInt32(targetedEntity.Attributes[passToScore].ToString());
                        }
                        valueFound = true;
                    }
                    break;
                case "double":
                    if (targetedEntity.Contains(passToScore))
                    {
                        if (targetedEntity.Attributes[passToScore] != null)
                        {
                            entityValues.dDoubleType = Convert.ToDouble(targetedEntity.Attributes[passToScore].ToString());
                        }
                        valueFound = true;
                    }
                    break;
                case "string":
                case "memo":
                    if (targetedEntity.Contains(passToScore))
                    {
                        if (targetedEntity.Attributes[passToScore] != null)
                        {
                            // String and memo columns hold text, and ToString returns it
                            // unchanged.
                            entityValues.sStringType = targetedEntity.Attributes[passToScore].ToString();
                        }
                        valueFound = true;
                    }
                    break;
                case "uniqueidentifier":
                    if (targetedEntity.Contains(passToScore))
                    {
                        // The value of the named field; a null value gives an empty Guid.
                        entityValues.GuidType = targetedEntity.GetAttributeValue<Guid>(passToScore);
                        valueFound = true;
                    }
                    break;
            }

            _trace.Trace("Checking Condition: ");
            if (valueFound)
            {
                flagForResult = CheckConditionFulfilled(passComparisonType, passRuleType, passFieldType, entityValues, _trace, service);
            }
            return flagForResult;
        }

        /// <summary>
        /// Method created to check if the field value update is what you are looking for. 
        /// </summary>
        private bool CheckConditionFulfilled(string passComparisonType, Int32 passRuleType, string passFieldType, GetEntityValues entityValues, ITracingService _trace, IOrganizationService service)
        {
            // Applies the operator to the value read for the given type and returns true only when
            // a branch for that type and operator matches. A type with no branch under an operator
            // gives false. Number and date operands come from the rule text through Convert, so
            // text that does not parse throws FormatException. Each lookup test calls
            // GetRecordName, which retrieves the referenced record's name.
            bool flagForResult = false;
            _trace.Trace("Check Condition Method-Start: " );
            
            // passRegardingTo is the same object as entityValues.entityReferenceType, so writing
            // its Name in the lookup branches also changes the reference read from the target.
            EntityReference passRegardingTo = entityValues.entityReferenceType;
            ConditionOperatorLocal condition = (ConditionOperatorLocal)passRuleType;
            
            switch (condition)
            {
                case ConditionOperatorLocal.equals:

                    // string.Equals compares ordinally and with case, so "Open" does not equal
                    // "open".
                    if (passFieldType == "string" || passFieldType == "Picklist" || passFieldType == "memo")
                    {
                        // A string or memo field that was cleared holds null here, which equals
                        // no rule text.
                        if (string.Equals(entityValues.sStringType, passComparisonType))
                        { flagForResult = true; }
                    }

                    else if (passFieldType == "customer" || passFieldType == "lookup")
                    {
                        if (passRegardingTo != null)
                        {
                            // Each lookup test makes one Retrieve call. A reference to an entity
                            // type that GetRecordName has no name column for yields "", and the
                            // condition is false.
                            passRegardingTo.Name = GetRecordName(passRegardingTo.Id, passRegardingTo.LogicalName, service);
                            if (!string.IsNullOrEmpty(passRegardingTo.Name))
                            {
                                if (passRegardingTo.Name.Equals(passComparisonType))
                                {
                                    flagForResult = true;
                                }
                            }
                        }
                    }

                    else if (passFieldType == "money" || passFieldType == "decimal")
                    {
                        decimal attributevalueDecimal = entityValues.dDecimalType;
                        // Example: rule text "100" converts to 100m and equals a money value of
                        // 100.00, because decimal equality ignores trailing zeros.
                        if (attributevalueDecimal.Equals(Convert.ToDecimal(passComparisonType.ToString())))
                        { flagForResult = true; }
                    }

                    // The datetime test starts a new if chain, but each type name matches only one
                    // branch, so at most one branch runs.
                    if (passFieldType == "datetime")
                    {
                        // The date is formatted with the current culture's short date pattern and
                        // compared as text, so the rule text must use that same pattern to match.
                        if (entityValues.dtDateTimeType.ToShortDateString().Equals(passComparisonType))
                        { flagForResult = true; }
                    }
                    else if (passFieldType == "int")
                    {
                        Int32 attributevalueInt = entityValues.iIntegerType;
                        if (attributevalueInt.Equals(Convert.ToInt32(passComparisonType.ToString())))
                        { flagForResult = true; }
                    }
                    else if (passFieldType == "double")
                    {
                        double attributevalueDouble = entityValues.dDoubleType;
                        if (attributevalueDouble.Equals(Convert.ToDouble(passComparisonType.ToString())))
                        { flagForResult = true; }
                    }
                    else if (passFieldType == "Boolean")
                    {
                        // sStringType holds a non-empty label here, because CheckEntityValue
                        // returns early when the label is empty.
                        if (entityValues.sStringType.Equals(passComparisonType))
                        { flagForResult = true; }
                    }
                    else if (passFieldType == "uniqueidentifier")
                    {
                        if (entityValues.GuidType.ToString().Equals(passComparisonType))
                        { flagForResult = true; }
                    }
                    break;
                // Mirrors equals with each result negated, but it has no datetime branch, so
                // datetime columns give false under this operator.
                case ConditionOperatorLocal.doesnotequal:
                    if (passFieldType == "string" || passFieldType == "Picklist" || passFieldType == "memo")
                    {
                        // A cleared column (null) counts as unequal even to empty rule text,
                        // because string.Equals(null, "") is false.
                        if (!string.Equals(entityValues.sStringType, passComparisonType))
                        { flagForResult = true; }
                    }

                    else if (passFieldType == "customer" || passFieldType == "lookup")
                    {
                        // A null reference, or a record whose name is empty, gives false here
                        // rather than true.
                        if (passRegardingTo != null)
                        {
                            passRegardingTo.Name = GetRecordName(passRegardingTo.Id, passRegardingTo.LogicalName, service);
                            if (!string.IsNullOrEmpty(passRegardingTo.Name))
                            {
                                if (!passRegardingTo.Name.Equals(passComparisonType))
                                {
                                    flagForResult = true;
                                }
                            }
                        }
                    }

                    else if (passFieldType == "money" || passFieldType == "decimal")
                    {
                        decimal attributevalueDecimal = entityValues.dDecimalType;
                        if (!attributevalueDecimal.Equals(Convert.ToDecimal(passComparisonType.ToString())))
                        {  flagForResult = true; }
                    }
                    else if (passFieldType == "int")
                    {
                        Int32 attributevalueInt = entityValues.iIntegerType;
                        if (!attributevalueInt.Equals(Convert.ToInt32(passComparisonType.ToString())))
                        {  flagForResult = true; }
                    }
                    else if (passFieldType == "double")
                    {
                        double attributevalueDouble = entityValues.dDoubleType;
                        if (!attributevalueDouble.Equals(Convert.ToDouble(passComparisonType.ToString())))
                        {  flagForResult = true; }
                    }
                    else if (passFieldType == "Boolean")
                    {
                        if (!entityValues.sStringType.Equals(passComparisonType))
                        {  flagForResult = true; }
                    }
                    else if (passFieldType == "uniqueidentifier")
                    {
                        if (!entityValues.GuidType.ToString().Equals(passComparisonType))
                        {  flagForResult = true; }
                    }

                    break;
                case ConditionOperatorLocal.contains:
                    if (passFieldType == "Picklist" || passFieldType == "string" || passFieldType == "memo")
                    {
                        // String.Contains is ordinal and case-sensitive, and a null value is read
                        // as "". Empty rule text is contained in every string, so it always
                        // matches.
                        if ((entityValues.sStringType ?? "").Contains(passComparisonType))
                        {  flagForResult = true; }
                    }

                    else if (passFieldType == "customer" || passFieldType == "lookup")
                    {
                        // This null test reads entityValues.entityReferenceType, which is the same
                        // reference as passRegardingTo.
                        if (entityValues.entityReferenceType != null)
                        {
                            passRegardingTo.Name = GetRecordName(passRegardingTo.Id, passRegardingTo.LogicalName, service);
                            if (!string.IsNullOrEmpty(passRegardingTo.Name))
                            {
                                if (passRegardingTo.Name.Contains(passComparisonType))
                                {
                                    flagForResult = true;
                                }
                            }
                        }
                    }

                    else if (passFieldType == "Boolean")
                    {
                        // For a Boolean column the test runs on the option label returned by
                        // PicklistCheck, not on true or false.
                        if (entityValues.sStringType.Contains(passComparisonType))
                        {
                            flagForResult = true;
                        }
                    }
                    break;

                case ConditionOperatorLocal.doesnotcontain:
                    if (passFieldType == "Picklist" || passFieldType == "string" || passFieldType == "memo")
                    {
                        if (!(entityValues.sStringType ?? "").Contains(passComparisonType))
                        {
                        flagForResult = true;
                        }
                    }

                    else if (passFieldType == "customer" || passFieldType == "lookup")
                    {
                        if (entityValues.entityReferenceType != null)
                        {
                            passRegardingTo.Name = GetRecordName(passRegardingTo.Id, passRegardingTo.LogicalName, service);
                            if (!string.IsNullOrEmpty(passRegardingTo.Name))
                            {
                                if (!passRegardingTo.Name.Contains(passComparisonType))
                                {
                                    flagForResult = true;
                                }
                            }
                        }
                    }

                    else if (passFieldType == "Boolean")
                    {
                        if (!entityValues.sStringType.Contains(passComparisonType))
                        {
                            flagForResult = true;
                        }
                    }
                    else if (passFieldType == "uniqueidentifier")
                    {
                        // Guid.ToString gives lowercase hex with hyphens, so rule text written in
                        // uppercase is never found in it and this condition holds.
                        if (!entityValues.GuidType.ToString().Contains(passComparisonType))
                        {
                            flagForResult = true;
                        }
                    }
                    break;

                // Reached only when the column is in the target, because CheckFieldUpdated handles
                // the absent case. A cleared number reads as zero, so null and zero both count as
                // no data; for example, an int set to 0 matches.
                case ConditionOperatorLocal.doesNotContainData:
                    if (passFieldType == "Picklist" || passFieldType == "string" || passFieldType == "memo")
                    {
                        if (string.IsNullOrEmpty(entityValues.sStringType))
                        {
                            flagForResult = true;
                        }
                    }

                    else if (passFieldType == "customer" || passFieldType == "lookup")
                    {
                        if (entityValues.entityReferenceType == null)
                        {
                            flagForResult = true;
                        }
                    }

                    else if (passFieldType == "money" || passFieldType == "decimal")
                    {
                        decimal attributevalueDecimal = entityValues.dDecimalType;
                        // decimal.ToString is never empty, so only the zero test decides the
                        // result.
                        if ((string.IsNullOrEmpty(attributevalueDecimal.ToString())) || (entityValues.dDecimalType == 0.0m))
                        {
                            flagForResult = true;
                        }
                    }
                    else if (passFieldType == "int")
                    {
                        Int32 attributevalueInt = entityValues.iIntegerType;
                        if ((string.IsNullOrEmpty(attributevalueInt.ToString())) || (entityValues.iIntegerType == 0))
                        {
                            flagForResult = true;
                        }
                    }
                    else if (passFieldType == "double")
                    {
                        double attributevalueDouble = entityValues.dDoubleType;
                        if ((string.IsNullOrEmpty(attributevalueDouble.ToString())) || (entityValues.dDoubleType == 0.0d))
                        {
                            flagForResult = true;
                        }
                    }
                    else if (passFieldType == "datetime")
                    {
                        // Year 1 is the year of DateTime.MinValue, the default left when the
                        // column was null.
                        if ((string.IsNullOrEmpty(entityValues.dtDateTimeType.ToString())) || (entityValues.dtDateTimeType.Year == 1))
                        {
                            flagForResult = true;
                        }
                    }
                    else if (passFieldType == "Boolean")
                    {
                        if (string.IsNullOrEmpty(entityValues.sStringType))
                        {
                            flagForResult = true;
                        }
                    }
                    else if (passFieldType == "uniqueidentifier")
                    {
                        // Guid text is never empty, so this branch does not match a
                        // uniqueidentifier column.
                        if (string.IsNullOrEmpty(entityValues.GuidType.ToString()))
                        {
                            flagForResult = true;
                        }
                    }
                    break;
                // For number and date types a value equal to its default (zero or year 1) counts
                // as no data, as in doesNotContainData. Guid ToString is never empty, so that
                // check holds whenever the field is in the target.
                case ConditionOperatorLocal.containsData:
                    if (passFieldType == "Picklist" || passFieldType == "string" || passFieldType == "memo")
                    {
                        if (!string.IsNullOrEmpty(entityValues.sStringType))
                        {
                            flagForResult = true;
                        }
                    }

                    else if (passFieldType == "customer" || passFieldType == "lookup")
                    {
                        if (entityValues.entityReferenceType != null && !string.IsNullOrEmpty((entityValues.entityReferenceType).ToString()))
                        {
                            flagForResult = true;
                        }
                    }

                    else if (passFieldType == "money" || passFieldType == "decimal")
                    {
                        decimal attributevalueDecimal = entityValues.dDecimalType;
                        if (!string.IsNullOrEmpty(attributevalueDecimal.ToString()) && entityValues.dDecimalType != 0.0m)
                        {
                            flagForResult = true;
                        }
                    }
                    else if (passFieldType == "int")
                    {
                        Int32 attributevalueInt = entityValues.iIntegerType;
                        if (!string.IsNullOrEmpty(attributevalueInt.ToString()) && entityValues.iIntegerType != 0)
                        {
                            flagForResult = true;
                        }
                    }
                    else if (passFieldType == "double")
                    {
                        double attributevalueDouble = entityValues.dDoubleType;
                        if (!string.IsNullOrEmpty(attributevalueDouble.ToString()) && entityValues.dDoubleType != 0.0d)
                        {
                            flagForResult = true;
                        }
                    }
                    else if (passFieldType == "datetime")
                    {
                        if (!string.IsNullOrEmpty(entityValues.dtDateTimeType.ToString()) && entityValues.dtDateTimeType.Year != 1)
                        {
                            flagForResult = true;
                        }
                    }

                    else if (passFieldType == "Boolean")
                    {
                        if (!string.IsNullOrEmpty(entityValues.sStringType))
                        {
                            flagForResult = true;
                        }
                    }

                    else if (passFieldType == "uniqueidentifier")
                    {
                        if (!string.IsNullOrEmpty(entityValues.GuidType.ToString()))
                        {
                            flagForResult = true;
                        }
                    }
                    break;


                // The ordering operators cover only money, decimal, int and double; other types
                // give false. A null number reads as zero, so a cleared int is less than rule text
                // "10".
                case ConditionOperatorLocal.islessthan:
                    if (passFieldType == "money" || passFieldType == "decimal")
                    {
                        if (entityValues.dDecimalType < Convert.ToDecimal(passComparisonType.ToString()))
                        {
                            
                                    flagForResult = true;   
                                    
                        }
                    }
                    else if (passFieldType == "int")
                    {
                        if (entityValues.iIntegerType < Convert.ToInt32(passComparisonType.ToString()))
                        {
                            
                                     flagForResult = true;    
                                    
                        }
                    }
                    else if (passFieldType == "double")
                    {
                        if (entityValues.dDoubleType < Convert.ToDouble(passComparisonType.ToString()))
                        {
                         
                                    flagForResult = true;    
                                    
                        }
                    }
                    break;
                case ConditionOperatorLocal.isgreaterthan:
                    if (passFieldType == "money" || passFieldType == "decimal")
                    {
                        if (entityValues.dDecimalType > Convert.ToDecimal(passComparisonType.ToString()))
                        {
                       
                                  flagForResult = true;   
                        }
                    }
                    else if (passFieldType == "int")
                    {
                        if (entityValues.iIntegerType > Convert.ToInt32(passComparisonType.ToString()))
                        {
                         
                                  flagForResult = true;    
                                    
                        }
                    }
                    else if (passFieldType == "double")
                    {
                        if (entityValues.dDoubleType > Convert.ToDouble(passComparisonType.ToString()))
                        {
                       
                                  flagForResult = true;    
                                    
                        }
                    }
                    break;

                case ConditionOperatorLocal.isgreaterthanequal:
                    if (passFieldType == "money" || passFieldType == "decimal")
                    {
                        if (entityValues.dDecimalType >= Convert.ToDecimal(passComparisonType.ToString()))
                        {
                      
                                  flagForResult = true;   
                        }
                    }
                    else if (passFieldType == "int")
                    {
                        // For ints, !(value < rule) is the same as value >= rule; for example, 5
                        // against "5" gives true.
                        if (!(entityValues.iIntegerType < Convert.ToInt32(passComparisonType.ToString())))
                        {
                       
                                    flagForResult = true;    
                                    
                        }
                    }
                    else if (passFieldType == "double")
                    {
                        if (entityValues.dDoubleType >= Convert.ToDouble(passComparisonType.ToString()))
                        {
                       
                                    flagForResult = true;    
                                    
                        }
                    }
                    break;


                case ConditionOperatorLocal.islessthanequal:

                    if (passFieldType == "money" || passFieldType == "decimal")
                    {
                        if (entityValues.dDecimalType <= Convert.ToDecimal(passComparisonType.ToString()))
                        {
                      
                                    flagForResult = true;   
                        }
                    }
                    else if (passFieldType == "int")
                    {
                        // For ints, !(value > rule) is the same as value <= rule; for example, 5
                        // against "5" gives true.
                        if (!(entityValues.iIntegerType > Convert.ToInt32(passComparisonType.ToString())))
                        {
                       
                                  flagForResult = true;    
                                    
                        }
                    }
                    else if (passFieldType == "double")
                    {
                        if (entityValues.dDoubleType <= Convert.ToDouble(passComparisonType.ToString()))
                        {
                       
                                  flagForResult = true;    
                                    
                        }
                    }
                    break;

                case ConditionOperatorLocal.beginswith:
                    if (passFieldType == "string" || passFieldType == "Picklist" || passFieldType == "memo")
                    {
                        // StartsWith(string) compares with the current culture and with case, and
                        // a null value is read as "". Empty rule text matches every value.
                        if ((entityValues.sStringType ?? "").StartsWith(passComparisonType))
                        {
                      
                                  flagForResult = true;    
                                    
                        }
                    }

                    else if (passFieldType == "customer" || passFieldType == "lookup")
                    {
                        if (entityValues.entityReferenceType != null)
                        {
                            passRegardingTo.Name = GetRecordName(passRegardingTo.Id, passRegardingTo.LogicalName, service);
                            if (!string.IsNullOrEmpty(passRegardingTo.Name))
                            {
                                if (passRegardingTo.Name.StartsWith(passComparisonType))
                                {
                                    flagForResult=true;
                                }
                            }
                        }
                    }

                    else if (passFieldType == "Boolean")
                    {
                        if (entityValues.sStringType.StartsWith(passComparisonType))
                        {
                            flagForResult = true;   
                                    
                        }
                    }
                    break;

                case ConditionOperatorLocal.endswith:
                    if (passFieldType == "string" || passFieldType == "Picklist" || passFieldType == "memo")
                    {
                        // EndsWith(string) uses the same culture-sensitive, case-sensitive
                        // comparison as beginswith.
                        if ((entityValues.sStringType ?? "").EndsWith(passComparisonType))
                        {
                       
                                  flagForResult = true;    
                                    
                        }
                    }

                    else if (passFieldType == "customer" || passFieldType == "lookup")
                    {
                        if (entityValues.entityReferenceType != null)
                        {
                            passRegardingTo.Name = GetRecordName(passRegardingTo.Id, passRegardingTo.LogicalName, service);
                            if (!string.IsNullOrEmpty(passRegardingTo.Name))
                            {
                                if (passRegardingTo.Name.EndsWith(passComparisonType))
                                {
                                      flagForResult = true;   
                                }
                            }
                        }
                    }

                    else if (passFieldType == "Boolean")
                    {
                        if (entityValues.sStringType.EndsWith(passComparisonType))
                        {
                       
                                  flagForResult = true;    
                                    
                        }
                    }
                    break;

                case ConditionOperatorLocal.doesnotbeginwith:
                    if (passFieldType == "string" || passFieldType == "Picklist" || passFieldType == "memo")
                    {
                        // A null value is read as "", which does not begin with any non-empty rule
                        // text, so the condition holds for it.
                        if (!(entityValues.sStringType ?? "").StartsWith(passComparisonType))
                        {
                        
                                  flagForResult = true;    
                                    
                        }
                    }

                    else if (passFieldType == "customer" || passFieldType == "lookup")
                    {
                        if (entityValues.entityReferenceType != null)
                        {
                            passRegardingTo.Name = GetRecordName(passRegardingTo.Id, passRegardingTo.LogicalName, service);
                            if (!string.IsNullOrEmpty(passRegardingTo.Name))
                            {
                                if (!passRegardingTo.Name.StartsWith(passComparisonType))
                                {
                                    flagForResult = true;   
                                }
                            }
                        }
                    }

                    else if (passFieldType == "Boolean")
                    {
                        if (!entityValues.sStringType.StartsWith(passComparisonType))
                        {
                      
                                      flagForResult = true; 
                                    
                        }
                    }
                    break;

                case ConditionOperatorLocal.doesnotendwith:
                    if (passFieldType == "string" || passFieldType == "Picklist" || passFieldType == "memo")
                    {
                        // As with doesnotbeginwith, a null value read as "" does not end with any
                        // non-empty rule text, so the condition holds.
                        if (!(entityValues.sStringType ?? "").EndsWith(passComparisonType))
                        {
                     
                                    flagForResult = true; 
                                    
                        }
                    }

                    else if (passFieldType == "customer" || passFieldType == "lookup")
                    {
                        if (entityValues.entityReferenceType != null)
                        {
                            passRegardingTo.Name = GetRecordName(passRegardingTo.Id, passRegardingTo.LogicalName, service);
                            if (!string.IsNullOrEmpty(passRegardingTo.Name))
                            {
                                if (!passRegardingTo.Name.EndsWith(passComparisonType))
                                {
                                      flagForResult = true;   
                                }
                            }
                        }
                    }

                   else if (passFieldType == "Boolean")
                    {
                        if (!entityValues.sStringType.EndsWith(passComparisonType))
                        {
                        
                                      flagForResult = true; 
                                    
                        }
                    }
                    break;
                case ConditionOperatorLocal.onorafter:
                    if (passFieldType == "datetime")
                    {
                        // Both dates are compared as calendar dates. The rule text must parse
                        // with Convert.ToDateTime, or a FormatException fails the operation.
                        int onorafterCondition = entityValues.dtDateTimeType.Date.CompareTo(Convert.ToDateTime(passComparisonType.ToString()).Date);
                        if (!(onorafterCondition < 0))
                        {
                      
                                    flagForResult = true;    
                                    
                        }
                    }
                    break;
                case ConditionOperatorLocal.onorbefore:
                    if (passFieldType == "datetime")
                    {
                        // This uses the same date comparison as onorafter. The condition holds
                        // when the field's date is on or before the rule's date.
                        int onorbeforeCondition = entityValues.dtDateTimeType.Date.CompareTo(Convert.ToDateTime(passComparisonType.ToString()).Date);
                        if (!(onorbeforeCondition > 0))
                        {
                       
                                   flagForResult = true;    
                                    
                        }
                    }
                    break;

            }
            // Operator numbers with no case here, such as 0 or anything above 16, fall through to
            // false.
            return flagForResult;

        }

        /// <summary>
        /// Method created to retrieve the name of the lookup field
        /// </summary>
        private string GetRecordName(Guid entityGuid, string entityLogicalName, IOrganizationService service)
        {
            // Returns the primary name of the referenced record, using fullname for contact and
            // lead and name for account and opportunity. Any other entity type gives "" without a
            // service call, and so does a record whose name column is absent from the retrieved
            // attributes.
            string columnName = "";
            string nameValue = "";
            switch (entityLogicalName)
            {
                case "contact":
                    columnName = "fullname";
                    break;
                case "lead":
                    columnName = "fullname";
                    break;
                case "account":
                    columnName = "name";
                    break;
                case "opportunity":
                    columnName = "name";
                    break;
            }
            if (!String.IsNullOrEmpty(columnName))
            {
                // Retrieve throws when the record does not exist, and the catch in Execute then
                // fails the run.
                Entity lookupEntity = service.Retrieve(entityLogicalName,
                    entityGuid, new ColumnSet(columnName));
                if (lookupEntity != null)
                {
                    if (lookupEntity.Contains(columnName))
                    {
                        nameValue = lookupEntity.Attributes[columnName].ToString();
                    }
                }
            }
            return nameValue;
        }

        /// <summary>
        /// Holds the value of the field being checked, by its type.
        /// </summary>
        public class GetEntityValues
       {
            /// <summary>
            /// CheckEntityValue sets only the member for the column's type, and all others keep
            /// their defaults. A null column leaves even that member at its default, which the
            /// doesNotContainData and containsData branches rely on.
            /// </summary>
            public int iIntegerType { get; set; }
            public double dDoubleType { get; set; }
            public decimal dDecimalType { get; set; }
            public string sStringType { get; set; }
            public DateTime dtDateTimeType { get; set; }
            public bool bBooleanType { get; set; }
            public EntityReference entityReferenceType { get; set; }
            public Guid GuidType { get; set; }

        }
    }
}
