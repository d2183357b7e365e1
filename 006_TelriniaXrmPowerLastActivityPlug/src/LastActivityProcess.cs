/*
 * Stamps related records with a reference to an activity and the activity's creation time, when
 * that activity is saved or assigned with pwr_islastactivity set to 1. Execute gets the activity
 * record, checks the flag and the registration, and picks a list of attribute names for the
 * activity type. GetTargets uses that list to collect the regarding record and party records of
 * allowed types, and fills the value and time to write through ref parameters. UpdateRegarding
 * then writes pwr_lastactivity and pwr_lastactivitytime on each target, unless the target is
 * itself flagged or already holds a later time. Exceptions raised inside Execute's try block are
 * logged and are not passed back to the platform.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.Registration;

namespace Telrinia.Xrm.PowerLastActivity.Plugins
{
    /// <summary>
    /// Keeps no instance state, so every value lives in Execute's locals and is passed to the
    /// helpers as arguments or ref parameters.
    /// </summary>
    public class LastActivityProcess : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            var tracingService = (ITracingService)serviceProvider.GetService(typeof (ITracingService));
            var serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // A null user id makes the service run as the system user, so the reads and updates
            // below do not depend on the calling user's privileges.
            var service = serviceFactory.CreateOrganizationService(null);

            string LogicalName = string.Empty;
            // Filled by GetTargets through ref, then passed unchanged to every UpdateRegarding
            // call.
            string NewValue = string.Empty;
            string[] Entities;
            // Stays at DateTime.MinValue (0001-01-01) when the activity has no createdon, and that
            // value is then written to targets.
            DateTime ActualEntityTime = new DateTime();

            // The config names the entities and attributes the logger reads settings from and
            // writes log rows to. Logging calls below are guarded by IsInfoEnabled.
            PluginLogger logger = PluginLogger.CreateInstance(new PluginLoggerConfig
            {
                ConfigEntityName = "pwr_config",
                ConfigPrimaryAttributeName = "pwr_name",
                ConfigValueAttributeName = "pwr_value",
                LogEntityName = "pwr_pluginlog",
                LogPrimaryAttributeName = "pwr_name",
                LogLevelAttributeName = "pwr_level",
                LogMessageAttributeName = "pwr_message",

            }, service, tracingService);

            // Stays null for an Assign whose Target is not an EntityReference, and for other
            // messages when no image named PostImage is registered.
            Entity postImage = null;
            //get the entity based on what message is captured
            try
            {
                // Assign carries no post image here, and its Target is only a reference, so the
                // record is read back whole.
                if (context.MessageName.ToLower() == "assign")
                {
                    //Build Entity from inputParameters
                    if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is EntityReference)
                    {
                        EntityReference assignTarget = (EntityReference)context.InputParameters["Target"];
                        // Retrieving all columns makes activityid, createdon and the party lists
                        // available, just as a post image would supply them.
                        postImage = service.Retrieve(assignTarget.LogicalName, assignTarget.Id, new ColumnSet(true));
                    }
                }
                else if (context.PostEntityImages.Contains("PostImage") && context.PostEntityImages["PostImage"] != null)
                {
                    if (logger.IsInfoEnabled) logger.Info("Getting Entity from PostImage");
                    postImage = context.PostEntityImages["PostImage"];
                }

                // Without a record there is nothing to read, so the plugin ends without error.
                if (postImage == null)
                {
                    if (logger.IsInfoEnabled) logger.Info(string.Format("The entity has been preventing from firing the plugin"));
                    return;
                }

                OptionSetValue isLastActivity = null;
                // A value passed in the message's input parameters wins over the one stored on the
                // record.
                if (context.InputParameters.Contains("IsLastActivity"))
                    isLastActivity = (OptionSetValue)context.InputParameters["IsLastActivity"];
                else if (postImage.Contains("pwr_islastactivity") && postImage.Attributes["pwr_islastactivity"] != null)
                    isLastActivity = (OptionSetValue)postImage.Attributes["pwr_islastactivity"];

                // A record whose flag was never set causes no updates.
                if (isLastActivity == null)
                    return;

                // Only option value 1 continues. For example, a flag of 0 returns here, before the
                // registration check or any retrieve.
                if (!(isLastActivity.Value == 1))
                {
                    return;
                }

                if (logger.IsInfoEnabled) logger.Info(string.Format("PowerLastActivity: Confirming Registration..."));
                // Runs before any target is read or written. If it throws, nothing below runs and
                // one of the catch blocks at the end logs the exception.
                LicenseKeyStatus.ConfirmRegistration(new ConfigEntityInfo()
                    {
                        EntityName = "pwr_config",
                        NameField = "pwr_name",
                        ValueField = "pwr_value",
                        NameFieldValue = "PowerClientManager"
                    }, "licensing.example", serviceProvider);

                //Logic to get the regarding for the entity
                List<EntityReference> Targets = new List<EntityReference>();
                // Used here only to stop early for user-regarding activities. GetTargets reads
                // regardingobjectid again on its own.
                EntityReference Target = null;
                if (postImage.Attributes.Contains("regardingobjectid") && postImage.Attributes["regardingobjectid"] != null)
                {
                    Target = (EntityReference)postImage.Attributes["regardingobjectid"];
                    // An activity regarding a user ends the whole run, so none of its parties are
                    // updated either.
                    if (Target.LogicalName == "systemuser")
                    {
                        if (logger.IsInfoEnabled) logger.Info(string.Format("Exiting plugin as regarding is a User"));
                        return;
                    }
                }

                LogicalName = postImage.LogicalName;
                if (logger.IsInfoEnabled) logger.Info(string.Format("PowerLastActivity: Entity is {0}, message is {1}, and Depth is {2}", LogicalName, context.MessageName, context.Depth));

                //Go through this switch to get the attributes to check for the activity
                switch (LogicalName)
                {
                    // Each case picks the attribute names that GetTargets scans for party lists on
                    // that activity type.
                    case "task":
                        Entities = Task_Entities.Split(',');
                        break;
                    case "phonecall":
                        Entities = Phonecall_Entities.Split(',');
                        break;
                    case "email":
                        Entities = Email_Entities.Split(',');
                        break;
                    case "appointment":
                        Entities = Appointment_Entities.Split(',');
                        break;
                    case "letter":
                        Entities = Letter_Entities.Split(',');
                        break;
                    case "fax":
                        Entities = Fax_Entities.Split(',');
                        break;
                    // The campaign response list is empty, and splitting "" yields one empty name,
                    // so only the regarding record can become a target.
                    case "campaignresponse":
                        Entities = CampaignResponse_Entities.Split(',');
                        break;
                    case "msdyn_workorder":
                        Entities = WorkOrder_Entities.Split(',');
                        break;
                    case "knowledgearticle":
                        Entities = KnowledgeArticle_Entities.Split(',');
                        break;
                    default:
                        // Activity types not listed scan no attributes, matching the empty-list
                        // case above, so only an allowed regarding record is updated.
                        Entities = new string[1] { "" };
                        break;
                }

                //Get Targets by going through details
                Targets = GetTargets(postImage, ref NewValue, ref ActualEntityTime, Entities, service);

                if (Targets != null)
                {
                    if (logger.IsInfoEnabled) logger.Info(string.Format("PowerLastActivity: {0} have been found to updated", Targets.Count));
                    //Go Through all the regardings and update date
                    if (Targets.Count > 0)
                    {
                        // Each target is updated separately. UpdateRegarding logs its own
                        // failures, so one failed target does not stop the rest.
                        foreach (EntityReference entityReference in Targets)
                        {
                            UpdateRegarding(entityReference, NewValue, ActualEntityTime, service, ref logger);
                        }
                    }
                }
                else
                {
                    if (logger.IsInfoEnabled) logger.Info(string.Format("PowerLastActivity: Couldn't find Regarding"));
                }
                if (logger.IsInfoEnabled) logger.Info(string.Format("PowerLastActivity: Exiting Plugin"));
            }
            catch (NoCurrentRegistrationException noCurrentRegistrationException)
            {
                // Registration failures get their own log message. Anything else falls to the
                // general handler below.
                logger.Error("No Current Registration: ", noCurrentRegistrationException);
            }
            catch (Exception exception)
            {
                // Catches failures from retrieving, registration and GetTargets. Because they are
                // logged rather than rethrown, the triggering operation is not rolled back by this
                // plugin.
                logger.Error(exception.Message, exception);
            }
        }

        /// <summary>
        /// Returns the regarding record plus every party found in the listed attributes, in the
        /// order found. The LastActivityValue ref parameter receives the value to write into
        /// pwr_lastactivity. It is the activity's logical name with its first letter upper-cased,
        /// an underscore, then the activityid. For example, a task gives "Task_" followed by the
        /// activity GUID. EntityTimeUpdated receives createdon.
        /// </summary>
        private List<EntityReference> GetTargets(Entity entity, ref string LastActivityValue, ref DateTime EntityTimeUpdated, string[] Details, IOrganizationService Service)
        {
            // The list keeps insertion order, so the regarding record, when valid, comes first.
            List<EntityReference> Targets = new List<EntityReference>();

            try
            {
                //Default 
                if (entity.Attributes.Contains("regardingobjectid"))
                {
                    EntityReference Target = (EntityReference)entity.Attributes["regardingobjectid"];
                    // Only the five entity types accepted by ValidLogicalNames are kept. For
                    // example, a regarding account is left out of the list.
                    if (ValidLogicalNames(Target.LogicalName))
                    {
                        Targets.Add(Target);
                    }
                }

                //Get Activity Logical_Name
                LastActivityValue = entity.LogicalName + "_";

                //Make First Character Logical Name UpperCase
                if (LastActivityValue.Length > 1)
                {
                    // Turns "task_" into "Task_" before the id is appended.
                    LastActivityValue = char.ToUpper(LastActivityValue[0]) + LastActivityValue.Substring(1);
                }

                //Date Time
                if (entity.Attributes.Contains("createdon") && entity.Attributes["createdon"] != null)
                {
                    // When createdon is absent or null, the caller's value is left as it was.
                    EntityTimeUpdated = entity.GetAttributeValue<DateTime>("createdon");
                }

                //Build Unique String value
                if (entity.Attributes.Contains("activityid") && entity.Attributes["activityid"] != null)
                {
                    LastActivityValue = LastActivityValue + entity.Attributes["activityid"].ToString();
                }

                // Loops over every name for the type. Names that are missing from the record, or
                // are not party collections, are skipped by the check below.
                for (int i = 0; i < Details.Length; i++)
                {
                    // Lookups in the lists (regardingobjectid, incidentid ...) hold no parties.
                    if (entity.Attributes.Contains(Details[i]) && entity.Attributes[Details[i]] is EntityCollection)
                    {
                        EntityCollection Regardings = (EntityCollection)entity.Attributes[Details[i]];
                        // Each item is an activity party, and its partyid points at the actual
                        // record.
                        foreach (Entity RegardingEntity in Regardings.Entities)
                        {
                            if (RegardingEntity.Contains("partyid"))
                            {
                                // Parties without a partyid attribute are skipped by the check
                                // above.
                                EntityReference EntityToAdd = (EntityReference)RegardingEntity.Attributes["partyid"];

                                if (ValidLogicalNames(EntityToAdd.LogicalName))
                                {
                                    // Duplicates are matched on Id alone. For example, a contact
                                    // in both to and cc, or one that is also the regarding record,
                                    // is added only once.
                                    EntityReference CheckEntity = Targets.Find(x => x.Id == EntityToAdd.Id);
                                    if (CheckEntity == null)
                                    {
                                        Targets.Add(EntityToAdd);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Passes the failure up to Execute's catch, so no targets are updated for this
                // activity.
                throw exception;
            }

            return Targets;
        }

        /// <summary>
        /// Reads the target's flag, current value and time, then writes the new value and time when
        /// the target is not flagged and the new time is not older.
        /// </summary>
        private void UpdateRegarding(EntityReference RegardingEntity, string NewValue, DateTime EntityTimeUpdated, IOrganizationService Service, ref PluginLogger logger)
        {
            try
            {
                //If the Target is an activity set needed values
                string[] neededValues = null;
                string existLastActivity = "";
                DateTime? existEntityTime = null;
                // An activity pointer also needs activitytypecode, so the matching concrete
                // activity record can be updated too.
                if (RegardingEntity.LogicalName == "activitypointer")
                {
                    //Get the Entity needed
                    neededValues = new string[] { "activitytypecode", "pwr_islastactivity", "pwr_lastactivity", "pwr_lastactivitytime" };
                }
                else
                {
                    neededValues = new string[] { "pwr_islastactivity", "pwr_lastactivity", "pwr_lastactivitytime" };
                }


                int isLastActivityValue = 0;
                // Throws if the record no longer exists. The catch at the end logs this, and the
                // next target is still processed.
                Entity retEntity = Service.Retrieve(RegardingEntity.LogicalName, RegardingEntity.Id, new ColumnSet(neededValues));
                if (retEntity.Attributes.Contains("pwr_islastactivity"))
                {
                    // An unset option set leaves the value at 0, which is treated as not flagged.
                    isLastActivityValue = retEntity.GetAttributeValue<OptionSetValue>("pwr_islastactivity").Value;
                }
                existLastActivity = retEntity.Contains("pwr_lastactivity") ? retEntity.GetAttributeValue<string>("pwr_lastactivity") : "";
                existEntityTime = retEntity.Contains("pwr_lastactivitytime") ? retEntity.GetAttributeValue<DateTime?>("pwr_lastactivitytime") : (DateTime?)null;

                // A target that is itself marked as a last activity (any non-zero value) is never
                // overwritten.
                if (isLastActivityValue == 0)
                {
                    Entity NewEntity = new Entity(retEntity.LogicalName);
                    NewEntity.Id = retEntity.Id;

                    NewEntity.Attributes["pwr_lastactivity"] = NewValue;
                    NewEntity.Attributes["pwr_lastactivitytime"] = EntityTimeUpdated;

                    // Keeps the newest activity. For example, a stored time of 10:00 and a new
                    // time of 09:00 returns with no update. Equal times still overwrite.
                    if (existEntityTime != null)
                        if (EntityTimeUpdated < existEntityTime) return;

                    Service.Update(NewEntity);
                    if (logger.IsInfoEnabled) logger.Info(string.Format("PowerLastActivity: {0} (ID:{1}) recently had {2} at ({3}) now has last activity of {4} at ({5})", RegardingEntity.LogicalName, RegardingEntity.Id, existLastActivity, existEntityTime, NewValue, EntityTimeUpdated));

                    // Only activity pointers have a second record to update, and that record gets
                    // the same value and time.
                    if (RegardingEntity.LogicalName == "activitypointer")
                    {
                        if (retEntity.Attributes.Contains("activitytypecode") && retEntity.Attributes["activitytypecode"] != null)
                        {
                            // activitytypecode holds the activity's entity name; the activity shares the pointer's id.
                            EntityReference ActivityType = new EntityReference((string)retEntity.Attributes["activitytypecode"], retEntity.Id);
                            if (ActivityType != null)
                            {
                                Entity ActivityTypeEntity = new Entity(ActivityType.LogicalName);
                                ActivityTypeEntity.Id = ActivityType.Id;

                                ActivityTypeEntity.Attributes["pwr_lastactivity"] = NewValue;
                                ActivityTypeEntity.Attributes["pwr_lastactivitytime"] = EntityTimeUpdated;

                                Service.Update(ActivityTypeEntity);
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error("Update Regarding Failed: ", exception);
            }
        }

        /// <summary>
        /// Whitelist of entity types that can receive last-activity values, used for both regarding
        /// records and parties.
        /// </summary>
        private bool ValidLogicalNames(string Target)
        {
            bool Returned = false;
            if (Target == "systemuser" || Target == "activitypointer" || Target == "socialaccount" || Target == "uii_socialprofile" || Target == "contact")
            {
                Returned = true;
            }
            return Returned;
        }

        /// <summary>
        /// Comma-separated attribute names that are split in Execute and looked up on the activity
        /// record by GetTargets.
        /// </summary>
        private string Task_Entities
        {
            get
            {
                return "regardingobjectid,ctrc_responseto";
            }
        }
        private string Phonecall_Entities
        {
            get
            {
                return "regardingobjectid,uii_to,uii_from,pwr_campaign_msdyn_outboundcall,pwr_project_incident_incidents,transactioncurrencyid";
            }
        }
        private string Email_Entities
        {
            get
            {
                return "regardingobjectid,to,from,cc,incidentid";
            }
        }
        private string Appointment_Entities
        {
            get
            {
                return "regardingobjectid,requiredattendees,customers,organizer,incidentid";
            }
        }
        private string Letter_Entities
        {
            get
            {
                return "regardingobjectid";
            }
        }
        private string Fax_Entities
        {
            get
            {
                return "regardingobjectid,to,from";
            }
        }
        private string CampaignResponse_Entities
        {
            get
            {
                return "";
            }
        }
        private string WorkOrder_Entities
        {
            get
            {
                return "incidentid,customerid";
            }
        }
        private string KnowledgeArticle_Entities
        {
            get
            {
                return "regardingobjectid";
            }
        }
    }
}
