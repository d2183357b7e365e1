/*
 * Wraps the webinar REST API over HttpClient: a static method exchanges a user name and password
 * for an OAuth token, and instance methods use a stored token to list an organizer's webinars and
 * add registrants. Each of these calls builds its own HttpClient through GetHttpWebRequestClient,
 * which attaches the token header, a JSON accept type, a user agent and a 30-second timeout. Calls
 * block on their tasks with .Result. JSON is written and read through DataContractJsonSerializer,
 * and TryParseJSON reports parse failures in a Result instead of throwing. The token set by the
 * constructor or SetAccessToken is the only state the instance methods share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using TelriNia.Xrm.PowerPack.PowerWebForm.Services;

public class GoToWebinarApi
{
    #region Constants

    private const string G2WAPI_REST_BASEDOMAIN = "https://api.getgo.com";

    private static string G2WAPI_REST_WEBINAR
    {
        get { return G2WAPI_REST_BASEDOMAIN + @"/G2W/rest/organizers/{0}/webinars"; }
    }
    private static string G2WAPI_REST_REGISTRANT
    {
        get { return G2WAPI_REST_BASEDOMAIN + @"/G2W/rest/organizers/{0}/webinars/{1}/registrants"; }
    }
    private static string G2WAPI_OAUTH_TOKEN
    {
        get { return G2WAPI_REST_BASEDOMAIN + @"/oauth/v2/token"; }
    }
    /// <summary>
    /// {0} takes the client id when this authorize URL is formatted.
    /// </summary>
    private static string G2WAPI_OAUTH_REQUESTCODE
    {
        get { return G2WAPI_REST_BASEDOMAIN + @"/oauth/v2/authorize?response_type=code&client_id={0}&state=apistate"; }
    }

    private const string G2WAPI_HEADER_KEY_AUTH = "Authorization";
    private const string G2WAPI_HEADER_AUTH = "Basic";

    private const string G2WAPI_AUTH_PARAM_GRANT_TYPE = "grant_type";
    private const string G2WAPI_AUTH_PARAM_PASSWORD = "password";
    private const string G2WAPI_AUTH_PARAM_USERNAME = "username";

    #endregion
    /// <summary>
    /// Token sent on every instance request; if it is null, GetHttpWebRequestClient sends no
    /// Authorization header.
    /// </summary>
    private string _accessToken
    {
        get; set;
    }

    public GoToWebinarApi(string accessToken)
    {
        _accessToken = accessToken;
    }
    /// <summary>
    /// Validates an access token and organizer key combo
    /// </summary>
    /// <param name="accessToken">GoToWebinar access token</param>
    /// <param name="organizerKey">GoToWebinar client organizerKey</param>
    public bool IsAccessTokenValid(string accessToken, string organizerKey)
    {
        bool isValid = false;
        try
        {
            // Validity means a webinar list request with this token and organizer key succeeds; a
            // fresh instance is used, so this object's own token is left unchanged.
            isValid = new GoToWebinarApi(accessToken).GetWebinars(organizerKey).Success;
        }
        catch (Exception ex) { return isValid; }
        return isValid;
    }
    /// <summary>
    /// Sets the access token of the API class
    /// </summary>
    /// <param name="accessToken"></param>
    public void SetAccessToken(string accessToken)
    {
        _accessToken = accessToken;
    }
    /// <summary>
    /// Gets a new access token from the GoToWebinar api
    /// </summary>
    /// <param name="userName">GoToWebinar UsernameP</param>
    /// <param name="password">GoToWebinar Password</param>
    /// <param name="consumerKey">GoToWebinar Consumer Key</param>
    /// <param name="consumerSecret">GoToWebinar Consumer Secret</param>
    public static AuthResponse GetNewAccessToken(string userName, string password, string consumerKey, string consumerSecret)
    {
        AuthResponse authResponse = new AuthResponse();
        // The client is built without a token, so no Authorization header exists yet and the check
        // below always sets Basic credentials, e.g. key k and secret s send the Base64 of "k:s".
        var http = GetHttpWebRequestClient(null);
        try
        {
            if (!http.DefaultRequestHeaders.Contains(G2WAPI_HEADER_KEY_AUTH))
            {
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(G2WAPI_HEADER_AUTH, Convert.ToBase64String(
                Encoding.UTF8.GetBytes(consumerKey + ":" + consumerSecret)));
            }

            var request = new HttpRequestMessage(HttpMethod.Post, G2WAPI_OAUTH_TOKEN);
            var kvpList = new List<KeyValuePair<string, string>>();
            // Form body for the OAuth password grant: grant_type=password plus the user's name and
            // password.
            kvpList.Add(new KeyValuePair<string, string>(G2WAPI_AUTH_PARAM_GRANT_TYPE, G2WAPI_AUTH_PARAM_PASSWORD));
            kvpList.Add(new KeyValuePair<string, string>(G2WAPI_AUTH_PARAM_USERNAME, userName));
            kvpList.Add(new KeyValuePair<string, string>(G2WAPI_AUTH_PARAM_PASSWORD, password));
            request.Content = new FormUrlEncodedContent(kvpList);

            HttpResponseMessage response = http.SendAsync(request).Result;//response with a 401 or 500 will not throw an exception
            response.EnsureSuccessStatusCode();//will throw an exception unless 200
            string responseJson = response.Content.ReadAsStringAsync().Result;

            // If the body is not valid AuthResponse JSON, the empty AuthResponse created above is
            // returned instead of an error.
            var authResult = TryParseJSON<AuthResponse>(responseJson);
            if (authResult.Success)
            {
                authResponse = authResult.Data;
            }
        }
        catch (Exception ex) { throw; }
        finally
        {
            http.Dispose();
        }

        return authResponse;
    }
    /// <summary>
    /// GetWebinars
    /// </summary>
    public Result<List<Webinar>> GetWebinars(string organizerKey)
    {
        // Starts as a failed result with an empty list, so Data is not null when parsing fails.
        Result<List<Webinar>> r = new Result<List<Webinar>>() { Data = new List<Webinar>(), Message = "", Success = false };


        var http = GetHttpWebRequestClient(_accessToken);
        try
        {
            string response_url = string.Format(G2WAPI_REST_WEBINAR, organizerKey);

            // .Result blocks until the response arrives; a timeout or network failure surfaces as
            // an exception that the catch below rethrows.
            HttpResponseMessage response = http.GetAsync(response_url).Result;//response with a 401 or 500 will not throw an exception
            response.EnsureSuccessStatusCode();//will throw an exception unless 200
            string responseJson = response.Content.ReadAsStringAsync().Result;

            var tryresult = TryParseJSON<List<Webinar>>(responseJson);
            if (tryresult.Success)
            {
                r.Data = tryresult.Data; r.Success = true;
            }
            else
            {
                r.Message = "Error PArsing Response: ";
            }
        }
        catch (Exception ex)
        {
            r.Message = "Error Message: " + ex.ToString(); throw;
        }
        finally
        {
            http.Dispose();
        }

        return r;
    }
    /// <summary>
    /// Creates a registrant on a webinar
    /// </summary>
    /// <param name="registrant"></param>
    public void CreateRegistrant(string organizerKey, string webinarKey, Registrant registrant)
    {
        var http = GetHttpWebRequestClient(_accessToken);
        try
        {
            //make webrequest
            string response_url = string.Format(G2WAPI_REST_REGISTRANT, organizerKey, webinarKey);

            // The registrant is serialized under its DataContract member names to form the JSON
            // body.
            string data = ToJSONString(registrant);

            HttpResponseMessage response = http.PostAsync(response_url, new StringContent(data, Encoding.UTF8, "application/json")).Result;//response with a 401 or 500 will not throw an exception
            response.EnsureSuccessStatusCode();//will throw an exception unless 200
            string responseJson = response.Content.ReadAsStringAsync().Result;
        }
        catch (Exception ex) { throw; }
    }
    #region HELPERFUNCTIONS

    /// <summary>
    /// Gets an http client for web request
    /// </summary>
    /// <param name="accessToken"></param>
    private static HttpClient GetHttpWebRequestClient(string accessToken = null)
    {
        HttpClient http = new HttpClient();
        try
        {
            http.DefaultRequestHeaders.Accept.Clear();
            // Only instance calls pass a token, and it is sent as "OAuth oauth_token=<token>"
            // rather than as a Bearer value.
            if (accessToken != null)
            {
                http.DefaultRequestHeaders.Add(G2WAPI_HEADER_KEY_AUTH, string.Format("OAuth oauth_token={0}", accessToken));
            }
            http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            http.DefaultRequestHeaders.Add("User-Agent", "Go-To-Webinar-Client v1.0");
            // Each request made with this client may take at most 30 seconds.
            http.Timeout = new TimeSpan(0, 0, 30);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(string.Format("Error getting go to webinar web client"), ex);
        }
        return http;
    }
    /// <summary>
    /// Converts serializes an object into a JSON string
    /// </summary>
    /// <param name="T">Object to serializes</param>
    public string ToJSONString(object T)
    {
        var jsonSerialiser = new MemoryStream();
        var ser = new DataContractJsonSerializer(T.GetType());
        ser.WriteObject(jsonSerialiser, T);
        // Rewinds after writing; without this the reader would start at the end and return an
        // empty string.
        jsonSerialiser.Position = 0;
        var sr = new StreamReader(jsonSerialiser);
        return sr.ReadToEnd();
    }
    public static Result<T> TryParseJSON<T>(string json)
    {
        Result<T> r = new Result<T>();
        try
        {
            // The bytes are UTF-16 (Encoding.Unicode), which the serializer's JSON reader detects
            // from the stream.
            MemoryStream stream = new MemoryStream(Encoding.Unicode.GetBytes(json));
            using (stream)
            {
                var ser = new DataContractJsonSerializer(typeof(T));
                //deserialize 
                r.Data = (T)ser.ReadObject(stream);
                r.Success = true;
            }
        }
        catch (Exception ex)
        {
            // Malformed JSON, a type mismatch or a null json string all end here with Success
            // false and the exception text, while Data keeps its default.
            r.Success = false; r.Message = ex.Message;
        }
        return r;
    }

    #endregion
}
