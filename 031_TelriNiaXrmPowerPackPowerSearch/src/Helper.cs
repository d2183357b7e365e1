/*
 * Bridges the Silverlight plug-in to script functions and the Xrm object of the hosting page, all
 * reached through HtmlPage.Window. Each method builds arguments or a URL, calls a named window
 * function by Invoke, and then either discards the reply or turns it into a .NET value. Forms and
 * windows open through openObj, openWindow and Xrm.Utility.openEntityForm. Privilege and URL
 * checks go through GetUserHasPrivilege and isValidUrl. The class has no fields, so no state
 * carries over between calls.
 */
using System;
using System.Windows;
using System.Windows.Browser;
using System.Collections.Generic;
using TelriNia.Xrm.OrganizationService;

namespace TelriNia.Xrm.PowerPack.PowerSearch
{
    public static class Helper
    {
        public static void OpenForm(int type, Guid id)
        {
            // Passes the numeric type and the id to the page's openObj function; the return value
            // is not read.
            var openFormResult = HtmlPage.Window.Invoke("openObj", type, id);
        }

        public static void OpenWindow(string uri)
        {
            var result = HtmlPage.Window.Invoke("openWindow", uri, 1);
        }

        public static void OpenHelp()
        {
            // Targets a named window, so repeated calls navigate that same window to the relative
            // help page instead of opening a new one each time.
            HtmlWindow helpWindow = HtmlPage.Window.Navigate(new Uri("_controlImagesBR/PowerSearch/Help.htm", UriKind.Relative), "Yaykithelp");
        }

        public static void CreateActivity(string etn, int etc, Guid id, string name, int type, string extraqs)
        {
            // For id 1 and type 2 this gives "&customer=1&customeridname=...&customeridtype=2";
            // name is encoded here, so an "&" in it stays part of the name.
            string parameters = "&customer=" + id + "&customeridname=" + HttpUtility.UrlEncode(name) + "" + "&customeridtype=" + type;
            // A null or blank extraqs becomes empty, and a non-empty one without a leading & gets
            // one, so it joins onto parameters as a further pair.
            if (string.IsNullOrWhiteSpace(extraqs))
            {
                extraqs = "";
            }
            else if (!extraqs.StartsWith("&"))
            {
                extraqs = "&" + extraqs;
            }
            // The whole query is encoded again so it travels as the single value of the extraqs
            // argument of edit.aspx, with each & becoming %26; the name therefore ends up encoded
            // twice.
            extraqs = HttpUtility.UrlEncode(parameters + extraqs);
            string winHref = "userdefined/edit.aspx?etn=" + etn + "&extraqs=" + extraqs + "&panelmode=" + "create";

            // etc fills the second openWindow argument, the same slot that OpenWindow fills with 1
            // and CreateNote with 5.
            var result = HtmlPage.Window.Invoke("openWindow", winHref, etc);
        }

        public static void CreateNote(Guid id, int type)
        {
            // The & separators are written already encoded as %26, so both regarding values stay
            // inside extraqs; a Guid and an int need no further encoding.
            string parameters = "extraqs=%26regardingobjid=" + id;
            string typeParameter = "%26regardingobjidtypecode=" + type;
            string winHref = "userdefined/edit.aspx?etn=annotation&extraqs=" + parameters + typeParameter;

            var result = HtmlPage.Window.Invoke("openWindow", winHref, 5);
        }

