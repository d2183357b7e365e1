/*
 * Awards scoring points when web traffic records are created or updated. It reads scoring rules
 * from the plugin's secure XML configuration and creates a score result record for each linked
 * contact or lead a rule fires for. Execute takes the contact, lead, URL, session and time on page
 * from the target and, on Update, from the pre-image, and stores them in instance fields.
 * ProcessRules then walks each rule element, loads its settings into more fields and dispatches to
 * a handler. Every handler ends in HandlePageVisit, which calls CreateLogRecord. Because this
 * state lives in fields shared by one plugin instance, Execute holds a lock for the whole run.
 */
using System;
using System.Xml;
using System.Linq;
using Microsoft.Xrm.Sdk;
using System.ServiceModel;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerPack.PowerScore.Plugins
{
    public class WebTraffic : IPlugin
    {


        #region Members
        /// <summary>
        /// Parsed secure configuration whose root element's children are the rule elements. It
        /// stays null when no secure config was supplied, and then Execute does nothing.
        /// </summary>
        private XmlDocument _config = null;
        /// <summary>
        /// The four references below are filled by Execute for the current record. On Update the
        /// old values come from the pre-image and let handlers detect a contact or lead that was
        /// newly linked.
        /// </summary>
        private EntityReference _contact = null;
        private EntityReference _lead = null;
        private EntityReference _oldContact = null;
        private EntityReference _oldLead = null;
        /// <summary>
        /// The per-rule settings from here on are overwritten by ProcessRules for each rule
        /// element. An optional attribute missing from a rule leaves the value set by the previous
        /// rule in place.
        /// </summary>
        private int _points;
        private int _applyToEntity;
        private int _durationInMilliseconds;
        private int _heatLevel;
        private int _oldTimeOnPage;
        private int _timeOnPage;
        private int _rule;
        private int _visits;
        private Guid _ruleId;
        private Guid _contextId;
        private string _pageName;
        private string _urlSubValue;
        private string _urlAddress;
        private string _currentSessionId;
        /// <summary>
        /// Session history loaded lazily by GetHistory. Null means it has not been queried during
        /// this execution, so the query runs at most once per execution even when several session
        /// rules exist.
        /// </summary>
        private EntityCollection _visitRec;
        /// <summary>
        /// On Create this stays a fresh empty Entity, because Execute replaces it before each
        /// visit.
        /// </summary>
        private Entity preImage = new Entity();
        /// <summary>
        /// Guards the shared fields above, because one instance may serve concurrent executions.
        /// </summary>
        private readonly object _syncRoot = new object();

        #endregion

        /// <summary>
        /// The unsecure configuration is ignored. A non-empty secure configuration must be
        /// well-formed XML, otherwise LoadXml throws while the plugin is being constructed.
        /// </summary>
        public WebTraffic(string unsecureConfig, string secureConfig)
        {
            if (!string.IsNullOrEmpty(secureConfig))
            {
                _config = new XmlDocument();
                _config.LoadXml(secureConfig);
            }
        }

        public void Execute(IServiceProvider serviceProvider)
        {


            // Without rules there is nothing to score, so the plugin exits silently.
            if (_config == null || _config.DocumentElement == null)
            {
                return;
            }



            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            if (tracingService == null)
                throw new InvalidPluginExecutionException("Tracing service not found.");

            // The lock covers the whole if statement that follows, so field setup and rule
            // processing for one record never interleave with another execution. An early return
            // releases it.
            lock (_syncRoot)
            if (context.InputParameters.Contains(Constants.TargetEntity) && context.InputParameters[Constants.TargetEntity] is Entity)
            {
                var entity = (Entity)context.InputParameters[Constants.TargetEntity];
                // Only web traffic records are scored. Any other target entity is ignored.
                if (entity.LogicalName != Constants.WebTraffic)
                {
                    return;
                }
                try
                {
                    var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                    // Passing null creates the service in the context of the SYSTEM user, so score
                    // records are created regardless of the calling user's privileges.
                    var service = factory.CreateOrganizationService(null);
                    // The license is checked only when UtilFunctions reports no recent positive
                    // result. A successful check is then recorded so that later executions skip
                    // it.
                    if (!UtilFunctions.HadRecentPositiveResult())
                    {
                        UtilFunctions.ValidateLicense(serviceProvider);
                        UtilFunctions.SetLastPositiveResult();
                    }

                    // The plugin instance can be reused across executions, so the visit history
                    // and the pre-image are reset before every visit.
                    _visitRec = null;
                    _visits = 0;
                    preImage = new Entity();

                    DateTime effectiveDate = new DateTime();
                    // On Update a value present in the target wins and the pre-image fills the
                    // gaps. For example, an update that only sets time on page to 35000 still gets
                    // its contact, lead, session and URL from the pre-image, and the old time
                    // stays available for comparison.
                    if (context.MessageName == Constants.Update)
                    {
                        if (context.PreEntityImages.Contains(Constants.PreImageName))
                        {
                            preImage = context.PreEntityImages[Constants.PreImageName];
                        }

                        if (preImage == null)
                            return;

                        _oldTimeOnPage = (preImage.Contains(Constants.Attribute_TimeOnPage)) ? preImage.GetAttributeValue<int>(Constants.Attribute_TimeOnPage) : 0;
                        // Keeps the record's original effective date, so points awarded by a later
                        // update are dated with the visit. UtcNow is the fallback when the
                        // pre-image lacks it.
                        effectiveDate = (preImage.Contains(Constants.Attribute_EffectiveDate)) ? preImage.GetAttributeValue<DateTime>(Constants.Attribute_EffectiveDate) : DateTime.UtcNow;
                        _oldContact = (preImage.Contains(Constants.Attribute_Contact)) ? preImage.GetAttributeValue<EntityReference>(Constants.Attribute_Contact) : null;
                        _oldLead = (preImage.Contains(Constants.Attribute_Lead)) ? preImage.GetAttributeValue<EntityReference>(Constants.Attribute_Lead) : null;
                        _contact = (entity.Contains(Constants.Attribute_Contact)) ? entity.GetAttributeValue<EntityReference>(Constants.Attribute_Contact) : _oldContact;
                        _lead = (entity.Contains(Constants.Attribute_Lead)) ? entity.GetAttributeValue<EntityReference>(Constants.Attribute_Lead) : _oldLead;
                        _currentSessionId = (entity.Contains(Constants.Attribute_SessionId))
                           ? entity.GetAttributeValue<string>(Constants.Attribute_SessionId)
                           : ((preImage.Contains((Constants.Attribute_SessionId))) ? preImage.GetAttributeValue<string>(Constants.Attribute_SessionId) : string.Empty);
                        _timeOnPage = (entity.Contains(Constants.Attribute_TimeOnPage)) ? entity.GetAttributeValue<int>(Constants.Attribute_TimeOnPage) : _oldTimeOnPage;
                        _urlAddress = (entity.Contains(Constants.Attribute_UrlAddress))
                            ? entity.GetAttributeValue<string>(Constants.Attribute_UrlAddress)
                            : ((preImage.Contains(Constants.Attribute_UrlAddress))
                                  ? preImage.GetAttributeValue<string>(Constants.Attribute_UrlAddress)
                                  : string.Empty);

                        _contextId = entity.Id;

                    }
                    else if (context.MessageName == Constants.Create)
                    {
                        // On Create there is no earlier state. Missing values default to null,
                        // empty or 0, and the award is dated now.
                        _contact = (entity.Contains(Constants.Attribute_Contact)) ? entity.GetAttributeValue<EntityReference>(Constants.Attribute_Contact) : null;
                        _lead = (entity.Contains(Constants.Attribute_Lead)) ? entity.GetAttributeValue<EntityReference>(Constants.Attribute_Lead) : null;
                        _currentSessionId = (entity.Contains(Constants.Attribute_SessionId)) ? entity.GetAttributeValue<string>(Constants.Attribute_SessionId) : string.Empty;
                        _timeOnPage = (entity.Contains(Constants.Attribute_TimeOnPage)) ? entity.GetAttributeValue<int>(Constants.Attribute_TimeOnPage) : 0;
                        _urlAddress = (entity.Contains(Constants.Attribute_UrlAddress)) ? entity.GetAttributeValue<string>(Constants.Attribute_UrlAddress) : string.Empty;
                        effectiveDate = DateTime.UtcNow;
                    }


                    // A visit linked to neither a contact nor a lead has nobody to score.
                    if (_contact == null && _lead == null)
                        return;

                    ProcessRules(service, entity, context.MessageName, effectiveDate);

                }
                catch (Exception ex)
                {



                    // Any failure, including bad numbers or GUIDs in the rule XML, is written to
                    // the trace with its full details. It is then rethrown as
                    // InvalidPluginExecutionException so the platform reports it to the caller.
                    tracingService.Trace("PowerScore: {0}", ex.ToString());
                    throw new InvalidPluginExecutionException(UtilFunctions.GetExceptionMessage(ex));
                }
            }
        }

        #region Rules

        /// <summary>
        /// Rules are evaluated in document order, and each one that matches may create its own
        /// score record. Several rules can therefore award points for the same visit.
        /// </summary>
        private void ProcessRules(IOrganizationService service, Entity entity, string messageName, DateTime effectiveDate)
        {

            var rules = _config.DocumentElement.ChildNodes.GetEnumerator();

            while (rules.MoveNext())
            {
                XmlElement element = (XmlElement)rules.Current;
                {
                    // A rule without an id, a target selector or a points value is skipped
                    // entirely rather than rejected.
                    if (element.Attributes[Constants.XmlAttribute_Id] == null || element.Attributes[Constants.XmlAttribute_ApplyRuleto] == null ||
                             element.Attributes[Constants.XmlAttribute_PointsAwarded] == null)
                        continue;

                    if (element.Attributes[Constants.XmlAttribute_PointsAwarded] != null)
                        _points = Convert.ToInt32(element.Attributes[Constants.XmlAttribute_PointsAwarded].Value);
                    if (element.Attributes[Constants.XmlAttribute_Id] != null)
                        _ruleId = new Guid(element.Attributes[Constants.XmlAttribute_Id].Value);
                    if (element.Attributes[Constants.XmlAttribute_Name] != null)
                        _pageName = element.Attributes[Constants.XmlAttribute_Name].Value;
                    if (element.Attributes[Constants.XmlAttribute_ApplyRuleto] != null)
                        _rule = Convert.ToInt32(element.Attributes[Constants.XmlAttribute_ApplyRuleto].Value);
                    // The target-entity selector, the time threshold and the heat level are read
                    // from the attributes named by XmlAttribute_Duration,
                    // XmlAttribute_PointsAwardedOptional and XmlAttribute_DurationOptional.
                    if (element.Attributes[Constants.XmlAttribute_Duration] != null)
                        _applyToEntity = Convert.ToInt32(element.Attributes[Constants.XmlAttribute_Duration].Value);
                    if (element.Attributes[Constants.XmlAttribute_PointsAwardedOptional] != null)
                        _durationInMilliseconds = Convert.ToInt32(element.Attributes[Constants.XmlAttribute_PointsAwardedOptional].Value);
                    if (element.Attributes[Constants.XmlAttribute_DurationOptional] != null)
                        _heatLevel = Convert.ToInt32(element.Attributes[Constants.XmlAttribute_DurationOptional].Value);
                    if (element.Attributes[Constants.XmlAttribute_PageView] != null)
                        _urlSubValue = element.Attributes[Constants.XmlAttribute_PageView].Value;

                    Rule rule;
                    if (!Enum.TryParse(_rule.ToString(), true, out rule))
                        throw new InvalidPluginExecutionException("Cannot parse the Rule");
                    ApplyRuleTo applyRuleTo;
                    if (!Enum.TryParse(_applyToEntity.ToString(), true, out applyRuleTo))
                        throw new InvalidPluginExecutionException("Cannot parse ApplyRuleTo ");

                    // A rule aimed at one party type is skipped when only the other type is
                    // linked. When both a contact and a lead are linked, every rule runs and its
                    // handler may award to both.
                    if (_contact != null && _lead == null && applyRuleTo.Equals(ApplyRuleTo.Lead))
                    {
                        continue;
                    }

                    if (_lead != null && _contact == null && applyRuleTo.Equals(ApplyRuleTo.Contact))
                    {
                        continue;
                    }
                    // A rule value with no case here awards nothing.
                    switch (rule)
                    {
                        case Rule.PageVisit:
                            HandlePageVisit(service, messageName, effectiveDate);
                            break;
                        case Rule.SpecificPageVisit:
                            HandleSpecificPageVisit(service, messageName, entity, effectiveDate);
                            break;
                        case Rule.TimeOnPage:
                            HandleTimeOnPage(service, messageName, effectiveDate);
                            break;
                        case Rule.MultiplePagesInASession:
                            HandleMultiplePagesInASession(service, messageName, entity.Id, effectiveDate);
                            break;
                    }
                }
            }



        }



        /// <summary>
        /// Loads the web traffic records of the given session, narrowed to the current contact and
        /// lead when they are set. It then counts distinct URL addresses into _visits. For example,
        /// records with URLs a, b, a and c give _visits = 3. Records with a null URL count as one
        /// more distinct value.
        /// </summary>
        private void GetHistory(IOrganizationService service, string sessionHistory)
        {
            _visitRec = new EntityCollection();
            QueryExpression queryRecords = new QueryExpression(Constants.WebTraffic);
            queryRecords.ColumnSet.AddColumns(Constants.Attribute_SessionId, Constants.Attribute_Contact, Constants.Attribute_Lead, Constants.Attribute_UrlAddress);
            queryRecords.Criteria = new FilterExpression();
            queryRecords.Criteria.AddCondition(Constants.Attribute_SessionId, ConditionOperator.Equal, sessionHistory);
            if (_contact != null)
            {
                queryRecords.Criteria.AddCondition(Constants.Attribute_Contact, ConditionOperator.Equal, _contact.Id.ToString());
            }
            if (_lead != null)
            {
                queryRecords.Criteria.AddCondition(Constants.Attribute_Lead, ConditionOperator.Equal, _lead.Id.ToString());
            }
            _visitRec = service.RetrieveMultiple(queryRecords);
            if (_visitRec != null && _visitRec.Entities.Count > 0)
            {
                _visits = _visitRec.Entities.Select(r => r.GetAttributeValue<string>(Constants.Attribute_UrlAddress)).Distinct().Count();
            }


        }



        /// <summary>
        /// On Create, points go to each linked party. On Update, points go only to a party that was
        /// not linked in the pre-image. This way, re-saving an already scored visit does not award
        /// again, while linking a contact later does.
        /// </summary>
        private void HandlePageVisit(IOrganizationService service, string messageName, DateTime effectiveDate)
        {



            switch (messageName)
            {
                case Constants.Create:
                    if (_contact != null)
                    {
                        CreateLogRecord(_contact, service, _pageName, _points, effectiveDate);
                    }

                    if (_lead != null)
                    {
                        CreateLogRecord(_lead, service, _pageName, _points, effectiveDate);
                    }
                    break;
                case Constants.Update:
                    if (_contact != null && _oldContact == null)
                    {
                        CreateLogRecord(_contact, service, _pageName, _points, effectiveDate);
                    }

                    if (_lead != null && _oldLead == null)
                    {
                        CreateLogRecord(_lead, service, _pageName, _points, effectiveDate);
                    }
                    break;
            }




        }

        /// <summary>
        /// Fires when the configured fragment appears anywhere in the URL, using an ordinal,
        /// case-sensitive substring match. For example, the fragment /pricing matches
        /// /en/pricing?x=1. An empty fragment or URL never matches.
        /// </summary>
        private void HandleSpecificPageVisit(IOrganizationService service, string messageName, Entity entity, DateTime effectiveDate)
        {

            if (!String.IsNullOrEmpty(_urlAddress) && !String.IsNullOrEmpty(_urlSubValue))
            {
                if (_urlAddress.Contains(_urlSubValue))
                {
                    HandlePageVisit(service, messageName, effectiveDate);
                }
            }
        }

        /// <summary>
        /// Applies only to updates, because time on page grows as the visitor stays. Points are
        /// awarded when the time reaches the threshold and either it was below the threshold before
        /// or the party was not linked before. For example, with a threshold of 30000, going from
        /// 20000 to 35000 awards, but going from 40000 to 45000 for an already linked contact
        /// awards nothing.
        /// </summary>
        private void HandleTimeOnPage(IOrganizationService service, string messageName, DateTime effectiveDate)
        {


            if (messageName == Constants.Update)
            {
                if (_timeOnPage >= _durationInMilliseconds)
                {
                    if (_contact != null && ((_oldTimeOnPage < _durationInMilliseconds || preImage.GetAttributeValue<EntityReference>(Constants.Attribute_Contact) == null)))
                    {
                        CreateLogRecord(_contact, service, _pageName, _points, effectiveDate);
                    }

                    if (_lead != null && (_oldTimeOnPage < _durationInMilliseconds || preImage.GetAttributeValue<EntityReference>(Constants.Attribute_Lead) == null))
                    {
                        CreateLogRecord(_lead, service, _pageName, _points, effectiveDate);
                    }
                }
            }

        }

        /// <summary>
        /// Awards once the session's distinct URL count equals the heat level exactly, so crossing
        /// beyond the level awards nothing further.
        /// </summary>
        private void HandleMultiplePagesInASession(IOrganizationService service, string messageName, Guid currentRecordId, DateTime effectiveDate)
        {
            if (!String.IsNullOrEmpty(_currentSessionId))
            {
                if (_visitRec == null)
                {
                    GetHistory(service, _currentSessionId);
                }

                if (_visits == 0)
                    return;
                // For example, with a heat level of 3 and session URLs a, b and c, where the
                // current record is c, no other record has c, so points are awarded. Revisiting a
                // instead finds an earlier record with a and awards nothing.
                if (_visits == _heatLevel)
                {

                    bool recordExist = false;

                    foreach (Entity record in _visitRec.Entities)
                    {
                        string pageUrl = record.GetAttributeValue<string>(Constants.Attribute_UrlAddress);
                        if (String.IsNullOrEmpty(pageUrl))
                            continue;
                        // The current record is excluded by id, so finding its own URL on itself
                        // does not block the award.
                        if (pageUrl == _urlAddress && record.Id != currentRecordId)
                        {
                            recordExist = true;
                            break;

                        }
                    }

                    if (recordExist) return;
                    HandlePageVisit(service, messageName, effectiveDate);
                }
            }

        }

        /// <summary>
        /// Writes one score result record, filling either the regarding contact or the regarding
        /// lead according to the reference's logical name. Any name other than contact is treated
        /// as a lead. A null reference creates nothing.
        /// </summary>
        private static void CreateLogRecord(EntityReference contactRef, IOrganizationService service, string pageName, int points, DateTime effectiveDate)
        {
            if (contactRef != null)
            {
                var scoreRecord = new Entity(Constants.ScoreCardResult);
                if (contactRef.LogicalName == Constants.Contact)
                {
                    scoreRecord[Constants.Attribute_RegardingContact] = contactRef;
                }
                else
                {
                    scoreRecord[Constants.Attribute_RegardingLead] = contactRef;
                }
                // The regarding type mirrors the branch above, so the type label and the populated
                // lookup always agree.
                scoreRecord[Constants.Attribute_RegardingType] = (contactRef.LogicalName == Constants.Contact) ? Constants.Contact : Constants.Lead;
                scoreRecord[Constants.Attribute_EffectiveDate] = effectiveDate;
                scoreRecord[Constants.Attribute_SessionId] = pageName;
                scoreRecord[Constants.Attribute_PointsAwarded] = points;
                service.Create(scoreRecord);

            }
        }

        #endregion
    }
}
