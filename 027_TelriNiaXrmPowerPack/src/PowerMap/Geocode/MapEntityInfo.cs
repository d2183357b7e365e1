/*
 * Holds the names of the columns that carry a table's address parts, latitude and longitude. The
 * names come from one of two sources. One is an active eui_crm365nativeentitysettings row, looked
 * up through GetEntityInfo and cached per logical name in a static dictionary. The other is an XML
 * step configuration parsed by getInnerTexts, and that result is not cached. Both paths fill only
 * the fields they find and leave the rest null. IsValid then decides whether enough columns are
 * known to geocode.
 */
namespace TelriNia.Xrm.PowerPack.PowerMap.Geocode
{
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using System;
    using System.Collections.Generic;
    using System.Xml;

    public class MapEntityInfo
    {
        public MapEntityInfo(string strLogicalName)
        {
            m_strLogicalName = strLogicalName;
        }

        public string LogicalName
        {
            get
            {
                return m_strLogicalName;
            }
        }

        public string Line1Field
        {
            get
            {
                return m_strLine1Field;
            }
        }

        public string Line2Field
        {
            get
            {
                return m_strLine2Field;
            }
        }

        public string CityField
        {
            get
            {
                return m_strCityField;
            }
        }

        public string StateOrProvinceField
        {
            get
            {
                return m_strStateOrProvinceField;
            }
        }

        public string PostalCodeField
        {
            get
            {
                return m_strPostalCodeField;
            }
        }

        public string CountryField
        {
            get
            {
                return m_strCountryField;
            }
        }

        public string LatitudeField
        {
            get
            {
                return m_strLatitudeField;
            }
        }

        public string LongitudeField
        {
            get
            {
                return m_strLongitudeField;
            }
        }

        public bool IsValid
        {
            get
            {
                return (m_strLatitudeField != null) && (m_strLongitudeField != null) && ((m_strCityField != null) && (m_strStateOrProvinceField != null) || (m_strPostalCodeField != null));
            }
        }

        /// <summary>
        /// Holding the lock on m_infos makes the check, the query and the insert one step, so
        /// concurrent callers for one name add it only once. A null result is not stored, so a
        /// table with no settings row is queried again on every call. Stored entries are never
        /// refreshed or removed. Keys use the dictionary's default case-sensitive comparison, so
        /// "account" and "Account" are looked up separately.
        /// </summary>
        public static MapEntityInfo GetEntityInfo(string strLogicalName, IOrganizationService svc)
        {
            lock (m_infos)
            {
                MapEntityInfo objInfo = null;
                if (m_infos.ContainsKey(strLogicalName))
                {
                    objInfo = m_infos[strLogicalName];
                }
                else
                {
                    objInfo = GetEntityInfoFromCRM(strLogicalName, svc);
                    if (objInfo != null)
                    {
                        m_infos.Add(strLogicalName, objInfo);
                    }
                }
                return objInfo;
            }
        }

        /// <summary>
        /// Reads the organization directly, with no cache. If several active rows match the logical
        /// name, only the first one returned is used. Null means that no active row exists. An
        /// attribute missing from the row leaves its field null.
        /// </summary>
        public static MapEntityInfo GetEntityInfoFromCRM(string strLogicalName, IOrganizationService svc)
        {
            QueryExpression qe = new QueryExpression("eui_crm365nativeentitysettings");
            qe.ColumnSet = new ColumnSet(new string[] { "eui_addressline1field", "eui_addressline2field", "eui_cityfield", "eui_stateorprovincefield", "eui_postalcodefield", "eui_countryfield", "eui_latitudefield", "eui_longitudefield" });
            FilterExpression fe = new FilterExpression(LogicalOperator.And);
            fe.AddCondition(new ConditionExpression("eui_entitylogicalname", ConditionOperator.Equal, strLogicalName));
            fe.AddCondition(new ConditionExpression("statecode", ConditionOperator.Equal, "0"));
            qe.Criteria = fe;
            EntityCollection ecEntityInfo = svc.RetrieveMultiple(qe);
            if (ecEntityInfo.Entities.Count == 0)
            {
                return null;
            }

            Entity entInfo = ecEntityInfo.Entities[0];
            MapEntityInfo objInfo = new MapEntityInfo(strLogicalName);
            if (entInfo.Contains("eui_addressline1field"))
            {
                objInfo.m_strLine1Field = entInfo.GetAttributeValue<string>("eui_addressline1field");
            }

            if (entInfo.Contains("eui_addressline2field"))
            {
                objInfo.m_strLine2Field = entInfo.GetAttributeValue<string>("eui_addressline2field");
            }

            if (entInfo.Contains("eui_cityfield"))
            {
                objInfo.m_strCityField = entInfo.GetAttributeValue<string>("eui_cityfield");
            }

            if (entInfo.Contains("eui_stateorprovincefield"))
            {
                objInfo.m_strStateOrProvinceField = entInfo.GetAttributeValue<string>("eui_stateorprovincefield");
            }

            if (entInfo.Contains("eui_postalcodefield"))
            {
                objInfo.m_strPostalCodeField = entInfo.GetAttributeValue<string>("eui_postalcodefield");
            }

            if (entInfo.Contains("eui_countryfield"))
            {
                objInfo.m_strCountryField = entInfo.GetAttributeValue<string>("eui_countryfield");
            }

            if (entInfo.Contains("eui_latitudefield"))
            {
                objInfo.m_strLatitudeField = entInfo.GetAttributeValue<string>("eui_latitudefield");
            }

            if (entInfo.Contains("eui_longitudefield"))
            {
                objInfo.m_strLongitudeField = entInfo.GetAttributeValue<string>("eui_longitudefield");
            }

            return objInfo;
        }

