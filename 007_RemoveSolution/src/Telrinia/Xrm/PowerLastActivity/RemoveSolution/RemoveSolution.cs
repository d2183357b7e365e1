/*
 * Stops the deletion of an unmanaged solution whose unique name starts with "PA" when that
 * solution's history says so. Execute reads the pre-deletion snapshot of the solution, then
 * queries solutionhistory by its unique name as the calling user. The first row with comments "1"
 * decides: if its msdyn_result is "2" the delete goes ahead, and otherwise an exception cancels
 * it.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System.Net;
namespace Telrinia.Xrm.PowerLastActivity.RemoveSolution
{
	public class RemoveSolution : IPlugin
	{
		public RemoveSolution()
		{
		}

		public void Execute(IServiceProvider serviceProvider)
		{
			IPluginExecutionContext pluginExecutionContext = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
			ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
			IOrganizationServiceFactory organizationServiceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
			IOrganizationService organizationService = organizationServiceFactory.CreateOrganizationService(new Guid?(pluginExecutionContext.UserId));
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			// The plugin does nothing unless the step supplies a pre-image named "solutioncheck"
			// and the message is Delete.
			if (pluginExecutionContext.PreEntityImages.Contains("solutioncheck") && pluginExecutionContext.PreEntityImages["solutioncheck"] != null && pluginExecutionContext.MessageName == "Delete")
			{
				Entity entity = pluginExecutionContext.PreEntityImages["solutioncheck"];
				if (!entity.Contains("ismanaged") || !entity.Contains("uniquename"))
				{
					return;
				}
				// A boolean ismanaged prints as "False". Trim applies only to the prefix test, so
				// the query below uses the untrimmed name.
				if ((entity["ismanaged"]).ToString() == "False" && ((entity["uniquename"]).ToString().Trim().StartsWith("PA")))
				{
					try
					{
						QueryExpression queryExpression = new QueryExpression("solutionhistory");
						queryExpression.ColumnSet.AddColumns(new string[]
						{
							"msdyn_action",
							"comments",
							"msdyn_result"
						});
						// Only the history rows of the solution being deleted are read; the first
						// with comments "1" decides, in whatever order the server returns.
						queryExpression.Criteria.AddCondition("msdyn_name", ConditionOperator.Equal, (entity["uniquename"]).ToString());
						EntityCollection entityCollection = organizationService.RetrieveMultiple(queryExpression);
						// If there are no rows, or none has comments "1", the loop ends and the
						// delete proceeds.
						if (entityCollection.Entities.Count > 0)
						{
							foreach (Entity historyRow in entityCollection.Entities)
							{
								// A row without comments or msdyn_result reads them as "".
								string comments = historyRow.Contains("comments") ? historyRow.Attributes["comments"].ToString() : "";
								string result = historyRow.Contains("msdyn_result") ? historyRow.Attributes["msdyn_result"].ToString() : "";
								if (comments == "1")
								{
									if (result != "2")
									{
										// This throw is inside the try, so the catch re-throws it
										// as "PA Plugin Error:Managed version of solution is
										// required for use."
										throw new InvalidPluginExecutionException("Managed version of solution is required for use.");
									}
									return;
								}
							}
						}
					}
					catch (Exception ex)
					{
						// Every failure, the query's included, is traced in full and then
						// re-thrown with only its message, which cancels the delete.
						tracingService.Trace(string.Format("PA Plugin Error:{0}", ex.ToString()), new object[0]);
						throw new InvalidPluginExecutionException("PA Plugin Error:" + ex.Message);
					}
				}
			}
		}
	}
}
