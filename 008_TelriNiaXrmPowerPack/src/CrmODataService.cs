/*
 * Bridges Silverlight code to the CRM 2011 OData REST endpoint through a JavaScript object that it
 * installs as a global on the hosting page. Each static method calls GetRestProxy, which evaluates
 * the embedded script only when the window has no TelriNia_Soap_Proxy yet, and then invokes the
 * script function of the same name. That proxy object on the page window is the only state the
 * calls share. Asynchronous methods hand a RestQueryCallback to the script, which calls it once
 * the XMLHttpRequest reaches readyState 4; the Sync methods block until the request returns and
 * give back the parsed result as a ScriptObject. Every request URL starts from the server URL plus
 * /XRMServices/2011/OrganizationData.svc/.
 */
using System.Windows.Browser;

namespace TelriNia.Xrm.PowerPack
{
    /// <summary>
    /// Holds no state of its own: every member is static, and the script proxy on the page carries
    /// all settings, such as the verb and the async flag.
    /// </summary>
    public class CrmODataService
    {
        /// <summary>
        /// Signature the script passes results back through: on status 200 or 201 json is the parsed "d"
        /// payload and message is null; on any other status json is empty, success is false and
        /// message holds the error text.
        /// </summary>
        public delegate void RestQueryCallback(string json, bool success, string message);

        /// <summary>
        /// An instance is not needed for any operation, since all of them are static.
        /// </summary>
        public CrmODataService()
        {
        }

        /// <summary>
        /// Sends entityJson as the body of a POST to the service URL plus odataSetName, for example
        /// AccountSet, and returns at once; callback receives the created record later, when the
        /// request completes.
        /// </summary>
        public static void Create(string odataSetName, string entityJson, RestQueryCallback callback)
        {
            // The proxy lookup happens on every call, but the script is evaluated only the first
            // time the window lacks the proxy.
            ScriptObject proxy = GetRestProxy();
            // The delegate is handed to the script as a callable function, and with the script's
            // async flag set to true it runs after Create has already returned.
            object result = proxy.Invoke("Create", odataSetName, entityJson, callback);
        }

        /// <summary>
        /// Performs the same POST as Create but with a synchronous XMLHttpRequest, so the browser
        /// waits until the server answers.
        /// </summary>
        public static ScriptObject CreateSync(string odataSetName, string entityJson)
        {
            ScriptObject proxy = GetRestProxy();
            // The script returns the "d" member of the parsed response body, and the cast exposes
            // it as a ScriptObject whose properties callers read.
            return (ScriptObject)proxy.Invoke("CreateSync", odataSetName, entityJson);
        }

        /// <summary>
        /// The id is placed between the parentheses unchanged, so it has to be in OData key form
        /// already: Retrieve("guid'X'", "AccountSet", "Name,AccountId", cb) requests
        /// OrganizationData.svc/AccountSet(guid'X')?$select=Name,AccountId, while a null properties
        /// drops the $select part.
        /// </summary>
        public static void Retrieve(string id, string odataSetName, string properties, RestQueryCallback callback)
        {
            ScriptObject proxy = GetRestProxy();
            object result = proxy.Invoke("Retrieve", id, odataSetName, properties, callback);
        }

        /// <summary>
        /// Builds the same URL as Retrieve but waits for the GET to finish and returns the parsed
        /// "d" member, the single record.
        /// </summary>
        public static ScriptObject RetrieveSync(string id, string odataSetName, string properties)
        {
            ScriptObject proxy = GetRestProxy();
            return (ScriptObject)proxy.Invoke("RetrieveSync", id, odataSetName, properties);
        }

        /// <summary>
        /// The script reports status 204 by calling callback with true; for any other status
        /// readResponse reports the outcome through the same callback.
        /// </summary>
        public static void Update(string id, string odataSetName, string entityJson, RestQueryCallback callback)
        {
            // The script sends a POST that carries the header X-HTTP-Method: MERGE, so the server
            // merges the supplied fields into record id; the URL is built as in Retrieve, without
            // $select.
            ScriptObject proxy = GetRestProxy();
            proxy.Invoke("Update", id, odataSetName, entityJson, callback);
        }

