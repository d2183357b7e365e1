/*
 * Post-operation RetrieveMultiple plugin that answers a query on a configured entity by running a
 * named extension and returning its text in a record's value field. The constructor reads XML step
 * configuration into four field names and a table of extension types and parameters. Execute first
 * checks the stage, message and entity, then finds the name and value conditions in the query. It
 * builds the extension through GetExtension and ConfigParams, runs it, and writes the output or a
 * JSON error into the result collection through AddOutputValue. After construction, the shown code
 * only reads the configuration tables.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Reflection;
using System.Xml;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.Common
{
    public class DrariVanPlugin : IPlugin
    {
        ///<summary>
        /// Initializes the plugin with the unsecure and/or secure configurations as defined in the registration of the plugin step.
        ///</summary>
        ///<param name="strUnsecureConfig">Unsecure Configuration</param>
        ///<param name="strSecureConfig">Secure Configuration</param>
        public DrariVanPlugin(
            string strUnsecureConfig = null,
            string strSecureConfig = null)
        {
            // Only one configuration is used: the unsecure string when it is non-empty, else the
            // secure one. The two are never merged.
            if (!string.IsNullOrEmpty(strUnsecureConfig))
                ParseConfigString(strUnsecureConfig);
            else if (!string.IsNullOrEmpty(strSecureConfig))
                ParseConfigString(strSecureConfig);
        }

        /// <summary>
        /// Parse the configuration string into instance variables.
        /// </summary>
        protected void ParseConfigString(string strXML)
        {
            // no XML to parse
            if (strXML == null || strXML.Length == 0)
                return;

            try
            {
                XmlDocument docConfig = new XmlDocument();
                // With no resolver, LoadXml does not fetch external DTDs or entities named in the
                // configuration.
                docConfig.XmlResolver = null;
                docConfig.LoadXml(strXML);

                // The expected layout is a root whose children are EntityName, EntityIdField,
                // NameField, ValueField and Extensions; each Extension holds Name, Type and
                // optional Parameters. Unknown elements are skipped. Any exception, such as a
                // repeated extension name in Add, ends parsing and keeps only the values read
                // before it.
                foreach (XmlNode nodeChild in docConfig.DocumentElement.ChildNodes)
                {
                    switch (nodeChild.Name)
                    {
                        case "EntityName":
                            m_strEntityName = nodeChild.InnerText.Trim();
                            break;

                        case "EntityIdField":
                            m_strEntityIdFieldName = nodeChild.InnerText.Trim();
                            break;

                        case "NameField":
                            m_strNameFieldName = nodeChild.InnerText.Trim();
                            break;

                        case "ValueField":
                            m_strValueFieldName = nodeChild.InnerText.Trim();
                            break;

                        case "Extensions":
                            foreach (XmlNode nodeExtension in nodeChild.ChildNodes)
                            {
                                if (nodeExtension.Name != "Extension")
                                    continue;

                                string strExtensionName = null;
                                string strExtensionClassName = null;
                                Dictionary<string, string> dctParams = null;

                                foreach (XmlNode nodeExtensionProp in nodeExtension)
                                {
                                    if (nodeExtensionProp.Name == "Name")
                                        strExtensionName = nodeExtensionProp.InnerText.Trim();
                                    else if (nodeExtensionProp.Name == "Type")
                                        strExtensionClassName = nodeExtensionProp.InnerText.Trim();
                                    else if (nodeExtensionProp.Name == "Parameters")
                                        dctParams = GetParams(nodeExtensionProp);
                                } // foreach >> Extension Configuration

                                // An extension needs both Name and Type, otherwise it is dropped
                                // without an error.
                                if (strExtensionName == null || strExtensionClassName == null)
                                    continue;

                                // Type.GetType yields null for a name it cannot resolve. The null
                                // is stored so that GetExtension reports the bad class when that
                                // name is queried, instead of parsing failing here.
                                m_dctExtensions.Add(strExtensionName, Type.GetType(strExtensionClassName));

                                // Extensions without Parameters get no entry here, so ConfigParams
                                // starts them from an empty dictionary.
                                if (dctParams != null)
                                    m_dctParams.Add(strExtensionName, dctParams);
                            } // foreach >> Extensions
                            break;
                    } // switch
                } // foreach >> root
            } // try
            catch (Exception)
            {
                // Return silently
            } // catch
        } // ParseConfigString ()

        /// <summary>
        /// Reads each Parameter child's name attribute and trimmed text; for example, a Parameter
        /// with name="Url" and text " x " gives Url → "x". Children with other names are ignored,
        /// and a repeated name throws from Add.
        /// </summary>
        protected static Dictionary<string, string> GetParams(XmlNode nodeParams)
        {
            Dictionary<string, string> dctParams = new Dictionary<string, string>();

            foreach (XmlNode nodeParam in nodeParams)
            {
                if (nodeParam.Name != "Parameter")
                    continue;

                string name = nodeParam.Attributes["name"].Value;
                string value = nodeParam.InnerText.Trim();
                dctParams.Add(name, value);
            }

            return dctParams;
        } // GetParams ()

        /// <summary>
        /// Adds the plugin's field settings to a copy of the stored dictionary, so the stored
        /// parameters stay as configured for later calls.
        /// </summary>
        protected Dictionary<string, string> ConfigParams(string strExtensionName)
        {
            Dictionary<string, string> dctParams = null;

            if (m_dctParams.ContainsKey(strExtensionName))
                dctParams = new Dictionary<string, string>(m_dctParams[strExtensionName]);
            else
                dctParams = new Dictionary<string, string>();

            // Configured parameters must not already use these five keys, because Add throws on a
            // duplicate. NameFieldValue carries the extension name taken from the query.
            dctParams.Add("EntityName", m_strEntityName);
            dctParams.Add("EntityIdField", m_strEntityIdFieldName);
            dctParams.Add("NameField", m_strNameFieldName);
            dctParams.Add("ValueField", m_strValueFieldName);
            dctParams.Add("NameFieldValue", strExtensionName);
            return dctParams;
        } // ConfigParams ()

        protected DrariVan GetExtension(string strName)
        {
            Type typExtension = null;

            // The lock covers only the lookup in the shared type table; instance creation happens
            // outside it.
            lock (m_dctExtensions)
            {
                // A name with no configured extension returns null, which Execute treats as
                // nothing to do.
                if (!m_dctExtensions.ContainsKey(strName))
                    return null;

                typExtension = m_dctExtensions[strName];
                if (typExtension == null)
                    throw new DrariVanException("Invalid class for '" + strName + "' specified in the unsecure configuration.");
            }

            DrariVan oExtension = null;
            // s_atypDictionary holds the Dictionary<string,string> type, so an extension with such
            // a constructor receives its merged parameters. Otherwise its parameterless
            // constructor is used.
            if (typExtension.GetConstructor(s_atypDictionary) != null)
                oExtension = (DrariVan)Activator.CreateInstance(typExtension, new object[] { ConfigParams(strName) });
            else
                oExtension = (DrariVan)Activator.CreateInstance(typExtension);

            return oExtension;
        }
        /// <summary>
        /// Executes the plug-in.
        /// </summary>
        public void Execute(IServiceProvider pvdr)
        {
            // Obtain the execution context from the service provider.
            IPluginExecutionContext context = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory orgfact = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            // The service acts as the calling user, so the extension's queries run with that
            // user's permissions.
            IOrganizationService svc = orgfact.CreateOrganizationService(context.UserId);

            // Declared outside the try so the catches can label the error row with the name found
            // so far. It stays null if the failure comes before a name condition matches.
            string strName = null;
            try
            {
                // All four field names are required. AddOutputValue leaves out an unnamed id or name
                // field, so this error still comes back in the value field if the configuration names it.
                if (m_strEntityName == null || m_strEntityIdFieldName == null || m_strNameFieldName == null || m_strValueFieldName == null)
                    throw new DrariVanException("Missing or invalid configuration values.");

                // Only after RetrieveMultiple
                if (context.Stage != 40
                    || !context.MessageName.Equals("RetrieveMultiple", StringComparison.InvariantCultureIgnoreCase)
                    || !context.PrimaryEntityName.Equals(m_strEntityName, StringComparison.InvariantCultureIgnoreCase))
                    return;

                if (context.InputParameters == null || !context.InputParameters.Contains("Query"))
                    return;

                QueryExpression query = context.InputParameters["Query"] as QueryExpression;
                if (query == null || query.Criteria == null)
                    return;

                DataCollection<ConditionExpression> conds = null;
                // Conditions are searched only at the top level of the criteria, or, failing that,
                // in the first nested filter. Deeper or later filters are never examined.
                if (query.Criteria.Conditions != null && query.Criteria.Conditions.Count >= 1)
                    conds = query.Criteria.Conditions;
                else if (query.Criteria.Filters != null && query.Criteria.Filters.Count >= 1 &&
                    query.Criteria.Filters[0].Conditions != null && query.Criteria.Filters[0].Conditions.Count >= 1)
                    conds = query.Criteria.Filters[0].Conditions;

                if (conds == null)
                    return;

                DrariVan oExtension = null;
                string strValue = null;
                // The name condition must use Equal with one string value, but the value condition
                // accepts any operator with one string value. If several name conditions match,
                // the last one chooses the extension, and GetExtension runs once for each match.
                foreach (ConditionExpression cond in conds)
                {
                    if (cond.AttributeName.Equals(m_strNameFieldName, StringComparison.InvariantCultureIgnoreCase)
                        && cond.Operator.Equals(ConditionOperator.Equal) && cond.Values.Count == 1 && cond.Values[0] is string)
                    {
                        strName = cond.Values[0] as string;
                        oExtension = GetExtension(strName);
                    } // if >> Name
                    else if (cond.AttributeName.Equals(m_strValueFieldName, StringComparison.InvariantCultureIgnoreCase)
                        && cond.Values.Count == 1 && cond.Values[0] is string)
                    {
                        strValue = cond.Values[0] as string;
                    } // if >> value
                } // foreach >> Condition

                // No instances found
                if (oExtension == null)
                    return;

                // Don't run the extension if the value column isn't being returned.
                if (query.ColumnSet == null || query.ColumnSet.Columns == null || !query.ColumnSet.Columns.Contains(m_strValueFieldName))
                    return;

                // strValue is null when the query had no value condition.
                string strOutput = oExtension.Execute(strValue, pvdr, svc);

                AddOutputValue(context, strName, strOutput);
            } // try
            catch (System.ServiceModel.FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
            {
                // Joins the fault text with its detail; for example, "Request failed" with detail
                // "Access denied" gives "Request failed -- Access denied".
                string strMessage = ex.Message;
                if (ex.Detail != null && !string.IsNullOrWhiteSpace(ex.Detail.Message))
                    strMessage += " -- " + ex.Detail.Message;
                AddOutputValue(context, strName, DrariVan.ReportError(strMessage));
            } // catch
            catch (Exception ex)
            {
                // Any other exception, including a DrariVanException for bad configuration or an
                // unresolved class, becomes a JSON error with Success false in the value field.
                AddOutputValue(context, strName, DrariVan.ReportError(ex.Message));
            } // catch
        }

        /// <summary>
        /// When rows exist, only the first row's value field is overwritten. When there are none, a
        /// single synthetic row is added.
        /// </summary>
        private void AddOutputValue(IPluginExecutionContext ctxt, string strName, string strValue)
        {
            EntityCollection entities = null;
            if (ctxt.OutputParameters.Contains("BusinessEntityCollection"))
                entities = (EntityCollection)ctxt.OutputParameters["BusinessEntityCollection"];
            else
            {
                entities = new EntityCollection(new List<Entity>());
                // The new collection is stored back into OutputParameters so the caller receives
                // the added row.
                ctxt.OutputParameters["BusinessEntityCollection"] = entities;
            }

            if (entities.Entities.Count > 0)
                entities.Entities[0][m_strValueFieldName] = strValue;
            else
            {
                Entity ent = new Entity(m_strEntityName);
                // The synthetic row uses the empty Guid as its id, and the id field repeats it, so
                // it matches no stored record.
                ent.Id = Guid.Empty;
                if (m_strEntityIdFieldName != null)
                    ent[m_strEntityIdFieldName] = ent.Id;
                if (m_strNameFieldName != null)
                    ent[m_strNameFieldName] = strName;
                ent[m_strValueFieldName] = strValue;
                entities.Entities.Add(ent);
            } // else
        }
        /// <summary>
        /// This is the constructor signature GetExtension looks for; the string is the runtime name
        /// of Dictionary&lt;string,string&gt;.
        /// </summary>
        protected static Type[] s_atypDictionary = new System.Type[] { Type.GetType("System.Collections.Generic.Dictionary`2[System.String,System.String]") };
        /// <summary>
        /// These field names come from the configuration and stay null until set. Execute requires
        /// all four.
        /// </summary>
        protected string m_strEntityName = null;
        protected string m_strEntityIdFieldName = null;
        protected string m_strNameFieldName = null;
        protected string m_strValueFieldName = null;

        /// <summary>
        /// Maps an extension name to its type; a null type marks a Type string that did not
        /// resolve.
        /// </summary>
        protected Dictionary<string, Type> m_dctExtensions = new Dictionary<string, Type>();
        /// <summary>
        /// Maps an extension name to its configured parameters; ConfigParams copies an entry on
        /// each call, so the stored one is never changed.
        /// </summary>
        protected Dictionary<string, Dictionary<string, string>> m_dctParams = new Dictionary<string, Dictionary<string, string>>();
    }
}
