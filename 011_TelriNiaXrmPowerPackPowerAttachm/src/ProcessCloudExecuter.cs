/*
 * A plugin that handles create and update of configuration records by reading their pa_name and
 * pa_value. On create these come from the Target; on update they come from the post image, with
 * the old values taken from the pre image. Only two names are acted on. For
 * "PAUriDefaultSettings", the value is posted as JSON to an endpoint under a base URL read from
 * the "PAUser" configuration record, and any non-blank Data in the reply is written back into the
 * same record's pa_value. For "PAKeyTip", the value is treated as a server base URL and called
 * with GET, using a key picked by GetUserAccessKey. On update, remote calls happen only when the
 * value has changed.
 */
using System;
using System.Collections.Generic;
using System.Net;

using System.Runtime.Serialization.Json;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Crm.Sdk.Messages;

using TelriNia.Xrm.PowerPack.Registration;

namespace TelriNia.Xrm.PowerPack.PowerAttachment.ProcessCloudData
{
    /// <summary>
    /// Has only a parameterless constructor, so it takes no configuration strings at registration;
    /// all settings come from the record being saved or from other pa_configuration rows.
    /// </summary>
    public class ProcessCloudExecuter : IPlugin
    {
        public ProcessCloudExecuter() { }

        /// <summary>
        /// Runs in three steps: collect name, value and id for the message; stop if the name is not
        /// in eventHandlers; then dispatch on the pair of name and message, where at most one
        /// branch runs.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            #region "Variables declaration"    

            Entity entityImage = new Entity();
            string controlName = string.Empty;
            string newValue = string.Empty;
            Entity targetEntity = new Entity();
            Entity preEntity = new Entity();           
           
            // These stay empty on create, and also on update when no "Prev_Image" pre image is
            // registered; in that case any non-blank new value counts as a change.
            string oldValue = string.Empty;
            string newName = string.Empty;
            string oldName = string.Empty;
            string newContent = string.Empty;


            string response = "";           
            string logString = "";
            Guid entityId = Guid.Empty;
            string enviornmentUrl = "";