        /// <summary>
        /// Parses the whole response body rather than its "d" member; an empty body such as a
        /// 204 yields null.
        /// </summary>
        public static ScriptObject UpdateSync(string id, string odataSetName, string entityJson)
        {
            ScriptObject proxy = GetRestProxy();
            // Neither this method nor the script checks the status code, so the result is whatever
            // the response body parses to.
            return (ScriptObject)proxy.Invoke("UpdateSync", id, odataSetName, entityJson);
        }

        /// <summary>
        /// Removes the record by sending a POST with X-HTTP-Method: DELETE to the set plus (id);
        /// callback learns the outcome through readResponse once the request completes.
        /// </summary>
        public static void Delete(string id, string odataSetName, RestQueryCallback callback)
        {
            ScriptObject proxy = GetRestProxy();
            // As in Retrieve, id goes into the URL unchanged.
            object result = proxy.Invoke("Delete", id, odataSetName, callback);
        }

        /// <summary>
        /// Parses the raw response body; an empty body yields null.
        /// </summary>
        public static ScriptObject DeleteSync(string id, string odataSetName)
        {
            ScriptObject proxy = GetRestProxy();
            // No status check happens, so an error body, if the server sends one, is parsed and
            // returned like any other body.
            return (ScriptObject)proxy.Invoke("DeleteSync", id, odataSetName);
        }

        /// <summary>
        /// query is everything after the service root, for example
        /// "AccountSet?$select=Name&amp;$filter=StateCode/Value eq 0"; the script passes the joined
        /// URL through encodeURI, which turns the spaces into %20 and leaves ?, &amp;, $ and =
        /// unchanged.
        /// </summary>
        public static void RetrieveMultiple(string query, RestQueryCallback callback)
        {
            ScriptObject proxy = GetRestProxy();
            object result = proxy.Invoke("RetrieveMultiple", query, callback);
        }

        /// <summary>
        /// Blocking form of RetrieveMultiple that returns the parsed "d" member of the response,
        /// from which the caller reads the matching records.
        /// </summary>
        public static ScriptObject RetrieveMultipleSync(string query)
        {
            ScriptObject proxy = GetRestProxy();
            return (ScriptObject)proxy.Invoke("RetrieveMultipleSync", query);
        }
        
        /// <summary>
        /// Returns the global proxy object and installs it first when the page window does not have
        /// it yet; later calls find the property and skip the evaluation.
        /// </summary>
        private static ScriptObject GetRestProxy()
        {
            ScriptObject proxy = (ScriptObject)HtmlPage.Window.GetProperty("TelriNia_Soap_Proxy");
            if (proxy == null)
            {
                // SetupRestProxy declares the proxy as a global var through Eval, so this second
                // GetProperty finds the object that the first lookup missed.
                SetupRestProxy();
                proxy = (ScriptObject)HtmlPage.Window.GetProperty("TelriNia_Soap_Proxy");
            }
            return proxy;
        }

