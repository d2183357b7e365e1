/*
 * Base type for extensions that the plug-in looks up by name: each subclass turns a parameter
 * string into a result string through Execute. ParseInput turns a query-string style parameter
 * string into a dictionary, and ToJSONString serializes the instance as JSON. When an extension
 * fails, the plug-in puts ReportError's JSON error object in place of its output.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

#endregion

namespace TelriNia.Xrm.Common
{
    [DataContractAttribute]
    public abstract class DrariVan
    {
        public abstract string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc);

        protected static Dictionary<string, string> ParseInput(string strParams)
        {
            // Expects "a=1&b=2". Each pair is split on its first "=" only, so a value may contain
            // "="; a pair without "=" gets an empty value, and a repeated key throws on ToDictionary.
            return (strParams.Split('&').Select(value => value.Split(new char[] { '=' }, 2)).ToDictionary(pair => pair[0], pair => pair.Length > 1 ? pair[1] : string.Empty));
        }

        public static string ReportError(string strMessage)
        {
            // Backslashes are escaped first so the backslashes added by later replacements are not
            // doubled again; for example a"b becomes a\"b inside the quoted value.
            strMessage = strMessage.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
            return "{\"ErrorMessage\":\"" + strMessage + "\",\"Success\":false}";
        }

        protected string ToJSONString()
        {
            MemoryStream ms = new MemoryStream();
            // Using the runtime type rather than DrariVan serializes the data members of the
            // concrete subclass.
            DataContractJsonSerializer ser = new DataContractJsonSerializer(this.GetType());
            ser.WriteObject(ms, this);
            // Writing leaves the stream at its end, so it is rewound before the reader reads it
            // back as text.
            ms.Position = 0;
            StreamReader sr = new StreamReader(ms);
            return sr.ReadToEnd();
        }
    }
}
