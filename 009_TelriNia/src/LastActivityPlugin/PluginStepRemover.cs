using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.LastActivity.Extensions;

namespace LastActivityPlugin
{
	//Removes the steps of the Extension
	internal class PluginStepRemover
	{
		private IPluginExecutionContext context;
		private IOrganizationService crmService;
		private EntityReference entityReference = new EntityReference();
		private Entity entity = new Entity();
		private string assemblyName = "TelriNia.Xrm.PowerPack.LastActivity.Extensions";

		/// <summary>
		/// constructor
		/// </summary>
		/// <param name="_context"></param>
		/// <param name="_crmService"></param>
		public PluginStepRemover(IPluginExecutionContext _context, IOrganizationService _crmService)
		{
			context = _context;
			crmService = _crmService;
		}

		/// <summary>
		/// This will remove the steps registered for a specified entity type
		/// </summary>
		/// <param name="entityLogicalName"></param>
		public void RemoveStepsForEntity(string entityLogicalName)
		{
			try
			{
				// This must match the message list used in EnsureStepsRegistered so that removal
				// covers every step that was registered.
				List<string> _eventOps = entityLogicalName == "telrinia_config"
					? new List<string>() { "RetrieveMultipleFromReadReplica", "RetrieveMultiple" }
					: new List<string>() { "RetrieveMultiple" };

				UtilFunctions.RemoveSteps(crmService, assemblyName, entityLogicalName, _eventOps);
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}
	}
}
