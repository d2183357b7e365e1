using System;
using System.Collections;
using System.Linq;

using TelriNia.Xrm.Common;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Extensions
{
    /// <summary>
    /// The piece of the migration extension that its other pieces call: the response it fills,
    /// the reading of the caller's parameters, the cloud addresses and the log-text helpers.
    /// Parameters are "action$[id,id,...]$start$end$surveyid$servercode", the tag layout GetValueFrom reads.
    /// </summary>
    public partial class CloudDBMigrationExtension : DrariVan
    {
        bool CloudResponseSuccess { get { return bSuccess; } set { bSuccess = value; } }
        string CloudResponseMessage { get { return cMessage; } set { cMessage = value; } }
        string CloudResponseStatus { get { return cData; } set { cData = value; } }

        private static string NormalizeParams(string strParams)
        {
            return Uri.UnescapeDataString(strParams);
        }

        private static string Action(string strParams)
        {
            return strParams.Split('$')[0].Trim();
        }

        private static string[] ParamParts(string strParams)
        {
            return strParams.Split('$').Select(part => RemoveSpecialCharacters(part, new char[] { '[', ']', '%', ' ' }, "")).ToArray();
        }

        private static string GetParamValue(string strParams, GetWhat what)
        {
            string[] parts = ParamParts(strParams);
            return (int)what + 1 < parts.Length ? parts[(int)what + 1] : string.Empty;
        }

        /// <summary>The ids of the second part; a list holding one empty string when there are none.</summary>
        private static ArrayList GetExportID(string strParams)
        {
            string[] parts = ParamParts(strParams);
            return new ArrayList((parts.Length > 1 ? parts[1] : string.Empty).Split(','));
        }

        private static string RemoveSpecialCharacters(string strInput, char[] splitChar, string appendString)
        {
            return RemoveWhiteSpace(strInput, splitChar, appendString);
        }

        /// <summary>
        /// The base address (ending in "/", as PushData expects) of the regional survey service
        /// whose host starts with the server code ("central", "eastasia", "westeurope", "brazil");
        /// empty for any other code.
        /// </summary>
        private static string GetServerUrl(string serverCode)
        {
            foreach (string url in new[] { AZURE_CENTRAL_US, AZURE_EAST_ASIA, AZURE_WEST_EUROPE, AZURE_BRAZIL_SOUTH })
            {
                if (!string.IsNullOrWhiteSpace(serverCode) && new Uri(url).Host.StartsWith(serverCode.Trim().ToLower() + "."))
                    return url.Substring(0, url.LastIndexOf('/') + 1);
            }
            return string.Empty;
        }

        private static string GetCorrectURL(string serverCode) { return GetServerUrl(serverCode); }
        private static string GetDbUrl(string serverCode) { return GetServerUrl(serverCode); }
        private static string GetPushURL(string serverCode) { return GetServerUrl(serverCode); }
        private static string ProcessOrgStr(string serverCode) { return GetServerUrl(serverCode); }
        private static string convertToNonCNAMEURLWithCode(string serverCode) { return GetServerUrl(serverCode); }

        private static string CombineUrl(string baseUrl, string path)
        {
            return (baseUrl ?? string.Empty).TrimEnd('/') + "/" + path.TrimStart('/');
        }

        private static string TrimUrl(string url, string suffix)
        {
            return (url ?? string.Empty).TrimEnd('/') + suffix;
        }

        /// <summary>The addresses are kept plain; "desencriptar" (decrypt) takes out the placeholder, as DecryptString does.</summary>
        private static string EncryptDecrypt(string value, string mode)
        {
            return mode == "desencriptar" ? DecryptString(value ?? string.Empty) : value;
        }

        /// <summary>Hides all of an address but its scheme and host from the trace.</summary>
        private static string mask(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri) ? uri.GetLeftPart(UriPartial.Authority) + "/***" : "***";
        }

        private static string ValueOrDefault(string value, string defaultValue)
        {
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }

        private static string FormatString(string s, int len) { return GetLeft(s, len); }
        private static string Truncate(string s, int len) { return GetLeft(s, len); }
        private static string TrimString(string s, int len) { return GetLeft(s, len); }
        private static string LimitString(string s, int len) { return GetLeft(s, len); }

        internal partial class MyPage { public string SID_PID() { return PageID + "_" + SurveyID + ";"; } }
        internal partial class MySection { public string SID_PID() { return SectionID + "_" + PageID + ";"; } }
        internal partial class MyQuestion { public string SID_PID() { return QuestionID + "_" + SectionID + ";"; } }
        internal partial class MyAnswer { public string SID_PID() { return AnswerID + "_" + QuestionID + ";"; } }
        internal partial class MyActionExpression { public string SID_PID() { return ActionExpressionID + "_" + QuestionID + ";"; } }
    }
}
