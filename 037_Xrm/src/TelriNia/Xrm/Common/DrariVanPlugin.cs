/*
 * Plug-in that answers RetrieveMultiple queries on one configured entity by running a named
 * DrariVan extension and putting its string output into the result. The constructor reads XML
 * configuration into the entity and field names and a table of extension names mapped to types and
 * default parameters. Execute reads the extension name and parameter string from the query
 * conditions, builds the extension through GetExtension, and passes its output, or a JSON error
 * from ReportError, to AddOutputValue. AddOutputValue writes that value into the first returned
 * row, or into a new row when there are none.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Xml;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

#endregion

namespace TelriNia.Xrm.Common
{
    public class DrariVanPlugin : IPlugin
    {
        /// <summary>
        /// Constructor signature that GetExtension looks for: one Dictionary&lt;string, string&gt;
        /// argument, which then receives the ConfigParams result.
        /// </summary>
        protected static Type[] s_atypDictionary = new Type[] { Type.GetType("System.Collections.Generic.Dictionary`2[System.String,System.String]") };
        protected string m_strEntityName = null;
        protected string m_strEntityIdFieldName = null;
        protected string m_strNameFieldName = null;
        protected string m_strValueFieldName = null;
        /// <summary>
        /// Maps extension name to the Type resolved from its configured type name; the value is
        /// null when Type.GetType could not resolve it.
        /// </summary>
        protected Dictionary<string, Type> m_dctExtensions = new Dictionary<string, Type>();
        /// <summary>
        /// Default parameters per extension name, copied by ConfigParams on each use.
        /// </summary>
        protected Dictionary<string, Dictionary<string, string>> m_dctParams = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Only one configuration is read: the secure string is used only when the unsecure one is
        /// null or empty.
        /// </summary>
        public DrariVanPlugin(string strUnsecureConfig = null, string strSecureConfig = null)
        {
            if (!string.IsNullOrEmpty(strUnsecureConfig))
            {
                ParseConfigString(strUnsecureConfig);
            }
            else if (!string.IsNullOrEmpty(strSecureConfig))
            {
                ParseConfigString(strSecureConfig);
            }
        }

        /// <summary>
        /// Expects a root element with EntityName, EntityIdField, NameField, ValueField and an
        /// Extensions element holding Extension elements, each with Name, Type and an optional
        /// Parameters element.
        /// </summary>
        protected void ParseConfigString(string strXML)
        {
            if (strXML == null || strXML.Length == 0)
                return;
            // Any exception ends parsing and is swallowed, keeping whatever was set so far;
            // missing field names are then reported by Execute.
            try
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, external DTDs and entities are not fetched while loading.
                doc.XmlResolver = null;
                doc.LoadXml(strXML);
                // Only direct children of the root are read, the root's own name is not checked,
                // and unknown element names are ignored.
                foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                {
                    switch (node.Name)
                    {
                        case "EntityName":
                            m_strEntityName = node.InnerText.Trim();
                            break;
                        case "EntityIdField":
                            m_strEntityIdFieldName = node.InnerText.Trim();
                            break;
                        case "NameField":
                            m_strNameFieldName = node.InnerText.Trim();
                            break;
                        case "ValueField":
                            m_strValueFieldName = node.InnerText.Trim();
                            break;
                        case "Extensions":
                            foreach (XmlNode nodeExt in node.ChildNodes)
                            {
                                if (nodeExt.Name != "Extension")
                                    continue;

                                string strName = null;
                                string strType = null;
                                Dictionary<string, string> dctParams = null;

                                // The order of Name, Type and Parameters does not matter; if one
                                // repeats, the last one wins.
                                foreach (XmlNode nodeAtt in nodeExt)
                                {
                                    if (nodeAtt.Name == "Name")
                                    {
                                        strName = nodeAtt.InnerText.Trim();
                                    }
                                    else if (nodeAtt.Name == "Type")
                                    {
                                        strType = nodeAtt.InnerText.Trim();
                                    }
                                    else if (nodeAtt.Name == "Parameters")
                                    {
                                        dctParams = GetParams(nodeAtt);
                                    }
                                }
                                // Entries without both Name and Type are skipped. A repeated
                                // extension name makes the Add below throw, which ends parsing
                                // through the catch. An unresolvable type is still stored as null
                                // and reported later by GetExtension.
                                if (strName == null || strType == null)
                                    continue;

                                // Add Extension to Plug-in
                                m_dctExtensions.Add(strName, Type.GetType(strType));

                                // Use Default Params for Extension
                                if (dctParams != null)
                                {
                                    m_dctParams.Add(strName, dctParams);
                                }
                            }
                            break;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Each Parameter child adds its name attribute as key and its trimmed text as value. An
        /// absent name attribute or a repeated name throws, ending ParseConfigString's parsing.
        /// </summary>
        protected static Dictionary<string, string> GetParams(XmlNode nodeParams)
        {
            Dictionary<string, string> dct = new Dictionary<string, string>();

            foreach (XmlNode nodeParam in nodeParams)
            {
                if (nodeParam.Name != "Parameter")
                    continue;

                string strName = nodeParam.Attributes["name"].Value;
                string strValue = nodeParam.InnerText.Trim();
                dct.Add(strName, strValue);
            }
            return dct;
        }

        /// <summary>
        /// Example: an extension "Foo" with default parameter x=1 yields x, EntityName,
        /// EntityIdField, NameField, ValueField and NameFieldValue=Foo. A default parameter that
        /// uses one of those five keys makes Add throw.
        /// </summary>
        protected Dictionary<string, string> ConfigParams(string strExtensionName)
        {
            Dictionary<string, string> dctParams = null;

            if (m_dctParams.ContainsKey(strExtensionName))
            {
                // A copy is built so the keys added below never change the stored defaults shared
                // by every call.
                dctParams = new Dictionary<string, string>(m_dctParams[strExtensionName]);
            }
            else
            {
                dctParams = new Dictionary<string, string>();
            }
            dctParams.Add("EntityName", m_strEntityName);
            dctParams.Add("EntityIdField", m_strEntityIdFieldName);
            dctParams.Add("NameField", m_strNameFieldName);
            dctParams.Add("ValueField", m_strValueFieldName);
            dctParams.Add("NameFieldValue", strExtensionName);

            return dctParams;
        }

        /// <summary>
        /// Returns null for an unknown name and throws for a name whose type did not resolve.
        /// Otherwise it creates a new instance on every call, outside the lock.
        /// </summary>
        protected DrariVan GetExtension(string strName)
        {
            Type typ = null;

            lock (m_dctExtensions)
            {
                if (!m_dctExtensions.ContainsKey(strName))
                {
                    // Not Found.
                    return null;
                }

                typ = m_dctExtensions[strName];

                if (typ == null)
                {
                    throw new DrariVanException("Invalid class for '" + strName + "' specified in the unsecure configuration.");
                }
            }
            // A type with a dictionary constructor gets the configured parameters; otherwise it
            // needs a public parameterless constructor. A type that is not a DrariVan fails the
            // cast, and Execute reports that as an error.
            return (typ.GetConstructor(s_atypDictionary) != null) ? (DrariVan)Activator.CreateInstance(typ, new object[] { ConfigParams(strName) })
                                                                  : (DrariVan)Activator.CreateInstance(typ);
        }

        public void Execute(IServiceProvider pvdr)
        {
            IPluginExecutionContext ctxt = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory osf = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            // The service acts as the user in ctxt.UserId.
            IOrganizationService svc = osf.CreateOrganizationService(ctxt.UserId);

            string strName = null;

            try
            {
                // This check comes before the message filter inside the try, so any call with
                // incomplete configuration takes the error path.
                if (m_strEntityName == null || m_strEntityIdFieldName == null || m_strNameFieldName == null || m_strValueFieldName == null)
                {
                    throw new DrariVanException("Missing or invalid configuration values.");
                }
                // Only stage 40 RetrieveMultiple requests on the configured entity go on, compared
                // without case; any other request keeps its results unchanged.
                if (ctxt.Stage != 40 || !ctxt.MessageName.Equals("RetrieveMultiple", StringComparison.InvariantCultureIgnoreCase)
                    || !ctxt.PrimaryEntityName.Equals(m_strEntityName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return;
                }

                // Get Query Conditions
                if (ctxt.InputParameters == null || !ctxt.InputParameters.Contains("Query"))
                {
                    return;
                }
                QueryExpression query = ctxt.InputParameters["Query"] as QueryExpression;
                if (query == null || query.Criteria == null)
                {
                    return;
                }


				// The platform appears to generate one of two query types depending on
                // by what route the QueryExpression is generated.  Both options are checked.

				DataCollection<ConditionExpression> clnConditions = null;
                // Top-level conditions are used when present; otherwise only the first nested
                // filter's conditions are read.
                if (query.Criteria.Conditions != null && query.Criteria.Conditions.Count >= 1)
                {
                    clnConditions = query.Criteria.Conditions;
                }
                else if (query.Criteria.Filters != null && query.Criteria.Filters.Count >= 1 && query.Criteria.Filters[0].Conditions.Count >= 1)
                {
                    clnConditions = query.Criteria.Filters[0].Conditions;
                }
                if (clnConditions == null)
                {
                    return;
                }

				// Extract Extension name and parameters
                DrariVan objExtFunc = null;
                string strParams = null;
                // The name condition must use Equal with one string value, while the value
                // condition may use any operator. Example: name = 'Foo' with value = 'a=1' runs
                // Foo with "a=1". When several name conditions match, the last one decides.
                // strParams stays null without a value condition.
                foreach (ConditionExpression cond in clnConditions)
                {
                    if (cond.AttributeName.Equals(m_strNameFieldName, StringComparison.InvariantCultureIgnoreCase)
                        && cond.Operator.Equals(ConditionOperator.Equal) && cond.Values.Count == 1
                        && cond.Values[0] is string)
                    {
						// Extension Name found
						strName = cond.Values[0] as string;
                        // strName is set before this call, so an error from GetExtension is
                        // reported under that name.
                        objExtFunc = GetExtension(strName);
                    }
                    else if (cond.AttributeName.Equals(m_strValueFieldName, StringComparison.InvariantCultureIgnoreCase)
                        && cond.Values.Count == 1 && cond.Values[0] is string)
                    {
						// Parameter value found
                        strParams = cond.Values[0] as string;
                    }
                }
                // An unknown or absent extension name leaves the platform's normal results in
                // place.
                if (objExtFunc == null)
                {
					// No Extension found. Return.
                    return;
                }

                // The value field must be among the requested columns, matched exactly rather than
                // ignoring case as above.
                if (query.ColumnSet == null || query.ColumnSet.Columns == null || !query.ColumnSet.Columns.Contains(m_strValueFieldName))
                {
					// No parameter requested back.  
                    return;
                }

				// Execute Extension and return results
                string strOutput = objExtFunc.Execute(strParams, pvdr, svc);
                AddOutputValue(ctxt, strName, strOutput);
            }
            catch (FaultException<OrganizationServiceFault> err)
            {
                // Example: a fault "X" with detail "Y" gives "X -- Y".
                string strMsg = err.Message;
                if (err.Detail != null && !string.IsNullOrWhiteSpace(err.Detail.Message))
                {
                    strMsg = strMsg + " -- " + err.Detail.Message;
                }
                // Errors are written into the result instead of being thrown, so the query still
                // succeeds and the caller reads Success false; strName is null if the failure came
                // before a name was found.
                AddOutputValue(ctxt, strName, DrariVan.ReportError(strMsg));
            }
            catch (Exception err)
            {
                AddOutputValue(ctxt, strName, DrariVan.ReportError(err.Message));
            }
        }

        /// <summary>
        /// Reuses the platform's result collection when present, or stores a new empty one so the
        /// output still reaches the caller.
        /// </summary>
        private void AddOutputValue(IPluginExecutionContext ctxt, string strName, string strValue)
        {
            EntityCollection colRet = null;

            if (ctxt.OutputParameters.Contains("BusinessEntityCollection"))
            {
                colRet = (EntityCollection)ctxt.OutputParameters["BusinessEntityCollection"];
            }
            else
            {
                colRet = new EntityCollection(new List<Entity>());
                ctxt.OutputParameters["BusinessEntityCollection"] = colRet;
            }
            // When rows exist, only the first row's value field is overwritten and the other rows
            // stay as returned.
            if (colRet.Entities.Count > 0)
            {
                colRet.Entities[0][m_strValueFieldName] = strValue;
            }
            else
            {
                // With no rows, a synthetic row with an empty id carries the extension name and
                // its output. An id or name field the configuration leaves unnamed is left out, so
                // its error still reaches the value field.
                Entity ent = new Entity(m_strEntityName);
                ent.Id = Guid.Empty;
                if (m_strEntityIdFieldName != null)
                    ent[m_strEntityIdFieldName] = ent.Id;
                if (m_strNameFieldName != null)
                    ent[m_strNameFieldName] = strName;
                ent[m_strValueFieldName] = strValue;
                colRet.Entities.Add(ent);
            }
        }
    }

    /// <summary>
    /// Thrown for configuration problems; Execute's general catch turns its message into the
    /// ErrorMessage of the result.
    /// </summary>
    public class DrariVanException : Exception
    {
        public DrariVanException() : base()
        {
        }
        public DrariVanException(string strMessage) : base(strMessage)
        {
        }
    }
}
