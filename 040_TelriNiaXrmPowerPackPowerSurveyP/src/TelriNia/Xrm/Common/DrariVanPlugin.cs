using System;
using System.Collections.Generic;
using System.Reflection;
using System.ServiceModel;
using System.Xml;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.Common
    {


    /// <summary>
    /// Serves RetrieveMultiple queries on the configured entity by running a named DrariVan and
    /// returning its result as the record's value field, so the entity needs no stored rows.
    /// </summary>
    public class DrariVanPlugin : IPlugin
        {
        protected string m_strEntityName;
        protected string m_strEntityIdFieldName;
        protected string m_strNameFieldName;
        protected string m_strValueFieldName;
        protected Dictionary<string, Type> m_dctExtensions = new Dictionary<string, Type>();
        protected Dictionary<string, Dictionary<string, string>> m_dctParams = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// The unsecure configuration wins; the secure configuration is parsed only when the
        /// unsecure one is null or empty.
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
        /// Constructor signature probed in GetExtension; a type with a constructor taking one
        /// Dictionary&lt;string, string&gt; receives the merged configuration parameters.
        /// </summary>
        static protected Type[] s_atypDictionary = { typeof(Dictionary<string, string>) };

        /// <summary>
        /// 
        /// </summary>
        /// <param name="strXML"></param>
        protected void ParseConfigString(string strXML)
            {
            if (strXML == null || strXML.Length == 0)
                {
                return;
                }

            try
                {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(strXML);

                // Children of the root element are either the four field-name settings or
                // containers whose Extension children define extensions.
                foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                    {
                    switch (node.Name)
                        {
                        case "EntityName":
                            m_strEntityName = node.InnerText.Trim();
                            // continue skips the Extension scan, so a settings element is never
                            // also read as a container.
                            continue;
                        case "EntityIdFieldName":
                            m_strEntityIdFieldName = node.InnerText.Trim();
                            continue;
                        case "NameFieldName":
                            m_strNameFieldName = node.InnerText.Trim();
                            continue;
                        case "ValueFieldName":
                            m_strValueFieldName = node.InnerText.Trim();
                            continue;
                        }

                    foreach (XmlNode extNode in node.ChildNodes)
                        {
                        if (extNode.Name != "Extension") continue;

                        string nameText = null;
                        string typeText = null;
                        Dictionary<string, string> paramsDct = null;

                        foreach (XmlNode extChild in extNode)
                            {
                            if (extChild.Name == "Name") nameText = extChild.InnerText.Trim();
                            else if (extChild.Name == "Type") typeText = extChild.InnerText.Trim();
                            else if (extChild.Name == "Params") paramsDct = GetParams(extChild);
                            }

                        // Add the extension to the Dictionary
                        if (nameText != null && typeText != null)
                            {
                            // Type.GetType returns null for an unknown type name, and that null is
                            // stored; the failure surfaces only when GetExtension is called for
                            // that name.
                            m_dctExtensions.Add(nameText, Type.GetType(typeText));
                            // Add throws on a duplicate name; the catch below then drops every
                            // element after it, so later settings and extensions stay unset.
                            if (paramsDct != null) m_dctParams.Add(nameText, paramsDct);
                            }
                        }
                    }

                }
            catch (Exception)
                {
                }
            }

        /// <summary>
        /// parse an XmlNode containing optional custom parameters for passing to an Extension 
        /// </summary>
        /// <param name="nodeParams">the XmlNode containing optional parameters</param>
        /// <returns></returns>
        protected static Dictionary<string, string> GetParams(XmlNode nodeParams)
            {
            var parms = new Dictionary<string, string>();
            foreach (XmlNode child in nodeParams)
                {
                switch (child.Name)
                    {
                    case "Param":
                        // A Param without a Name attribute throws here, as does a repeated Name on
                        // the Add below.
                        var name = child.Attributes["Name"].Value;
                        var val = child.InnerText.Trim();
                        parms.Add(name, val);
                        break;
                    }
                }

            return parms;
            }

        protected Dictionary<string, string> ConfigParams(string strExtensionName)
            {
            Dictionary<string, string> dctParams;

            if (m_dctParams.ContainsKey(strExtensionName))
                {
                // Copied so the reserved keys added below never change the stored per-extension
                // parameters.
                dctParams = new Dictionary<string, string>(m_dctParams[strExtensionName]);
                }
            else
                {
                dctParams = new Dictionary<string, string>();
                }

            // Add throws if the configured Params already use one of these five keys.
            dctParams.Add("EntityName", m_strEntityName);
            dctParams.Add("EntityIdFieldName", m_strEntityIdFieldName);
            dctParams.Add("NameFieldName", m_strNameFieldName);
            dctParams.Add("ValueFieldName", m_strValueFieldName);
            dctParams.Add("ExtName", strExtensionName);

            return dctParams;
            }


        /// <summary>
        /// 
        /// </summary>
        /// <param name="strName"></param>
        /// <returns></returns>
        protected DrariVan GetExtension(string strName)
            {
            // get the extension Type out of our Dictionary of available Extensions
            Type typ = null;
            lock (m_dctExtensions)
                {
                // An unknown name returns null, so Execute returns without answering; a name whose
                // type failed to load throws instead.
                if (!m_dctExtensions.ContainsKey(strName))
                    {
                    return null;
                    }

                typ = m_dctExtensions[strName];
                if (typ == null)
                    {
                    throw new DrariVanException("DrariVan: No Type named " + strName + " defined for the Plugin");
                    }
                }

            if (typ.GetConstructor(s_atypDictionary) == null)
                {
                // Without the dictionary constructor the type needs a public parameterless
                // constructor.
                return (DrariVan)Activator.CreateInstance(typ);
                }
            else
                {
                return (DrariVan)Activator.CreateInstance(typ, ConfigParams(strName));
                }
            }


        /// <summary>
        /// 
        /// </summary>
        /// <param name="pvdr"></param>
        public void Execute(IServiceProvider pvdr)
            {
            IPluginExecutionContext pec = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));
            // The service runs as the calling user, so extensions see only what that user may
            // read.
            IOrganizationService svc = ((IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory))).CreateOrganizationService(pec.UserId);

            // Name of the requested DrariVan goes here
            string strName = null;

            try
                {
                // make sure the plugin is is configured
                if (m_strEntityName == null || m_strEntityIdFieldName == null || m_strNameFieldName == null || m_strValueFieldName == null)
                    {
                    throw new DrariVanException("Plugin is not configured");
                    }

                // make sure we are Retrieving the correct Entity
                if (pec.Stage != 40 || !pec.MessageName.Equals("RetrieveMultiple", StringComparison.InvariantCultureIgnoreCase) || !pec.PrimaryEntityName.Equals(m_strEntityName, StringComparison.InvariantCultureIgnoreCase))
                    {
                    return;
                    }

                // the InputParameters provide the QueryExpression to inspect
                if (pec.InputParameters == null || !pec.InputParameters.Contains("Query"))
                    {
                    return;
                    }

                // dig a few levels in to get the Name and Value filter criteria
                QueryExpression query = pec.InputParameters["Query"] as QueryExpression;
                if (query == null || query.Criteria == null)
                    {
                    return;
                    }

                DataCollection<ConditionExpression> aConditions = null;
                // Only top-level conditions, or else those of the first nested filter, are
                // searched; deeper filters are ignored.
                if (query.Criteria.Conditions != null && query.Criteria.Conditions.Count >= 1)
                    {
                    aConditions = query.Criteria.Conditions;
                    }
                else if (query.Criteria.Filters != null && query.Criteria.Filters.Count >= 1 && query.Criteria.Filters[0].Conditions.Count >= 1)
                    {
                    aConditions = query.Criteria.Filters[0].Conditions;
                    }
                if (aConditions == null) return;

                DrariVan po = null;
                String strValue = null;
                // If several conditions match, the last name and the last value win; strValue
                // stays null when no value condition is given.
                foreach (ConditionExpression condition in aConditions)
                    {
                    // The name must be an exact Equal match on a single string, while the value
                    // condition accepts any operator.
                    if (condition.AttributeName.Equals(m_strNameFieldName, StringComparison.InvariantCultureIgnoreCase) && condition.Operator.Equals(ConditionOperator.Equal) && condition.Values.Count == 1 && condition.Values[0] is string)
                        {
                        strName = condition.Values[0] as string;
                        po = GetExtension(strName);
                        }
                    else if (condition.AttributeName.Equals(m_strValueFieldName, StringComparison.InvariantCultureIgnoreCase) && condition.Values.Count == 1 && condition.Values[0] is string)
                        {
                        strValue = condition.Values[0] as string;
                        }
                    }

                // check if we are querying our DrariVanEntity by Name
                if (po == null) return;

                // check for the query asking for the DrariVanEntity's "Value" field
                if (query.ColumnSet == null || query.ColumnSet.Columns == null || !query.ColumnSet.Columns.Contains(m_strValueFieldName))
                    {
                    return;
                    }

                // execute the extension
                string strRet = po.Execute(strValue, pvdr, svc);
                Respond(pec, strName, strRet);
                }
            catch (FaultException<OrganizationServiceFault> fault)
                {
                string strEx = fault.Message;
                if (fault.Detail != null && !string.IsNullOrWhiteSpace(fault.Detail.Message))
                    {
                    strEx += ",\r\n" + fault.Detail.Message;
                    }
                Respond(pec, strName, DrariVan.ReportError(strEx));
                }
            catch (Exception e)
                {
                // Every other failure is returned as the value instead of being thrown, so the
                // RetrieveMultiple still succeeds; strName may still be null here.
                Respond(pec, strName, DrariVan.ReportError(e.Message));
                }
            }

        /// <summary>
        /// Writes strValue into the first returned record, or builds a one-record result when the
        /// platform returned none.
        /// </summary>
        private void Respond(IPluginExecutionContext pec, string strName, string strValue)
            {
            // get the suggested OutputParameter if provided, otherwise create a new EntityCollection to return
            EntityCollection ec = null;

            if (pec.OutputParameters.Contains("BusinessEntityCollection"))
                {
                ec = (EntityCollection)pec.OutputParameters["BusinessEntityCollection"];
                }
            else
                {
                ec = new EntityCollection(new List<Entity>());
                pec.OutputParameters["BusinessEntityCollection"] = ec;
                }

            // pull the suggested Business Entity off of the head of the EntiyCollction or create a new one and insert it
            if (ec.Entities.Count > 0)
                {
                // Only the value field is replaced; the existing record keeps its own id and name.
                ec.Entities[0][m_strValueFieldName] = strValue;
                return;
                }

            Entity ent = new Entity(m_strEntityName);
            // new Guid() is the all-zero Guid, not a random one, so every built record shares that
            // id. An id or name field the configuration leaves unnamed is left out, so its error
            // still reaches the value field.
            ent.Id = new Guid();
            if (m_strEntityIdFieldName != null)
                ent[m_strEntityIdFieldName] = ent.Id;
            if (m_strNameFieldName != null)
                ent[m_strNameFieldName] = strName;
            ent[m_strValueFieldName] = strValue;
            ec.Entities.Add(ent);
            }
        }
    }
