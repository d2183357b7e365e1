/*
 * Awards score points when a share-access record's opened count changes on Update. The constructor
 * parses the secure configuration XML. Execute filters the message, compares the pre-image and
 * target opened counts, and finds the contact or lead that owns the parent cloned bundle.
 * SetConfiguration then reads each configuration element as a rule and calls
 * UtilFunctions.CreateScoreEntity for every rule that matches. The per-run values are kept in
 * instance fields, which Execute sets before calling SetConfiguration, all under a lock on
 * _xmlConfig.
 */
#region

using System;
using System.Xml;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerScore.Interface;
                    
#endregion

namespace TelriNia.Xrm.PowerPack.PowerScore.Plugins
{
    public class PowerShare : IPlugin
    {
        /// <summary>
        /// Null when no secure configuration was supplied, which makes Execute return at once; it
        /// is also the object Execute locks on.
        /// </summary>
        private readonly XmlDocument _xmlConfig;
        /// <summary>
        /// Set in Execute and read by SetConfiguration; written only while the lock on _xmlConfig
        /// is held, so executions sharing this instance do not mix their values.
        /// </summary>
        private EntityReference _contactOrLead;
        private EntityReference _parentClonedBundle;
        private int _points;
        private int _applyRuleToOption;
        private int _ruleOption;
        private int _openedCountBefore;
        private int _openedCountAfter;
        private Guid _ruleId;
        private string _scoreName;
        private string _accessName;
        private Entity _preImage = new Entity();

        /// <summary>
        /// These start empty and are only overwritten when a configuration element has the
        /// attribute, so an element without it keeps the value from an earlier element or an
        /// earlier run.
        /// </summary>
        private string _specificDocumentName = string.Empty;
        private string _specificBundleName = string.Empty;

        /// <summary>
        /// The unsecure configuration is ignored; a non-empty secure configuration must be
        /// well-formed XML or LoadXml throws here.
        /// </summary>
        public PowerShare(string unsecureConfig, string secureConfig)
        {
            if (!string.IsNullOrEmpty(secureConfig))
            {
                _xmlConfig = new XmlDocument();
                _xmlConfig.LoadXml(secureConfig);
            }
        }

        public void Execute(IServiceProvider serviceProvider)
        {
            // if config is not set then no point in proceeding the plug-in execution
            if (_xmlConfig == null || _xmlConfig.DocumentElement == null) return;

            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var trace = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            if (trace == null) 
                throw new InvalidPluginExecutionException("Failed to get the ITracingService object");

            // Only Entity targets are handled; any other Target shape ends the run quietly.
            if (!(context.InputParameters.Contains("Target")) || !(context.InputParameters["Target"] is Entity)) return;

            var entity = (Entity)(context.InputParameters["Target"]);
            if (entity.LogicalName != PluginConstants.PowerShareAccess) return;
            
            try
            {
                var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                // Passing null creates the service in the system user's context rather than the
                // calling user's.
                var service = factory.CreateOrganizationService(null);

                // The license is validated only when no recent positive result is recorded, and
                // the result is recorded only if ValidateLicense returns without throwing.
                if (!UtilFunctions.HadRecentPositiveResult())
                {
                    UtilFunctions.ValidateLicense(serviceProvider);
                    UtilFunctions.SetLastPositiveResult();
                }

                trace.Trace("PowerShare plugin execution started.");

                // Only Update is scored, so creating an access record never adds points.
                if (context.MessageName == PluginConstants.MessageUpdate) lock (_xmlConfig)
                {
                    // Getting the pre-Image for checking the accessed flag.
                    _preImage = context.PreEntityImages.Contains(PluginConstants.PreImageKey)
                        ? context.PreEntityImages[PluginConstants.PreImageKey]
                        : null;

                    // Without the registered pre-image there is no earlier opened count to compare
                    // against.
                    if (_preImage == null)
                        return;

                    // GetAttributeValue returns 0 when the attribute is absent, so a pre-image
                    // without an opened count reads as 0.
                    _openedCountBefore = _preImage.GetAttributeValue<int>(PluginConstants.OpenedCount);
                    _accessName = _preImage.Contains(PluginConstants.Name) ? _preImage.GetAttributeValue<string>(PluginConstants.Name) : string.Empty;

                    //Target resource
                    _openedCountAfter = entity.GetAttributeValue<int>(PluginConstants.OpenedCount);
                    // The target must carry the opened count and it must differ from the pre-image
                    // value; for example, a change from 2 to 3 proceeds, while 3 to 3 or an update
                    // without the column exits.
                    if (!entity.Contains(PluginConstants.OpenedCount) || _openedCountAfter == _openedCountBefore)
                        return;
                    _parentClonedBundle = _preImage.Contains(PluginConstants.ParentClonedBundle) ? _preImage.GetAttributeValue<EntityReference>(PluginConstants.ParentClonedBundle) : null;

                    if (_parentClonedBundle == null) 
                        return;

                    // Each qualifying update costs one extra Retrieve of the parent bundle.
                    _contactOrLead = GetBundleContactOrLead(service, _parentClonedBundle.Id);
                    
                    if(_contactOrLead == null)
                        return;

                    // Rules are applied only when the bundle's parent reference is a contact or a
                    // lead.
                    if (_contactOrLead.LogicalName == EntityNames.Contact || _contactOrLead.LogicalName == EntityNames.Lead)
                    {
                        trace.Trace("The parent Bundle is assigned to either contact or lead and configuration settings is applied");
                        SetConfiguration(service, entity);
                    }
                }
            }
            catch (Exception exception)
            {
                // The full exception text goes to the trace log, while the message thrown to the
                // caller comes from UtilFunctions.GetExceptionMessage.
                trace.Trace("ERROR: {0}", exception.ToString());
                throw new InvalidPluginExecutionException(UtilFunctions.GetExceptionMessage(exception));
            }
        }

