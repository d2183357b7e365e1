/*
 * Talks to the GoTo webinar REST service over HTTP: it gets OAuth tokens with a password grant,
 * lists an organizer's webinars and posts registrants. Each request builds its own HttpClient
 * through MakeHttpClient, which sets the JSON Accept header, a version header, a 30-second timeout
 * and, when a token is passed, the OAuth header. GetWebinars and CreateRegistrant send the
 * instance token set by the constructor or SetAccessToken, so it must be set before they are
 * called. Replies are decoded by TryParseJSON into the model classes, and every call blocks on
 * .Result until the response arrives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Text;

namespace TelriNia.Xrm.PowerPack.PowerWebForm.ProcessWebinarRegistrations.GoTo
{
    public class GoToWebinarApi
    {
        private const string _baseUrl = @"https://api.getgo.com";
        private const string _webinarPath = @"/G2W/rest";
        /// <summary>
        /// string.Format fills {0} with the user name, {1} with the password and {2} with the
        /// client id, each escaped by the callers.
        /// </summary>
        private const string _authString = @"/oauth/access_token?grant_type=password&user_id={0}&password={1}&client_id={2}";
        
        /// <summary>
        /// Token sent by GetWebinars and CreateRegistrant; when it is null, MakeHttpClient adds no
        /// Authorization header.
        /// </summary>
        private string _accessToken { get; set; }

        public GoToWebinarApi(string accessToken)
        {
            _accessToken = accessToken;
        }

        /// <summary>
        /// Validity is judged by whether listing webinars with the given accessToken succeeds.
        /// </summary>
        public bool IsAccessTokenValid(string accessToken, string organizerKey)
        {
            var retVal = false;
            try
            {
                // This checks the token passed in, not this instance's token. GetWebinars rethrows
                // on an HTTP error, so a rejected token lands in the catch and gives false; a
                // reply that does not parse gives Success false without an exception.
                retVal = new GoToWebinarApi(accessToken).GetWebinars(organizerKey).Success; //There might be a better way to check is AccessToken has expired
            }
            catch (Exception e)
            {
                return retVal;
            }
            return retVal;
        }

        public void SetAccessToken(string accessToken)
        {
            _accessToken = accessToken;
        }

        public static string GetNewAccessToken(string userName, string password, string consumerKey)
        {
            // Stays empty when the reply is not valid AuthResponse JSON, so a malformed body
            // returns "" rather than throwing.
            var retVal = string.Empty;

            using (var client = MakeHttpClient())
            {
                try
                {
                    // Credentials are escaped before going into the query string, so a value
                    // containing & or = does not change the parameters sent.
                    string url = string.Format(_baseUrl + _authString, Uri.EscapeDataString(userName), Uri.EscapeDataString(password), Uri.EscapeDataString(consumerKey));

                    var response = client.GetAsync(url).Result;

                    // A non-2xx status throws HttpRequestException here, and the catch below
                    // rethrows it unchanged.
                    response.EnsureSuccessStatusCode();
                    var result = response.Content.ReadAsStringAsync().Result;
                    if (TryParseJSON<AuthResponse>(result).Success)
                        retVal = TryParseJSON<AuthResponse>(result).Data.accessToken;
                }
                catch (Exception ex)
                {
                    throw;
                }
            }
            return retVal;
        }

        public static AuthResponse GetAuthResponse(string userName, string password, string consumerKey)
        {
            // When the body does not parse, this default object comes back with null strings and
            // zero keys.
            var retVal = new AuthResponse();

            using (var client = MakeHttpClient())
            {
                try
                {
                    string url = string.Format(_baseUrl + _authString, Uri.EscapeDataString(userName), Uri.EscapeDataString(password), Uri.EscapeDataString(consumerKey));

                    var response = client.GetAsync(url).Result;

                    response.EnsureSuccessStatusCode();
                    var result = response.Content.ReadAsStringAsync().Result;
                    if (TryParseJSON<AuthResponse>(result).Success)
                        retVal = TryParseJSON<AuthResponse>(result).Data;
                }
                catch (Exception ex)
                {
                    throw;
                }
            }
            return retVal;
        }

        public Result<List<Webinar>> GetWebinars(string organizerKey)
        {
            // Starts as a failure with an empty list, so only a successful parse sets Success to
            // true.
            var retVal = new Result<List<Webinar>> {Data = new List<Webinar>(), Message = "", Success = false};

            using (var client = MakeHttpClient(_accessToken))
            {
                try
                {
                    string url = string.Format(_baseUrl + _webinarPath + @"/organizers/{0}/webinars", organizerKey);

                    var response = client.GetAsync(url).Result;

                    response.EnsureSuccessStatusCode();
                    var result = response.Content.ReadAsStringAsync().Result;
                    if (TryParseJSON<List<Webinar>>(result).Success)
                    {
                        retVal.Data = TryParseJSON<List<Webinar>>(result).Data;
                        retVal.Success = true;
                    }
                    else
                    {
                        // Reached when the body is not a JSON array of webinars; Data stays the
                        // empty list.
                        retVal.Message = "Invalid response";
                    }
                }
                catch (Exception e)
                {
                    retVal.Message = "Exception from request to GoTo: " + e.ToString();
                    throw;
                }
            }
            return retVal;
        }

        public void CreateRegistrant(string organizerKey, string webinarKey, Registrant registrant)
        {
            // The using statement covers the whole try block, so the client is disposed after the
            // post completes or after the exception is rethrown.
            using (var client = MakeHttpClient(_accessToken))
            try
            {
                string url = string.Format(_baseUrl + _webinarPath + @"/organizers/{0}/webinars/{1}/registrants", organizerKey, webinarKey);
                // Registrant has no data contract, so the JSON carries its property names as keys:
                // firstName, lastName and email.
                string content = ToJSONString(registrant);
                // The body is declared as UTF-8 JSON.
                var response = client.PostAsync(url, new StringContent(content, Encoding.UTF8, "application/json")).Result;
                // A non-2xx status throws here, so returning normally means the service accepted
                // the registrant.
                response.EnsureSuccessStatusCode();
                var result = response.Content.ReadAsStringAsync().Result;
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Each caller owns the returned client and disposes it with a using block.
        /// </summary>
        private static HttpClient MakeHttpClient(string accessToken = null)
        {
            var retVal = new HttpClient();
            try
            {
                retVal.DefaultRequestHeaders.Accept.Clear();
                // The token requests call this without a token, so they go out with no
                // Authorization header.
                if (accessToken != null)
                    retVal.DefaultRequestHeaders.Add("Authorization", string.Format("OAuth oauth_token={0}", accessToken));
                retVal.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                retVal.DefaultRequestHeaders.Add("Version", "2");
                retVal.Timeout = new TimeSpan(0, 0, 30);
            }
            catch (Exception e)
            {
                throw new InvalidOperationException(string.Format("Unable to setup Http Client"), e);
            }
            return retVal;
        }

        public string ToJSONString(object T)
        {
            MemoryStream mem = new MemoryStream();
            // The serializer is built for the argument's runtime type; a null argument throws at
            // GetType.
            DataContractJsonSerializer ser = new DataContractJsonSerializer(T.GetType());
            ser.WriteObject(mem, T);
            // Rewinds the stream so the reader starts at the first byte of the written JSON.
            mem.Position = 0;
            StreamReader sr = new StreamReader(mem);
            return sr.ReadToEnd();
        }

        public static Result<T> TryParseJSON<T>(string json)
        {
            var retVal = new Result<T>();
            try
            {
                // The text is turned into UTF-16 bytes, an encoding the JSON reader detects on its
                // own.
                using (MemoryStream stream = new MemoryStream(Encoding.Unicode.GetBytes(json)))
                {
                    DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
                    retVal.Data = (T)ser.ReadObject(stream);
                    retVal.Success = true;
                }
            }
            catch (Exception e)
            {
                // Any failure, including null input or malformed JSON, lands here with Data left
                // at the default value of T.
                retVal.Success = false;
                retVal.Message = e.Message;
            }

            return retVal;
        }
    }
}
