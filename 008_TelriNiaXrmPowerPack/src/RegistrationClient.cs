/*
 * Sends retrieve and save requests for operation data to a server-side plug-in by packing them
 * into a RetrieveMultiple query on a configured entity, then raises completion events with the
 * decoded Data. The constructor takes the entity name and two column names from a
 * ConfigurationEntity and lowercases them. RetrieveAsync and SaveAsync each serialize their
 * arguments with DataContractSerializer, encode them as Base64, place them in the query
 * conditions, and pick a callback from the JSON flag. The SOAP callbacks read the first returned
 * entity directly, while the JSON callbacks go through ParseResponse and
 * ResponseObject.FromJSONString. Results and errors reach callers only through events dispatched
 * on the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Json;
using System.Windows;
using System.Windows.Threading;
using TelriNia.Xrm.PowerPack.Service;
using TelriNia.Xrm.OrganizationService;
using System.Runtime.Serialization;
using System.Windows.Browser;

namespace TelriNia.Xrm.PowerPack
{
    /// <summary>
    /// Each instance is bound to one configuration entity's names when it is built. RetrieveAsync
    /// and SaveAsync may be called repeatedly, and since both return void, their results arrive
    /// only through RetrieveCompleted and SaveCompleted.
    /// </summary>
    public class RegistrationClient
    {
        /// <summary>
        /// The result of decoding a JSON reply: when Success is true, Data holds the payload, and
        /// when it is false, ErrorMessage explains why.
        /// </summary>
        public class ResponseObject
        {
            public ResponseObject()
            {
            }

            /// <summary>
            /// The single string goes to Data or to ErrorMessage depending on bSuccess, so the
            /// failing form takes the message as strValue.
            /// </summary>
            public ResponseObject(bool bSuccess, string strValue)
            {
                Success = bSuccess;
                if (bSuccess)
                {
                    Data = strValue;
                }
                else
                {
                    ErrorMessage = strValue;
                }
            }

            public bool Success { get; set; }
            public string ErrorMessage { get; set; }
            public string Data { get; set; }

            /// <summary>
            /// Reads three optional keys: Success, Data and ErrMsg. For example,
            /// {"Success":true,"Data":"QUJD"} gives Success true with Data "QUJD", and
            /// {"Success":false,"ErrMsg":"x"} gives the error "Plugin Error: x".
            /// </summary>
            public static ResponseObject FromJSONString(string strJSON)
            {
                // A null string is turned into a failure before any parsing is attempted.
                if (strJSON == null)
                {
                    return new ResponseObject(false, "The response was empty");
                }
                ResponseObject responseObject = new ResponseObject();
                try
                {
                    JsonValue jsonValue = JsonValue.Parse(strJSON);
                    // Success counts only when the key exists and holds a JSON boolean, so a
                    // string "true" or a number yields false.
                    var success = jsonValue.ContainsKey("Success") && jsonValue["Success"].JsonType == JsonType.Boolean
                                    ? (bool)jsonValue["Success"]
                                    : false;
                    // The cast to object forces a plain reference null check, so a null entry is
                    // rejected before its JsonType is read.
                    var data = jsonValue.ContainsKey("Data") && (object)jsonValue["Data"] != null && jsonValue["Data"].JsonType == JsonType.String
                                    ? (string)jsonValue["Data"]
                                    : null;
                    // A plug-in error text is prefixed so callers can tell it apart from the
                    // client's own messages.
                    var err = jsonValue.ContainsKey("ErrMsg") && (object)jsonValue["ErrMsg"] != null && jsonValue["ErrMsg"].JsonType == JsonType.String
                        ? "Plugin Error: " + (string)jsonValue["ErrMsg"]
                        : null;

                    // A successful result needs both a true Success and string Data; for example,
                    // {"Success":true} alone gives the error "There was no data in the response".
                    if (success)
                    {
                        if (data != null)
                        {
                            responseObject.Success = true;
                            responseObject.Data = data;
                        }
                        else
                        {
                            responseObject.Success = false;
                            responseObject.ErrorMessage = "There was no data in the response";
                        }
                    }
                    else
                    {
                        responseObject.Success = false;
                        // Without an ErrMsg string, the failure falls back to a generic message.
                        responseObject.ErrorMessage = err ?? "No data in response";
                    }
                    return responseObject;
                }
                catch (Exception e)
                {
                    // Parse and cast failures come back as a failed result rather than an
                    // exception, so callers only need to check Success.
                    return new ResponseObject(false, "Could not parse the JSON. The JSON was " + e.Message);
                }
            }
        }


        /// <summary>
        /// Used when the reply has no rows or the service reports a protocol error; both are
        /// treated as signs that the plug-in or its step is not active.
        /// </summary>
        protected const string s_strConfigErrorMessage = "Please verify that the registration plugin and processing step that come with the PowerPack solution are enabled.";

        /// <summary>
        /// The entity that every request queries, in lowercase.
        /// </summary>
        private string m_strLogicalName;
        /// <summary>
        /// The column that carries the plug-in token in requests and a marker key in replies.
        /// </summary>
        private string m_strKeyName;
        /// <summary>
        /// The column that carries the prefixed Base64 payload in requests and the encoded result
        /// in replies; it is the only column asked for back.
        /// </summary>
        private string m_strValueName;
        /// <summary>
        /// Raised for both success and failure; the event args carry either Data or an exception.
        /// </summary>
        public event EventHandler<RetrieveCompletedEventArgs> RetrieveCompleted;
        public event EventHandler<SaveCompletedEventArgs> SaveCompleted;

        /// <summary>
        /// Selects the reply format the callbacks expect: JSON through ParseResponse when true, and
        /// a raw Base64 value in the first entity when false.
        /// </summary>
        protected bool m_bJsonResponse = false;

        
        public RegistrationClient(ConfigurationEntity configurationEntity)
        {

           
            // When the name ends with ConfigHelper.EntityNamePostFix, compared without case, its
            // last three characters are cut before lowercasing; for example, "NewAbc" with the
            // postfix "abc" becomes "new".
            m_strLogicalName = configurationEntity.EntityName.EndsWith(ConfigHelper.EntityNamePostFix, StringComparison.InvariantCultureIgnoreCase)
                ? configurationEntity.EntityName.Substring(0, configurationEntity.EntityName.Length - 3).ToLower()
                : configurationEntity.EntityName.ToLower();
            m_strKeyName = configurationEntity.POName.ToLower();
            m_strValueName = configurationEntity.POValue.ToLower();
            m_bJsonResponse = configurationEntity.JsonResponse;
        }

        /// <summary>
        /// Starts a retrieve for one operation id and returns at once; the result comes later
        /// through RetrieveCompleted. Exceptions while building or sending the request go to the
        /// same event instead of being thrown.
        /// </summary>
        public void RetrieveAsync(OperationId id)
        {
            try
            {
                // The id is wrapped in an object array, so retrieve and save send the same shape,
                // an array of arguments.
                object[] soapInput = new object[] { id};
                
                string configParams = "";
                
                // OperationId is listed as a known type because the array is declared as object[],
                // and the serializer must know the runtime type of its elements.
                DataContractSerializer ds = new DataContractSerializer(typeof(object[]), new List<Type> { typeof(OperationId)}); 
                
                using (var ms = new MemoryStream())
                {
                    ds.WriteObject(ms, soapInput);
                    // WriteObject leaves the stream at its end, so it is rewound before the bytes
                    // are copied out.
                    ms.Position = 0;

                    byte[] data = new byte[ms.Length];
                    ms.Read(data, 0, (int)ms.Length);

                    // Base64 turns the serialized bytes into text that fits in a string condition
                    // value.
                    configParams = Convert.ToBase64String(data);
                }
                
                QueryExpression query = new QueryExpression
                {
                    EntityName = m_strLogicalName,
                    Criteria = new FilterExpression
                    {
                        Conditions = new ObservableCollection<ConditionExpression>
                                                    {
                                                        new ConditionExpression
                                                        {
                                                            // The request is encoded as two equality conditions
                                                            // instead of a real filter. The key column is
                                                            // matched to the plug-in's token, and the value column
                                                            // carries a marker prefix followed by the Base64
                                                            // payload. The server-side plugin is expected to
                                                            // read these conditions and answer in the same
                                                            // columns.
                                                            AttributeName = m_strKeyName,
                                                            Operator = ConditionOperator.Equal,
                                                            Values = new ObservableCollection<object>
                                                                                { RegistrationHandler.PLUGIN_MESSAGE_TOKEN }
                                                        },
                                                        new ConditionExpression
                                                        {
                                                            AttributeName = m_strValueName,
                                                            Operator = ConditionOperator.Equal,
                                                            Values = new ObservableCollection<object>
                                                                                            { "{r}" + configParams }
                                                        }                                        
                                                    }
                    },
                    ColumnSet = new ColumnSet
                    {
                        Columns = new ObservableCollection<string> { m_strValueName }
                    }
                };
                
                QueryBase retrieveQuery = query;
                var svc = ServiceUtility.GetSoapService();
                // The callback is fixed per request from m_bJsonResponse, so changing that flag
                // does not affect calls already in flight.
                AsyncCallback callback = m_bJsonResponse ?
                    new AsyncCallback(OnJsonAsyncCallback) :
                    new AsyncCallback(OnSoapAsyncCallback);
                // The service is passed as the async state so the callback can end the call on the
                // same instance; the returned IAsyncResult is not used further.
                IAsyncResult retrieveAR = svc.BeginRetrieveMultiple(retrieveQuery, callback, svc);
                
            }
            catch (Exception ex)
            {
                // Failures before sending, such as serialization errors, use the same event, so
                // callers handle early and late errors in one place.
                FireRetrieveCompleted(null, ex);
            }
        }

        /// <summary>
        /// Works like RetrieveAsync, but sends Data along with the id and reports through
        /// SaveCompleted. The reply is decoded as Data too, so the event carries whatever the
        /// plug-in sends back after the save.
        /// </summary>
        public void SaveAsync(OperationId id, Data data)
        {
            try
            {
                object[] soapInput = new object[] { id, data };
                
                string configParams = "";
                
                // Both OperationId and Data are known types because both are stored in the object
                // array.
                DataContractSerializer ds = new DataContractSerializer(typeof(object[]), new List<Type> { typeof(OperationId), typeof(Data) });
                
                using (var ms = new MemoryStream())
                {
                    ds.WriteObject(ms, soapInput);
                    ms.Position = 0;

                    byte[] bytes = new byte[ms.Length];
                    ms.Read(bytes, 0, (int)ms.Length);

                    configParams = Convert.ToBase64String(bytes);
                }
                
                QueryExpression query = new QueryExpression
                {
                    EntityName = m_strLogicalName,
                    Criteria = new FilterExpression
                    {
                        Conditions = new ObservableCollection<ConditionExpression>
                                                    {
                                                        new ConditionExpression
                                                        {
                                                            // The "{s}" prefix marks this request as a
                                                            // save, while "{r}" marks a retrieve.
                                                            // The payload here holds both the operation id and
                                                            // the data, in that order.
                                                            AttributeName = m_strKeyName,
                                                            Operator = ConditionOperator.Equal,
                                                            Values = new ObservableCollection<object>
                                                                                { RegistrationHandler.PLUGIN_MESSAGE_TOKEN }
                                                        },
                                                        new ConditionExpression
                                                        {
                                                            AttributeName = m_strValueName,
                                                            Operator = ConditionOperator.Equal,
                                                            Values = new ObservableCollection<object>
                                                                                            { "{s}" + configParams }
                                                        }                                        
                                                    }
                    },
                    ColumnSet = new ColumnSet
                    {
                        Columns = new ObservableCollection<string> { m_strValueName }
                    }
                };
                
                QueryBase retrieveQuery = query;
                var svc = ServiceUtility.GetSoapService();
                // The save callbacks differ from the retrieve ones only in the event they raise.
                AsyncCallback callback = m_bJsonResponse ?
                    new AsyncCallback(OnJsonSaveCallback) :
                    new AsyncCallback(OnSoapSaveCallback);

                IAsyncResult retrieveAR = svc.BeginRetrieveMultiple(retrieveQuery, callback, svc);
            }
            catch (Exception ex)
            {
                FireSaveCompleted(null, ex);
            }
        }

        /// <summary>
        /// Handles a non-JSON retrieve reply. Only the first entity is read: its key column must
        /// equal ConfigHelper.s_dataValueKey, and its value column holds Base64 of a serialized
        /// Data. Any other key raises "Unexpected response" with the value text.
        /// </summary>
        private void OnSoapAsyncCallback(IAsyncResult ar)
        {
            try
            {
                // EndRetrieveMultiple rethrows any failure of the asynchronous call, and the catch
                // below turns that into an event.
                EntityCollection ec = (ar.AsyncState as IOrganizationService).EndRetrieveMultiple(ar);
                if (ec != null && ec.Entities.Count > 0)
                {
                    if (ec.Entities[0].GetAttributeValue<string>(m_strKeyName) == ConfigHelper.s_dataValueKey)
                    {
                        string strData = ec.Entities[0].GetAttributeValue<string>(m_strValueName);
                        using (var stream = new MemoryStream(Convert.FromBase64String(strData)))
                        {
                            DataContractSerializer ds = new DataContractSerializer(typeof(Data));
                            Data data = (Data)ds.ReadObject(stream);
                            FireRetrieveCompleted(data, null);
                        }
                    }
                    else
                    {
                        throw new Exception("Unexpected response: " + (ec.Entities[0].GetAttributeValue<string>(m_strValueName) ?? ""));
                    }
                }
                else
                {
                    // No rows means the plug-in did not answer the query, hence the configuration
                    // hint.
                    throw new Exception(s_strConfigErrorMessage);
                }
            }
            catch (Exception ex)
            {
                Exception outerException = ex;
                // Protocol errors are detected by text in the message and wrapped so that the
                // message becomes the configuration hint, with the original kept as the inner
                // exception.
                if (ex.Message.Contains("System.ServiceModel.ProtocolException"))
                {
                    outerException = new Exception(s_strConfigErrorMessage, ex);
                }
                FireRetrieveCompleted(null, outerException);
            }
        }

        /// <summary>
        /// Handles a JSON retrieve reply: ParseResponse finds the reply row and decodes its JSON,
        /// whose Data string is Base64 of a serialized Data. Both decode failures and unsuccessful
        /// responses end up as an exception in RetrieveCompleted.
        /// </summary>
        private void OnJsonAsyncCallback(IAsyncResult ar)
        {
            // ParseResponse catches its own errors, so this call yields a result instead of
            // throwing.
            ResponseObject responseObject = ParseResponse(ar);
            if (responseObject.Success)
            {
                try
                {
                    using (var stream = new MemoryStream(Convert.FromBase64String(responseObject.Data)))
                    {
                        DataContractSerializer ds = new DataContractSerializer(typeof(Data));
                        Data data = (Data)ds.ReadObject(stream);
                        FireRetrieveCompleted(data, null);
                    }
                }
                catch (Exception ex)
                {
                    FireRetrieveCompleted(null, ex);
                } 
            }
            else
            {
                // The response's error text becomes the message of a new exception; no inner
                // exception is attached.
                FireRetrieveCompleted(null, new Exception(responseObject.ErrorMessage));
            }
        }

        /// <summary>
        /// Follows OnSoapAsyncCallback step for step, including the same key check and error
        /// wrapping, but raises SaveCompleted.
        /// </summary>
        private void OnSoapSaveCallback(IAsyncResult ar)
        {
            try
            {
                EntityCollection ec = (ar.AsyncState as IOrganizationService).EndRetrieveMultiple(ar);
                if (ec != null && ec.Entities.Count > 0)
                {
                    if (ec.Entities[0].GetAttributeValue<string>(m_strKeyName) == ConfigHelper.s_dataValueKey)
                    {
                        string strData = ec.Entities[0].GetAttributeValue<string>(m_strValueName);
                        using (var stream = new MemoryStream(Convert.FromBase64String(strData)))
                        {
                            DataContractSerializer ds = new DataContractSerializer(typeof(Data));
                            Data data = (Data)ds.ReadObject(stream);
                            FireSaveCompleted(data, null);
                        }
                    }
                    else
                    {
                        throw new Exception("Unexpected response: " + (ec.Entities[0].GetAttributeValue<string>(m_strValueName) ?? ""));
                    }
                }
                else
                {
                    throw new Exception(s_strConfigErrorMessage);
                }
            }
            catch (Exception ex)
            {
                Exception outerException = ex;
                if (ex.Message.Contains("System.ServiceModel.ProtocolException"))
                {
                    outerException = new Exception(s_strConfigErrorMessage, ex);
                }
                FireSaveCompleted(null, outerException);
            }
        }


        /// <summary>
        /// Follows OnJsonAsyncCallback but raises SaveCompleted, so a failed save and a failed
        /// decode look the same to subscribers.
        /// </summary>
        private void OnJsonSaveCallback(IAsyncResult ar)
        {
            ResponseObject responseObject = ParseResponse(ar);
            if (responseObject.Success)
            {
                try
                {
                    using (var stream = new MemoryStream(Convert.FromBase64String(responseObject.Data)))
                    {
                        DataContractSerializer ds = new DataContractSerializer(typeof(Data));
                        Data data = (Data)ds.ReadObject(stream);
                        FireSaveCompleted(data, null);
                    }
                }
                catch (Exception ex)
                {
                    FireSaveCompleted(null, ex);
                }
            }
            else
            {
                FireSaveCompleted(null, new Exception(responseObject.ErrorMessage));
            }

        }

        /// <summary>
        /// Ends the call, scans the returned entities in order for the first one whose key column
        /// is "id", and parses its value column as JSON. Later rows are ignored. When no row
        /// matches or no collection comes back, the result is a generic failure.
        /// </summary>
        protected ResponseObject ParseResponse(IAsyncResult ar)
        {
            try
            {
                EntityCollection ec = (ar.AsyncState as IOrganizationService).EndRetrieveMultiple(ar);
                if (ec != null)
                {
                    foreach (var e in ec.Entities)
                    {
                        if (e.GetAttributeValue<string>(m_strKeyName) == "id")
                        {
                            string data = e.GetAttributeValue<string>(m_strValueName);
                            return ResponseObject.FromJSONString(data);
                        }
                    }
                }
                return new ResponseObject(false, "No data in response");
            }
            catch (Exception ex)
            {
                // Failures while ending the call are returned, not thrown, with the exception
                // message appended; a protocol error also gets the configuration hint, as in
                // "Could not get response from the request. <message> Please verify...".
                var result = new ResponseObject(false, "Could not get response from the request. " + ex.Message);
                if (ex.Message.Contains("System.ServiceModel.ProtocolException"))
                {
                    result.ErrorMessage += " " + s_strConfigErrorMessage;                    

                }
                return result;
            }
        }

        /// <summary>
        /// The handler runs later through Deployment.Current.Dispatcher.BeginInvoke, so subscribers
        /// run on the dispatcher thread and never inside this call. The subscriber check happens
        /// now, so a result raised with no subscriber is dropped.
        /// </summary>
        private void FireRetrieveCompleted(Data data, Exception ex)
        {
            if (RetrieveCompleted != null)
            {
                Deployment.Current.Dispatcher.BeginInvoke(delegate { RetrieveCompleted(this, new RetrieveCompletedEventArgs(data, ex)); });
            }
        }
        /// <summary>
        /// Uses the same dispatching rule as FireRetrieveCompleted, for SaveCompleted.
        /// </summary>
        private void FireSaveCompleted(Data data, Exception ex)
        {
            if (SaveCompleted != null)
            {
                Deployment.Current.Dispatcher.BeginInvoke(delegate { SaveCompleted(this, new SaveCompletedEventArgs(data, ex)); });
            }
        }
    }
}