        private EntityReference GetBundleContactOrLead(IOrganizationService service, Guid clonedBundleId)
        {
            EntityReference contactOrLead = null;
            // Only the two parent lookups are requested, which keeps the Retrieve small.
            var clonedBundleColumnSet = new ColumnSet(PluginConstants.ParentLead, PluginConstants.ParentContact);
            var cloneDocumentBundle = service.Retrieve(PluginConstants.PowerShareDocumentBundle, clonedBundleId, clonedBundleColumnSet);

            if (cloneDocumentBundle != null)
            {
                var contact = cloneDocumentBundle.GetAttributeValue<EntityReference>(PluginConstants.ParentContact);
                var lead = cloneDocumentBundle.GetAttributeValue<EntityReference>(PluginConstants.ParentLead);
                // When both references are set the contact wins over the lead.
                contactOrLead = contact ?? lead;
            }
            return contactOrLead;
        }

        /// <summary>
        /// Every configuration element is checked on its own, so several matching elements each add
        /// their own score for the same open.
        /// </summary>
        private void SetConfiguration(IOrganizationService service, Entity entity)
        {
            // Configuration Settings for setting the score record.

            var setting = _xmlConfig.DocumentElement.ChildNodes.GetEnumerator();

            while (setting.MoveNext())
            {
                var childNode = (XmlElement)setting.Current;

                // Nodes missing the rule id, rule or points are skipped, so those three
                // reads below always find their attribute.
                if (childNode.Attributes[PluginConstants.RuleId] == null ||
                    childNode.Attributes[PluginConstants.RuleName] == null ||
                    childNode.Attributes[PluginConstants.Points] == null) continue;

                // A non-numeric value makes Convert.ToInt32 throw a FormatException, which Execute
                // catches and rethrows as a plugin error.
                if (childNode.Attributes[PluginConstants.Points] != null)
                    _points = Convert.ToInt32(childNode.Attributes[PluginConstants.Points].Value);

                if (childNode.Attributes[PluginConstants.RuleId] != null)
                    _ruleId = new Guid(childNode.Attributes[PluginConstants.RuleId].Value);

                if (childNode.Attributes[PluginConstants.ScoreName] != null)
                    _scoreName = childNode.Attributes[PluginConstants.ScoreName].Value;

                if (childNode.Attributes[PluginConstants.RuleName] != null)
                    _ruleOption = Convert.ToInt32(childNode.Attributes[PluginConstants.RuleName].Value);

                if (childNode.Attributes[PluginConstants.ApplyRuleTo] != null)
                    _applyRuleToOption = Convert.ToInt32(childNode.Attributes[PluginConstants.ApplyRuleTo].Value);

                if (childNode.Attributes["OpenBundleName"] != null)
                    _specificBundleName = childNode.Attributes["OpenBundleName"].Value;

                if (childNode.Attributes["OpenDocumentName"] != null)
                    _specificDocumentName = childNode.Attributes["OpenDocumentName"].Value;

                Rule rule;
                // Enum.TryParse accepts any integer string, even one that names no member, so such
                // a value passes this check and then matches no case in the switch.
                if (!Enum.TryParse(_ruleOption.ToString(), true, out rule))
                    throw new InvalidPluginExecutionException(PluginConstants.InvalidRule);

                ApplyRuleTo applyRuleTo;
                if (!Enum.TryParse(_applyRuleToOption.ToString(), true, out applyRuleTo))
                    throw new InvalidPluginExecutionException(PluginConstants.InvalidAttributesToMap);

                // A rule whose target type is the other record type is skipped for that parent.
                if (_contactOrLead.LogicalName == EntityNames.Contact && applyRuleTo.Equals(ApplyRuleTo.Lead))
                    continue;

                if (_contactOrLead.LogicalName == EntityNames.Lead && applyRuleTo.Equals(ApplyRuleTo.Contact))
                    continue;
                
                // Equal names mean the access record is for the bundle itself, and differing names
                // mean it is for a document inside it; for example, with a bundle named "Pack A",
                // an access record named "Pack A" counts as a bundle open and one named "Price
                // List" counts as a document open.
                switch (rule)
                {

                    case Rule.OpenedBundle:

                        //if open bundle
                        if (_parentClonedBundle.Name == _accessName)
                        {
                            //Trigger score if any bundle is opened 
                            UtilFunctions.CreateScoreEntity(_contactOrLead, service, _scoreName, _points);
                        }
                        break;
                    case Rule.OpenedDocument:
                        if (_parentClonedBundle.Name != _accessName)
                        {
                            //Trigger score if any document is opened 
                            UtilFunctions.CreateScoreEntity(_contactOrLead, service, _scoreName, _points);
                        }
                        break;

                    case Rule.OpenedSpecificBundle:
                        // Three names must all be equal here: the configured bundle name, the
                        // parent bundle name and the access record name.
                        if (_specificBundleName == _parentClonedBundle.Name && _parentClonedBundle.Name == _accessName)
                        {
                            //Trigger score if the specific bundle is opened 
                            UtilFunctions.CreateScoreEntity(_contactOrLead, service, _scoreName, _points);
                        }
                        break;

                    case Rule.OpenedSpecificDocument:
                        // Only the access record name is compared with the configured document
                        // name; the parent bundle name is not checked.
                        if (_specificDocumentName == _accessName)
                        {

                            //Trigger score if the specific document is opened 
                            UtilFunctions.CreateScoreEntity(_contactOrLead, service, _scoreName, _points);
                        }
                        break;
                }
            }
        }
    }
}
