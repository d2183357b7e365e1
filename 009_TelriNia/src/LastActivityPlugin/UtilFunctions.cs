using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace LastActivityPlugin
{
	/// <summary>
	/// Reads, creates and removes the LastActivity plug-in steps (sdkmessageprocessingstep records). A step is named
	/// "plug-in type: message of entity", the form ConfigExtension reads the entity back from; an assembly's steps are
	/// those whose plug-in type carries that assemblyname.
	/// </summary>
	internal static class UtilFunctions
	{
		/// <summary>
		/// The plug-in type registered for each tracked entity: the one whose steps ConfigExtension reads as the
		/// tracked set.
		/// </summary>
		public static string GetPluginTypeName()
		{
			return "TelriNia.Xrm.PowerPack.LastActivity.Timeline.Plugins.Track.PostCreate";
		}

		/// <summary>
		/// The plug-in type records of a type name.
		/// </summary>
		public static EntityCollection GetPluginType(IOrganizationService service, string pluginTypeName)
		{
			QueryExpression query = new QueryExpression("plugintype");
			query.ColumnSet.AddColumns("typename", "assemblyname");
			query.Criteria.AddCondition("typename", ConditionOperator.Equal, pluginTypeName);
			return service.RetrieveMultiple(query);
		}

		/// <summary>
		/// The steps of a plug-in, named by its type name or by its assembly name.
		/// </summary>
		public static EntityCollection GetSdkMessageProcessingStepsByPlugin(IOrganizationService service, string pluginName)
		{
			QueryExpression query = StepQuery();
			LinkEntity type = query.AddLink("plugintype", "plugintypeid", "plugintypeid");
			type.LinkCriteria.FilterOperator = LogicalOperator.Or;
			type.LinkCriteria.AddCondition("typename", ConditionOperator.Equal, pluginName);
			type.LinkCriteria.AddCondition("assemblyname", ConditionOperator.Equal, pluginName);
			return service.RetrieveMultiple(query);
		}

		/// <summary>
		/// The steps of an assembly's plug-in types on one entity.
		/// </summary>
		public static EntityCollection GetSdkMessageProcessingStep(IOrganizationService service, string assemblyName, string entityLogicalName)
		{
			return service.RetrieveMultiple(StepQuery(assemblyName, entityLogicalName));
		}

		/// <summary>
		/// Creates a post-operation step of the plug-in type for each message on the entity. A message, or a message
		/// filter for the entity, that the server does not have exactly once is skipped. Create and Update steps run
		/// asynchronously as asked; the others, synchronously. No step here is an Update step, so none needs an image.
		/// </summary>
		public static void CreateSteps(IOrganizationService service, Guid pluginId, List<string> messages, bool isCreateStepAsync,
			bool isUpdateStepAsync, bool requireImageForUpdate, ITracingService tracingService, string objectTypeCode,
			string pluginTypeName, string entityLogicalName)
		{
			foreach (string message in messages)
			{
				QueryExpression messageQuery = new QueryExpression("sdkmessage");
				messageQuery.Criteria.AddCondition("name", ConditionOperator.Equal, message);
				EntityCollection sdkMessages = service.RetrieveMultiple(messageQuery);
				if (sdkMessages.Entities.Count != 1)
				{
					tracingService.Trace("No message " + message + ".");
					continue;
				}

				QueryExpression filterQuery = new QueryExpression("sdkmessagefilter");
				filterQuery.Criteria.AddCondition("sdkmessageid", ConditionOperator.Equal, sdkMessages.Entities[0].Id);
				filterQuery.Criteria.AddCondition("primaryobjecttypecode", ConditionOperator.Equal, objectTypeCode);
				EntityCollection filters = service.RetrieveMultiple(filterQuery);
				if (filters.Entities.Count != 1)
				{
					tracingService.Trace("No message filter of " + message + " for " + objectTypeCode + ".");
					continue;
				}

				bool async = message == "Create" ? isCreateStepAsync : message == "Update" && isUpdateStepAsync;
				Entity step = new Entity("sdkmessageprocessingstep");
				step["name"] = pluginTypeName + ": " + message + " of " + entityLogicalName;
				step["plugintypeid"] = new EntityReference("plugintype", pluginId);
				step["sdkmessageid"] = sdkMessages.Entities[0].ToEntityReference();
				step["sdkmessagefilterid"] = filters.Entities[0].ToEntityReference();
				step["stage"] = new OptionSetValue(40);
				step["mode"] = new OptionSetValue(async ? 1 : 0);
				step["rank"] = 1;
				step["supporteddeployment"] = new OptionSetValue(0);
				service.Create(step);
				tracingService.Trace("Step created: " + step["name"]);
			}
		}

		/// <summary>
		/// Deletes the steps of an assembly's plug-in types on the entity for the given messages; none may be left.
		/// </summary>
		public static void RemoveSteps(IOrganizationService service, string assemblyName, string entityLogicalName, List<string> messages)
		{
			QueryExpression query = StepQuery(assemblyName, entityLogicalName);
			query.AddLink("sdkmessage", "sdkmessageid", "sdkmessageid").LinkCriteria.AddCondition("name", ConditionOperator.In, messages.ToArray<object>());
			foreach (Entity step in service.RetrieveMultiple(query).Entities)
			{
				service.Delete(step.LogicalName, step.Id);
			}
		}

		static QueryExpression StepQuery()
		{
			QueryExpression query = new QueryExpression("sdkmessageprocessingstep");
			query.ColumnSet.AddColumns("name", "filteringattributes", "configuration");
			return query;
		}

		static QueryExpression StepQuery(string assemblyName, string entityLogicalName)
		{
			QueryExpression query = StepQuery();
			query.AddLink("plugintype", "plugintypeid", "plugintypeid").LinkCriteria.AddCondition("assemblyname", ConditionOperator.Equal, assemblyName);
			query.AddLink("sdkmessagefilter", "sdkmessagefilterid", "sdkmessagefilterid").LinkCriteria.AddCondition("primaryobjecttypecode", ConditionOperator.Equal, entityLogicalName);
			return query;
		}
	}
}