        /// <summary>
        /// Builds settings from XML whose root element has child elements named Line1, Line2, City,
        /// StateOrProvince, PostalCode, Country, Latitude and Longitude, or whose root element carries
        /// the attributes that GeocodePluginMgrPlugin writes into a step's configuration (see
        /// s_attNames). Unknown names are ignored. This result is not cached.
        /// </summary>
        public static MapEntityInfo GetEntityInfo(string strLogicalName, string strConfig)
        {
            // getInnerTexts returns null for empty input, for XML that does not parse, and for
            // repeated names. In each of these cases the caller gets null rather than an empty
            // object.
            Dictionary<string, string> info = getInnerTexts(strConfig);
            if (info == null)
            {
                return null;
            }

            // A configuration that parses but names none of the known entries produces an object
            // with every field null, and IsValid reports that object as false.
            MapEntityInfo objInfo = new MapEntityInfo(strLogicalName);
            if (info.ContainsKey("Line1"))
            {
                objInfo.m_strLine1Field = info["Line1"];
            }

            if (info.ContainsKey("Line2"))
            {
                objInfo.m_strLine2Field = info["Line2"];
            }

            if (info.ContainsKey("City"))
            {
                objInfo.m_strCityField = info["City"];
            }

            if (info.ContainsKey("StateOrProvince"))
            {
                objInfo.m_strStateOrProvinceField = info["StateOrProvince"];
            }

            if (info.ContainsKey("PostalCode"))
            {
                objInfo.m_strPostalCodeField = info["PostalCode"];
            }

            if (info.ContainsKey("Country"))
            {
                objInfo.m_strCountryField = info["Country"];
            }

            if (info.ContainsKey("Latitude"))
            {
                objInfo.m_strLatitudeField = info["Latitude"];
            }

            if (info.ContainsKey("Longitude"))
            {
                objInfo.m_strLongitudeField = info["Longitude"];
            }

            return objInfo;
        }

        /// <summary>
        /// Maps each child element name under the root to its inner text, and each known attribute
        /// of the root to its value under the element name. Any failure, including a repeated name
        /// that makes Add throw, returns null for the whole document.
        /// </summary>
        protected static Dictionary<string, string> getInnerTexts(string strXML)
        {
            if ((strXML == null) || (strXML.Length == 0))
            {
                return null;
            }

            try
            {
                Dictionary<string, string> dicTexts = new Dictionary<string, string>();
                XmlDocument doc = new XmlDocument();
                // With no resolver set, DTDs and external entities referenced by the XML are not
                // fetched while loading.
                doc.XmlResolver = null;
                doc.LoadXml(strXML);

                // Every child node is taken, not only elements. A text or comment node directly
                // under the root is stored under a name such as #text or #comment, which
                // GetEntityInfo ignores. A nested element contributes its full inner text,
                // including the text of its descendants.
                foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                {
                    dicTexts.Add(node.Name, node.InnerText);
                }
                // Attributes not listed in s_attNames are skipped. A known attribute is stored
                // under its element name, so AddressLineFieldName="x" is read as Line1="x". If the
                // same configuration also has a Line1 child element, the second Add throws and the
                // whole result becomes null.
                foreach (XmlAttribute att in doc.DocumentElement.Attributes)
                {
                    if (s_attNames.ContainsKey(att.Name))
                    {
                        dicTexts.Add(s_attNames[att.Name], att.Value);
                    }
                }
                return dicTexts;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// These are column names copied from the settings row or from the XML. Each one stays null
        /// when its source has no matching entry, and IsValid checks for that.
        /// </summary>
        protected string m_strLogicalName = null;
        protected string m_strLine1Field = null;
        protected string m_strLine2Field = null;
        protected string m_strCityField = null;
        protected string m_strStateOrProvinceField = null;
        protected string m_strPostalCodeField = null;
        protected string m_strCountryField = null;
        protected string m_strLatitudeField = null;
        protected string m_strLongitudeField = null;
        /// <summary>
        /// Caches settings per logical name. GetEntityInfo(string, IOrganizationService) fills it,
        /// and reads and writes it only under a lock on the dictionary itself. It never holds a
        /// null value.
        /// </summary>
        private static Dictionary<string, MapEntityInfo> m_infos = new Dictionary<string, MapEntityInfo>();
        /// <summary>
        /// The attribute names of GeocodePluginMgrPlugin's step configuration, with the element
        /// name each one stands for.
        /// </summary>
        private static Dictionary<string, string> s_attNames = new Dictionary<string, string>
        {
            { "AddressLineFieldName", "Line1" }, { "SubMunicipalityFieldName", "Line2" }, { "MunicipalityFieldName", "City" },
            { "CountrySubdivisionRegionFieldName", "StateOrProvince" }, { "PostalCodeFieldName", "PostalCode" },
            { "CountryRegionFieldName", "Country" }, { "LatitudeFieldName", "Latitude" }, { "LongitudeFieldName", "Longitude" }
        };
    }
}
