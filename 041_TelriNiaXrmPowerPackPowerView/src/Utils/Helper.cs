/*
 * Static helpers that let the Silverlight control act on the hosting CRM page through the HTML
 * bridge. Most members call script on HtmlPage.Window: they open forms, windows and popups through
 * page functions such as openObj and openWindow, build popup URLs and window feature strings, and
 * evaluate generated JavaScript to check a user's privilege or whether a URL responds. Every
 * string placed inside generated script first passes through EscapeScript.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using TelriNia.Xrm.OrganizationService;
using System.Windows.Browser;
using System.Collections.Generic;

namespace TelriNia.Xrm.PowerPack.PowerView.Utils
{
    /// <summary>
    /// Generic class of helping utils.
    /// </summary>
    public static class Helper
    {
        /// <summary>
        /// Open a new CRM form (same grid).
        /// </summary>
        public static void OpenForm(int type, Guid id)
        {
            // The type code and id are passed unchanged to the page's openObj script function.
            HtmlWindow window = HtmlPage.Window;
            window.Invoke("openObj", type, id);
        }

        /// <summary>
        /// Open a new window in browser.
        /// </summary>
        public static void OpenWindow(string uri)
        {
            // The second argument, 1, goes to openWindow in the same position where CreateActivity
            // passes etc and CreateNote passes 5.
            HtmlWindow window = HtmlPage.Window;
            window.Invoke("openWindow", uri, 1);
        }

        /// <summary>
        /// Open the help web page.
        /// </summary>
        public static void OpenHelp()
        {
            HtmlPage.Window.Navigate(new Uri("http://dynamix.codeplex.com/documentation", UriKind.Absolute), "_blank");
        }

        /// <summary>
        /// Create an activity in CRM popup.
        /// </summary>
        public static void CreateActivity(string etn, int etc, Guid id, string name, int type, string extraqs)
        {
            // Links the new activity to the record through the regarding id, name and type
            // code.
            string formqs = "?regardingobjectid=" + id + "&regardingobjectidname=" + name + "&regardingobjecttypecode=" + type;
            // Null or whitespace extras become empty; otherwise a leading & is ensured so they
            // join formqs, e.g. "subject=Hi" becomes "&subject=Hi".
            if (string.IsNullOrWhiteSpace(extraqs))
                extraqs = "";
            else
            {
                if (!extraqs.StartsWith("&"))
                {
                    extraqs = "&" + extraqs;
                }
            }

            // The regarding query and the extras are URL-encoded together, so they travel as the
            // single value of extraqs instead of becoming separate query parameters of edit.aspx.
            extraqs = HttpUtility.UrlEncode(formqs + extraqs);
            string actUrl = "/" + etn + "/edit.aspx" + "?extraqs=" + extraqs + "&userdefaultchart=0";
            HtmlWindow window = HtmlPage.Window;
            window.Invoke("openWindow", actUrl, etc);
        }

        /// <summary>
        /// Create an annotation for a record in CRM popup.
        /// </summary>
        public static void CreateNote(Guid id, int type)
        {
            string idQuery = "id=" + id + "&";
            string typeQuery = "typename=" + type;
            // The record id and the type number become query values of the quick-create page;
            // Guid.ToString gives the id in hyphenated form without braces.
            string formUrl = "/work/quickcreate.aspx?etc=5&" + idQuery + typeQuery;

            HtmlWindow window = HtmlPage.Window;
            window.Invoke("openWindow", formUrl, 5);
        }

        /// <summary>
        /// Open the entity record form.
        /// </summary>
        /// <param name="entityName">Entity name</param>
        /// <param name="entityId">Entity Id</param>
        /// <param name="parameters">A list of parameter pair.</param>
        public static bool OpenEntityFrom(string entityName, Guid? entityId, Dictionary<string, object> parameters)
        {
            // Looks for an object stored on the window under resourcePath and for its openEntity
            // function; if either is missing, the method returns false without trying to open
            // anything.
            var xrm = HtmlPage.Window.GetProperty("resourcePath") as ScriptObject;
            if (xrm != null)
            {
                var openEntity = xrm.GetProperty("openEntity") as ScriptObject;
                if (openEntity != null)
                {
                    try
                    {
                        ScriptObject feature = null;
                        if (parameters != null && parameters.Count > 0)
                        {
                            // Parameters are copied onto a new script object that is passed as the
                            // last argument; with no parameters, null is passed instead.
                            feature = HtmlPage.Window.CreateInstance("Object");
                            HtmlPage.Window.Invoke("eval", feature, "(new Object)");
                            foreach (var param in parameters)
                            {
                                feature.SetProperty(param.Key, param.Value);
                            }
                        }
                        // Invoking the function's call method with xrm first runs openEntity with
                        // xrm as its this value.
                        openEntity.Invoke("call", xrm, entityName, entityId, feature);
                        return true;
                    }
                    catch { }
                }
            }

            // False means openEntity could not be found or invoking it threw; the exception itself
            // is swallowed.
            return false;
        }

        /// <summary>
        /// Get the full web url.
        /// </summary>
        /// <param name="relativeUrl">The relative web url.</param>
        /// <returns>The full web url.</returns>
        public static Uri GetFullUrl(string relativeUrl)
        {
            // Resolves relativeUrl against the server base URL reported by ServiceUtility.
            return ServiceUtility.CombineUrl(ServiceUtility.GetServerBaseUrl(), relativeUrl);
        }

        /// <summary>
        /// Create window features for popup form.
        /// </summary>
        public static string CreateWindowFeatures(int type)
        {
            // Defaults are 800 high by 600 wide; a height or width found in the session storage
            // result replaces only its own default.
            int height = 800;
            int width = 600;
            var session = (ScriptObject)HtmlPage.Window.GetProperty("sessionStorage");
            if (session != null)
            {
                var sessionitem = (ScriptObject)session.GetProperty("FORM_" + "type");
                if (sessionitem != null)
                {
                    var result = (ScriptObject)sessionitem.Invoke("getItem", type);
                    if (result != null)
                    {
                        object dimension = result.GetProperty("height");

                        if (dimension != null)
                        {
                            // Convert.ToInt32 throws on a value that is not numeric, and nothing
                            // here catches that exception.
                            height = Convert.ToInt32(dimension);
                        }

                        dimension = result.GetProperty("width");

                        if (dimension != null)
                        {
                            width = Convert.ToInt32(dimension);
                        }
                    }
                }
            }

            // With both defaults, the result is
            // "toolbar=no,titlebar=no,height=800,width=600,resizable=yes".
            return "toolbar=no" +
                ",titlebar=no" +
                ",height=" + height +
                ",width=" + width +
                ",resizable=yes";
        }

        /// <summary>
        /// Builds a script function that synchronously posts a RetrieveUserPrivileges SOAP request
        /// for userId to the CrmService endpoint on the current host. The function returns true
        /// only when the response holds a PrivilegeName node equal to privilegeName. The script is
        /// then evaluated in the page and its result cast to bool.
        /// </summary>
        public static bool UserHasPrivilege(string userId, string privilegeName)
        {
            var retVal = false;
            var funBody = "function HasPrivilege(userId) {var retVal = false;var srviceUrl = window.location.protocol + \"//\" + window.location.host + \"/" +
                "MSCRMServices/2007/CrmService.asmx\",soap = \"<soap:Envelope xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/' xmlns:xsi='http://www.w3.org/2001/XMLSchema-inst" +
                "ance' xmlns:xsd='http://www.w3.org/2001/XMLSchema'><soap:Body><RetrieveUserPrivileges xmlns='http://schemas.microsoft.com/crm/2007/WebServices'><userId>\"+userId+\"</u" +
                "serId></RetrieveUserPrivileges></soap:Body></soap:Envelope>\",xmlHttp = new XMLHttpRequest;if(xmlHttp.open(\"POST\", srviceUrl, !1),xmlHttp.setRequestHeader(\"SOAPAct" +
                "ion\", \"http://schemas.microsoft.com/crm/2007/WebServices/RetrieveUserPrivileges\"),xmlHttp.setRequestHeader(\"Content-Type\", \"text/xml; charset=utf-8\"),xmlHttp.s" +
                "end(soap),null!=(xmlDoc=xmlHttp.responseXML).selectSingleNode(\"//Privilege/PrivilegeName[text()='"+EscapeScript(privilegeName)+"']\"))var retVal=!0;return retVal}";
            var result = string.Concat(funBody, "HasPrivilege('", EscapeScript(userId), "');");
            // Any failure, including Eval returning something other than a bool, is rethrown as a
            // plain Exception whose message gets a prefix; the original exception type and stack
            // trace are not kept.
            try
            {
                retVal = (bool)HtmlPage.Window.Eval(result);
            }
            catch (Exception ex)
            {
                string msg = "RetrieveUserPrivileges: " + ex.Message;
                throw new Exception(msg);
            }

            return retVal;
        }

        /// <summary>
        /// Requests the URL synchronously from page script and reports true for any status other
        /// than 404, so server errors also count as valid.
        /// </summary>
        public static bool IsValidUrl(string url)
        {
            bool retVal = false;
            // The current time in milliseconds is appended with & when the URL already has a query
            // and with ? otherwise, so each check requests a distinct URL; e.g. "a.htm?x=1"
            // becomes "a.htm?x=1&" followed by the timestamp.
            string req = @"(function () {var request = new XMLHttpRequest();var url = '" + EscapeScript(url) + "';if (url.indexOf('?') > 0)"
            +"url += '&' + new Date().getTime();else url += '?' + new Date().getTime();if (request != null) {"
            + "request.open('GET', url, false);request.send();"
            + "if (request.status != 404) return true;}return false;})()";
            // Any exception, including a failed cast of the Eval result, leaves the result false.
            try
            {
                retVal = (bool)HtmlPage.Window.Eval(req);
            }
            catch
            {
            }

            return retVal;
        }

        /// <summary>
        /// Escapes a value for use inside single- or double-quoted script literals. Backslashes are
        /// doubled first, so the backslashes added by the later replacements are not doubled again;
        /// e.g. it's becomes it\'s. Null or empty input is returned unchanged.
        /// </summary>
        private static string EscapeScript(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            return value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"")
                .Replace("\r", "\\r").Replace("\n", "\\n");
        }
    }
}
