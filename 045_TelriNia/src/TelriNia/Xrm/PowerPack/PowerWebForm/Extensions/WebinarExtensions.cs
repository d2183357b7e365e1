/*
 * Runs the webinar actions named in a semicolon-separated request string and returns the string
 * built by ToJSONString. Execute splits the request into key/value pairs. It then runs, in a fixed
 * order, each action whose name appears in the text: refresh the stored API credentials, list
 * webinars with keys the caller supplies, seed approval-status rows, regenerate the encryption
 * pair, look up one webinar record, and delete stored token records. Settings live in
 * mp_webinarconfiguration records, named by mp_name with their value in mp_value. Both the
 * credential refresh and the encryption helpers read and write the key/IV pair kept there. Results
 * are left in private fields exposed through the [DataMember] properties, and _success and
 * _errorMessage summarise the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

using TelriNia.Xrm.Common;

using System.Net;

using System.Runtime.Serialization;


namespace TelriNia.Xrm.PowerPack.PowerWebForm.Extensions
{
    /// <summary>
    /// Handler derived from DrariVan whose only public instance entry point is Execute; the private
    /// helpers are reached only through it. Fields are never reset inside Execute, so results from
    /// an earlier call on the same instance stay in place unless a later action overwrites them.
    /// </summary>
    [DataContract]
    public class WebinarExtensions : DrariVan
    {
        /// <summary>
        /// Stays false until Execute reaches its end without an exception; the catch in Execute
        /// sets it back to false.
        /// </summary>
        private bool _success = false;
        /// <summary>
        /// Carries either the message chosen by GetInnerExceptionMessge or, after a GetAttendees
        /// request, the raw WebinarKey text, even when the call succeeds.
        /// </summary>
        private string _errorMessage = "";
        /// <summary>
        /// Returned as WebinarsDetail.
        /// </summary>
        private List<WebinarsDetail> _webinarsDetail = new List<WebinarsDetail>();
        /// <summary>
        /// Replaced as a whole by GetRequestGoToWebinarApis with the Data of the API response.
        /// </summary>
        private List<Webinar> _webinars = new List<Webinar>();
        private List<ResponseGetRegistrant> _attendess = new List<ResponseGetRegistrant>();
        /// <summary>
        /// Filled in place by SetDataOfGoToWebinarConfiguration through the WebinarInfo property,
        /// which hands out this same object.
        /// </summary>
        private WebinarInfo _webinarInfo = new WebinarInfo();
        /// <summary>
        /// These three are set only by GetSingleRegistrants, and only when a mp_gotowebinar record
        /// matches both the key and the id; otherwise they keep these defaults.
        /// </summary>
        private bool _webinarMap = false;
        private string _webinarMapValue = "";
        private string _fieldName = "";
        /// <summary>
        /// Base64 ciphertext of the WebinarType value, produced with the key/IV pair that
        /// GenerateEncrytionKey has just generated and stored.
        /// </summary>
        private string _encryptedWebinarPassword = "";

        /// <summary>
        /// Each property has a set accessor, as DataContract serialisation of a property needs one,
        /// but the setter discards the value. The property therefore always reports its backing
        /// field.
        /// </summary>
        [DataMember]
        public bool Success { get { return _success; } set { } }

        [DataMember]
        public string ErrorMessage { get { return _errorMessage; } set { } }

        [DataMember]
        public List<WebinarsDetail> WebinarsDetail { get { return _webinarsDetail; } set { } }

        [DataMember]
        public List<Webinar> Webinars { get { return _webinars; } set { } }

        [DataMember]
        public List<ResponseGetRegistrant> Attendess { get { return _attendess; } set { } }

        /// <summary>
        /// Set from the request only for GetOauthToken and read by GetRequestGoToWebinarApis. It
        /// has no DataMember, so it is left out of the serialised result, as is OrganizerKey below.
        /// </summary>
        private string OauthToken { get; set; }

        private string OrganizerKey { get; set; }

        [DataMember]
        public WebinarInfo WebinarInfo { get { return _webinarInfo; } set { } }

        [DataMember]
        public bool WebinarMap { get { return _webinarMap; } set { } }

        [DataMember]
        public string WebinarMapValue { get { return _webinarMapValue; } set { } }

        [DataMember]
        public string FieldName { get { return _fieldName; } set { } }

        [DataMember]
        public string EncryptedWebinarPassword { get { return _encryptedWebinarPassword; } set { } }

        /// <summary>
        /// Entry point. It parses strParams, runs the matching actions, and records the outcome in
        /// _success and _errorMessage. Exceptions raised anywhere inside are caught here, so the
        /// caller gets the ToJSONString result instead of an exception from the actions themselves.
        /// </summary>
        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            try
            {
                IPluginExecutionContext context = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));
                ITracingService tracer = (ITracingService)pvdr.GetService(typeof(ITracingService));

                //Adding Support For TlS 1.2
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // Empty or whitespace input is rejected before parsing, and the catch below
                // reports the message. The parsing that follows splits on ';' and then on the
                // first '=' only. For example, "GetAttendees;WebinarId=x;WebinarKey=12" gives
                // GetAttendees→"", WebinarId→"x", WebinarKey→"12", and a value may itself contain
                // '='. A repeated key makes ToDictionary throw, which also lands in the catch.
                if (string.IsNullOrWhiteSpace(strParams))
                    throw new DrariVanException("InvalidParams Selected!");

                //Prepare the dictionary object
                Dictionary<string, string> objParams = strParams
                                 .Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries)
                                 .Select(Seg => { return Seg.Split(new char[] { '=' }, 2); })
                                 .ToDictionary(Seg => Seg[0], Seg => Seg.Length > 1 ? Seg[1] : "");

                // Actions are picked by searching the raw string for a substring, not by
                // dictionary key. One request can therefore run several of these blocks, always in
                // the order they are written here.
                if (strParams.Contains("ModuleInline"))
                {
                    // Refreshes or creates the stored token and organizer key and copies the user
                    // name, token and key into WebinarInfo; it does not set _success itself.
                    SetDataOfGoToWebinarConfiguration(pvdr, tracer);
                }
                if (strParams.Contains("GetOauthToken"))
                {
                    // Both keys must be present; if either is missing this block does nothing, and
                    // _success is still set to true at the end.
                    if (objParams.ContainsKey("OrganizerKey") && objParams.ContainsKey("OauthToken"))
                    {
                        OrganizerKey = objParams["OrganizerKey"];
                        OauthToken = objParams["OauthToken"];
                        // Relies on the two properties being assigned just above, because
                        // GetRequestGoToWebinarApis reads them rather than taking arguments.
                        GetRequestGoToWebinarApis(tracer);
                        this._success = true;
                    }
                }
                if (strParams.Contains("GetWebinarDetails"))
                {
                    // A missing WebinarId throws KeyNotFoundException, and text that is not a GUID
                    // throws FormatException; Execute's catch reports either one.
                    Guid webinarId = new Guid(objParams["WebinarId"]);
                    GetWebinarDetails(webinarId, pvdr, tracer);

                }
                if (strParams.Contains("GetWebinarsDetail"))
                {
                    tracer.Trace("Starting Get Detail of Webinars");
                    if (objParams.ContainsKey("WebinarType"))
                    {
                        tracer.Trace("Getting Webinar Type = {0}", objParams["WebinarType"]);
                        string strWebinarType = objParams["WebinarType"];
                        // The WebinarType value is what gets encrypted: it is passed as the
                        // password argument, and the result appears in EncryptedWebinarPassword.
                        GenerateEncrytionKey(pvdr, strWebinarType, tracer);
                    }
                    this._success = true;
                }
                if (strParams.Contains("GetAttendees"))
                {
                    // Indexing throws if WebinarId is absent, so the whitespace check below only
                    // covers a key that is present but blank.
                    string strWebinarId = objParams["WebinarId"];
                    if (!string.IsNullOrWhiteSpace(strWebinarId))
                    {
                        Guid WebinarId = new Guid(objParams["WebinarId"]);

                        string WebinarKey = objParams["WebinarKey"].ToString();
                        int intWebKey = 0;
                        this._errorMessage = WebinarKey;
                        // A WebinarKey that is not a whole number within Int32 range skips the
                        // lookup without an error, and the block still reports success.
                        if (Int32.TryParse(WebinarKey, out intWebKey))
                        {
                            GetSingleRegistrants(WebinarId, pvdr, intWebKey);
                        }
                    }
                    this._success = true;
                }
                if (strParams.Contains("GenerateKeys"))
                {
                    // Removes the stored token and organizer key records, so the next ModuleInline
                    // request takes the branch that always asks the API for a new token.
                    DeleteConfigurationKeys(pvdr);
                }
                // Reached only when nothing above threw, including when no action name matched at
                // all.
                this._success = true;
            }
            catch (Exception ex)
            {
                this._success = false;
                // Only one level of inner exception is used. The helpers wrap failures in a new
                // Exception without an inner one, so the caller sees their fixed text, such as
                // "Error While reading Organizer Key", and the details are only in the trace.
                this._errorMessage = GetInnerExceptionMessge(ex);
            }

            // Runs after the try/catch, so the serialised state reflects either the success path
            // or the caught error.
            return ToJSONString();
        }

        /// <summary>
        /// Generates a fresh 16-letter IV string and a 32-letter key, creates or updates the
        /// EncryptionRGB and EncryptionKey configuration records with them, and encrypts the given
        /// password with that pair. SetDataOfGoToWebinarConfiguration later decrypts the Password
        /// record with whatever pair is stored. A Password value therefore has to be encrypted with
        /// the pair written by the latest call.
        /// </summary>
        private void GenerateEncrytionKey(IServiceProvider serviceProvider, string password, ITracingService tracer)
        {
            //Get Organization service
            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // Passing null runs the organization service as the system user rather than as the
            // calling user.
            IOrganizationService service = serviceFactory.CreateOrganizationService(null);

            string EncryptionRGB = CreateEncryptionRGB();
            tracer.Trace("RGB Enc Key created");
            string encryptionKey = CreateEncryptionKey();
            tracer.Trace("Encryption Key created");

            EntityCollection entityCollectionRgb = GetCollectionOfEntities(service, new ColumnSet("mp_name", "mp_value", "mp_configurationid"), "mp_webinarconfiguration",
             new ConditionExpression("mp_name", ConditionOperator.Equal, "EncryptionRGB"));

            // Only zero matches (create) and exactly one match (update) are handled; with two or
            // more records of this name, nothing is written.
            if (entityCollectionRgb.Entities.Count == 0)
            {
                tracer.Trace("RGB Key doesn't exist. So creating a new one...");
                Entity eReGKey = new Entity("mp_webinarconfiguration");
                eReGKey["mp_name"] = "EncryptionRGB";
                eReGKey["mp_value"] = EncryptionRGB;
                service.Create(eReGKey);
            }
            else if (entityCollectionRgb.Entities.Count == 1 && entityCollectionRgb.Entities[0].GetAttributeValue<string>("mp_name") == "EncryptionRGB")
            {
                tracer.Trace("RGB Key already existed. So updating its value...");
                entityCollectionRgb.Entities[0]["mp_value"] = EncryptionRGB;
                service.Update(entityCollectionRgb.Entities[0]);
            }

            EntityCollection entityCollectionEncKey = GetCollectionOfEntities(service, new ColumnSet("mp_name", "mp_value", "mp_configurationid"), "mp_webinarconfiguration",
             new ConditionExpression("mp_name", ConditionOperator.Equal, "EncryptionKey"));

            if (entityCollectionEncKey.Entities.Count == 0)
            {
                tracer.Trace("Encryption Key doesn't exist. So creating a new one...");
                Entity eEncKey = new Entity("mp_webinarconfiguration");
                eEncKey["mp_name"] = "EncryptionKey";
                eEncKey["mp_value"] = encryptionKey;
                service.Create(eEncKey);
            }
            else if (entityCollectionEncKey.Entities.Count == 1 && entityCollectionEncKey.Entities[0].GetAttributeValue<string>("mp_name") == "EncryptionKey")
            {
                tracer.Trace("Encryption Key already existed. So updating its value...");
                entityCollectionEncKey.Entities[0]["mp_value"] = encryptionKey;
                service.Update(entityCollectionEncKey.Entities[0]);
            }

            tracer.Trace("Fetched access token...");
            AuthResponse objAccessToken = new AuthResponse();

            EntityCollection entityCollectionWebAppPassword = GetCollectionOfEntities(service, new ColumnSet("mp_name", "mp_value", "mp_configurationid"), "mp_webinarconfiguration",
              new ConditionExpression("mp_name", ConditionOperator.Equal, "OrganizerKey"));
            if (entityCollectionWebAppPassword.Entities.Count == 0)
            {
                tracer.Trace("WebApp password key not found");
            }

            tracer.Trace("Encripting WebApp password...");

            // The pair used here is the newly generated one, not a value read back from the
            // records above.
            string strEncryptedPassword = EncryptString(password, EncryptionRGB, encryptionKey);
            tracer.Trace("Encrypted string = {0}", strEncryptedPassword);
            _encryptedWebinarPassword = strEncryptedPassword;
        }

        /// <summary>
        /// Loads every mp_webinarconfiguration record and decrypts the stored password. It keeps
        /// the stored access token if the API accepts it; otherwise it requests a new token and
        /// organizer key with the user name, password, client id and secret, and writes them back.
        /// The values end up in WebinarInfo.
        /// </summary>
        private void SetDataOfGoToWebinarConfiguration(IServiceProvider serviceProvider, ITracingService tracer)
        {
            // The local OrganizerKey hides the class property of the same name, so assignments in
            // this method never reach the property used by GetRequestGoToWebinarApis; the value
            // leaves only through WebinarInfo.
            string UserName = string.Empty, EncryptionKey = string.Empty, EncryptionRGB = string.Empty, UserPassword = string.Empty;
            string AccessTokenKey = string.Empty, OrganizerKey = string.Empty;
            string ClientId = string.Empty;
            string ClientSecret = string.Empty;

            // These new, unsaved entities act as the fallback. If no matching record is found,
            // they are Created with mp_name set; otherwise they are replaced by the retrieved
            // record, which carries its id and can be Updated.
            Entity eAccessToken = new Entity("mp_webinarconfiguration");
            Entity eOrganizerKey = new Entity("mp_webinarconfiguration");
            try
            {
                //Get Organization service
                IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                IOrganizationService service = serviceFactory.CreateOrganizationService(null);

                // Get login configurations
                ConfigurationKeyValidation objValidation = new ConfigurationKeyValidation();
                // A null condition retrieves all configuration records, which the loop below sorts
                // out by mp_name.
                EntityCollection entityCollection = GetCollectionOfEntities(service, new ColumnSet("mp_name", "mp_value", "mp_configurationid"), "mp_webinarconfiguration", null);
                tracer.Trace("GoToWebinar Configurationn Records retrieved");
                // If two records share an mp_name, the later one in the result overwrites the
                // earlier value.
                foreach (Entity entity in entityCollection.Entities)
                {
                    if (entity.GetAttributeValue<string>("mp_name") == "UserName")
                    {
                        objValidation.UserNameExists = true;
                        if (entity.GetAttributeValue<string>("mp_value") != null)
                        {
                            UserName = entity.GetAttributeValue<string>("mp_value");
                            tracer.Trace("Username = {0}", UserName);
                        }
                    }
                    else if (entity.GetAttributeValue<string>("mp_name") == "EncryptionRGB")
                    {
                        objValidation.EncryptionRGBExists = true;
                        if (entity.GetAttributeValue<string>("mp_value") != null)
                        {
                            EncryptionRGB = entity.GetAttributeValue<string>("mp_value");
                            tracer.Trace("EncryptionRGB read");
                        }
                    }
                    else if (entity.GetAttributeValue<string>("mp_name") == "EncryptionKey")
                    {
                        objValidation.EncryptionKeyExists = true;
                        if (entity.GetAttributeValue<string>("mp_value") != null)
                        {
                            EncryptionKey = entity.GetAttributeValue<string>("mp_value");
                            tracer.Trace("EncryptionKey read");
                        }
                    }
                    else if (entity.GetAttributeValue<string>("mp_name") == "Password")
                    {
                        objValidation.PasswordExists = true;
                        if (entity.GetAttributeValue<string>("mp_value") != null)
                        {
                            UserPassword = entity.GetAttributeValue<string>("mp_value");
                            tracer.Trace("Password read");
                        }
                    }
                    else if (entity.GetAttributeValue<string>("mp_name") == "AccessTokenKey")
                    {
                        eAccessToken = entity;
                        objValidation.AccessTokenKeyExists = true;
                        if (entity.GetAttributeValue<string>("mp_value") != null)
                        {
                            AccessTokenKey = entity.GetAttributeValue<string>("mp_value");
                            tracer.Trace("AccessTokenKey read");
                        }
                    }
                    else if (entity.GetAttributeValue<string>("mp_name") == "OrganizerKey")
                    {
                        eOrganizerKey = entity;
                        objValidation.OrganizerKeyExists = true;
                        if (entity.GetAttributeValue<string>("mp_value") != null)
                        {
                            OrganizerKey = entity.GetAttributeValue<string>("mp_value");
                            tracer.Trace("GoToWebinarOrganizerKey = {0}", OrganizerKey);
                        }
                    }

                    else if (entity.GetAttributeValue<string>("mp_name") == "ClientId")
                    {
                        if (entity.GetAttributeValue<string>("mp_value") != null)
                        {
                            ClientId = entity.GetAttributeValue<string>("mp_value");
                            tracer.Trace("ClientId = {0}", ClientId);
                        }
                    }
                    else if (entity.GetAttributeValue<string>("mp_name") == "ClientSecret")
                    {
                        if (entity.GetAttributeValue<string>("mp_value") != null)
                        {
                            ClientSecret = entity.GetAttributeValue<string>("mp_value");
                            tracer.Trace("ClientSecret read");
                        }
                    }
                }
                // Throws only when both the key and the IV are empty; if just one is missing,
                // DecryptString gets an empty byte array for it.
                if (EncryptionKey == string.Empty && EncryptionRGB == string.Empty)
                {
                    throw new InvalidPluginExecutionException("Password_Not_Set");
                }

                // Runs before any token check, so a Password value that is not valid Base64 fails
                // this method even when the stored token is still good.
                UserPassword = DecryptString(UserPassword, EncryptionRGB, EncryptionKey, tracer);
                tracer.Trace("Decrypted the String");

                // This branch runs when both a stored token and an organizer key exist. The token
                // is checked with the API and replaced only if it is rejected.
                if (!string.IsNullOrWhiteSpace(AccessTokenKey) && !string.IsNullOrWhiteSpace(OrganizerKey))
                {
                    tracer.Trace("Valid AccessToken and OrganizerKeys are NOT available");

                    tracer.Trace("OrganizerKeys = {0}", OrganizerKey);

                    GoToWebinarApi objGtwApiCall = new GoToWebinarApi(AccessTokenKey);

                    tracer.Trace("Validating Access Token.");
                    if (!objGtwApiCall.IsAccessTokenValid(AccessTokenKey, OrganizerKey))
                    {
                        tracer.Trace("Calling GTW API to get a new AccessToken");
                        // All four credentials must be non-empty; otherwise the rejected token is
                        // kept and passed on to WebinarInfo unchanged.
                        if (UserName != string.Empty && UserPassword != string.Empty && ClientId != string.Empty && ClientSecret != string.Empty)
                        {
                            AuthResponse objTokenResponse = GoToWebinarApi.GetNewAccessToken(UserName, UserPassword, ClientId, ClientSecret);
                            tracer.Trace("Successfully Recieved new Access token");

                            tracer.Trace("AccessTokenKey read");
                            // The value is set before choosing Update or Create. The create path
                            // below adds only mp_name.
                            eAccessToken["mp_value"] = objTokenResponse.accessToken;

                            if (objValidation.AccessTokenKeyExists)
                            {
                                tracer.Trace("Updating the Acces Token Value set.");
                                service.Update(eAccessToken);
                            }
                            else
                            {
                                tracer.Trace("Creating a new record as the keys are not available.");
                                eAccessToken["mp_name"] = "AccessTokenKey";
                                service.Create(eAccessToken);
                            }
                            AccessTokenKey = objTokenResponse.accessToken;
                            tracer.Trace("Successfully Updated the new Access token");

                            tracer.Trace("Updating Organization Key");
                            tracer.Trace("GoToWebinarOrganizerKey = {0}", objTokenResponse.organizerKey);
                            eOrganizerKey["mp_value"] = objTokenResponse.organizerKey;

                            if (objValidation.OrganizerKeyExists)
                            {
                                tracer.Trace("Updating the Organizer Key Value set.");
                                service.Update(eOrganizerKey);
                            }
                            else
                            {
                                tracer.Trace("Creating a new record as the keys are not available.");
                                eOrganizerKey["mp_name"] = "OrganizerKey";
                                service.Create(eOrganizerKey);
                            }

                            OrganizerKey = objTokenResponse.organizerKey;
                            tracer.Trace("Successfully updated the Organization key");
                        }
                    }
                    tracer.Trace("Valid AccessToken and OrganizerKeys are NOT available done...................");
                }
                else
                {
                    // Reached when the stored token or organizer key is blank or missing. A new
                    // token is then always requested, provided all four credentials are present.
                    tracer.Trace("Valid AccessToken and OrganizerKeys are available");
                    tracer.Trace("Calling GTW API to get a new AccessToken");

                    if (UserName != string.Empty && UserPassword != string.Empty && ClientId != string.Empty && ClientSecret != string.Empty)
                    {
                        AuthResponse objTokenResponse = GoToWebinarApi.GetNewAccessToken(UserName, UserPassword, ClientId, ClientSecret);
                        tracer.Trace("Successfully Recieved new Access token");
                        tracer.Trace("AccessTokenKey read");

                        if (objValidation.AccessTokenKeyExists)
                        {
                            tracer.Trace("Updating the Acces Token Value set.");
                            eAccessToken["mp_value"] = objTokenResponse.accessToken;
                            service.Update(eAccessToken);
                            tracer.Trace("Successfully Updated the Acces Token Value.");
                        }
                        else
                        {
                            eAccessToken["mp_name"] = "AccessTokenKey";
                            eAccessToken["mp_value"] = objTokenResponse.accessToken;
                            service.Create(eAccessToken);
                            tracer.Trace("Successfully Created the Acces Token record.");
                        }

                        AccessTokenKey = objTokenResponse.accessToken;
                        tracer.Trace("Successfully Updated the new Access token");

                        tracer.Trace("Updating Organization Key");
                        tracer.Trace("GoToWebinarOrganizerKey = {0}", objTokenResponse.organizerKey);

                        if (objValidation.OrganizerKeyExists)
                        {
                            tracer.Trace("Updating the Organizer Key Value set.");
                            eOrganizerKey["mp_value"] = objTokenResponse.organizerKey;
                            service.Update(eOrganizerKey);
                            tracer.Trace("Successfully Updated the Organizer Key");
                        }
                        else
                        {
                            tracer.Trace("Creating a new record as the keys are not available.");
                            eOrganizerKey["mp_name"] = "OrganizerKey";
                            eOrganizerKey["mp_value"] = objTokenResponse.organizerKey;
                            service.Create(eOrganizerKey);
                            tracer.Trace("Successfully Created the Organization key");
                        }

                        OrganizerKey = objTokenResponse.organizerKey;
                        tracer.Trace("Successfully updated the Organization key");
                    }
                }
                tracer.Trace("Done Setting the Configuration Keys");
                // Runs whether or not a refresh happened, so WebinarInfo may receive empty strings
                // when nothing was stored and no credentials were available.
                WebinarInfo.UserName = UserName;
                WebinarInfo.OauthToken = AccessTokenKey;
                WebinarInfo.OrganizerKey = OrganizerKey;
            }
            catch (Exception ex)
            {
                tracer.Trace("Exception in SetDataOfGoToWebinarCOnfigration Message :{0}", ex);
                // The original exception reaches only the trace; the caller gets this fixed
                // message with no inner exception.
                throw new Exception("Error While reading Organizer Key");
            }
        }

        /// <summary>
        /// Builds a QueryExpression on entityName with the given columns. A non-null expression
        /// becomes its single AND condition; null returns the entity's records without any filter.
        /// Exceptions from RetrieveMultiple are rethrown to the caller.
        /// </summary>
        public static EntityCollection GetCollectionOfEntities(IOrganizationService service, ColumnSet columnSet, string entityName, ConditionExpression expression = null)
        {
            EntityCollection entityCollection = new EntityCollection();
            try
            {
                QueryExpression _query = new QueryExpression();
                if (expression != null)
                {
                    _query = new QueryExpression
                    {
                        EntityName = entityName,
                        ColumnSet = columnSet,
                        Criteria = new FilterExpression
                        {
                            FilterOperator = LogicalOperator.And,
                            Conditions = { expression }
                        }
                    };
                }
                else
                {
                    _query = new QueryExpression
                    {
                        EntityName = entityName,
                        ColumnSet = columnSet,
                    };
                }
                entityCollection = service.RetrieveMultiple(_query);
                if (entityCollection.Entities.Count < 0)
                    return null;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return entityCollection;

        }

        /// <summary>
        /// Needs OauthToken and OrganizerKey to be set first; Execute assigns both from the request
        /// just before the call.
        /// </summary>
        private void GetRequestGoToWebinarApis(ITracingService tracer)
        {
            try
            {
                tracer.Trace("In  GetRequestGoToWebinarApis............");
                GoToWebinarApi objGtwApiCall = new GoToWebinarApi(OauthToken);

                tracer.Trace("Calling Api to get list of Webinars");
                // Replaces the whole webinar list with the response's Data, and any earlier
                // content is lost.
                _webinars = objGtwApiCall.GetWebinars(OrganizerKey).Data;

                tracer.Trace("GoToWebinar registration Api Done...................");
            }
            catch (Exception ex)
            {
                tracer.Trace("Exception in GetRequestGoToWebinarApis Message :{0}", ex.ToString());
                throw new Exception("Error While calling Api's to get Access Token with Organizer Key");
            }
        }


        /// <summary>
        /// Makes sure the webinar has approval-status rows named Approved, Registered and
        /// Contacted. It reads the existing rows and creates only the missing names, so repeated
        /// calls do not add duplicates of these three. The names are compared case-sensitively.
        /// </summary>
        private void GetWebinarDetails(Guid webinarId, IServiceProvider serviceProvider, ITracingService tracer)
        {
            bool isWebinarApproved = false, isWebinarRegistered = false, isWebinarContacted = false;
            string strWebinarApproval = "";


            try
            {
                //Get Organization service
                IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                IOrganizationService service = serviceFactory.CreateOrganizationService(null);

                //Get Webinar ApprovalInfo
                string strFetchXML = @"<fetch distinct='false' mapping='logical' output-format='xml-platform' version='1.0'>
                    <entity name='mp_webinarapprovalstatus'> 
                    <attribute name='mp_name'/>
                    <order attribute='mp_name' descending='false'/>
                    <filter type='and'><condition attribute='mp_gotowebinar' operator='eq' value='"
                    + webinarId + @"'/></filter>
                    </entity></fetch>";

                // The webinar id is spliced into the FetchXML in GUID "D" format, which is why
                // only a parsed Guid is passed in.
                EntityCollection objEntityCollection = service.RetrieveMultiple(new FetchExpression(@strFetchXML));

                if (objEntityCollection != null && objEntityCollection.Entities.Count > 0)
                {
                    foreach (Entity objEntity in objEntityCollection.Entities)
                    {
                        if (objEntity.Attributes.Contains("mp_name"))
                        {
                            strWebinarApproval = objEntity.GetAttributeValue<string>("mp_name");

                            if (strWebinarApproval.Equals("Approved"))
                                isWebinarApproved = true;

                            else if (strWebinarApproval.Equals("Registered"))
                                isWebinarRegistered = true;

                            else if (strWebinarApproval.Equals("Contacted"))
                                isWebinarContacted = true;
                        }
                    }
                }

                // Each status is created with its own order, 1 to 3, and its own option value for
                // mp_webinarapproval; the remaining arguments are the same for all three.
                if (!isWebinarApproved)
                {
                    CreateWebinarApprovalStatus(webinarId, "Approved", 1, 311060000, 500,
                        "Webinar is Approved", service, 311060000);
                }
                if (!isWebinarRegistered)
                {
                    CreateWebinarApprovalStatus(webinarId, "Registered", 2, 311060000, 500,
                        "Webinar is Registered", service, 311060001);
                }
                if (!isWebinarContacted)
                {
                    CreateWebinarApprovalStatus(webinarId, "Contacted", 3, 311060000, 500,
                        "Webinar is Contacted", service, 311060002);
                }
            }
            catch (Exception ex)
            {
                tracer.Trace("Error in Get Webinar Detail Message: {0}", ex);
                throw new Exception("Error While Getting Webinar Detail and registered Attendies");
            }
        }

        /// <summary>
        /// Fills and creates one mp_webinarapproval status row linked to the webinar. The id
        /// returned by Create is not stored, so the returned entity has no Id set.
        /// </summary>
        private Entity CreateWebinarApprovalStatus(Guid webinarGuid, string name, int webinarOrder,
            int mp_webinarstatus, int mp_webinarorderofapproval, string description, IOrganizationService service, int webinarApproval)
        {
            Entity objWebinarStatus = new Entity("mp_webinarapprovalstatus");
            try
            {
                // With Guid.Empty nothing is written, and an empty unsaved entity is returned.
                if (webinarGuid != Guid.Empty)
                {
                    objWebinarStatus["mp_gotowebinar"] = new EntityReference("mp_gotowebinar", webinarGuid);
                    objWebinarStatus["mp_webinarorder"] = webinarOrder;
                    objWebinarStatus["mp_name"] = name;
                    objWebinarStatus["mp_autoapproval"] = true;
                    objWebinarStatus["mp_serialno"] = mp_webinarorderofapproval;
                    objWebinarStatus["mp_description"] = description;
                    objWebinarStatus["mp_webinarstatus"] = new OptionSetValue(mp_webinarstatus);
                    objWebinarStatus["mp_approvalstatus"] = "";
                    objWebinarStatus["mp_webinarapproval"] = new OptionSetValue(webinarApproval);
                    service.Create(objWebinarStatus);
                }
            }
            catch (Exception)
            {
                throw;
            }
            return objWebinarStatus;
        }

        /// <summary>
        /// Returns the immediate inner exception's message when there is one; deeper inner
        /// exceptions are not inspected.
        /// </summary>
        private string GetInnerExceptionMessge(Exception ex)
        {
            string errorMessage = "";

            if (ex.InnerException != null)
                errorMessage = ex.InnerException.Message;
            else
                errorMessage = ex.Message;

            return errorMessage;
        }

        /// <summary>
        /// Looks up the mp_gotowebinar record that has both this webinar key and this id and uses
        /// the first match only. Its approval option value becomes text in _webinarMapValue (for
        /// example, option value 2 becomes "2"), and its name goes to _fieldName.
        /// </summary>
        private bool GetSingleRegistrants(Guid webinarId, IServiceProvider serviceProvider, int intWebinarKey)
        {
            try
            {
                IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                IOrganizationService service = serviceFactory.CreateOrganizationService(null);

                // The integer key and the GUID are both spliced into the FetchXML as text; both
                // conditions must match.
                string strFetchXML = @"<fetch distinct='false' mapping='logical' output-format='xml-platform' version='1.0'> <entity name='mp_gotowebinar'> 
                                    <attribute name='mp_name'/>
                                    <attribute name='mp_webinarapproval' />
                                    <order attribute='mp_name' descending='false'/><filter type='and'>
                                    <condition attribute='mp_webinarkey' operator='eq' value='"
                                   + intWebinarKey + @"'/>
                                    <condition attribute='mp_gotowebinarid' operator='eq' value='"
                                   + webinarId + @"'/></filter></entity></fetch>";
                EntityCollection objEntityCollection = service.RetrieveMultiple(new FetchExpression(@strFetchXML));
                if (objEntityCollection != null && objEntityCollection.Entities.Count > 0)
                {
                    if (objEntityCollection.Entities[0].Attributes.ContainsKey("mp_webinarapproval"))
                        _webinarMapValue = ((OptionSetValue)objEntityCollection.Entities[0].Attributes["mp_webinarapproval"]).Value.ToString();
                    if (objEntityCollection.Entities[0].Attributes.ContainsKey("mp_name"))
                        _fieldName = objEntityCollection.Entities[0].Attributes["mp_name"].ToString();
                    // Set to true for any match, even when neither attribute was returned, so the
                    // two text fields can stay empty while the map is true.
                    _webinarMap = true;
                }
            }
            catch (Exception)
            {
                throw;
            }
            return _webinarMap;
        }

        /// <summary>
        /// For each of the three token-related names, deletes the first matching configuration
        /// record; any further records with the same name stay. Names with no record are skipped
        /// without error.
        /// </summary>
        private void DeleteConfigurationKeys(IServiceProvider serviceProvider)
        {
            try
            {
                List<string> lstKeys = new List<string>() { "AccessTokenKey", "OrganizerKey", "RefreshTokenKey" };

                IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                IOrganizationService service = serviceFactory.CreateOrganizationService(null);

                foreach (string strKey in lstKeys)
                {
                    string strFetchXML = @"<fetch distinct='false' mapping='logical' output-format='xml-platform' version='1.0'>
                    <entity name='mp_webinarconfiguration'>
                    <attribute name='mp_name'/>
                    <filter type='and'><condition attribute='mp_name' operator='eq' value='"
                    + strKey + @"'/></filter>
                    </entity></fetch>";

                    EntityCollection objEntityCollection = service.RetrieveMultiple(new FetchExpression(strFetchXML));
                    if (objEntityCollection != null && objEntityCollection.Entities.Count > 0)
                    {
                        Guid configurationId = objEntityCollection.Entities[0].Id;
                        if (configurationId != Guid.Empty)
                            service.Delete("mp_webinarconfiguration", configurationId);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Sixteen letters give a 16-byte IV once ASCII-encoded in EncryptString and DecryptString.
        /// </summary>
        public static string CreateEncryptionRGB()
        {
            return fncRandomString(16, false).ToUpper();
        }
        /// <summary>
        /// Thirty-two letters give a 32-byte key once ASCII-encoded.
        /// </summary>
        public static string CreateEncryptionKey()
        {
            //Get a 32 byte encryption key
            return fncRandomString(32, false).ToUpper();
        }
        /// <summary>
        /// Builds size characters, each drawn from a fresh 4-byte value taken from the
        /// cryptographic generator. A size of zero returns an empty string.
        /// </summary>
        public static string fncRandomString(int size, bool lowerCase)
        {
            StringBuilder builder = new StringBuilder();
            byte[] randomBytes = new byte[4];
            char ch;
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                for (int i = 0; i < size; i++)
                {
                    random.GetBytes(randomBytes);
                    // Maps the unsigned value onto 'A'–'Z' with modulo 26; for example, 27 % 26 =
                    // 1 gives 65 + 1 = 'B'. The output is always uppercase, so the ToUpper calls
                    // in the creators leave it unchanged.
                    ch = Convert.ToChar(65 + (int)(BitConverter.ToUInt32(randomBytes, 0) % 26));
                    builder.Append(ch);
                }
            }
            // With lowerCase, the same letters come back as 'a'–'z'.
            if (lowerCase)
            {
                return builder.ToString().ToLower();
            }
            return builder.ToString();
        }
        /// <summary>
        /// Encrypts ClearText as UTF-8 with the default SymmetricAlgorithm. The key and IV strings
        /// are ASCII-encoded and the result is returned as Base64. DecryptString can only reverse
        /// it with the same two strings.
        /// </summary>
        public static string EncryptString(string ClearText, string strRGB, string strKey)
        {
            byte[] clearBytes = Encoding.UTF8.GetBytes(ClearText);
            SymmetricAlgorithm objSymmetricAlgorithm = SymmetricAlgorithm.Create();

            MemoryStream objMemoryStream = new MemoryStream();
            byte[] rgbIV = Encoding.ASCII.GetBytes(strRGB);
            byte[] key = Encoding.ASCII.GetBytes(strKey);

            CryptoStream objCryptoStream = new CryptoStream(objMemoryStream, objSymmetricAlgorithm.CreateEncryptor(key, rgbIV), CryptoStreamMode.Write);
            objCryptoStream.Write(clearBytes, 0, clearBytes.Length);
            // Closing flushes the final padded block into the MemoryStream. MemoryStream.ToArray
            // still works after the stream is closed, so the order Close then ToArray is required.
            objCryptoStream.Close();

            return Convert.ToBase64String(objMemoryStream.ToArray());
        }
        /// <summary>
        /// Reverses EncryptString: it decodes the Base64, decrypts with the ASCII bytes of the same
        /// IV and key strings, and reads the plaintext as UTF-8.
        /// </summary>
        public static string DecryptString(string EncryptedText, string strRGB, string strKey, ITracingService tracer)
        {
            tracer.Trace("In Decrypt String");
            // Text that is not valid Base64 throws FormatException here, before any decryption.
            byte[] cipherBytes = Convert.FromBase64String(EncryptedText);
            MemoryStream objMemoryStream = new MemoryStream();
            SymmetricAlgorithm objSymmetricAlgorithm = SymmetricAlgorithm.Create();

            byte[] rgbIV = Encoding.ASCII.GetBytes(strRGB);
            byte[] key = Encoding.ASCII.GetBytes(strKey);

            CryptoStream objCryptoStream = new CryptoStream(objMemoryStream, objSymmetricAlgorithm.CreateDecryptor(key, rgbIV), CryptoStreamMode.Write);
            objCryptoStream.Write(cipherBytes, 0, cipherBytes.Length);
            // As in EncryptString, Close must come before ToArray so the last block is decrypted
            // and its padding removed.
            objCryptoStream.Close();
            return Encoding.UTF8.GetString(objMemoryStream.ToArray());
        }

    }
}
