/*
 * Static helpers that read URL, organization, user and grid settings from the hosting page's
 * JavaScript through the Silverlight HTML bridge. Several methods walk window.Xrm.Page.context and
 * invoke one of its functions, returning an empty string on any failure; the two URL getters try
 * one context function and fall back to another, in opposite orders. GetHostName parses the result
 * of GetClientUrl, and GetOrganizationData combines an evaluated script object with
 * GetOrganizationName and, when asked, GetUserCount. GetUserCount and GetOrganizationData rethrow
 * failures as a plain Exception with a prefixed message, while GetPageSize falls back to 25.
 */
namespace TelriNia.Xrm.PowerPack
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Ink;
    using System.Windows.Media.Animation;
    using System.Windows.Browser;
    using System.Linq.Expressions;

    public static class ServerUtility
    {

        /// <summary>
        /// Delegates to getClientUrlNew, so it yields an empty string when the Xrm context cannot
        /// be reached.
        /// </summary>
        public static string GetClientUrl()
        {
            return getClientUrlNew();
        }

        private static string getClientUrlNew()
        {
            try
            {
                // Each cast or GetProperty along window.Xrm.Page.context throws if a step is
                // missing, which lands in the outer catch and yields an empty string.
                ScriptObject page = (ScriptObject)((ScriptObject)HtmlPage.Window.GetProperty("Xrm")).GetProperty("Page");
                ScriptObject context = (ScriptObject)page.GetProperty("context");
                // getCurrentClientUrl is tried first; a throw is swallowed here, and a null or
                // empty result also falls through to getClientUrl.
                try
                {
                    string clientUrl = (string)context.Invoke("getCurrentClientUrl");
                    if (!string.IsNullOrEmpty(clientUrl))
                        return clientUrl;
                }
                catch (Exception)
                { }
                // A failure here is outside the inner try, so it reaches the outer catch and
                // returns an empty string.
                return (string)context.Invoke("getClientUrl");
            }
            catch
            {
                return string.Empty;
            }
        }        

        public static string GetServerUrl()
        {
            try
            {
                // A non-empty string in the window's SERVER_URL property is returned before the
                // Xrm context is consulted; any other value falls through.
                Object serverURL = HtmlPage.Window.GetProperty("SERVER_URL");

                if (serverURL is string && !string.IsNullOrEmpty((string)serverURL))
                    return serverURL as string;

                ScriptObject page = (ScriptObject)((ScriptObject)HtmlPage.Window.GetProperty("Xrm")).GetProperty("Page");
                ScriptObject context = (ScriptObject)page.GetProperty("context");
                // The order is the reverse of getClientUrlNew: getClientUrl first, then
                // getCurrentClientUrl as the fallback.
                try
                {
                    string clientUrl = (string)context.Invoke("getClientUrl");
                    if (!string.IsNullOrEmpty(clientUrl))
                        return clientUrl;
                }
                catch (Exception)
                { }
                return (string)context.Invoke("getCurrentClientUrl");
            }
            catch
            {
                return string.Empty;
            }
        }

        public static string GetOrganizationName()
        {
            try
            {
                // The variable names are swapped compared with the other methods: context holds
                // Xrm.Page and page holds its context object.
                ScriptObject context = (ScriptObject)((ScriptObject)HtmlPage.Window.GetProperty("Xrm")).GetProperty("Page");
                ScriptObject page = (ScriptObject)context.GetProperty("context");
                string organizationName = (string)page.Invoke("getOrgUniqueName");
                return organizationName;
            }
            catch
            {
                return string.Empty;
            }
        }

        public static string GetHostName()
        {
            string hostName = "";
            string url = GetClientUrl();
            // Only a non-empty URL is parsed; if the Uri constructor rejects it, for example
            // because it is relative, the exception is swallowed and hostName stays empty.
            if (url != "")
            {
                try
                {
                    Uri oUri = new Uri(url);
                    hostName = oUri.Host;
                }
                catch
                {
                }
            }
            return hostName;
        }

        public static int GetUserCount()
        {
            int numberOfUsers = 0;
            string errorText = "";
            // Create the dynamic JavaScript expression.
            string expr = "this.Xrm.Page.context.getQueryStringParameters()['_CreateFromType'];";
            try
            {
                // Evaluate the expression.
                string value = (string)HtmlPage.Window.Eval(expr);

                // Convert.ToInt32 returns 0 for a null string, so a missing parameter gives zero.
                // A non-numeric string, or a script number that fails the string cast, throws and
                // is rewrapped below.
                numberOfUsers = System.Convert.ToInt32(value);
            }
            catch (Exception e)
            {
                // Only the message text is carried into the new Exception; the inner exception is
                // not attached.
                errorText = "Error getting number of users on organization:" + e.Message;
                throw new Exception(errorText);
            }


            return numberOfUsers;
        }

        public static OrganizationData GetOrganizationData(bool includeUserCount)
        {
            OrganizationData organizationData = null;
            string errorText = "";

            // Evaluated against the parent window, unlike the Xrm lookups above that start from
            // the current window.
            string expr = "window.parent.Xrm.Page.context._getOrganizationData();";

            try
            {                
                ScriptObject results = HtmlPage.Window.Eval(expr) as ScriptObject;

                // A null or non-object result leaves organizationData null, so this method can
                // return null without throwing.
                if (results != null)
                {
                    // new Guid throws on a missing or malformed organizationId, and that error is
                    // rewrapped below. UniqueName is empty if GetOrganizationName fails.
                    organizationData = new OrganizationData
                    {
                        Id = new Guid((string)results.GetProperty("organizationId")),
                        Name = (string)results.GetProperty("organizationName"),
                        UniqueName = GetOrganizationName()
                    };

                    // A failure here nests messages, giving "Error getting organization data:Error
                    // getting number of users on organization:" followed by the original text.
                    if (includeUserCount)
                        organizationData.NumberOfUsers = GetUserCount();

                }
            }
            catch (Exception e)
            {
                errorText = "Error getting organization data:" + e.Message;
                throw new Exception(errorText);
            }


            return organizationData;
        }

        public static int GetPageSize()
        {
            // The value 25 is returned when evaluation fails.
            int maxRecords = 25;
            string expr = "this.window.parent.Xrm.Page.app.entityViewSelector._gridControl._data._view.get_UserSelfDefinedSettings().maxrecords;";
            try
            {
                
                // Evaluate the expression.
                double value = (double)HtmlPage.Window.Eval(expr);                

                maxRecords = System.Convert.ToInt32(value);
            }
            catch (Exception)
            {                
                maxRecords = 25;
            }


            return maxRecords;
        }

        public static string GetUserId()
        {
            try
            {
                // This uses the same Xrm.Page.context walk as the URL getters; any failure along
                // it, or a non-string result from getUserId, returns an empty string.
                ScriptObject page = (ScriptObject)((ScriptObject)HtmlPage.Window.GetProperty("Xrm")).GetProperty("Page");
                ScriptObject context = (ScriptObject)page.GetProperty("context");
                return (string)context.Invoke("getUserId");
            }
            catch
            {
                return string.Empty;
            }
        }

    }

}
