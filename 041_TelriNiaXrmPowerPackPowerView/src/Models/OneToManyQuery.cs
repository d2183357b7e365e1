/*
 * Runs a tree of asynchronous organization-service queries that follow one-to-many links from a
 * set of parent record ids. Each node asks for its entity's records whose lookup, or activity
 * party for activities, points at the given ids. It turns new rows into ViewItem entries in the
 * dictionary passed to its constructor, and adds filter-type and filter-status items to lists that
 * are passed down the tree. It then starts its children on the dispatcher with only the ids it
 * just added. ExecuteStarting, ExecuteCompleted and ExceptionRaised report each node's run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using TelriNia.Xrm.OrganizationService;


namespace TelriNia.Xrm.PowerPack.PowerView.Models
{
	public class OneToManyQuery : INotifyPropertyChanged
	{
		/// <summary>
		/// Set from the latest response's MoreRecords and cleared at the start of each Execute; no
		/// further pages are fetched here.
		/// </summary>
		private bool _moreRecords = false;
		private string _lookupLogicalName;
		private EntityMeta _entityMeta;
		private List<OneToManyQuery> _children;
		/// <summary>
		/// Keyed by record id; entries are only ever added, and the key check in the callback stops
		/// a record from being converted or expanded twice.
		/// </summary>
		private Dictionary<Guid, ViewItem> _resultSet;
		
		public OneToManyQuery(EntityMeta entityMeta, string lookupLogicalName, Dictionary<Guid, ViewItem> resultSet)
		{
			if (string.IsNullOrWhiteSpace(entityMeta.LogicalName))
			{
				throw new ArgumentNullException("entityName");
			}
			if (resultSet == null)
			{
				throw new ArgumentNullException("resultCollection");
			}
            _entityMeta = entityMeta;
			_children = new List<OneToManyQuery>();
			_lookupLogicalName = lookupLogicalName;
			_resultSet = resultSet;
		}

		#region Properties

		/// <summary>
		/// True if this node or any descendant reported more server records; for example, a
		/// grandchild with a truncated result makes the root report true.
		/// </summary>
		public bool MoreRecords
		{
			get 
			{
				if (_moreRecords)
					return true;

				foreach (var child in _children)
				{
					if (child.MoreRecords)
						return true;
				}
				return false;
			}
		}

		public EntityMeta EntityMeta
		{
			get { return _entityMeta; }
		}

		public List<OneToManyQuery> Children
		{
			get { return _children; }
		}
		#endregion

		#region Events

		public event PropertyChangedEventHandler PropertyChanged;
		public void RaisePropertyChanged(string propertyName)
		{
			// The handler runs later on the UI dispatcher, not on the calling thread.
			if (PropertyChanged != null) Deployment.Current.Dispatcher.BeginInvoke(() => PropertyChanged(this, new PropertyChangedEventArgs(propertyName)));
		}
		#endregion

		#region Class Code
		/// <summary>
		/// Static, so every instance's callback takes the same lock while it changes the filter
		/// lists and the result dictionary.
		/// </summary>
		private static readonly object _executeLocker = new object();
		public void Execute(ObservableCollection<object> parentGuids, ConditionExpression createdOnCondition, ConditionExpression modifiedOnCondition,
			Include include, List<FilterTypeItem> filterTypeList, List<FilterStatusItem> filterStatusList)
		{
			try
			{
				OnExecuteStarting();
				// Cleared before the request so a flag from an earlier run cannot survive into
				// this one.
				_moreRecords = false;
				var query = new QueryExpression
				{
					EntityName = _entityMeta.LogicalName,
					ColumnSet = new ColumnSet
					{
						Columns = new ObservableCollection<string> { _lookupLogicalName, "createdon", "modifiedon" }
					}
				};

				// Newest modifications come first; NoLock asks the server to read without taking
				// locks.
				query.Orders = new ObservableCollection<OrderExpression> { new OrderExpression { AttributeName = "modifiedon", OrderType = OrderType.Descending } };
				query.NoLock = true;

				// The date conditions are ORed, so a record passes if either its created or its
				// modified condition matches.
				var filter = new FilterExpression
				{
					FilterOperator = LogicalOperator.Or,
					Conditions = new ObservableCollection<ConditionExpression>()
				};

				if (createdOnCondition != null) filter.Conditions.Add(createdOnCondition);
				if (modifiedOnCondition != null) filter.Conditions.Add(modifiedOnCondition);

				// Activities are matched through activityparty: the inner join keeps an activity
				// only if one of its parties has a partyid in parentGuids.
				if (_entityMeta.IsActivity)
				{
					query.LinkEntities = new ObservableCollection<LinkEntity>
					{
						new LinkEntity
						{
							JoinOperator = JoinOperator.Inner,
							LinkToEntityName = "activityparty",
							LinkToAttributeName = "activityid",
							LinkFromEntityName = _entityMeta.LogicalName,
							LinkFromAttributeName = "activityid",
							LinkCriteria = new FilterExpression
							{
								Conditions = new ObservableCollection<ConditionExpression>
								{
									new ConditionExpression
								    {
								        AttributeName = "partyid",
										Operator = ConditionOperator.In,
										Values = parentGuids
									}
								}
							}
						}
					};
					// The date filter is attached only when at least one condition was supplied.
					if (filter.Conditions.Count > 0)
					{
						query.Criteria = filter;
					}
				}
				else
				{
					// For other entities only the lookup condition is set as criteria; the date
					// filter built above is not applied in this branch.
					var innerFilter = new FilterExpression
					{
						FilterOperator = LogicalOperator.And,
						Conditions = new ObservableCollection<ConditionExpression>
						{
							new ConditionExpression
							{
								AttributeName = _lookupLogicalName,
								Operator = ConditionOperator.In,
								Values = parentGuids
							}
						}
					};

					query.Criteria = innerFilter;
				}
				

				// Name, detail and status columns are requested only when the metadata configures
				// them, matching what the callback reads.
				if (!string.IsNullOrWhiteSpace(_entityMeta.MappingName)) query.ColumnSet.Columns.Add(_entityMeta.MappingName);
				if (!string.IsNullOrWhiteSpace(_entityMeta.MappingDetail)) query.ColumnSet.Columns.Add(_entityMeta.MappingDetail);
				if (_entityMeta.WithStateCode) query.ColumnSet.Columns.Add("statuscode");

				var srv = ServiceUtility.GetSoapService();

				// The state array carries the service and the run's arguments into the callback,
				// and its order must match the casts that follow.
				srv.BeginRetrieveMultiple(query, ar =>
				{
					try
					{
						var param = (object[])ar.AsyncState;
						var orgSrv = (IOrganizationService)param[0];
						var newCreatedOnCondition = (ConditionExpression)param[1];
						var newModifiedOnCondition = (ConditionExpression)param[2];
						var newInclude = (Include)param[3];
						var newFilterTypes = (List<FilterTypeItem>)param[4];
						var newFilterStatus = (List<FilterStatusItem>)param[5];
                        var resultCollection = orgSrv.EndRetrieveMultiple(ar);
						_moreRecords = resultCollection.MoreRecords;
						if (resultCollection != null)
						{
							if (resultCollection.Entities.Count > 0)
							{
								var newRecordIds = new ObservableCollection<object>();
								lock (_executeLocker)
								{
									// ReSharper disable once PossibleNullReferenceException
									if (newFilterTypes.Count(f => f.EntityMeta.LogicalName.Equals(_entityMeta.LogicalName)) == 0)
									{
										newFilterTypes.Add(
											new FilterTypeItem
											{
												IsSelected = true,
												EntityMeta = _entityMeta
											});
									}
									foreach (var thisRecord in resultCollection.Entities)
									{
										// do not re-add a record that has already been processed.
										if (!_resultSet.ContainsKey(thisRecord.Id))
										{
											var viewItem = new ViewItem
											{
												EntityMeta = _entityMeta,
												ID = thisRecord.Id,

												Name = string.IsNullOrWhiteSpace(_entityMeta.MappingName) ? "" : GetFriendlyValue(thisRecord.GetAttributeValue<object>(_entityMeta.MappingName), _entityMeta.MappingName, thisRecord),
												Detail = string.IsNullOrWhiteSpace(_entityMeta.MappingDetail) ? "" : GetFriendlyValue(thisRecord.GetAttributeValue<object>(_entityMeta.MappingDetail), _entityMeta.MappingDetail, thisRecord),
												Regarding = GetFriendlyValue(thisRecord.GetAttributeValue<object>(_lookupLogicalName), _lookupLogicalName, thisRecord),

												Status = _entityMeta.WithStateCode ? GetFriendlyValue(thisRecord.GetAttributeValue<object>("statuscode"), "statuscode", thisRecord) : "",
												ModifiedOn = GetFriendlyValue(thisRecord.GetAttributeValue<DateTime>("modifiedon"), "modifiedon", thisRecord),
												ModifiedOnDate = thisRecord.GetAttributeValue<DateTime>("modifiedon"),

												CreatedOn = GetFriendlyValue(thisRecord.GetAttributeValue<DateTime>("createdon"), "createdon", thisRecord),
												CreatedOnDate = thisRecord.GetAttributeValue<DateTime>("createdon"),
											};

											// One selected FilterStatusItem is kept per distinct
											// status text; entities without a state code all
											// contribute the empty string.
											if (newFilterStatus.Count(f => f.Status.Equals(viewItem.Status)) == 0)
											{
												newFilterStatus.Add(
													new FilterStatusItem
													{
														IsSelected = true,
														Status = viewItem.Status
													});
											}

											// Only ids new to the result set are collected, so
											// children never expand a record reached earlier,
											// which also stops cycles between entities.
											newRecordIds.Add(thisRecord.Id);
											_resultSet.Add(viewItem.ID, viewItem);
										}
									}
								}
								if (newRecordIds.Count > 0)
								{
									// Children are started from the dispatcher, and each child
									// sends its own asynchronous request with the same shared
									// filter lists.
									Deployment.Current.Dispatcher.BeginInvoke(() => 
                                    {
									    foreach (var child in _children)
									    {
											// Non-activity children always run; activity children
											// run only when include is RelatedChildRecords.
											if (newInclude == Include.RelatedChildRecords || !child.EntityMeta.IsActivity)
											{
												child.Execute(newRecordIds, newCreatedOnCondition, newModifiedOnCondition, newInclude, newFilterTypes, newFilterStatus);
											}
									    }
                                    });
								}
							}
						}
					}
					catch (Exception ex)
					{
						OnExceptionRaised(ex);
					}
					finally
					{
						// Raised once per request, whether the callback succeeded or failed.
						OnExecuteCompleted();
					}
				}, new object[] { srv, createdOnCondition, modifiedOnCondition, include, filterTypeList, filterStatusList });
			}
			catch (Exception ex)
			{
				// If the request could not be built or sent, completion is raised before the
				// exception, which is the reverse of the callback path.
				OnExecuteCompleted();
				OnExceptionRaised(ex);
			}
		}

		/// <summary>
		/// Returns null for a null value. Otherwise it prefers the server's formatted value, then a
		/// plain conversion, then type-specific handling; for example, an OptionSetValue of 3 with
		/// no formatted entry gives "3".
		/// </summary>
		private string GetFriendlyValue(object value, string attributeName, Entity entity)
		{
			string friendlyValue = null;

			if (value != null)
			{
				// attempts to supplement real world testing results
				var formatValue = entity.FormattedValues.Where(v => v.Key == attributeName).FirstOrDefault();
				if (formatValue != null)
				{
					friendlyValue = formatValue.Value;
				}

				if (friendlyValue == null)
				{
					// Any value whose type code is not Object, such as string, number or DateTime,
					// is turned to text with Convert.ToString.
					if (Convert.GetTypeCode(value) != TypeCode.Object)
					{
						friendlyValue = Convert.ToString(value);
					}
					else
					{
						var objectType = value.GetType();
						if (objectType == typeof(EntityReference))
						{
							// A lookup shows the referenced record's name, not its id.
							friendlyValue = ((EntityReference)value).Name;
						}
						else if (objectType == typeof(Money))
						{
							friendlyValue = Convert.ToString(((Money)value).Value);
						}
						else if (objectType == typeof(OptionSetValue))
						{
							friendlyValue = Convert.ToString(((OptionSetValue)value).Value);
						}
						else
						{
							friendlyValue = value.ToString();
						}
					}
				}
			}
			return friendlyValue;
		} 
		#endregion

		#region Events

		public event EventHandler ExecuteStarting;
		private void OnExecuteStarting()
		{
			if (ExecuteStarting != null)
			{
				// Handlers run synchronously on the caller's thread, which is the UI thread when a
				// child is started from the dispatcher.
				ExecuteStarting(this, new EventArgs());
			}
		}

		public event EventHandler ExecuteCompleted;
		private void OnExecuteCompleted()
		{
			if (ExecuteCompleted != null)
			{
				// When raised from the request callback, handlers run on the service's callback
				// thread rather than the UI thread.
				ExecuteCompleted(this, new EventArgs());
			}
		}

		public event EventHandler<OneToManyQueryExceptionEventArgs> ExceptionRaised;
		private void OnExceptionRaised(Exception ex)
		{
			if (ExceptionRaised != null)
			{
				ExceptionRaised(this, new OneToManyQueryExceptionEventArgs(ex));
			}
		}
		#endregion
	}
}
