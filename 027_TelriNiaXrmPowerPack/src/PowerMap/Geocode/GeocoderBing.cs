/*
 * Joins address parts into a single query string, sends it to the Bing Maps REST Locations
 * service, and returns the first match's latitude and longitude through ref parameters. The two
 * multi-part Geocode overloads only build the string and pass it to the single-string overload,
 * which makes the HTTP call and parses the JSON. The service key comes from GetKey. GetKey reads
 * the key from a configuration row the first time it finds one and keeps it in a static field that
 * all instances share, guarded by a lock. The cleaned-up address lines are kept in instance
 * fields, and each multi-part call overwrites them.
 */
namespace TelriNia.Xrm.PowerPack.PowerMap.Geocode
{
    using BingMapsRESTToolkit;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using System;
    using System.Linq;
    using System.Net.Http;
    using System.IO;
    using System.Text;
    using System.Runtime.Serialization.Json;

    public class GeocoderBing : IGeocoder
    {
        public GeocoderBing()
        {
        }

        /// <summary>
        /// Calls GetKey, so the first call may query the organization. The result is true once a
        /// key row has been found and cached.
        /// </summary>
        public bool KeyIsAvailable(IOrganizationService svc)
        {
            return GetKey(svc) != null;
        }

        public bool Geocode(string strLine1, string strLine2, string strCity, string strStateOrProvince, string strZIPOrPostalCode, IOrganizationService svc, ref double dOutLatitude, ref double dOutLongitude)
        {
            if (string.IsNullOrEmpty(strLine1) && string.IsNullOrEmpty(strLine2) && string.IsNullOrEmpty(strZIPOrPostalCode))
            {
                return false;
            }

            // Newlines become spaces so that a multi-line street field turns into one line.
            // Carriage returns are left as they are.
            m_strLine1 = (strLine1 == null) ? strLine1 : (strLine1.Contains('\n') ? strLine1.Replace('\n', ' ') : strLine1);
            m_strLine2 = (strLine2 == null) ? strLine2 : (strLine2.Contains('\n') ? strLine2.Replace('\n', ' ') : strLine2);
            string strAddress = "";
            strAddress += string.IsNullOrEmpty(m_strLine1) ? "" : (m_strLine1 + ' ');
            strAddress += string.IsNullOrEmpty(m_strLine2) ? "" : m_strLine2;
            strAddress += string.IsNullOrEmpty(strCity) ? "" : ((strAddress.Length > 0 ? ", " : "") + strCity);
            strAddress += string.IsNullOrEmpty(strStateOrProvince) ? "" : ((strAddress.Length > 0 ? ", " : "") + strStateOrProvince);
            strAddress += string.IsNullOrEmpty(strZIPOrPostalCode) ? "" : ((strAddress.Length > 0 ? ", " : "") + strZIPOrPostalCode);

            return Geocode(strAddress, svc, ref dOutLatitude, ref dOutLongitude);
        }

        /// <summary>
        /// Works like the five-part overload but appends the country last, so "A B, C, Z" becomes
        /// "A B, C, Z, X" for country "X".
        /// </summary>
        public bool Geocode(string strLine1, string strLine2, string strCity, string strStateOrProvince, string strZIPOrPostalCode, string strCountry, IOrganizationService svc, ref double dOutLatitude, ref double dOutLongitude)
        {
            if (string.IsNullOrEmpty(strLine1) && string.IsNullOrEmpty(strLine2) && string.IsNullOrEmpty(strZIPOrPostalCode))
            {
                return false;
            }

            m_strLine1 = (strLine1 == null) ? strLine1 : (strLine1.Contains('\n') ? strLine1.Replace('\n', ' ') : strLine1);
            m_strLine2 = (strLine2 == null) ? strLine2 : (strLine2.Contains('\n') ? strLine2.Replace('\n', ' ') : strLine2);
            string strAddress = "";
            strAddress += string.IsNullOrEmpty(m_strLine1) ? "" : (m_strLine1 + ' ');
            strAddress += string.IsNullOrEmpty(m_strLine2) ? "" : m_strLine2;
            strAddress += string.IsNullOrEmpty(strCity) ? "" : ((strAddress.Length > 0 ? ", " : "") + strCity);
            strAddress += string.IsNullOrEmpty(strStateOrProvince) ? "" : ((strAddress.Length > 0 ? ", " : "") + strStateOrProvince);
            strAddress += string.IsNullOrEmpty(strZIPOrPostalCode) ? "" : ((strAddress.Length > 0 ? ", " : "") + strZIPOrPostalCode);
            strAddress += string.IsNullOrEmpty(strCountry) ? "" : ((strAddress.Length > 0 ? ", " : "") + strCountry);

            return Geocode(strAddress, svc, ref dOutLatitude, ref dOutLongitude);
        }

