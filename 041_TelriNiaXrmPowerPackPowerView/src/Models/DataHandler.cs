/*
 * Builds and runs a tree of one-to-many queries that gather records related to a root record. Load
 * fetches a stored configuration XML for an entity and parses its entity, activity and
 * activity-party definitions into EntityMeta objects. It then turns them into OneToManyQuery
 * objects, keeping only those whose read privilege appears in the supplied privilege ids, such as
 * the list RetrieveUserPrivilegesCompleted delivers. Retrieve then executes the top-level queries
 * against the root id. A shared counter of running queries raises RetrieveCompleted when it falls
 * back to zero. Service callbacks arrive off the UI thread, so their results are handed to the
 * Silverlight dispatcher before events are raised.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using TelriNia.Xrm.PowerPack.PowerView.Models;
using TelriNia.Xrm.OrganizationService;
using System.Xml.Linq;

namespace TelriNia.Xrm.PowerPack.PowerView.Models
{
    public class DataHandler
    {
        public const string DEFAULT_IMAGE_URL = "/TelriNia.Xrm.PowerPack.PowerView;component/Images/icon.png";
        /// <summary>
        /// Stores references rather than copies. Queries built from the configuration are appended
        /// to the caller's list, and every query writes into the same result dictionary.
        /// </summary>
        public DataHandler(List<OneToManyQuery> oneToManyQueryList, Dictionary<Guid, ViewItem> resultSet)
        {
            queries = oneToManyQueryList;
            this.resultSet = resultSet;
        }

        public event ViewModelMessageEventHandler ViewModelMessage;

        /// <summary>
        /// With no subscriber attached, the message is dropped.
        /// </summary>
        public void RaiseViewModelMessage(ViewModelMessageLevel level, string message)
        {
            if (ViewModelMessage != null)
                ViewModelMessage(this, new ViewModelMessageEventArgs(level, message));
        }

        /// <summary>
        /// Only starts an asynchronous fetch. LoadCompleted signals that the query list has been
        /// filled, whether or not parsing succeeded.
        /// </summary>
        public void Load(string entityName, List<Guid> userPrivileges)
        {
            LoadConfiguration(entityName, userPrivileges);
        }

        /// <summary>
        /// The two date ranges become optional condition expressions shared by every top-level
        /// query. The counter is reset before any query runs, so the starting and completed
        /// handlers count only this run.
        /// </summary>
        public void Retrieve(Guid rootId, DateRange selectedCreatedOn, DateRange selectedModifiedOn, Include selectedInclude, List<FilterTypeItem> filterTypeList, List<FilterStatusItem> filterStatusList)
        {
            var createdOnCondition = CreateDateCondition("createdon", selectedCreatedOn);
            var modifiedOnCondition = CreateDateCondition("modifiedon", selectedModifiedOn);
            pendingQueryCount = 0;

            // The root id is the only parent key for the top-level queries. The queries receive
            // this collection as their set of parent ids.
            ObservableCollection<object> IDs = new ObservableCollection<object>() { rootId};
            foreach (OneToManyQuery query in queries)
            {
                // Each query raises ExecuteStarting and ExecuteCompleted through the handlers
                // attached in AttachQueryHandlers. That keeps pendingQueryCount above zero until
                // every query in the tree has finished.
                query.Execute(IDs,createdOnCondition, modifiedOnCondition, selectedInclude, filterTypeList, filterStatusList);
            }
        }

        public void RetrieveUserPrivileges(Guid userId)
        {
            try
            {
                // The message is sent as a generic OrganizationRequest by name, with the user id
                // as its only parameter.
                OrganizationRequest orgRq = new OrganizationRequest() { RequestName = "RetrieveUserPrivileges" };
                orgRq["UserId"] = userId;

                IOrganizationService svc = ServiceUtility.GetSoapService();

                // The service instance is passed as the async state, so the callback can call
                // EndExecute on the same object.
                svc.BeginExecute(orgRq, new AsyncCallback(RetrieveUserPrivilegesCallback), svc);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        public event EventHandler LoadCompleted;
        public event EventHandler RetrieveCompleted;
        public event EventHandler<RetrieveUserPrivilegesEventArgs> RetrieveUserPrivilegesCompleted;

        void OnQueryExecuteStarting(object sender, EventArgs e)
        {
            // Incremented atomically because queries may report from different threads.
            Interlocked.Increment(ref pendingQueryCount);
        }
        void OnQueryExecuteCompleted(object sender, EventArgs e)
        {
            Interlocked.Decrement(ref pendingQueryCount);

            // RetrieveCompleted fires when the count reaches zero. For example, starts for queries
            // A and B give 2, A completing gives 1, and B completing gives 0 and raises the event.
            if (pendingQueryCount == 0)
                OnRetrieveCompleted();
        }
        void OnQueryExceptionRaised(object sender, OneToManyQueryExceptionEventArgs e)
        {
            OneToManyQuery query = (OneToManyQuery)sender;
            // Reports the failing child by display name but does not decrement the counter; that
            // is left to ExecuteCompleted.
            RaiseViewModelMessage(ViewModelMessageLevel.Error, "An error occurred retrieving child " + query.EntityMeta.DisplayName + ": " + ServiceUtility.ConvertToString(e.Exception));
        }
        /// <summary>
        /// Runs on the thread that completes the service call. Both the success path and the
        /// failure path marshal to the dispatcher, and both end by raising
        /// RetrieveUserPrivilegesCompleted.
        /// </summary>
        void RetrieveUserPrivilegesCallback(IAsyncResult asyncResult)
        {
            try
            {
                List<Guid> privilegeIds = new List<Guid>();
                OrganizationResponse response = (asyncResult.AsyncState as IOrganizationService).EndExecute(asyncResult);
                // The response's Privileges entry is cast to a collection of RolePrivilege. Only
                // each PrivilegeId is kept, and these are later matched against
                // EntityMeta.PrivilegeReadId.
                ObservableCollection<RolePrivilege> privileges = (ObservableCollection<RolePrivilege>)response["Privileges"];
                if (privileges.Count > 0)
                    privilegeIds = privileges.Select(privilege => privilege.PrivilegeId).ToList();
                else
                    RaiseViewModelMessage(ViewModelMessageLevel.NonFatalError, "The current inquiry defined for the entity does not allow you read access to any relationships. The View may be empty because you do not have permission to view related entity instances.");

                Deployment.Current.Dispatcher.BeginInvoke(() => OnRetrieveUserPrivilegesCompleted(privilegeIds));
            }
            catch (Exception ex)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    HandleException(ex);
                    // Subscribers still get a completion, with an empty privilege list, so a flow
                    // waiting on it is not left hanging.
                    OnRetrieveUserPrivilegesCompleted(new List<Guid>());
                });
            }
        }
        void LoadConfiguration(string entityName, List<Guid> privilegeIds)
        {
            try
            {
                RaiseViewModelMessage(ViewModelMessageLevel.Information, "Retrieving root entity definition");

                // Looks up the record of logical type entity whose name is the entity name
                // prefixed with power_settings, asking only for its configurationxml column.
                QueryByAttribute query = new QueryByAttribute()
                {
                    EntityName = "entity",
                    ColumnSet = new ColumnSet() { Columns = new ObservableCollection<string>() { "configurationxml" } },
                    Attributes = new ObservableCollection<string> { "name" },
                    Values = new ObservableCollection<object>() { "power_settings" + entityName }
                };

                IOrganizationService svc = ServiceUtility.GetSoapService();

                // The state array order (service first, privilege ids second) must match the
                // indexes read in RetrieveConfigurationCallback.
                svc.BeginRetrieveMultiple(query, new AsyncCallback(RetrieveConfigurationCallback), new object[] { svc, privilegeIds });
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }
        void RetrieveConfigurationCallback(IAsyncResult asyncResult)
        {
            try
            {
                object[] state = asyncResult.AsyncState as object[];
                IOrganizationService svc = state[0] as IOrganizationService;
                // EndRetrieveMultiple is called here on the callback thread. Its exceptions reach
                // the outer catch, which reports them without raising LoadCompleted.
                EntityCollection response = svc.EndRetrieveMultiple(asyncResult);
                List<Guid> privilegeIds = state[1] as List<Guid>;
                
                // Parsing touches the shared query list and raises events, so it is wrapped to run
                // on the dispatcher thread.
                Action processResponse = delegate
                {
                    if (response != null)
                    {
                        if (response.Entities.Count > 0)
                        {
                            try
                            {
                                // Only the first matching record is used if more than one comes
                                // back.
                                ParseConfiguration(response.Entities[0].GetAttributeValue<string>("configurationxml"), privilegeIds);
                            }
                            catch (Exception ex)
                            {
                                // A parse failure part-way leaves any queries already added in the
                                // list. LoadCompleted is raised before the error message.
                                OnLoadCompleted();
                                HandleException(ex);
                            }
                        }
                        else
                        {
                            OnLoadCompleted();
                            RaiseViewModelMessage(ViewModelMessageLevel.NonFatalError, "Could not retrieve view metadata. Please check the view configuration. The entity may not have a corresponding view.");
                        }
                    }
                };

                Deployment.Current.Dispatcher.BeginInvoke(processResponse);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }
        void ParseConfiguration(string configurationXml, List<Guid> privilegeIds)
        {
            // An empty configuration raises LoadCompleted, as the no-record case in
            // RetrieveConfigurationCallback does.
            if (string.IsNullOrWhiteSpace(configurationXml))
            {
                OnLoadCompleted();
                RaiseViewModelMessage(ViewModelMessageLevel.NonFatalError, "Current entity has no relationships so no configuration xml exists for that entity.");
                return;
            }

            // The entity, activity and activity-party sections are all keyed into this one
            // dictionary by logical name. Dictionary.Add throws on a repeated name, which the
            // caller catches as a parse failure.
            var entityMetas = new Dictionary<string, EntityMeta>();
            var activities = new List<EntityMeta>();
            var activityParties = new List<EntityMeta>();
            var editableEntities = new List<string>();

            XDocument document = XDocument.Parse(configurationXml);
            // Each section is optional, but inside one every listed attribute is required. A
            // missing attribute fails on Value, and a badly formatted code or privilegereadid
            // fails in int.Parse or Guid.Parse.
            XElement entitiesElement = document.Root.Element("entities");
            if (entitiesElement != null)
                foreach (XElement element in entitiesElement.Elements())
                {
                    EntityMeta entityMeta = new EntityMeta()
                    {
                        LogicalName = element.Attribute("logicalname").Value,
                        DisplayName = element.Attribute("displayname").Value,
                        ObjectTypeCode = int.Parse(element.Attribute("code").Value),
                        MappingName = element.Attribute("mappingname").Value,
                        MappingDetail = element.Attribute("mappingdetail").Value,
                        ImageUrl = element.Attribute("imageurl").Value,
                        PrivilegeReadId = Guid.Parse(element.Attribute("privilegereadid").Value),
                        IsActivity = false,
                        WithStateCode = element.Attribute("staterequired").Value.Equals("1")
                    };
                    entityMetas.Add(entityMeta.LogicalName, entityMeta);

                    // Logical names marked editable later get activity child queries in
                    // BuildRelationshipQueries.
                    if (element.Attribute("canbeedited").Value.Equals("1"))
                        editableEntities.Add(entityMeta.LogicalName);
                }

            XElement activitiesElement = document.Root.Element("activities");
            if (activitiesElement != null)
                foreach (XElement element in activitiesElement.Elements())
                {
                    EntityMeta entityMeta = new EntityMeta()
                    {
                        LogicalName = element.Attribute("logicalname").Value,
                        DisplayName = element.Attribute("displayname").Value,
                        ObjectTypeCode = int.Parse(element.Attribute("code").Value),
                        MappingName = element.Attribute("mappingname").Value,
                        MappingDetail = element.Attribute("mappingdetail").Value,
                        ImageUrl = element.Attribute("imageurl").Value,
                        PrivilegeReadId = Guid.Parse(element.Attribute("privilegereadid").Value),
                        IsActivity = true,
                        WithStateCode = true
                    };
                    entityMetas.Add(entityMeta.LogicalName, entityMeta);
                    activities.Add(entityMeta);
                }

            XElement activityPartiesElement = document.Root.Element("activityparties");
            if (activityPartiesElement != null)
                foreach (XElement element in activityPartiesElement.Elements())
                {
                    EntityMeta entityMeta = new EntityMeta()
                    {
                        LogicalName = element.Attribute("logicalname").Value,
                        DisplayName = element.Attribute("displayname").Value,
                        ObjectTypeCode = int.Parse(element.Attribute("code").Value),
                        MappingName = element.Attribute("mappingname").Value,
                        MappingDetail = element.Attribute("mappingdetail").Value,
                        ImageUrl = element.Attribute("imageurl").Value,
                        PrivilegeReadId = Guid.Parse(element.Attribute("privilegereadid").Value),
                        IsActivity = false,
                        WithStateCode = false
                    };
                    entityMetas.Add(entityMeta.LogicalName, entityMeta);
                    activityParties.Add(entityMeta);
                }

            // Relationships are built before the flat activity and party queries, so relationship
            // queries come first in the list.
            BuildRelationshipQueries(document.Root.Element("relationships"), queries, privilegeIds, entityMetas, activities, editableEntities);

            // Unlike the optional sections, these two root attributes must be present.
            if (document.Root.Attribute("dopostactivityrelationships").Value.Equals("1"))
                foreach (EntityMeta activity in activities)
                    if (privilegeIds.Contains(activity.PrivilegeReadId))
                    {
                        // Top-level activity queries link to the root through regardingobjectid.
                        // Activity-party queries below link through partyid.
                        var query = new OneToManyQuery(activity, "regardingobjectid", resultSet);
                        queries.Add(query);
                        AttachQueryHandlers(query);
                    }

            if (document.Root.Attribute("doactivitypartyrelationships").Value.Equals("1"))
                foreach (EntityMeta activityParty in activityParties)
                    if (privilegeIds.Contains(activityParty.PrivilegeReadId))
                    {
                        var query = new OneToManyQuery(activityParty, "partyid", resultSet);
                        queries.Add(query);
                        AttachQueryHandlers(query);
                    }

            // LoadCompleted is raised only after every query has been added and wired, so
            // listeners see the full list; on a parse failure the caller raises it.
            OnLoadCompleted();
        }

        /// <summary>
        /// Recursive: each relationship element becomes a query in targetQueries, and its nested
        /// relationships element becomes that query's Children. A typename absent from entityMetas,
        /// or one whose read privilege is missing, is skipped together with its whole nested
        /// subtree.
        /// </summary>
        void BuildRelationshipQueries(XElement relationshipsElement, List<OneToManyQuery> targetQueries, List<Guid> privilegeIds, Dictionary<string, EntityMeta> entityMetas, List<EntityMeta> activities, List<string> editableEntities)
        {
            if (relationshipsElement != null)
                foreach (XElement relationship in relationshipsElement.Elements())
                {
                    string typeName = relationship.Attribute("typename").Value;
                    if (entityMetas.ContainsKey(typeName))
                    {
                        var entityMeta = entityMetas[typeName];
                        if (privilegeIds.Contains(entityMeta.PrivilegeReadId))
                        {
                            var relationshipQuery = new OneToManyQuery(entityMeta, relationship.Attribute("refattributename").Value, resultSet);
                            AttachQueryHandlers(relationshipQuery);
                            targetQueries.Add(relationshipQuery);
                            // Recursion stops when a relationship has no nested relationships
                            // element, since the null check at the top then skips the loop.
                            BuildRelationshipQueries(relationship.Element("relationships"), relationshipQuery.Children, privilegeIds, entityMetas, activities, editableEntities);

                            // A permitted editable entity gets one child query per permitted
                            // activity, linked by regardingobjectid. These are added after its
                            // nested relationship children.
                            if (editableEntities.Contains(typeName))
                                foreach (EntityMeta activity in activities)
                                    if (privilegeIds.Contains(activity.PrivilegeReadId))
                                    {
                                        var activityQuery = new OneToManyQuery(activity, "regardingobjectid", resultSet);
                                        relationshipQuery.Children.Add(activityQuery);
                                        AttachQueryHandlers(activityQuery);
                                    }
                        }
                    }
                }
        }
        /// <summary>
        /// Maps a DateRange to a condition on the given date attribute. For example, Last90Days
        /// gives LastXDays with the value 90, and Last6Months gives LastXMonths with 6. Yesterday
        /// and Today need no value. Any other DateRange leaves the result null, and that null is
        /// passed on to the queries.
        /// </summary>
        ConditionExpression CreateDateCondition(string attributeName, DateRange dateRange)
        {
            ConditionExpression condition = null;

            switch (dateRange)
            {
                case DateRange.Last12Months:

                    condition = new ConditionExpression()
                    {
                        AttributeName = attributeName,
                        Operator = ConditionOperator.LastXMonths,
                        Values = new ObservableCollection<object>() { 12}
                    };
                    break;


                case DateRange.Last6Months:

                    condition = new ConditionExpression()
                    {
                        AttributeName = attributeName,
                        Operator = ConditionOperator.LastXMonths,
                        Values = new ObservableCollection<object>() { 6 }
                    };
                    break;
                case DateRange.Last90Days:

                    condition = new ConditionExpression()
                    {
                        AttributeName = attributeName,
                        Operator = ConditionOperator.LastXDays,
                        Values = new ObservableCollection<object>() { 90 }
                    };
                    break;
                case DateRange.Last30Days:

                    condition = new ConditionExpression()
                    {
                        AttributeName = attributeName,
                        Operator = ConditionOperator.LastXDays,
                        Values = new ObservableCollection<object>() { 30 }
                    };
                    break;
                case DateRange.Last7Days:

                    condition = new ConditionExpression()
                    {
                        AttributeName = attributeName,
                        Operator = ConditionOperator.LastXDays,
                        Values = new ObservableCollection<object>() { 7 }
                    };
                    break;
                case DateRange.Yesterday:

                    condition = new ConditionExpression()
                    {
                        AttributeName = attributeName,
                        Operator = ConditionOperator.Yesterday
                    };
                    break;
                case DateRange.Today:

                    condition = new ConditionExpression()
                    {
                        AttributeName = attributeName,
                        Operator = ConditionOperator.Today
                    };
                    break;
            }
            return condition;
        }
        /// <summary>
        /// Every query built during parsing, nested or top-level, is wired through here so it
        /// counts toward pendingQueryCount and reports its errors.
        /// </summary>
        void AttachQueryHandlers(OneToManyQuery query)
        {
            query.ExecuteStarting += new EventHandler(OnQueryExecuteStarting);
            query.ExecuteCompleted += new EventHandler(OnQueryExecuteCompleted);
            query.ExceptionRaised += new EventHandler<OneToManyQueryExceptionEventArgs>(OnQueryExceptionRaised);
        }
        void OnLoadCompleted()
        {
            if (LoadCompleted != null)
                LoadCompleted(this, new EventArgs());
        }
        void OnRetrieveCompleted()
        {
            if (RetrieveCompleted != null)
                RetrieveCompleted(this, new EventArgs());
        }
        void OnRetrieveUserPrivilegesCompleted(List<Guid> privilegeIds)
        {
            if (RetrieveUserPrivilegesCompleted != null)
                RetrieveUserPrivilegesCompleted(this, new RetrieveUserPrivilegesEventArgs(privilegeIds));
        }
        /// <summary>
        /// Errors are reported as Error-level messages and not rethrown.
        /// </summary>
        void HandleException(Exception exception)
        {
            RaiseViewModelMessage(ViewModelMessageLevel.Error, ServiceUtility.ConvertToString(exception));
        }
        /// <summary>
        /// Number of queries that have signalled a start but not yet a completion in the current
        /// Retrieve run. It is changed only through Interlocked.
        /// </summary>
        int pendingQueryCount;
        /// <summary>
        /// Top-level queries only; nested queries live in each query's Children.
        /// </summary>
        List<OneToManyQuery> queries;
        Dictionary<Guid, ViewItem> resultSet;
    }
}
