/*
 * Base for extensions that the plugin picks by name. Each extension turns a parameter string into
 * a JSON string. Subclasses build error replies with ReportError and serialize themselves through
 * ToJSONString.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Microsoft.Xrm.Sdk;

namespace TelriNia.Xrm.Common
{
    [DataContract]
    public abstract class DrariVan
    {
        public abstract string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc);

        /// <summary>
        /// Splits "a=1&amp;b=2" into a → "1" and b → "2"; a repeated key makes ToDictionary throw.
        /// </summary>
        protected static Dictionary<string, string> ParseInput(string strParams)
        {
            return strParams
                .Split('&')
                .Select(value => value.Split('='))
                .ToDictionary(pair => pair[0], pair => pair[1]);
        }

        public static string ReportError(string strMessage)
        {
            // Backslash is escaped first so the backslashes added later for quotes and control
            // characters are not doubled again; for example a"b becomes a\"b inside the JSON
            // string.
            strMessage = strMessage.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
            return "{\"ErrorMessage\":\"" + strMessage + "\",\"Success\":false}";
        }

        protected string ToJSONString()
        {
            MemoryStream ms = new MemoryStream();
            DataContractJsonSerializer ser = new DataContractJsonSerializer(this.GetType());
            ser.WriteObject(ms, this);
            // Rewinds the stream so the reader starts at the JSON just written rather than at its
            // end.
            ms.Position = 0;
            StreamReader sr = new StreamReader(ms);

            return sr.ReadToEnd();
        }
    }
}
