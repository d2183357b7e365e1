/*
 * Seeds a CRM OData entity set with default mapping records when it is empty.
 * CheckForExistingRecord starts an asynchronous query on po_powersurveymappedSet. On success, its
 * callback checks the result count and, only when there are no rows, creates account, contact and
 * lead records one after another through synchronous creates. Service failures go through
 * HandleJsonError and caught exceptions through RaiseExceptionMessage. Both paths end in a message
 * box queued on the UI dispatcher.
 */
using System;
using System.Json;
using System.Windows;
using System.Windows.Browser;
using System.Text;

namespace TelriNia.Xrm.PowerPack.PowerWebFormConfiguration
{
    public class InsertDefaultConfigValues
    {
        public InsertDefaultConfigValues()
        {

        }

        public void CheckForExistingRecord()
        {
            try
            {
                // Only po_name is selected, because the callback uses just the number of returned
                // rows and not their content.
                string strQuery = "/po_powersurveymappedSet?$select=po_name&$orderby=po_name";


                CrmODataService.RestQueryCallback callback = new CrmODataService.RestQueryCallback(this.RetrieveDefautlValuesCompleted);
                CrmODataService.RetrieveMultiple(strQuery, callback);

            }
            catch (Exception exception)
            {
                RaiseExceptionMessage(exception);
            }

        }

        /// <summary>
        /// Query callback. If the request failed, the error is reported and the method returns, so
        /// no defaults are written when the check itself fails. The list is read from d.results; a
        /// body of any other shape throws and is reported as an exception.
        /// </summary>
        void RetrieveDefautlValuesCompleted(string pstrJson, bool pblnIsSuccess, string pstrMessage)
        {
            if (!pblnIsSuccess)
            {
                HandleJsonError(pstrJson, pstrMessage);
                return;
            }

            try
            {
                JsonObject jsonObject = (JsonObject)JsonObject.Parse(pstrJson);
                if (((JsonObject)jsonObject["d"])["results"].Count == 0)
                {
                    InsertDefaultValues("account", "name", "emailaddress1");
                    InsertDefaultValues("contact", "fullname", "emailaddress1");
                    InsertDefaultValues("lead", "fullname", "emailaddress1");
                }


            }
            catch (Exception exception)
            {
                RaiseExceptionMessage(exception);
            }

        }

        private void InsertDefaultValues(string LogicalName, string MapName, string MapEmailaddress)
        {
            JsonObject jsonObject = new JsonObject();
            jsonObject["po_name"] = MapName;
            jsonObject["po_entitylogicalname"] = LogicalName;
            jsonObject["po_emailaddress"] = MapEmailaddress;

            string strJson = jsonObject.ToString();

            // The properties json, message and success are read by name from the result. A failed
            // create is reported without throwing, so the caller still attempts the remaining
            // defaults.
            var result = CrmODataService.CreateSync("po_powersurveymappedSet", strJson);
            var json = (string)result.GetProperty("json");
            var message = (string)result.GetProperty("message");
            var success = (bool)result.GetProperty("success");

            if (!success)
            {
                HandleJsonError(json, message);
                return;
            }

            JsonValue createdRecord = JsonObject.Parse(json);
        }

        /// <summary>
        /// Appends the server's error.message.value text when the response has that shape. If the
        /// body is not JSON or a cast fails, the raw response is appended instead.
        /// </summary>
        private void HandleJsonError(string pstrJson, string pstrMessage)
        {
            try
            {
                JsonObject jsonObject = (JsonObject)JsonObject.Parse(pstrJson);
                jsonObject = (JsonObject)jsonObject["error"];
                if (jsonObject != null)
                {
                    jsonObject = (JsonObject)jsonObject["message"];
                    if (jsonObject != null)
                    {
                        JsonValue description = jsonObject["value"];
                        if (description != null) pstrMessage = pstrMessage + "\n\nDescription: " + (string)description;
                    }
                }

            }
            catch
            {
                pstrMessage = pstrMessage + "\n\nHTTP Response: " + pstrJson;
            }
            RaiseErrorMessage(pstrMessage);
        }

        private void RaiseExceptionMessage(Exception pException)
        {
            StringBuilder builder = new StringBuilder();
            while (null != pException)
            {
                builder.Append(string.Empty);
                builder.AppendLine(pException.Message);
                builder.AppendLine(pException.StackTrace);
                pException = pException.InnerException;
            }
            RaiseErrorMessage(builder.ToString());
        }

        private void RaiseErrorMessage(string pstrMessage)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() => MessageBox.Show(pstrMessage, "Error Message", MessageBoxButton.OK));
        }
    }
}
