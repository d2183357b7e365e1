/*
 * Keeps plugin step registrations in line with a list of entity types. SynchronizeSteps reads that
 * list as JSON from the description of a plugintype record named "TelriNia"; if no such record has
 * a description, it creates one holding a built-in default list. It then compares the list against
 * the steps the extension assembly already has, and calls EnsureStepsRegistered for each entity
 * that has no step. That method looks up steps for a single entity and, when there are none,
 * registers them against the one matching plugin type through UtilFunctions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using System.ServiceModel;
using System.Runtime;
using System.Runtime.Serialization.Json;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Extensions;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.WebServiceClient;
using TelriNia.Xrm.PowerPack.LastActivity.Extensions;

namespace LastActivityPlugin
{
	internal class PluginStepSynchronizer
	{
		private IPluginExecutionContext context;
		private IOrganizationService crmService;
		private ITracingService tracingService;

		private Guid pluginTypeId;
		/// <summary>
		/// Holds the step lookup result first, then is reused for the plugin type lookup in
		/// EnsureStepsRegistered.
		/// </summary>
		private EntityCollection _Steps;

		private string pluginTypeName;
		private string assemblyName = "TelriNia.Xrm.PowerPack.LastActivity.Extensions";

		private string _PluginType = String.Empty;
		/// <summary>
		/// Set by SynchronizeSteps, either from the stored description or from the default
		/// configuration, before the loop over entities reads it.
		/// </summary>
		private List<EntityMetadata> entityMap;
		private List<KeyValuePair<String, String>> entityPairs = new List<KeyValuePair<String, String>>();

		/// <summary>
		/// constructor
		/// </summary>
		/// <param name="_context"></param>
		/// <param name="_crmService"></param>
		/// <param name="_tracingService"></param>
		public PluginStepSynchronizer(IPluginExecutionContext _context, IOrganizationService _crmService, ITracingService _tracingService)
		{
			context = _context;
			crmService = _crmService;
			tracingService = _tracingService;
		}

		/// <summary>
		/// Registers the steps for each configured entity type that has none yet
		/// </summary>
		public void SynchronizeSteps()
		{
			QueryExpression _Query = new QueryExpression();
			_Query.EntityName = "plugintype";
			_Query.Orders.Add(new OrderExpression("friendlyname", OrderType.Descending));
			_Query.ColumnSet.AddColumns("description", "friendlyname");

			EntityCollection pluginTypes = crmService.RetrieveMultiple(_Query);

			EntityCollection _entTypeSteps = UtilFunctions.GetSdkMessageProcessingStepsByPlugin(crmService, assemblyName);

			if (pluginTypes != null)
			{
				// Makes sure only the first "TelriNia" record with a non-empty description
				// supplies the entity list; later matches are skipped by the continue.
				bool retrieveMultipleEntry = false;
				foreach (Entity ent in pluginTypes.Entities)
				{
					string _friendlyname = ent.GetAttributeValue<String>("friendlyname");
					string _description = ent.GetAttributeValue<String>("description");

					switch (_friendlyname)
					{
						case "TelriNia":
							if (retrieveMultipleEntry)
							{
								continue;
							}

							if (_description == null || _description == "")
							{
								continue;
							}

							retrieveMultipleEntry = true;

							entityMap = GetEntityMapping(_description);

							break;
						default:
							break;
					}
				}

				// When no usable record was found, the same default JSON is both parsed into
				// entityMap and saved as the description of a new plugintype record, so the next
				// run reads it from that record.
				if (!retrieveMultipleEntry)
				{
					//create default map data
					Entity pluginTypeDescription = new Entity("plugintype");
					pluginTypeDescription["friendlyname"] = "TelriNia";
					pluginTypeDescription["description"] = GetPluginConfiguration();

					entityMap = GetEntityMapping(GetPluginConfiguration());

					crmService.Create(pluginTypeDescription);
				}

				// If pluginTypes is null, this loop and the creation above never run.
				foreach (EntityMetadata _metadata in entityMap)
				{
					//check whether a step already exists for this entity
					bool _exists = false;
					if (_entTypeSteps != null && _entTypeSteps.Entities.Count > 0)
					{
						foreach (Entity _ent in _entTypeSteps.Entities)
						{
							// A step counts as existing for an entity when the last
							// space-separated token of its filteringattributes equals the logical
							// name, e.g. "modifiedon account" gives "account". A missing or blank
							// value gives "" and matches nothing.
							string _filterAttr = _ent.Contains("filteringattributes") && _ent.Attributes["filteringattributes"] != null
								? _ent.Attributes["filteringattributes"].ToString()
								: "";
							string _entityName = _filterAttr != null && _filterAttr.Trim() != ""
								? _filterAttr.Split(' ').Last()
								: "";   //note that filter attributes are space delimited...we want the entity name, only

							if (_entityName == _metadata.LogicalName)
							{
								_exists = true;
								break;
							}
						}
					}

					if (!_exists)
					{
						EnsureStepsRegistered(_metadata.LogicalName);
					}
				}
			}
		}

		/// <summary>
		/// Registers the steps for a specified entity type when none exist
		/// </summary>
		/// <param name="entityLogicalName"></param>
		public void EnsureStepsRegistered(string entityLogicalName)
		{
			try
			{
				tracingService.Trace("Retrieving PluginType Name. Plugin Name: " + pluginTypeName);
				// The plugin type name is fetched afresh on each call and used for both the lookup
				// and the step creation below.
				pluginTypeName = UtilFunctions.GetPluginTypeName();

				tracingService.Trace("Retrieving Message Processing Step Id. Assembly Name: " + assemblyName);

				// The logical name is kept in _PluginType and used both for the step lookup and as
				// an argument to CreateSteps.
				_PluginType = entityLogicalName;

				tracingService.Trace("_PluginType: " + _PluginType);

				if (string.IsNullOrEmpty(_PluginType))
				{
					return;
				}

				_Steps = UtilFunctions.GetSdkMessageProcessingStep(crmService, assemblyName, _PluginType);

				// Registration happens only when the lookup returns a non-null, empty collection;
				// a null result skips it.
				if (_Steps != null && _Steps.Entities != null && _Steps.Entities.Count == 0)
				{
					tracingService.Trace("No steps found. Retrieving PluginType Id (pluginId)....");
					_Steps = UtilFunctions.GetPluginType(crmService, pluginTypeName);
					tracingService.Trace("Retrieval completed.");

					// Steps are created only when exactly one plugin type matches the name; zero
					// or several matches leave the entity without steps and raise no error.
					if (_Steps.Entities.Count == 1)
					{
						pluginTypeId = _Steps.Entities[0].Id;

						tracingService.Trace("Registering Steps...");
						// telrinia_config gets steps for both RetrieveMultipleFromReadReplica and
						// RetrieveMultiple; every other entity gets RetrieveMultiple only.
						List<string> _eventOps = entityLogicalName == "telrinia_config"
							? new List<string>() { "RetrieveMultipleFromReadReplica", "RetrieveMultiple" }
							: new List<string>() { "RetrieveMultiple" };

						UtilFunctions.CreateSteps(crmService,
							pluginTypeId, _eventOps, true, false, false, tracingService, _PluginType, pluginTypeName, entityLogicalName);
						tracingService.Trace("Steps applied successfully.");
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}


		/// <summary>
		/// Get the default plugin configuration
		/// </summary>
		/// <returns></returns>
		private string GetPluginConfiguration()
		{
			// Each entry pairs a displayvalue with an objectval; this string is parsed by
			// GetEntityMapping and also stored as a record description.
			return @"[{""displayvalue"":""account"",""objectval"":""account""},{""displayvalue"":""contact"",""objectval"":""contact""},{""displayvalue"":""contract"",""objectval"":""contract""},{""displayvalue"":""incident"",""objectval"":""incident""},{""displayvalue"":""knowledgebasearticle"",""objectval"":""knowledgebasearticle""},{""displayvalue"":""opportunity"",""objectval"":""opportunity""},{""displayvalue"":""quote"",""objectval"":""quote""},{""displayvalue"":""salesorder"",""objectval"":""salesorder""},{""displayvalue"":""invoice"",""objectval"":""invoice""},{""displayvalue"":""letter"",""objectval"":""actvities""},{""displayvalue"":""fax"",""objectval"":""actvities""},{""displayvalue"":""email"",""objectval"":""actvities""},{""displayvalue"":""phonecall"",""objectval"":""actvities""},{""displayvalue"":""appointment"",""objectval"":""actvities""},{""displayvalue"":""serviceappointment"",""objectval"":""actvities""},{""displayvalue"":""task"",""objectval"":""actvities""}]";
		}

		/// <summary>
		/// get the plugin config for an entity type
		/// </summary>
		/// <param name="configString"></param>
		/// <returns></returns>
		private List<EntityMetadata> GetEntityMapping(string configString)
		{
			List<EntityMetadata> entityMap = null;
			// The string is encoded as UTF-16 and read from a memory stream, which
			// DataContractJsonSerializer needs as input.
			using (MemoryStream _ms = new MemoryStream(Encoding.Unicode.GetBytes(configString)))
			{
				DataContractJsonSerializer _serializer = new DataContractJsonSerializer(typeof(List<EntityMetadata>));
				// The as cast gives null instead of throwing if the result is not a
				// List<EntityMetadata>.
				entityMap = _serializer.ReadObject(_ms) as List<EntityMetadata>;
			}

			return entityMap;
		}

		/// <summary>
		/// Get the formatted json of an object
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="objectToSerialize"></param>
		/// <returns></returns>
		public static string SerializeToJson<T>(T objectToSerialize)
		{
			MemoryStream _ms = new MemoryStream();
			DataContractJsonSerializer _serializer = new DataContractJsonSerializer(typeof(T));
			_serializer.WriteObject(_ms, objectToSerialize);
			// Writing leaves the stream positioned at its end, so it is rewound here; otherwise
			// ReadToEnd would return an empty string.
			_ms.Position = 0;
			StreamReader _sr = new StreamReader(_ms);
			return _sr.ReadToEnd();
		}
	}
}
