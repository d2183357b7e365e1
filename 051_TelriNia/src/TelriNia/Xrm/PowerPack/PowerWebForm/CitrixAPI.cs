/*
 * Sends one GoToWebinar registrant to a webinar's registrants REST endpoint and turns the outcome
 * into an HTML fragment string. CreateMeeting serializes the registrant to JSON with Serialize,
 * posts it with an OAuth header, and reads the reply through Deserialize into a Response. Errors
 * never escape the method: each failure path returns text instead, either fields from the parsed
 * error body or the exception message.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Web;
using System.ServiceModel;

using System.Runtime.Serialization.Json;


namespace TelriNia.Xrm.PowerPack.PowerWebForm
{
    // Inside the namespace, so that these types come before 045's global GoToWebinarApi and Registrant.
    using TelriNia.Xrm.PowerPack.PowerWebForm.ProcessWebinarRegistrations.GoTo;
    public class CitrixAPI
    {
        public CitrixAPI() { }

        /// <summary>
        /// Returns HTML, not a key. On success it holds a heading plus registrantKey and joinUrl.
        /// On an HTTP error with a JSON body it holds that body's description and incident.
        /// Otherwise it holds only the exception message.
        /// </summary>
        public string CreateMeeting(string OrganizerKey, string webinarKey, TelriNia.Xrm.PowerPack.PowerWebForm.ProcessWebinarRegistrations.GoTo.Registrant registrant, string OauthToken)
        {
            // Both keys form the path, e.g. organizer 12 and webinar 34 give
            // .../organizers/12/webinars/34/registrants.
            String sUrl = String.Format("https://api.citrixonline.com/G2W/rest/organizers/{0}/webinars/{1}/registrants", OrganizerKey, webinarKey);
            StringBuilder sbResult = new StringBuilder("");

            string details = this.Serialize<Registrant>(registrant);

            System.Net.WebClient wc = new System.Net.WebClient();
            wc.Headers = new System.Net.WebHeaderCollection();
            wc.Headers.Add("Accept", "application/json");
            wc.Headers.Add("Content-Type", "application/json");

            // The header takes the form OAuth oauth_token=<token>, so the caller must pass a
            // current token for the organizer.
            wc.Headers.Add("Authorization", String.Format("OAuth oauth_token={0}", OauthToken));

            try
            {
                // WebClient throws WebException when the reply has an error status, so 4xx and 5xx
                // replies land in the catch below instead of being parsed here.
                String sResponseData = wc.UploadString(sUrl, "POST", details);

                Response response = this.Deserialize<Response>(sResponseData);

                sbResult.AppendFormat("<h2>Success</h2>", new object[] { });
                sbResult.AppendFormat(String.Format("registrantKey: {0}<br />", response.registrantKey), new object[] { });
                sbResult.AppendFormat(String.Format("joinUrl: {0}<br />", response.joinUrl), new object[] { });
            }
            catch (System.Net.WebException exc)
            {
                // A null Response means no HTTP reply arrived at all, for example after a
                // connection failure, so there is no body to read.
                if (exc.Response == null)
                {
                    sbResult.AppendFormat(exc.Message, new object[] { });
                    return sbResult.ToString();
                }

                System.IO.StreamReader sr;
                String sResponseData;

                // An HTTP error status usually carries a JSON body. It is read into the same
                // Response shape, so members the error omits stay null and print as empty.
                using (sr = new System.IO.StreamReader(exc.Response.GetResponseStream()))
                {
                    sResponseData = sr.ReadToEnd();

                    Response response;
                    // A body that is not JSON of this shape makes Deserialize throw, and only the
                    // original web error message is returned then.
                    try
                    {
                        response = this.Deserialize<Response>(sResponseData);
                    }
                    catch (Exception)
                    {
                        sbResult.Append(exc.Message);
                        return sbResult.ToString();
                    }

                    sbResult.AppendFormat("<h2>Edit the registrant's @ GoToWebinar</h2>", new object[] { });
                    sbResult.AppendFormat(String.Format("<p>{0}</p>", response.description), new object[] { });
                    sbResult.AppendFormat(String.Format("<p>{0}</p>", response.incident), new object[] { });

                    sbResult.AppendFormat(String.Format("registrantKey: {0}<br />", response.registrantKey), new object[] { });
                    sbResult.AppendFormat(String.Format("joinUrl: {0}<br />", response.joinUrl), new object[] { });
                }
            }
            catch (Exception exc)
            {
                // Any other failure, such as a serialization error or an invalid URL, is reported
                // as its message alone.
                sbResult.AppendFormat(exc.Message, new object[] { });
            }

            return sbResult.ToString();
        }

        /// <summary>
        /// Writes obj through a DataContractJsonSerializer for type T into a memory buffer, then
        /// decodes those bytes as UTF-8 text.
        /// </summary>
        private string Serialize<T>(T obj)
        {
            DataContractJsonSerializer serializerInst = new DataContractJsonSerializer(typeof(T));

            MemoryStream ms = new MemoryStream();

            serializerInst.WriteObject(ms, obj);

            string jsonString = Encoding.UTF8.GetString(ms.ToArray());

            ms.Close();

            return jsonString;

        }

        /// <summary>
        /// Inverse of Serialize: it parses UTF-8 JSON into a new T. Malformed input throws, and
        /// CreateMeeting catches that.
        /// </summary>
        T Deserialize<T>(string json)
        {
            DataContractJsonSerializer DataContractJsonSerializerInst = new DataContractJsonSerializer(typeof(T));

            MemoryStream ss = new MemoryStream(Encoding.UTF8.GetBytes(json));

            return (T)DataContractJsonSerializerInst.ReadObject(ss);
        }
    }
}