        /// <summary>
        /// Opens an entity of the specified id and type
        /// </summary>
        /// <param name="entityName">Name of the entity type to open.</param>
        /// <param name="entityId">The entity id.</param>
        /// <param name="parameters">The parameters to pass.</param>
        public static bool OpenEntityFrom(string entityName, Nullable<Guid> entityId, Dictionary<string, object> parameters)
        {
            // Returns false without calling anything when window.Xrm or Xrm.Utility is absent or
            // not a script object.
            ScriptObject xrmInternal = HtmlPage.Window.GetProperty("Xrm") as ScriptObject;
            if (xrmInternal != null)
            {
                ScriptObject utilities = xrmInternal.GetProperty("Utility") as ScriptObject;
                if (utilities != null)
                {
                    try
                    {
                        // For a null or empty dictionary parameterObject stays null, and
                        // openEntityForm gets null as its third argument.
                        ScriptObject parameterObject = null;
                        if (parameters != null)
                        {
                            if (parameters.Count > 0)
                            {
                                parameterObject = HtmlPage.Window.CreateInstance("Object");
                                ScriptObject evalObject = HtmlPage.Window.Invoke("eval", "new Object()") as ScriptObject;
                                foreach (var p in parameters)
                                {
                                    parameterObject.SetProperty(p.Key, p.Value);
                                }
                            }
                        }
                        // Any script error is caught and reported as false; true only means the
                        // call returned, whatever it returned.
                        object result = utilities.Invoke("openEntityForm", new object[] { entityName, entityId, parameterObject });
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Retrieves the full server URI of the given form for use in hyperlink generation.
        /// </summary>
        /// <param name="relativeUrl">Server relative URI of the form.</param>
        /// <returns>The full server URI of the given form, for use in hyperlink generation.</returns>
        public static Uri GetFullUrl(string relativeUrl)
        {
            return ServiceUtility.CombineUrl(ServiceUtility.GetServerBaseUrl(), relativeUrl);
        }

        public static Uri GetRelativeUrl(string relativeUrl)
        {
            // The path passes through ServiceUtility.PrependOrgName and the result is wrapped as a
            // relative Uri, not resolved against any base.
            return new Uri(ServiceUtility.PrependOrgName(relativeUrl), UriKind.Relative);
        }

        public static string GetClientUrl()
        {
            // If GetGlobalContext is missing, throws, or returns something that is not a string,
            // the catch returns "../.." instead.
            try
            {
                return (string)HtmlPage.Window.Invoke("GetGlobalContext", new object[] { });
            }
            catch
            {
                return "../..";
            }
        }

        public static string CreateWindowFeatures(int type)
        {
            // These defaults stay in force for any part of the size lookup that is absent or null.
            int width = 800;
            int height = 600;

            // Unlike OpenEntityFrom, direct casts are used and nothing is caught, so script errors
            // here reach the caller.
            ScriptObject xrmInternal = (ScriptObject)HtmlPage.Window.GetProperty("Xrm");
            if (xrmInternal != null)
            {
                ScriptObject utilities = (ScriptObject)xrmInternal.GetProperty("Utility");
                if (utilities != null)
                {
                    ScriptObject size = (ScriptObject)utilities.Invoke("getWidthAndHeight", type);
                    if (size != null)
                    {
                        var widthResult = size.GetProperty("width");
                        if (widthResult != null)
                        {
                            width = Convert.ToInt32(widthResult);
                        }
                        var heightResult = size.GetProperty("height");
                        if (heightResult != null)
                        {
                            height = Convert.ToInt32(heightResult);
                        }
                    }
                }
            }
            // A reply of width 1000 and height 700 gives
            // "status=1,width=1000,height=700,resizable=1".
            return "status=1,width=" + width + ",height=" + height + ",resizable=1";
        }

        public static bool UserHasPrivilege(string userId, string privilegeName)
        {
            bool hasPrivilege = false;
            try
            {
                // Arguments go in the order privilegeName, userId, 0, 0; any failure, including a
                // reply that is not a bool, is rethrown as a plain Exception carrying only the
                // message.
                hasPrivilege = (bool)HtmlPage.Window.Invoke("GetUserHasPrivilege", privilegeName, userId, 0, 0);
            }
            catch (Exception ex)
            {
                string err = "An error occured validating if the user has privilege: " + ex.Message;
                throw new Exception(err);
            }
            return hasPrivilege;
        }

        public static bool IsValidUrl(string url)
        {
            bool retval = false;

            try
            {

                // Any exception, including a reply that is not a bool, leaves retval false, so a
                // failed check reads as an invalid URL.
                retval = (bool)HtmlPage.Window.Invoke("isValidUrl", url);
            }
            catch
            {

            }

            return retval;
        }
    }


}