        /// <summary>
        /// Blocks on the request and on reading the body through .Result. Both outputs are written,
        /// and true is returned, only when the reply succeeds and holds at least one resource. In
        /// every other case the ref values keep what the caller passed in.
        /// </summary>
        public bool Geocode(string strAddress, IOrganizationService svc, ref double dOutLatitude, ref double dOutLongitude)
        {
            if (string.IsNullOrWhiteSpace(strAddress))
            {
                return false;
            }

            // Percent-encoding keeps commas, spaces and ampersands inside the q parameter. GetKey
            // may query the organization at this point.
            string encodedAddress = Uri.EscapeDataString(strAddress);
            string myUrl = "http://dev.virtualearth.net/REST/v1/Locations?q=" + encodedAddress + "&key=" + GetKey(svc);

            using (HttpClient httpClient = new HttpClient())
            {
                HttpResponseMessage reponse = httpClient.GetAsync(myUrl).Result;

                if (reponse.IsSuccessStatusCode)
                {
                    HttpContent cont = reponse.Content;
                    var json = cont.ReadAsStringAsync().Result;

                    DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(BingMapsRESTToolkit.Response));
                    // The JSON text is turned back into UTF-16 bytes, an encoding the JSON
                    // serializer detects on its own.
                    using (var stream = new MemoryStream(Encoding.Unicode.GetBytes(json)))
                    {
                        var deserialized = ser.ReadObject(stream) as Response;

                        // Only the first resource set and its first resource are used; any further
                        // candidates are ignored.
                        if ((deserialized.ResourceSets.Length == 0) || (deserialized.ResourceSets.First().Resources.Length == 0))
                        {
                            return false;
                        }

                        // The point's Coordinates array is read as latitude at index 0 and
                        // longitude at index 1.
                        var loc = (BingMapsRESTToolkit.Location)deserialized.ResourceSets.First().Resources.First();
                        dOutLatitude = loc.Point.Coordinates[0];
                        dOutLongitude = loc.Point.Coordinates[1];
                        return true;
                    }
                }
            }
            // A reply whose HTTP status is not a success leaves the outputs unchanged: no match.
            return false;
        }

        /// <summary>
        /// The lock means at most one instance runs the settings query at a time. The query looks
        /// for msdyn_configitem rows named BingMaps-CRM365MapSettings with statecode 0 and caches
        /// the msdyn_config value of the first row returned. If no row matches, nothing is cached,
        /// so the next call queries again. Once cached, the key is never read again from the
        /// organization.
        /// </summary>
        protected static string GetKey(IOrganizationService svc)
        {
            lock (m_objLock)
            {
                if (m_strApiKey == null)
                {
                    QueryExpression qe = new QueryExpression("msdyn_configitem");
                    qe.ColumnSet = new ColumnSet(new string[] { "msdyn_config" });
                    FilterExpression fe = new FilterExpression(LogicalOperator.And);
                    fe.AddCondition(new ConditionExpression("msdyn_name", ConditionOperator.Equal, "BingMaps-CRM365MapSettings"));
                    fe.AddCondition(new ConditionExpression("statecode", ConditionOperator.Equal, "0"));
                    qe.Criteria = fe;
                    qe.Distinct = true; //When true, all duplicate rows are filtered or aggregated into a single row. When false, duplicate rows are returned. The default value is false.
                    EntityCollection ecKeys = svc.RetrieveMultiple(qe);
                    if (ecKeys.Entities.Count > 0)
                        m_strApiKey = ecKeys.Entities[0].GetAttributeValue<string>("msdyn_config");
                }
                return m_strApiKey;
            }
        }

        string m_strLine1 = null;
        string m_strLine2 = null;
        /// <summary>
        /// This is the cached service key, shared by every instance and null until a key row is
        /// found. It is read and written only while m_objLock is held.
        /// </summary>
        static string m_strApiKey = null;
        static object m_objLock = new object();
    }
}
