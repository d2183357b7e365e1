/*
 * Turns a RetrieveMultiple on a configured entity into a call to a named extension. The
 * constructor reads XML configuration that names the entity and its id, name and value fields, and
 * maps extension names to types with optional parameters. After the operation, Execute reads the
 * first filter of the fetch query. The name condition picks and builds an extension, and the value
 * condition becomes its argument. The query results are then replaced with one synthetic record
 * holding the name and the extension's returned string; errors go into that same record through
 * DrariVan.ReportError.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.ServiceModel;
using System.Xml;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.Common;

namespace TelriNia.Xrm.PowerPack.PowerWebForm.Extensions {

	public class DrariVanAction : IPlugin {

		/// <summary>
		/// These four field names come from the configuration, and all must be non-null or Execute
		/// reports an error instead of running an extension.
		/// </summary>
		protected string m_strEntityName = null;
		protected string m_strEntityIdFieldName = null;
		protected string m_strNameFieldName = null;
		protected string m_strValueFieldName = null;

		/// <summary>
		/// Maps each extension name to the type Type.GetType resolved. A null type is still stored
		/// so GetExtension can report it by name.
		/// </summary>
		protected Dictionary<string,Type> m_dctExtensions = new Dictionary<string,Type>();
		/// <summary>
		/// Holds entries only for extensions whose configuration had a params element.
		/// </summary>
		protected Dictionary<string,Dictionary<string,string>> m_dctParams = new Dictionary<string,Dictionary<string,string>>();

		/// <summary>
		/// The unsecure configuration wins, and the secure one is read only when the unsecure one
		/// is null or empty.
		/// </summary>
		public DrariVanAction(string strUnsecureConfig = null, string strSecureConfig = null) {
			if (!string.IsNullOrEmpty(strUnsecureConfig)) {
				ParseConfigString(strUnsecureConfig);
			} else if (!string.IsNullOrEmpty(strSecureConfig)) {
				ParseConfigString(strSecureConfig);
			}
		}

		/// <summary>
		/// This signature is used to detect whether an extension type has a constructor that takes
		/// a string dictionary.
		/// </summary>
		protected static Type[] s_atypDictionary = { typeof(Dictionary<string,string>) };

		protected void ParseConfigString(string strXML) {
			if (strXML == null || strXML.Length == 0) {
				return;
			}
			try {
				XmlDocument xml = new XmlDocument();
				// With no resolver, external references in the configuration XML are not fetched.
				xml.XmlResolver = null;
				xml.LoadXml(strXML);
				// Only direct children of the root are read, and a later element with the same
				// name overwrites an earlier one.
				foreach (XmlNode n in xml.DocumentElement.ChildNodes) {
					switch (n.Name) {
						case "entity":
							m_strEntityName = n.InnerText.Trim();
							break;
						case "entityIdField":
							m_strEntityIdFieldName = n.InnerText.Trim();
							break;
						case "nameField":
							m_strNameFieldName = n.InnerText.Trim();
							break;
						case "valueField":
							m_strValueFieldName = n.InnerText.Trim();
							break;
						case "extension":
							// Each extension entry sits inside an outer extension element, so only
							// inner elements with that name count.
							foreach (XmlNode nodeExt in n.ChildNodes) {
								if (nodeExt.Name != "extension") {
									continue;
								}
								string strName = null;
								string strType = null;
								Dictionary<string,string> dctParams = null;
								foreach (XmlNode m in nodeExt) {
									if (m.Name == "name") {
										strName = m.InnerText.Trim();
									} else if (m.Name == "type") {
										strType = m.InnerText.Trim();
									} else if (m.Name == "params") {
										dctParams = GetParams(m);
									}
								}
								// An entry without both a name and a type is skipped and registers
								// nothing.
								if (strName == null || strType == null) {
									continue;
								}
								// A repeated name makes Add throw, and the catch below then ends
								// parsing but keeps whatever was read before it.
								m_dctExtensions.Add(strName,Type.GetType(strType));
								if (dctParams != null) {
									m_dctParams.Add(strName,dctParams);
								}
							}
							break;
					}
				}
			} catch (Exception) {}
		}

		protected static Dictionary<string,string> GetParams(XmlNode nodeParams) {
			Dictionary<string,string> dctParams = new Dictionary<string,string>();
			foreach (XmlNode m in nodeParams) {
				if (m.Name != "param") {
					continue;
				}
				// Each param needs a name attribute and a name not used before in the same params
				// element; otherwise this throws and ParseConfigString stops parsing.
				string strName = m.Attributes["name"].Value;
				string strValue = m.InnerText.Trim();
				dctParams.Add(strName,strValue);
			}
			return dctParams;
		}

		protected Dictionary<string,string> ConfigParams(string strExtensionName) {
			Dictionary<string,string> dctConfigParams = null;
			if (m_dctParams.ContainsKey(strExtensionName)) {
				// This copy keeps the standard keys added below out of the stored parameters.
				dctConfigParams = new Dictionary<string,string>(m_dctParams[strExtensionName]);
			} else {
				dctConfigParams = new Dictionary<string,string>();
			}
			// These keys are added, not set, so a configured param named entity, entityIdField,
			// nameField, valueField or extension makes Add throw when the extension is built.
			dctConfigParams.Add("entity",m_strEntityName);
			dctConfigParams.Add("entityIdField",m_strEntityIdFieldName);
			dctConfigParams.Add("nameField",m_strNameFieldName);
			dctConfigParams.Add("valueField",m_strValueFieldName);
			dctConfigParams.Add("extension",strExtensionName);
			return dctConfigParams;
		}

		protected DrariVan GetExtension(string strName) {
			Type typ = null;
			// Only the lookup happens under the lock; the instance is created outside it.
			lock (m_dctExtensions) {
				if (!m_dctExtensions.ContainsKey(strName)) {
					return null;
				}
				typ = m_dctExtensions[strName];
				if (typ == null) {
					throw new DrariVanException("PO Form Post Processing Extension: Type not found for extension named '" + strName + "'.");
				}
			}
			// A constructor taking the merged parameters is preferred, and the parameterless one
			// is the fallback; every call builds a new instance.
			return (typ.GetConstructor(s_atypDictionary) != null) ? (DrariVan)Activator.CreateInstance(typ,ConfigParams(strName)) : (DrariVan)Activator.CreateInstance(typ);
		}

		#region IPlugin interface
		public void Execute(IServiceProvider pvdr) {

			IPluginExecutionContext ctx = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));
			IOrganizationServiceFactory fctr = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
			IOrganizationService svc = fctr.CreateOrganizationService(ctx.UserId);

			string strExtensionName = null;

			try {
				// Enforce TLS 1.2
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
				// This check comes before the stage check, so a misconfigured step reports its
				// error on any message whose output has a result collection.
				if (m_strEntityName == null || m_strEntityIdFieldName == null || m_strNameFieldName == null || m_strValueFieldName == null) {
					throw new DrariVanException("Failed to provide entity name, ID field name, or name / value field name");
				}
				// Stage 40 is post-operation, so the platform's own results already exist and are
				// replaced below.
				if (ctx.Stage != 40 || !ctx.MessageName.Equals("RetrieveMultiple",StringComparison.InvariantCultureIgnoreCase)) {
					return;
				}
				if (ctx.InputParameters == null || !ctx.InputParameters.Contains("Query")) {
					return;
				}
				DataCollection<ConditionExpression> dataCollection = GetConditionsFromFetchQuery(ctx);
				if (dataCollection == null) {
					return;
				}

				DrariVan ext = null;
				string strValue = null;
				string strParameter = null;
				foreach (ConditionExpression cndx in dataCollection) {
					// If several conditions match, the last one wins. The name condition must use
					// Equal, but the value condition may use any operator.
					if (cndx.AttributeName.Equals(m_strNameFieldName,StringComparison.InvariantCultureIgnoreCase) && cndx.Operator == ConditionOperator.Equal && cndx.Values.Count == 1 && cndx.Values[0] is string) {
						strExtensionName = cndx.Values[0] as string;
						ext = GetExtension(strExtensionName);
					} else if (cndx.AttributeName.Equals(m_strValueFieldName,StringComparison.InvariantCultureIgnoreCase) && cndx.Values.Count == 1 && cndx.Values[0] is string) {
						strParameter = cndx.Values[0] as string;
					}
				}
				if (ext == null) {
					return;
				}
				// strParameter is null when the query has no value condition.
				string strReturnValue = ext.Execute(strParameter,pvdr,svc);
				// For example, conditions name = "lookup" and value = "abc" run the lookup
				// extension with "abc", and the results become one record with name "lookup" and
				// the returned string as its value.
				SetReturnValue(ctx,strExtensionName,strReturnValue);
			} catch (FaultException<OrganizationServiceFault> ex) {
				string message = ex.Message;
				if (ex.Detail != null && !string.IsNullOrWhiteSpace(ex.Detail.Message)) {
					message += " " + ex.Detail.Message;
				}
				// strExtensionName is still null if the failure happened before a name condition
				// was read.
				SetReturnValue(ctx,strExtensionName,DrariVan.ReportError(message));
			} catch (Exception ex) {
				SetReturnValue(ctx,strExtensionName,DrariVan.ReportError(ex.Message));
			}
		}
		#endregion

		private DataCollection<ConditionExpression> GetConditionsFromFetchQuery(IExecutionContext ctx) {

			DataCollection<ConditionExpression> conditions = null;
			if (ctx.InputParameters.Contains("Query")) {
				FetchExpression fetchExpr = ctx.InputParameters["Query"] as FetchExpression;
				if (fetchExpr != null) {
					// This text check skips XML parsing for queries that cannot hold the value
					// field or any filter.
					if (fetchExpr.Query.Contains(m_strValueFieldName) && fetchExpr.Query.Contains("filter")) {

						XmlDocument fetchXML = new XmlDocument();
						fetchXML.XmlResolver = null;
						fetchXML.LoadXml(fetchExpr.Query.ToString());
						// GetElementsByTagName also finds nested filters, but the loop stops after
						// the first one in document order.
						XmlNodeList xnList = fetchXML.DocumentElement.GetElementsByTagName("filter");
						foreach (XmlNode xn in xnList) { // Loop to filter values
						   if (xn.Name.Contains("filter") && xnList.Count >= 1) {
								FilterExpression fltrExpression = new FilterExpression();
								if (xn.InnerXml.Contains("attribute") && xn.ChildNodes.Count >= 1) {
									for (int i = 0; i < xn.ChildNodes.Count; i++) {
										// Every child of the filter must carry attribute and value
										// attributes or this throws. The operator is always Equal
										// whatever the query used.
										fltrExpression.AddCondition(new ConditionExpression(xn.ChildNodes[i].Attributes["attribute"].Value.ToString(), ConditionOperator.Equal, xn.ChildNodes[i].Attributes["value"].Value.ToString()));
										fltrExpression.Conditions[i].ExtensionData = fetchExpr.ExtensionData;
										fltrExpression.Conditions[i].EntityName = m_strEntityName;
									}
									fltrExpression.ExtensionData = fetchExpr.ExtensionData;
								}
								// When the filter has no attribute text, this collection is empty,
								// so Execute finds no extension and returns.
								conditions = fltrExpression.Conditions;
								break;
							}
						}
					}
				}
			}
			return conditions;
		}

		private void SetReturnValue(IPluginExecutionContext ctx,string strName,string strValue) {
			EntityCollection collLabels = null;
			// When the output has no result collection, nothing is written.
			if (ctx.OutputParameters.Contains("BusinessEntityCollection")) {
				collLabels = new EntityCollection();
				Entity enLabel = new Entity(m_strEntityName);
				// Guid.Empty marks the record as synthetic, and the id field repeats it so callers
				// reading that column get the same value. An id or name field the configuration
				// leaves unnamed is left out, so its error still reaches the value field.
				enLabel.Id = Guid.Empty;
				if (m_strEntityIdFieldName != null) {
					enLabel[m_strEntityIdFieldName] = enLabel.Id;
				}
				if (m_strNameFieldName != null) {
					enLabel[m_strNameFieldName] = strName;
				}
				enLabel[m_strValueFieldName] = strValue;
				collLabels.Entities.Add(enLabel);
				ctx.OutputParameters["BusinessEntityCollection"] = collLabels;
			}
		}

	}

}
