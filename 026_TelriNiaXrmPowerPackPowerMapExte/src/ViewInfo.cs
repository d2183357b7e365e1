using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.ServiceModel;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerPack.PowerMap.Extensions
{
    /// <summary>
    /// Holds one view's FetchXML with a lat/long bounding-box filter added, plus its e-mail fields
    /// and display columns. Instances come only from GetViewInfo, which caches one per view ID for
    /// the life of the process.
    /// </summary>
    public class ViewInfo
    {
        public Guid ViewId { get; set; }
        public enum ViewType { saved = 0, user = 1 }
        public ViewType TypeOfView { get; set; }
        public string LatitudeField { get; set; }
        public string LongitudeField { get; set; }

        /// <summary>
        /// Rewrites the four placeholder value attributes inside the shared document and returns
        /// its text, so every call changes the state seen by the next. The document is locked
        /// while it is written and read, so concurrent callers on the same view do not
        /// interleave. Bounds are inclusive (ge/le). svc is not used.
        /// </summary>
        public string GetFetchXml(double dLatMin, double dLatMax, double dLongMin, double dLongMax, IOrganizationService svc)
        {
            lock (m_xdocFetch)
            {
                // Set the filter values
                m_xattLatMin.Value = dLatMin.ToString(NumberFormatInfo.InvariantInfo);
                m_xattLatMax.Value = dLatMax.ToString(NumberFormatInfo.InvariantInfo);
                m_xattLongMin.Value = dLongMin.ToString(NumberFormatInfo.InvariantInfo);
                m_xattLongMax.Value = dLongMax.ToString(NumberFormatInfo.InvariantInfo);

                return m_xdocFetch.OuterXml;
            }
        }
        /// <summary>
        /// Returns the cached list itself, so changes made by a caller are seen by every later
        /// caller of this view.
        /// </summary>
        public List<ColumnInfo> GetColumns()
        {
            return m_lstColumns;
        }
        public List<EmailFieldInfo> GetEmailFields()
        {
            return m_lstEmailFields;
        }

        /// <summary>
        /// Set only after Initialize finishes. If Initialize throws, it stays false and the next
        /// GetViewInfo call retries.
        /// </summary>
        protected bool m_bIsInitialized = false;

        protected string m_strPrimaryAttribute = null;
        protected XmlDocument m_xdocFetch = null;
        protected XmlAttribute m_xattLatMin = null;
        protected XmlAttribute m_xattLatMax = null;
        protected XmlAttribute m_xattLongMin = null;
        protected XmlAttribute m_xattLongMax = null;
        protected List<EmailFieldInfo> m_lstEmailFields = null;
        protected List<ColumnInfo> m_lstColumns = null;

        protected ViewInfo()
        { }

        public static readonly string[] s_strViewTypeEntityName = new string[2] { "savedquery", "userquery" };
        public static readonly string[] s_strViewTypeDisplayName = new string[2] { "Saved View", "Personal View" };
        protected static Dictionary<Guid, ViewInfo> s_dctViews = new Dictionary<Guid, ViewInfo>();

        public static ViewInfo GetViewInfo(Guid idView, IOrganizationService svc)
        {
            ViewInfo vnfo = null;
            // The dictionary lock is held only for the lookup or insert, so slow service calls for
            // one view do not block callers asking for other views.
            lock (s_dctViews)
            {
                if (s_dctViews.ContainsKey(idView))
                {
                    vnfo = s_dctViews[idView];
                }
                else
                {
                    vnfo = new ViewInfo();
                    // The entry is added before it is initialized. Other threads can take it at
                    // once, but they wait on the per-instance lock below.
                    s_dctViews.Add(idView, vnfo);
                }
            }

            // Checking the flag under the instance lock makes only one thread run Initialize for a
            // given view. Later threads find the work already done.
            lock (vnfo)
            {
                if (vnfo.m_bIsInitialized == false)
                {
                    vnfo.ViewId = idView;
                    vnfo.Initialize(svc);
                }
            }

            return vnfo;
        }
        /// <summary>
        /// The next GetViewInfo for this ID builds a new instance. Callers that already hold the
        /// old instance keep using it.
        /// </summary>
        public static void RemoveCachedViewInfo(Guid idView)
        {
            lock (s_dctViews)
            {
                if (s_dctViews.ContainsKey(idView))
                {
                    s_dctViews.Remove(idView);
                }
            }
        }


        // Initialize the ViewInfo.
        // Populates this ViewInfo.
        protected void Initialize(IOrganizationService svc)
        {
            // Populate the FetchXML, accompanying info, and the columns for this view
            string strEntityName = null;
            string strFetchXML = null;
            string strLayoutXML = null;
            string strViewName = GetViewXmls(svc, out strEntityName, out strFetchXML, out strLayoutXML);

            // Any one of the three being null means the view cannot be used, even when a record
            // with that ID was found.
            if (strEntityName == null || strFetchXML == null || strLayoutXML == null)
            {
                throw new TelriNia.Xrm.Common.DrariVanException("Could not find a view" + (strViewName != null ? " \"" + strViewName + "\"" : "") + " matching the given ID.");
            }

            // Read the entity's metadata and populate the lat/long
            if (GetLatLongFieldNames(strEntityName, svc) == false)
            {
                throw new TelriNia.Xrm.Common.DrariVanException("Entity does not have properties that reference the latitude/longitude attribute fields: " + strEntityName + ".");
            }

            // Read the entity's metadata and populate the primary attribute and email address fields
            string strPrimaryAttribute = CrmEntityInfo.GetPrimaryAttribute(strEntityName, svc);
            m_lstEmailFields = CrmEntityInfo.GetEmailAddressFields(strEntityName, svc);

            // Modify the FetchXML
            m_xdocFetch = new XmlDocument();
            m_xdocFetch.LoadXml(strFetchXML);
            ModifyFetchXml(svc);

            // Get each of the fields selected in the FetchXML
            m_lstColumns = GetColumnInfo(strFetchXML, strLayoutXML, strPrimaryAttribute, svc);

            m_bIsInitialized = true;
        }



        // Get the information for a given view, from the view
        // GUID provided in the constructor.
        // 
        // Tries to find this view in savedqueries first, then tries
        // in userqueries.
        // 
        // Returns the view's name.
        public string GetViewXmls(IOrganizationService svc, out string strEntityName, out string strFetchXML, out string strLayoutXML)
        {
            var colsRequested = new ColumnSet(new string[] { "name", "returnedtypecode", "fetchxml", "layoutxml" });

            // Try to find the view in savedqueries
            ViewType viewType = ViewType.saved;
            try
            {
                var entView = svc.Retrieve(s_strViewTypeEntityName[(int)viewType], ViewId, colsRequested);

                strFetchXML = entView.GetAttributeValue<string>("fetchxml");
                strLayoutXML = entView.GetAttributeValue<string>("layoutxml");
                strEntityName = entView.GetAttributeValue<string>("returnedtypecode");

                return entView.GetAttributeValue<string>("name");
            }
            catch (System.ServiceModel.FaultException e)
            {
                // Only a "does not exist" fault leads to trying personal views. Any other fault is
                // thrown again. Rethrowing with "throw e" resets the stack trace.
                if (e.Message.EndsWith("does not exist", StringComparison.OrdinalIgnoreCase))
                {
                    // Do nothing
                }
                else
                {
                    throw e;
                }
            }

            // Couldn't find the view in savedqueries. Try to find the view in userqueries
            ViewType viewTypeOther = (viewType == ViewType.saved) ? ViewType.user : ViewType.saved;
            // A fault here is not caught, so a view ID found in neither table comes back to the
            // caller as the service fault.
            var entUView = svc.Retrieve(s_strViewTypeEntityName[(int)viewTypeOther], ViewId, colsRequested);

            strFetchXML = entUView.GetAttributeValue<string>("fetchxml");
            strLayoutXML = entUView.GetAttributeValue<string>("layoutxml");
            strEntityName = entUView.GetAttributeValue<string>("returnedtypecode");

            return entUView.GetAttributeValue<string>("name");
        }
        // Get the lat/long fields for the entity with the given logical name.
        //
        // Returns true if a default attribute mapping exists for this entity,
        // false otherwise.
        public bool GetLatLongFieldNames(string strEntity, IOrganizationService svc)
        {
            var qry = new QueryExpression("velocitas_attributemapping");
            qry.ColumnSet = new ColumnSet(new string[2] { "velocitas_lat_attrib", "velocitas_long_attrib" });

            var flt = new FilterExpression(LogicalOperator.And);
            flt.AddCondition(new ConditionExpression("velocitas_entity", ConditionOperator.Equal, strEntity));
            flt.AddCondition(new ConditionExpression("velocitas_default", ConditionOperator.Equal, "true"));

            qry.Criteria = flt;

            EntityCollection results = svc.RetrieveMultiple(qry);
            if (results.Entities.Count > 0)
            {
                Entity ent = results.Entities[0];

                LatitudeField = ent.GetAttributeValue<string>("velocitas_lat_attrib");
                LongitudeField = ent.GetAttributeValue<string>("velocitas_long_attrib");
                return true;
            }
            else
            {
                return false;
            }
        }


        // Modify the FetchXML to get the fields we need.
        // Need Lat and Long for sure. Also need any email addresses.
        // 
        // NOTE: view.fetchxml is effectively the filter on the view. It is presented
        // in the query builder as the criteria, not the selected fields. To get
        // informtaion, you need to use view.layoutxml.
        protected void ModifyFetchXml(IOrganizationService svc)
        {
            // Select the filter. If it doesn't exist, make it
            XmlElement eleFetch = (XmlElement)m_xdocFetch.SelectSingleNode("//fetch/entity");
            XmlNode nodeFilter = m_xdocFetch.SelectSingleNode("//fetch/entity/filter");
            if (nodeFilter == null)
            {
                nodeFilter = m_xdocFetch.CreateElement("filter");
                var attType = m_xdocFetch.CreateAttribute("type");
                attType.Value = "and";
                nodeFilter.Attributes.Append(attType);

                eleFetch.AppendChild(nodeFilter);
            }
            else if (nodeFilter.Attributes.Count <= 0 || nodeFilter.Attributes["type"] == null || nodeFilter.Attributes["type"].Value != "and")
            {
                // Wrap the existing filter in an "and" filter
                XmlElement newFilter = m_xdocFetch.CreateElement("filter");
                var attType = m_xdocFetch.CreateAttribute("type");
                attType.Value = "and";
                newFilter.Attributes.Append(attType);

                // AppendChild moves the node from the entity into the new filter, so the original
                // criteria appear only once.
                newFilter.AppendChild(nodeFilter);
                eleFetch.AppendChild(newFilter);
                nodeFilter = newFilter;
            }

            XmlAttribute attA = null;

            // Add latitude "ge" latMin and latitude "le" latMax.
            XmlElement nodeCondition = m_xdocFetch.CreateElement("condition");
            attA = m_xdocFetch.CreateAttribute("attribute");
            attA.Value = LatitudeField;
            nodeCondition.Attributes.Append(attA);
            attA = m_xdocFetch.CreateAttribute("operator");
            attA.Value = "ge";
            nodeCondition.Attributes.Append(attA);
            // The field keeps a reference to the value attribute, so GetFetchXml can fill in the
            // real bound later without searching the document again. The "0" is only there until
            // the first call.
            m_xattLatMin = m_xdocFetch.CreateAttribute("value");
            m_xattLatMin.Value = "0";
            nodeCondition.Attributes.Append(m_xattLatMin);
            nodeFilter.AppendChild(nodeCondition);

            nodeCondition = m_xdocFetch.CreateElement("condition");
            attA = m_xdocFetch.CreateAttribute("attribute");
            attA.Value = LatitudeField;
            nodeCondition.Attributes.Append(attA);
            attA = m_xdocFetch.CreateAttribute("operator");
            attA.Value = "le";
            nodeCondition.Attributes.Append(attA);
            m_xattLatMax = m_xdocFetch.CreateAttribute("value");
            m_xattLatMax.Value = "0";
            nodeCondition.Attributes.Append(m_xattLatMax);
            nodeFilter.AppendChild(nodeCondition);

            // Add longitude "ge" longMin and longitude "le" longMax.
            nodeCondition = m_xdocFetch.CreateElement("condition");
            attA = m_xdocFetch.CreateAttribute("attribute");
            attA.Value = LongitudeField;
            nodeCondition.Attributes.Append(attA);
            attA = m_xdocFetch.CreateAttribute("operator");
            attA.Value = "ge";
            nodeCondition.Attributes.Append(attA);
            m_xattLongMin = m_xdocFetch.CreateAttribute("value");
            m_xattLongMin.Value = "0";
            nodeCondition.Attributes.Append(m_xattLongMin);
            nodeFilter.AppendChild(nodeCondition);

            nodeCondition = m_xdocFetch.CreateElement("condition");
            attA = m_xdocFetch.CreateAttribute("attribute");
            attA.Value = LongitudeField;
            nodeCondition.Attributes.Append(attA);
            attA = m_xdocFetch.CreateAttribute("operator");
            attA.Value = "le";
            nodeCondition.Attributes.Append(attA);
            m_xattLongMax = m_xdocFetch.CreateAttribute("value");
            m_xattLongMax.Value = "0";
            nodeCondition.Attributes.Append(m_xattLongMax);
            nodeFilter.AppendChild(nodeCondition);

            // Check the existing attributes to add the lat/long and email attributes, if necessary
            var lstAttribNames = new List<string>();
            // Gets the names already selected, so no attribute is requested twice. Attribute
            // elements that have no name are skipped.
            XmlNodeList nodesAttribs = m_xdocFetch.SelectNodes("//fetch/entity/attribute");
            foreach (XmlNode nodeAttrib in nodesAttribs)
            {
                if (nodeAttrib.Attributes["name"] == null)
                {
                    continue;
                }
                string strAttribName = nodeAttrib.Attributes["name"].Value;
                lstAttribNames.Add(strAttribName);
            }
            if (!lstAttribNames.Contains(LatitudeField))
            {
                var attribLatitude = m_xdocFetch.CreateElement("attribute");
                var attB = m_xdocFetch.CreateAttribute("name");
                attB.Value = LatitudeField;
                attribLatitude.Attributes.Append(attB);
                eleFetch.AppendChild(attribLatitude);
            }
            if (!lstAttribNames.Contains(LongitudeField))
            {
                var attribLongitude = m_xdocFetch.CreateElement("attribute");
                var attB = m_xdocFetch.CreateAttribute("name");
                attB.Value = LongitudeField;
                attribLongitude.Attributes.Append(attB);
                eleFetch.AppendChild(attribLongitude);
            }
            foreach (EmailFieldInfo emailField in m_lstEmailFields)
            {
                if (!lstAttribNames.Contains(emailField.LogicalName))
                {
                    var attribEmailField = m_xdocFetch.CreateElement("attribute");
                    var attV = m_xdocFetch.CreateAttribute("name");
                    attV.Value = emailField.LogicalName;
                    attribEmailField.Attributes.Append(attV);
                    eleFetch.AppendChild(attribEmailField);
                }
            }
        }


        // Parse the FetchXML and LayoutXML to get all the the fields for
        // this view.
        protected static List<ColumnInfo> GetColumnInfo(string strFetchXML, string strLayoutXML, string strPrimaryAttributeName, IOrganizationService svcMeta)
        {
            // Read the fetchxml
            var xdocFetch = new XmlDocument();
            xdocFetch.LoadXml(strFetchXML);

            var xdocLayout = new XmlDocument();
            xdocLayout.LoadXml(strLayoutXML);

            // get the primary entity type name
            XmlNode nodeEntity = xdocFetch.SelectSingleNode("//fetch/entity");
            string strEntityName = nodeEntity.Attributes["name"].Value;

            var lstColumnInfos = new List<ColumnInfo>();

            foreach (XmlNode xcell in xdocLayout.GetElementsByTagName("cell"))
            {
                // Every cell must have a name attribute. Otherwise this throws
                // NullReferenceException.
                string strColumnName = xcell.Attributes["name"].Value;

                string strColumnDisplayName = null;
                string strLookupEntityName = null;
                string strStringFormatType = null;

                // Check if we are displaying an attribute from a linked entity.
                // They will be named something like "child_entity_name.attribute_name"
                if (strColumnName.Contains("."))
                {
                    // Splitting with a limit of 2 keeps any further dots inside the attribute
                    // part, e.g. "a.b.c" becomes "a" and "b.c". Since the name contains a dot, the
                    // split always yields two parts, so the else branch below is never reached.
                    string[] arrName = strColumnName.Split(new char[] { '.' }, 2);
                    if (arrName.Length == 2)
                    {
                        string strLinkEntSchemaName = arrName[0];
                        string strLinkAttribSchemaName = arrName[1];

                        // The prefix is matched against the link-entity's alias, which is how the
                        // layout names a linked column.
                        XmlNode nodeLink = xdocFetch.SelectSingleNode("//fetch/entity/link-entity[@alias = '" + strLinkEntSchemaName + "']");

                        // eg: if I'm displaying account.industry,
                        // the "to" is industry, and the "from" is the account's GUID
                        string strLinkEntLogicalName = nodeLink.Attributes["name"].Value;
                        string strLinkFromName = nodeLink.Attributes["to"].Value;

                        strColumnDisplayName = CrmEntityInfo.GetAttributeInfo(strLinkEntLogicalName, strLinkAttribSchemaName, svcMeta).DisplayName + " (" + 
                                               CrmEntityInfo.GetAttributeInfo(strEntityName, strLinkFromName, svcMeta).DisplayName + ")";
                    }
                    else
                    {
                        strColumnDisplayName = strColumnName;
                    }
                }
                else
                {
                    var crmAttributeInfo = CrmEntityInfo.GetAttributeInfo(strEntityName, strColumnName, svcMeta);
                    strColumnDisplayName = crmAttributeInfo.DisplayName;
                    strLookupEntityName = crmAttributeInfo.LookupEntityName;
                    strStringFormatType = crmAttributeInfo.StringFormatType;
                }

                // The primary-attribute flag is set only for a column whose name exactly matches
                // the primary attribute. A linked column never matches.
                lstColumnInfos.Add(new ColumnInfo(strColumnName, strColumnDisplayName, strLookupEntityName, (strColumnName == strPrimaryAttributeName), strStringFormatType));
            }

            return lstColumnInfos;
        }
    }
}