            // Whitelist of pa_name values this plugin processes; any other non-blank name makes
            // Execute return at once.
            List<string> eventHandlers = new List<string>() { "PAKeyTip", "PAUriDefaultSettings" };
            PowerAttach powerAttach = null;          
            #endregion "Variables declaration"

            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // The service acts as context.UserId, so the GetOrgURL query and the write-backs below
            // run with that user's privileges.
            IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);
            ITracingService traceService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            try
            {
                #region "For create message"

                // The message name is lowercased before comparing, so "Create" and "create" both
                // match; other messages leave every variable empty and no branch runs.
                if (context.MessageName.ToLower() == "create")
                {
                    #region "To initilize variables for create message" 
                    // If Target is missing or is not an Entity, controlName stays "" and nothing
                    // further happens.
                    if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
                    {
                        targetEntity = (Entity)context.InputParameters["Target"];                       
                        if (targetEntity != null)
                        {
                            controlName = (targetEntity.Attributes.Contains("pa_name")) ? (targetEntity.Attributes["pa_name"].ToString()) : ("");
                            newValue = (targetEntity.Attributes.Contains("pa_value")) ? (targetEntity.Attributes["pa_value"].ToString()) : ("");
                            entityId = targetEntity.Id;
                        }
                    }
                    #endregion

                }
                else if (context.MessageName.ToLower() == "update")
                {
                    #region "To initilize variables for update message" 

                    // On update the Target holds only the changed columns, so the full current
                    // values are read from the post image named "Image".
                    if (context.PostEntityImages.Contains("Image"))
                    {
                        entityImage = context.PostEntityImages["Image"];

                        controlName = (entityImage.Attributes.Contains("pa_name")) ? (entityImage.Attributes["pa_name"].ToString()) : ("");
                        newValue = (entityImage.Attributes.Contains("pa_value")) ? (entityImage.Attributes["pa_value"].ToString()) : ("");

                        newName = controlName;
                        newContent = newValue;
                        entityId = entityImage.Id;
                    }
                    // The pre image gives the values from before the update; oldValue is compared
                    // with newValue to skip unchanged saves.
                    if (context.PreEntityImages.Contains("Prev_Image"))
                    {
                        preEntity = context.PreEntityImages["Prev_Image"];

                        oldName = (preEntity.Attributes.Contains("pa_name")) ? (preEntity.Attributes["pa_name"].ToString()) : ("");
                        oldValue = (preEntity.Attributes.Contains("pa_value")) ? (preEntity.Attributes["pa_value"].ToString()) : ("");

                    }

                    logString = logString + "\nNEW :" + newValue + "  OLD :" + oldValue + "\n";

                    #endregion

                }

                #endregion


                #region "For add keytips, if valid event handler"        

                // A blank name does not return here, but every branch below needs an exact name,
                // so a record without pa_name still does nothing.
                if (!string.IsNullOrWhiteSpace(controlName))
                {
                    if (!eventHandlers.Contains(controlName))
                    {
                        return;
                    }                    
                }

                // Create has no old value to compare with, so the value is always sent.
                if ((controlName == "PAUriDefaultSettings") && (context.MessageName.ToLower() == "create"))
                {

                    // The endpoint path is appended directly, so the stored PAUser value must end
                    // with '/' for the URL to be well formed.
                    enviornmentUrl = GetOrgURL(service);                   
                    WebClient client = new WebClient();
                    client.Headers = new WebHeaderCollection();
                    client.Headers.Add("Content-Type", "application/json");
                    client.Headers.Add("Accept", "application/json");
                    client.Encoding = Encoding.UTF8;
                    string url = enviornmentUrl + "po_projectrequest/scriptevent";

                    // DataModel carries Data and OrgId; Serialize turns it into the JSON body.
                    DataModel data = new DataModel();
                    data.Data = newValue;
                    data.OrgId = context.OrganizationId.ToString();
                    string dataJSON = Serialize<DataModel>(data);
                    // A blocking POST; any network or HTTP error escapes the try and is rethrown,
                    // so the create fails.
                    response = client.UploadString(url, "POST", dataJSON);
                    if (!String.IsNullOrWhiteSpace(response))
                    {
                        DataModel jsonResponse = Deserialise<DataModel>(response);
                        // Only a non-blank reply replaces pa_value. The update entity holds just
                        // pa_value, so the record's other columns are left as they are.
                        if (!String.IsNullOrWhiteSpace(jsonResponse.Data))
                        {
                            var fileEntity = new Entity("pa_configuration");
                            fileEntity.Id = entityId;
                            fileEntity["pa_value"] = jsonResponse.Data;
                            service.Update(fileEntity);                            
                        }                       
                    }                   
                }
                else if ((controlName == "PAUriDefaultSettings") && (context.MessageName.ToLower() == "update"))
                {
                    logString = logString + "\nInside update msg Innner if  ";

                    DataModel jsonResponse = null;
                    string url = "";                        
                    enviornmentUrl = GetOrgURL(service);                        
                    logString = logString + "\nEnviornment  : " + enviornmentUrl + "\n";
                      
                    WebClient client = new WebClient();
                    client.Headers = new WebHeaderCollection();
                    client.Headers.Add("Content-Type", "application/json");
                    client.Headers.Add("Accept", "application/json");
                    client.Encoding = Encoding.UTF8;
                    logString = logString + "\nOLD : " + oldValue + "\tNEW : " + newValue + "\n";

                    // string.Equals is an ordinal comparison, so a change in letter case alone
                    // still triggers a post.
                    if (!newValue.Equals(oldValue))
                    {
                        DataModel data = null;
                        url = enviornmentUrl + "po_projectrequest/scriptevent";
                        logString = logString + "\nURL : " + url + "\n";
                        data = new DataModel();
                        data.Data = newValue;
                        data.OrgId = context.OrganizationId.ToString();
                        string dataJSON = Serialize<DataModel>(data);

                        response = client.UploadString(url, "POST", dataJSON);
                        logString = logString + "\nresponse " + response.ToString() + "\n";

                        if (!String.IsNullOrWhiteSpace(response))
                        {
                            jsonResponse = Deserialise<DataModel>(response);
                            logString = logString + "\njsonResponse.Data = " + (jsonResponse.Data != null ? jsonResponse.Data.Length : 0) + "\n";

                            if (!String.IsNullOrWhiteSpace(jsonResponse.Data))
                            {
                                var fileEntity = new Entity("pa_configuration");
                                fileEntity.Id = entityId;
                                fileEntity["pa_value"] = jsonResponse.Data;
                                service.Update(fileEntity);
                            }
                        }
                    }
                }     
                else if ((controlName == "PAKeyTip") && (context.MessageName.ToLower() == "create"))
                {
                    //CREATE CASE FOR KEYTIP

                    if (!string.IsNullOrWhiteSpace(newValue))
                    {

                        WebClient client = new WebClient();
                        client.Headers = new WebHeaderCollection();
                        client.Headers.Add("Content-Type", "application/json");
                        client.Headers.Add("Accept", "application/json");
                        client.Encoding = Encoding.UTF8;

                        // The key is found by matching newValue case-insensitively against fixed
                        // server URLs. An unknown server gives "", which leaves an empty path
                        // segment ("GetEventHandlers//orgId/...").
                        string encrypeString = GetUserAccessKey(newValue);
                        // The last path segment marks the call kind: "1" is used here and for the
                        // new server on update, "0" for the old server.
                        string key = "1";

                        // Built as newValue + "po_projectrequest/api/userright/GetEventHandlers/"
                        // + key + "/" + orgId + "/" + orgName + "/1", so newValue must also end
                        // with '/'.
                        string jsonUrl = newValue + "po_projectrequest/api/userright/GetEventHandlers/" + encrypeString + "/";
                        jsonUrl = jsonUrl + context.OrganizationId.ToString() + "/" + context.OrganizationName + "/" + key;

                        // GET request; a non-blank reply is parsed into PowerAttach by
                        // Deserialise.
                        response = client.DownloadString(jsonUrl);

                        if (!String.IsNullOrWhiteSpace(response))
                            powerAttach = Deserialise<PowerAttach>(response);                       
                    }              

                }
                else if ((controlName == "PAKeyTip") && (context.MessageName.ToLower() == "update"))
                {
                   
                    if (!string.IsNullOrWhiteSpace(newValue))
                    {
                        // Runs only when the server value has changed. The old server is called
                        // with "0" before the new one with "1": changing from A to B calls A/.../0
                        // and then B/.../1. If there was no old value, only the new server is
                        // called.
                        if (!oldValue.Equals(newValue))
                        {
                            if (!string.IsNullOrWhiteSpace(oldValue))
                                powerAttach = CallPAService(oldValue, "0", context.OrganizationId.ToString(), context.OrganizationName);

                            powerAttach = CallPAService(newValue, "1", context.OrganizationId.ToString(), context.OrganizationName);
                        }
                    }
                   
                }

                #endregion

            }
            catch (Exception ex)
            {
                var error = (ex.InnerException != null) ? (ex.InnerException.Message) : (ex.Message);
                throw;
            }     
        }

        #region private methods
        #region "Encryption methods"

        /// <summary>
        /// Looks up a fixed access key by comparing the lowercased input with a set of lowercased
        /// base URLs. The match must be exact, trailing '/' included, and no match returns "". Both
        /// callers pass a non-blank value, so ToLower never runs on null.
        /// </summary>
        private string GetUserAccessKey(string userId)
        {
            string userAccessKey = "";

            if (userId.ToLower() == "https://server1.example/".ToLower())
                userAccessKey = "<ACCESS_KEY_1>";
            else if (userId.ToLower() == "https://server2.example/".ToLower())
                userAccessKey = "<ACCESS_KEY_2>";
            else if (userId.ToLower() == "https://server3.example/".ToLower())
                userAccessKey = "<ACCESS_KEY_3>";
            else if (userId.ToLower() == "https://server4.example/".ToLower())
                userAccessKey = "<ACCESS_KEY_4>";
            else if (userId.ToLower() == "https://server5.example/".ToLower())
                userAccessKey = "<ACCESS_KEY_5>";

            return userAccessKey;
        }
        
        #endregion


        #region "Json methods"
        /// <summary>
        /// Encodes the JSON as UTF-8 bytes and reads it with DataContractJsonSerializer. Malformed
        /// JSON or a type mismatch throws, and in Execute that fails the operation.
        /// </summary>
        private static T Deserialise<T>(string json)
        {
            var ms = new MemoryStream(Encoding.UTF8.GetBytes(json));
            var serializer = new DataContractJsonSerializer(typeof(T));
            return (T)serializer.ReadObject(ms);
        }
        /// <summary>
        /// Writes the object into a memory stream and decodes the bytes as UTF-8, giving the JSON
        /// text used as a POST body.
        /// </summary>
        private static string Serialize<T>(T obj)
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
            MemoryStream stream = new MemoryStream();
            serializer.WriteObject(stream, obj);
            string ret = Encoding.UTF8.GetString(stream.ToArray());
            stream.Close();

            return ret;
        }
        #endregion

        #region "License & config methods"
        private static LicenseKeyStatus GetLicenseKeyStatus(Guid organizationId, string environment, IOrganizationService organizationService)
        {
            var configInfo = new ConfigEntityInfo() 
            {
                EntityName = "pa_configuration",
                NameField = "pa_name",
                ValueField = "pa_value",
                NameFieldValue = "PALicenseKey"
            };
            
            return new LicenseKeyStatus(configInfo, "CRMOL", organizationId, environment, organizationService);
        }
        /// <summary>
        /// Sends a GET to the UpdateEventHandlers endpoint of serverUser and parses a non-blank
        /// reply. It returns null when the reply is blank. Any failure is rethrown as
        /// InvalidPluginExecutionException carrying the inner exception's message if there is one,
        /// otherwise the exception's own message, so the platform shows that text and the update is
        /// not saved.
        /// </summary>
        private PowerAttach CallPAService(string serverUser, string prefix, string orgId, string orgName)
        {
            PowerAttach powerAttach = null;
            string backUrl = "";
          
            try
            {                
                string userAccessKey = GetUserAccessKey(serverUser);
              
                // The pattern matches GetEventHandlers in Execute, with prefix as the final
                // segment ("0" removes the old server, "1" registers the new one, as used by the
                // caller).
                backUrl = serverUser + "po_projectrequest/api/userright/UpdateEventHandlers/" + userAccessKey + "/";
                backUrl = backUrl + orgId + "/" + orgName + "/" + prefix;

                WebClient client = new WebClient();
                client.Headers = new WebHeaderCollection();
                client.Headers.Add("Content-Type", "application/json");
                client.Headers.Add("Accept", "application/json");
                client.Encoding = Encoding.UTF8;

                string response = client.DownloadString(backUrl);
                if (!string.IsNullOrWhiteSpace(response))
                {
                    powerAttach = Deserialise<PowerAttach>(response);
                }

            }
            catch (Exception ex)
            {
                string innerException = (ex.InnerException != null) ? (ex.InnerException.Message) : (ex.Message);
                throw new InvalidPluginExecutionException(innerException);
            }
            return powerAttach;
        }
        #endregion

        #region "Other methods"
        /// <summary>
        /// Reads the base URL from the pa_value of the pa_configuration row named "PAUser". It
        /// returns "" if there is no row, the column is missing, or the query throws.
        /// </summary>
        private string GetOrgURL(IOrganizationService service)
        {
            string orgURL = "";
            try
            {
                // no-lock='true' reads without taking locks. No order is given, so when several
                // PAUser rows exist, whichever row comes back first is used.
                string fetchXML = @"<fetch no-lock='true' mapping='logical'><entity name='pa_configuration'>
                                  <attribute name='pa_value' /><filter type='and'><condition attribute='pa_name' operator='eq' value='PAUser' />
                                  </filter></entity></fetch>";
                var fetchRes = service.RetrieveMultiple(new FetchExpression(fetchXML));

                if (fetchRes != null)
                {
                    if (fetchRes.Entities.Count > 0)
                    {
                        if (fetchRes.Entities[0].Attributes.Contains("pa_value"))
                        {
                            orgURL = fetchRes.Entities[0].Attributes["pa_value"].ToString();
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
            return orgURL;
        }
        #endregion

        #endregion

    }
}