        /// <summary>
        /// Evaluates the proxy script in the page's global scope. The script's "if
        /// (!TelriNia_Soap_Proxy)" guard leaves an existing proxy untouched, so running it twice
        /// does no harm.
        /// </summary>
        private static void SetupRestProxy()
        {
            // Verbatim string, so each doubled quote below becomes a single double quote in the
            // evaluated JavaScript. The defaults set here, odataVerb POST and async true, apply to
            // every call. getServerURl takes the server URL from GetGlobalContext when it is
            // defined, otherwise from Xrm.Page.context, and falls back to configuration.serverUrl
            // when neither is available. errorHandler returns the OData error's message value, or
            // a generic not-accessible message with the status text when the body cannot be
            // parsed. The associate, disassociate and report helpers are defined too but not
            // invoked from this class.
            string scriptString = 
@"var TelriNia_Soap_Proxy;
    if (!TelriNia_Soap_Proxy) {
        TelriNia_Soap_Proxy = {};
        TelriNia_Soap_Proxy.odataVerb = 'POST';
        TelriNia_Soap_Proxy.async = true;
        TelriNia_Soap_Proxy.paginationSize = 250;

        TelriNia_Soap_Proxy.Create = function (odataSetName, entityJson, callback) {
            var req = new XMLHttpRequest();
            var verb = this.odataVerb;
            var async = this.async;
            var req = new XMLHttpRequest();
            req.open(verb, encodeURI(this.getServiceUrl() + odataSetName), async);
            req.setRequestHeader(""Accept"", ""application/json"");
            req.setRequestHeader(""Content-Type"", ""application/json; charset=utf-8"");
            req.onreadystatechange = function () {
                TelriNia_Soap_Proxy.readResponse(req, callback);
            };
            req.send(entityJson);
        };

        TelriNia_Soap_Proxy.CreateSync = function (odataSetName, entityJson) {
            var verb = this.odataVerb;
            var req = new XMLHttpRequest();
            req.open(verb, encodeURI(this.getServiceUrl() + odataSetName), false);
            req.setRequestHeader(""Accept"", ""application/json"");
            req.setRequestHeader(""Content-Type"", ""application/json; charset=utf-8"");
            req.send(entityJson);
            var responseData = JSON.parse(req.responseText).d;
            return responseData;
        };

        TelriNia_Soap_Proxy.Retrieve = function (id, odataSetName, properties, callback) {
            var verb = ""GET"";
            var async = this.async;
            var propertyFilter = """";
            if (properties != null) {
                propertyFilter = ""?$select="" + properties;
            }

            var req = new XMLHttpRequest();
            req.open(verb, encodeURI(this.getServiceUrl() + odataSetName +
                ""("" + id + "")""+ propertyFilter), async);
            req.setRequestHeader(""Accept"", ""application/json"");
            req.setRequestHeader(""Content-Type"", ""application/json; charset=utf-8"");
            req.onreadystatechange = function () {
                TelriNia_Soap_Proxy.readResponse(req, callback);
            };
            req.send();
        };

        TelriNia_Soap_Proxy.RetrieveSync = function (id, odataSetName, properties) {
            var verb = ""GET"";
            var async = false;
            var propertyFilter = """";
            if (properties != null) {
                propertyFilter = ""?$select="" + properties;
            }
            var req = new XMLHttpRequest();
            req.open(verb, encodeURI(this.getServiceUrl() + odataSetName +
                ""("" + id + "")""+ propertyFilter), async);
            req.setRequestHeader(""Accept"", ""application/json"");
            req.setRequestHeader(""Content-Type"", ""application/json; charset=utf-8"");
            req.send();
            var responseData = JSON.parse(req.responseText).d;
            return responseData;
        };

        TelriNia_Soap_Proxy.RetrieveMultiple = function (query, callback) {
            var verb = ""GET"";
            var async = this.async;
            var paginationSize = this.paginationSize;

            var req = new XMLHttpRequest();
            req.open(verb, encodeURI(this.getServiceUrl() + query), async);
            req.setRequestHeader(""Accept"", ""application/json"");
            req.setRequestHeader(""Content-Type"", ""application/json; charset=utf-8"");
            req.onreadystatechange = function () {
                TelriNia_Soap_Proxy.readResponse(req, callback);
            };
            req.send();
        };

        TelriNia_Soap_Proxy.RetrieveMultipleSync = function (query) {
            var verb = ""GET"";
            var async = false;
            var paginationSize = this.paginationSize;

            var req = new XMLHttpRequest();
            req.open(verb, encodeURI(this.getServiceUrl() + query), async);
            req.setRequestHeader(""Accept"", ""application/json"");
            req.setRequestHeader(""Content-Type"", ""application/json; charset=utf-8"");
            req.send();
            var responseData = JSON.parse(req.responseText).d;
            return responseData;
        }

        TelriNia_Soap_Proxy.Update = function (id, odataSetName, entityJson, callback) {
            var verb = this.odataVerb;
            var async = this.async;
            var req = new XMLHttpRequest();
            req.open(verb, encodeURI(this.getServiceUrl() + odataSetName +
                ""("" + id + "")""), async);
            req.setRequestHeader(""Accept"", ""application/json"");
            req.setRequestHeader(""Content-Type"", ""application/json; charset=utf-8"");
            req.setRequestHeader(""X-HTTP-Method"", ""MERGE"");
            req.onreadystatechange = function () {
                if (req.readyState == 4 && req.status == 204) {
                    if (callback) {
                        callback(true);
                    }
                }
                else {
                    TelriNia_Soap_Proxy.readResponse(req, callback);
                }
            };
            req.send(entityJson);
            if (!async && callback) {
                //callback(JSON.parse(req.responseText));
                callback(JSON.parse(false));
            }
        };

        TelriNia_Soap_Proxy.UpdateSync = function (id, odataSetName, entityJson) {
            var verb = this.odataVerb;
            var async = false;
            var req = new XMLHttpRequest();
            req.open(verb, encodeURI(this.getServiceUrl() + odataSetName +
                ""("" + id + "")""), async);
            req.setRequestHeader(""Accept"", ""application/json"");
            req.setRequestHeader(""Content-Type"", ""application/json; charset=utf-8"");
            req.setRequestHeader(""X-HTTP-Method"", ""MERGE"");
            req.send(entityJson);
            var responseData = req.responseText ? JSON.parse(req.responseText) : null;
            return responseData;
        };

        TelriNia_Soap_Proxy.Delete = function (id, odataSetName, callback) {
            var verb = this.odataVerb;
            var async = this.async;
            var req = new XMLHttpRequest();
            req.open(verb, encodeURI(this.getServiceUrl() + odataSetName +
                ""("" + id + "")""), async);
            req.setRequestHeader(""Accept"", ""application/json"");
            req.setRequestHeader(""Content-Type"", ""application/json; charset=utf-8"");
            req.setRequestHeader(""X-HTTP-Method"", ""DELETE"");
            req.onreadystatechange = function () {
                TelriNia_Soap_Proxy.readResponse(req, callback);
            };
            req.send();
        };

        TelriNia_Soap_Proxy.DeleteSync = function (id, odataSetName) {
            var verb = this.odataVerb;

            var req = new XMLHttpRequest();
            req.open(verb, encodeURI(this.getServiceUrl() + odataSetName +
                ""("" + id + "")""), false);
            req.setRequestHeader(""Accept"", ""application/json"");
            req.setRequestHeader(""Content-Type"", ""application/json; charset=utf-8"");
            req.setRequestHeader(""X-HTTP-Method"", ""DELETE"");
            req.send();
            var responseData = req.responseText;

            return responseData ? JSON.parse(responseData) : null;
        };

        TelriNia_Soap_Proxy.getReadDataLink = function (odataSetName, id, relationshipName) {
            return this.getServiceUrl() + odataSetName + ""("" + id + "")/"" + relationshipName;
        };

        TelriNia_Soap_Proxy.getAssociateUnassociateDataLink = function (odataSetName, id, relationshipName) {
            return this.getServiceUrl() + odataSetName + ""("" + id + "")/$links/"" + relationshipName;
        };

        TelriNia_Soap_Proxy.associate = function (entityToJoinSetName, joinEntityId, joinedEntityId, relationshipName, callback) {
            var verb = this.odataVerb;
            var async = this.async;
            var relatedEntityUri = this.getServiceUrl() + entityToJoinSetName + ""(guid'"" + joinedEntityId + ""')"";
            var linkData = { ""uri"": relatedEntityUri };
            var accountChildren = this.getAssociateUnassociateDataLink(entityToJoinSetName, joinEntityId, relationshipName);
            var req = new XMLHttpRequest();
            req.open(verb, encodeURI(accountChildren), async);
            req.setRequestHeader(""Accept"", ""application/json"");
            req.setRequestHeader(""Content-Type"", ""application/json;charset=utf-8"");
            req.onreadystatechange = function () {
                TelriNia_Soap_Proxy.readResponse(req, callback);
            };
            req.send(JSON.stringify(linkData));
        };

        TelriNia_Soap_Proxy.associateSync = function (entityToJoinSetName, joinEntityId, joinedEntityId, relationshipName) {
            var verb = this.odataVerb;
            var async = false;
            var relatedEntityUri = this.getServiceUrl() + entityToJoinSetName + ""(guid'"" + joinedEntityId + ""')"";
            var linkData = { ""uri"": relatedEntityUri };
            var accountChildren = this.getAssociateUnassociateDataLink(entityToJoinSetName, joinEntityId, relationshipName);
            var req = new XMLHttpRequest();
            req.open(verb, encodeURI(accountChildren), async);
            req.setRequestHeader(""Accept"", ""application/json"");
            req.setRequestHeader(""Content-Type"", ""application/json;charset=utf-8"");
            req.send(JSON.stringify(linkData));
            return JSON.parse(req.responseText);
        };

        TelriNia_Soap_Proxy.disassociate = function (entityToJoinSetName, joinEntityId, joinedEntityId, relationshipName, callback) {
            var async = this.async;
            var accountContacts = this.getAssociateUnassociateDataLink(entityToJoinSetName, joinEntityId, relationshipName) + ""(guid'"" + joinedEntityId + ""')"";
            var req = new XMLHttpRequest();
            req.open(""DELETE"", encodeURI(accountContacts), async);
            req.setRequestHeader(""X-HTTP-Method"", ""DELETE"");
            req.onreadystatechange = function () {
                if (req.readyState == 4 && req.status == 204) {
                    if (callback) {
                        callback(true, null);
                    }
                }
            };
            req.send();
        };

        TelriNia_Soap_Proxy.getReportDataLink = function (entityName, id, reportId) {
            var url = this.getServiceUrl() + entityName + ""(guid'"" + id + ""')/Report.GetDownloadLink(ReportId=guid'"" + reportId + ""', FileFormat=Report.ReportFileFormat'PDF')"";
            return url;
        };

        TelriNia_Soap_Proxy.executeReport = function (entityName, id, reportId, callback) {
            var async = this.async;
            var url = this.getReportDataLink(entityName, id, reportId);
            var req = new XMLHttpRequest();
            req.open(""GET"", url, async);
            req.onreadystatechange = function () {
                if (req.readyState == 4 && req.status == 204) {
                    if (callback) {
                        callback();
                    }
                }
            };
            req.send();
        };

        TelriNia_Soap_Proxy.executeReportSync = function (entityName, id, reportId) {
            var async = false;
            var url = this.getReportDataLink(entityName, id, reportId);
            var req = new XMLHttpRequest();
            req.open(""GET"", url, async);
            req.send();
            return JSON.parse(req.responseText);
        }

        TelriNia_Soap_Proxy.getServiceUrl = function () {
            var serverUrl = TelriNia_Soap_Proxy.getServerURl();
            var url = serverUrl + ""/XRMServices/2011/OrganizationData.svc/"";
            return url;
        };

        TelriNia_Soap_Proxy.getServerURl = function () {
            var serverUrl;
            if (typeof (GetGlobalContext) != ""undefined"") {
                var globalContext = GetGlobalContext();
                serverUrl = globalContext.getServerUrl();
            }
            else {
                if (typeof (Xrm) == ""undefined"" || typeof (Xrm.Page.context) == ""undefined"") {
                    serverUrl = configuration.serverUrl;
                }
                else {
                    serverUrl = Xrm.Page.context.getServerUrl();
                }
            }

            return serverUrl;
        };

        TelriNia_Soap_Proxy.extendCallback = function (properties, callback) {
            return function () { callback(properties) };
        };

        TelriNia_Soap_Proxy.readResponse = function (request, callback) {
            var message;
            var jsonResponse;
            if (request.readyState == 4) {
                if (request.status == 200 || request.status == 201) {     // Success: Retrieve result
                    jsonResponse = JSON.parse(request.responseText);
                    message = null;
                } else {            // Failure: Set error message
                    message = TelriNia_Soap_Proxy.errorHandler(request);
                }
                if (callback) {
                    if (jsonResponse) {
                        jsonResponse = jsonResponse.d;
                    }
                    callback(jsonResponse, message === null, message);
                }
            }
        };

        TelriNia_Soap_Proxy.errorHandler = function (req) {
            try {
                return JSON.parse(req.responseText).error.message.value;
            } catch (e) {
                var url = TelriNia_Soap_Proxy.getServiceUrl();
                return ""CRM XML Web Services at "" + url + "" are not accessible. Error: '"" + req.statusText + ""'. Add CRM URL to trusted sites in Internet Explorer."";
            };
        }
    }";
            // The var is declared at the top level of the evaluated code, so it becomes a property
            // of the window, which is where GetRestProxy looks for it; the value Eval returns is
            // not used.
            object result = HtmlPage.Window.Eval(scriptString);
        }

    }
}
