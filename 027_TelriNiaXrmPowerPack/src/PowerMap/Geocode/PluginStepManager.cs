/*
 * Registers processing steps and step images for one plugin type against one primary and secondary
 * entity pair through IOrganizationService. The constructor looks up the plugin type straight
 * away, so construction fails if that lookup fails. Later step lookups and creations resolve the
 * message and its filter by message name. Each name goes to the server once and is reused
 * afterwards from a dictionary held by the instance. CreateStep returns the new step id, which
 * CreateStepImage and GetStepImages take to attach or list images.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerPack.PowerMap.Geocode
{
    public class PluginStepManager
    {
        // SDK names of the messages, the step entities and the step fields
        public const string MESSAGE_CREATE = "Create";
        public const string MESSAGE_UPDATE = "Update";
        public const string MESSAGE_DELETE = "Delete";
        public const string ENTITY_STEP = "sdkmessageprocessingstep";
        public const string ENTITY_STEP_IMAGE = "sdkmessageprocessingstepimage";
        public const string ATT_CONFIG = "configuration";
        public const string ATT_FILTER = "filteringattributes";
        public const string ATT_ATTS = "attributes";
        public const string ATT_STEP = "sdkmessageprocessingstepid";

        // Enumerations
        public enum Stage
        {
            /// <summary>
            /// CreateStep casts these numbers directly into the step's stage option set, so they
            /// are the stored values, not indexes.
            /// </summary>
            PreValidation = 10
           ,PreOperation = 20
           ,PostOperation = 40
        }
        /// <summary>
        /// CreateStep casts this into the step's mode option set, writing 0 or 1 as is.
        /// </summary>
        public enum ExecutionMode
        {
            Synchronous = 0
           ,Asynchronous = 1
        }
        /// <summary>
        /// CreateStep casts this into the step's supporteddeployment option set.
        /// </summary>
        public enum SupportedDeployment
        {
            Server = 0
           ,Offline = 1
           ,Both = 2
        }
        /// <summary>
        /// CreateStepImage casts this into the image's imagetype option set.
        /// </summary>
        public enum ImageType
        {
            Preimage = 0
           ,Postimage = 1
           ,Both = 2
        }

        // Constructor methods
        public PluginStepManager(string strPluginName, string strPrimaryEntityName, string strSecondaryEntityName, IOrganizationService svc)
        {
            // Initialize values
            m_strPluginName = strPluginName;
            // GetPlugin throws ArgumentException unless exactly one plugintype has this name, so
            // no instance is built without a plugin reference.
            m_erefPlugin = GetPlugin(strPluginName, svc);
            m_strPrimaryEntityName = strPrimaryEntityName;
            // A null secondary entity becomes the literal "none", which GetMessageAndFilterFromCRM
            // then compares against secondaryobjecttypecode.
            m_strSecondaryEntityName = strSecondaryEntityName ?? "none";
        }

        // Properties
        public string PrimaryEntityName
        {
            get { return (m_strPrimaryEntityName); }
        }
        public string SecondaryEntityName
        {
            get { return (m_strSecondaryEntityName); }
        }

        // Public retrieval methods
        public Entity GetStep(string strMessageName, IOrganizationService svc)
        {
            // Create query
            QueryExpression oQuery = new QueryExpression("sdkmessageprocessingstep");
            oQuery.ColumnSet = new ColumnSet("sdkmessageprocessingstepid", "sdkmessagefilterid", "name", "sdkmessageid", "plugintypeid");

            // Matching on both plugin type and message filter ties the step to this plugin, this
            // message and this entity pair; if several steps match, only the first one returned is
            // used.
            FilterExpression feMain = new FilterExpression(LogicalOperator.And);
            feMain.AddCondition(new ConditionExpression("plugintypeid", ConditionOperator.Equal, m_erefPlugin.Id));
            // GetMessageFilter throws ArgumentException when no filter exists for this message and
            // entity pair, so an unknown message shows up as an exception rather than a null step.
            feMain.AddCondition(new ConditionExpression("sdkmessagefilterid", ConditionOperator.Equal, GetMessageFilter(strMessageName, svc).Id));

            oQuery.Criteria = feMain;

            // Obtain steps
            EntityCollection oSteps = svc.RetrieveMultiple(oQuery);

            // Return
            return (oSteps.Entities.Count > 0 ? oSteps.Entities[0] : null);
        }
        /// <summary>
        /// Only entityalias is loaded for each image, and the method returns null instead of an
        /// empty array when the step has no images, so callers must check for null.
        /// </summary>
        public Entity[] GetStepImages(Guid idStep, IOrganizationService svc)
        {
            // Create query
            QueryExpression oQuery = new QueryExpression("sdkmessageprocessingstepimage");
            oQuery.ColumnSet = new ColumnSet("entityalias");

            FilterExpression feMain = new FilterExpression(LogicalOperator.And);
            feMain.AddCondition(new ConditionExpression("sdkmessageprocessingstepid", ConditionOperator.Equal, idStep));

            oQuery.Criteria = feMain;

            // Obtain images
            EntityCollection oImages = svc.RetrieveMultiple(oQuery);

            // Return
            return oImages.Entities.Count > 0 ? oImages.Entities.ToArray() : null;
        }

        // Create methods
        public Guid CreateStep(string strMessageName, string strName, string strDescription, Stage nStage, int nRank, string strFilteringAttributes, string strUnsecureConfig, SupportedDeployment nSupportedDeployment, ExecutionMode nMode, EntityReference erefImpersonatingUser, IOrganizationService svc)
        {
            // Initialize step
            Entity eStep = new Entity("sdkmessageprocessingstep");

            // With plugin "Geo", message "Update" and primary entity "account", the default name
            // is "Geo: Update of account".
            if (strName == null)
            {
                strName = m_strPluginName + ": " + strMessageName + " of " + m_strPrimaryEntityName;
            }
            eStep["name"] = strName;
            if (strDescription != null)
            {
                eStep["description"] = strDescription;
            }
            // For example, PostOperation is written as OptionSetValue(40).
            eStep["stage"] = new OptionSetValue((int)nStage);
            // Any rank of zero or below is raised to 1, e.g. 0 or -5 both become 1.
            if (nRank <= 0) { nRank = 1; }
            eStep["rank"] = nRank;
            if (strFilteringAttributes != null)
            {
                eStep["filteringattributes"] = strFilteringAttributes;
            }
            if (strUnsecureConfig != null)
            {
                eStep["configuration"] = strUnsecureConfig;
            }
            eStep["supporteddeployment"] = new OptionSetValue((int)nSupportedDeployment);
            eStep["mode"] = new OptionSetValue((int)nMode);
            if (erefImpersonatingUser != null)
            {
                eStep["impersonatinguserid"] = erefImpersonatingUser;
            }
            else
            {
                // Make sure to remove it if it's null
                eStep["impersonatinguserid"] = null;
            }
            eStep["plugintypeid"] = m_erefPlugin;
            // Both lookups read the same cached message and filter pair, so a new message name
            // costs at most one query for the two; either call throws if the message is not bound
            // to this entity pair.
            eStep["sdkmessageid"] = GetMessage(strMessageName, svc);
            eStep["sdkmessagefilterid"] = GetMessageFilter(strMessageName, svc);

            // Create step
            Guid idStep = svc.Create(eStep);

            // Return
            return idStep;
        }
        /// <summary>
        /// Optional text fields are written only when non-null, while the step reference, imagetype
        /// and messagepropertyname are always set.
        /// </summary>
        public Guid CreateStepImage(Guid idStep, string strName, string strDescription, string strAttributes, ImageType nImageType, string strEntityAlias, string strMessagePropertyName, IOrganizationService svc)
        {
            // Initialize image
            Entity eImage = new Entity("sdkmessageprocessingstepimage");

            // Only the step id is at hand, so the reference is built from it together with the
            // step entity name.
            eImage["sdkmessageprocessingstepid"] = new EntityReference("sdkmessageprocessingstep", idStep);
            if (strName != null)
            {
                eImage["name"] = strName;
            }
            if (strDescription != null)
            {
                eImage["description"] = strDescription;
            }
            if (strAttributes != null)
            {
                eImage["attributes"] = strAttributes;
            }
            eImage["imagetype"] = new OptionSetValue((int)nImageType);
            if (strEntityAlias != null)
            {
                eImage["entityalias"] = strEntityAlias;
            }
            // Unlike the other optional fields, this one is written even when null.
            eImage["messagepropertyname"] = strMessagePropertyName;

            // Create image
            Guid idImage = svc.Create(eImage);

            // Return
            return (idImage);
        }

        // Protected retrieval methods
        protected static EntityReference GetPlugin(string strPluginName, IOrganizationService svc)
        {
            // Query for type of plugin
            QueryExpression oQuery = new QueryExpression("plugintype");
            oQuery.ColumnSet = new ColumnSet("plugintypeid", "name");

            FilterExpression feMain = new FilterExpression(LogicalOperator.And);
            feMain.AddCondition(new ConditionExpression("name", ConditionOperator.Equal, strPluginName));

            oQuery.Criteria = feMain;

            // Execute query
            EntityCollection oPlugins = svc.RetrieveMultiple(oQuery);
            // Both zero matches and duplicate names throw, so a name shared by two plugin types
            // cannot be used.
            if (oPlugins.Entities.Count != 1)
            {
                throw new ArgumentException("Unable to find plugin " + strPluginName + ". Please make " +
                                            "sure it is deployed to this CRM instance.");
            }
            // Return
            return (oPlugins.Entities[0].ToEntityReference());
        }
        /// <summary>
        /// The cache key is the message name alone, which is enough because the entity pair is
        /// fixed for each instance. The lock covers the server call, so concurrent callers on one
        /// instance wait for a first lookup to finish. A failed lookup throws before Add, so
        /// failures are never cached and are retried on the next call.
        /// </summary>
        protected MessageAndFilter GetMessageAndFilter(string strMessageName, IOrganizationService svc)
        {
            MessageAndFilter oMessageAndFilter = null;
            lock (s_oMessages)
            {
                // See if we already have this message
                if (s_oMessages.ContainsKey(strMessageName))
                {
                    // Fetch
                    oMessageAndFilter = s_oMessages[strMessageName];
                }
                else
                {
                    // Fetch it from the CRM
                    oMessageAndFilter = GetMessageAndFilterFromCRM(strMessageName, svc);
                    
                    // Store
                    s_oMessages.Add(strMessageName, oMessageAndFilter);
                }
            }
            return (oMessageAndFilter);
        }
        protected MessageAndFilter GetMessageAndFilterFromCRM(string strMessageName, IOrganizationService svc)
        {
            // Create query
            QueryExpression oQuery = new QueryExpression("sdkmessagefilter");
            oQuery.ColumnSet = new ColumnSet("sdkmessagefilterid", "sdkmessageid");

            FilterExpression feMain = new FilterExpression(LogicalOperator.And);
            // Both conditions compare against the names given to the constructor, e.g. primary
            // "account" and secondary "none" when no secondary entity was passed.
            feMain.AddCondition(new ConditionExpression("primaryobjecttypecode", ConditionOperator.Equal, m_strPrimaryEntityName));
            feMain.AddCondition(new ConditionExpression("secondaryobjecttypecode", ConditionOperator.Equal, m_strSecondaryEntityName));

            oQuery.Criteria = feMain;

            // Tack on join to sdkmessages to check that msg has the right name
            LinkEntity enLink = new LinkEntity("sdkmessagefilter", "sdkmessage", "sdkmessageid", "sdkmessageid", JoinOperator.Inner);

            FilterExpression feSub = new FilterExpression(LogicalOperator.And);
            feSub.AddCondition(new ConditionExpression("name", ConditionOperator.Equal, strMessageName));

            enLink.LinkCriteria = feSub;
            oQuery.LinkEntities.Add(enLink);

            // Execute query
            EntityCollection oMessageFilters = svc.RetrieveMultiple(oQuery);

            // Only an empty result throws; when several filters match, the first one returned is
            // kept.
            if (oMessageFilters.Entities.Count < 1)
            {
                throw new ArgumentException("Unable to find message " + strMessageName +
                                            " bound to entity " + m_strPrimaryEntityName +
                                            " with secondary entity of " + m_strSecondaryEntityName);
            }
            
            // Return
            Entity eMessageFilter = oMessageFilters.Entities[0];
            // The message reference comes from the filter's sdkmessageid lookup, and the filter
            // reference from the filter row itself.
            return (new MessageAndFilter(eMessageFilter.GetAttributeValue<EntityReference>("sdkmessageid"), eMessageFilter.ToEntityReference()));
        }
        protected EntityReference GetMessage(string strMessageName, IOrganizationService svc)
        {
            MessageAndFilter oMessageAndFilter = GetMessageAndFilter(strMessageName, svc);
            // GetMessage and GetMessageFilter read the same cached pair, so calling both costs no
            // extra query.
            return (oMessageAndFilter != null ? oMessageAndFilter.Message : null);
        }
        protected EntityReference GetMessageFilter(string strMessageName, IOrganizationService svc)
        {
            MessageAndFilter oMessageAndFilter = GetMessageAndFilter(strMessageName, svc);
            return (oMessageAndFilter != null ? oMessageAndFilter.MessageFilter : null);
        }

        // Protected structure class
        protected class MessageAndFilter
        {
            /// <summary>
            /// Pairs the message with its message filter so that one query result serves both
            /// lookups.
            /// </summary>
            public MessageAndFilter(EntityReference erefMessage, EntityReference erefMessageFilter)
            {
                Message = erefMessage;
                MessageFilter = erefMessageFilter;
            }
            public EntityReference Message { get; set; }
            public EntityReference MessageFilter { get; set; }
        }

        // Protected / private members
        protected string m_strPluginName = null;
        /// <summary>
        /// Set once by the constructor from GetPlugin; it filters GetStep and is written as
        /// plugintypeid on every created step.
        /// </summary>
        protected EntityReference m_erefPlugin = null;
        protected string m_strPrimaryEntityName = null;
        protected string m_strSecondaryEntityName = null;
        /// <summary>
        /// Maps a message name to its resolved message and filter for this instance only; it is
        /// filled and locked by GetMessageAndFilter.
        /// </summary>
        private Dictionary<string, MessageAndFilter> s_oMessages = new Dictionary<string, MessageAndFilter>();
    }
}
