/*
 * Builds Graph request URLs from a caller-supplied path and an OAuth token, sends each one with
 * HttpWebRequest, and returns the whole response body as text. GetFacebookDataResponse lets the
 * caller choose the HTTP method and may append one extra query fragment chosen from the parameter
 * dictionary. GetFacebookObjectResponse escapes its path and always sends with a fixed method.
 * Both methods follow the same order: validate the two strings, build the URL, configure the
 * request, then read the response to the end inside nested using blocks.
 */
using System;
using System.Collections.Generic;

namespace TelriNia.Xrm.PowerPack.PowerSocial.Facebook
{
	internal static class FacebookMethods
	{
		public const string URL = "https://graph.facebook.com/v2.0";
		
		/// <summary>
		/// The URL is built in a fixed order: prefix, strUrl, separator, token, then at most one
		/// optional fragment. Callers therefore pass paths that end where the token should follow,
		/// such as "requests=...&amp;access_token=".
		/// </summary>
		public static string GetFacebookDataResponse(string strUrl, string strOAuthToken, Dictionary<string, string> lstParams, string strMethod)
		{
			string strRequestUrl = null;
			System.Net.HttpWebRequest request = null;
			System.Net.HttpWebResponse response = null;
			System.IO.Stream responseStream = null;
			System.IO.StreamReader reader = null;
			
			// A whitespace-only value counts as missing, so "   " also throws
			// ArgumentNullException.
			if(string.IsNullOrWhiteSpace(strUrl))
			{
				throw new System.ArgumentNullException(A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(13730), A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(13741));
			}
			
			if(string.IsNullOrWhiteSpace(strOAuthToken))
			{
				throw new System.ArgumentNullException(A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(13798), A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(13821));
			}
			
			strRequestUrl = A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(13870) + strUrl + A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(13933) + strOAuthToken;
			
			// The three branches are tried in order and only the first match appends a fragment.
			// If the first key is present with an accepted value, the other keys are ignored. The
			// second branch needs both keys, so a lone one falls through to the third test. A null
			// lstParams throws NullReferenceException here.
			if(lstParams.ContainsKey(A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(13960)) && lstParams[A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(13960)] != A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(5232))
			{
				strRequestUrl += string.Format(A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(13971), lstParams[A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(13960)]);
			}
			else if(lstParams.ContainsKey(A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(14010)) && lstParams.ContainsKey(A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(14021)))
			{
				strRequestUrl += string.Format(A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(14038), lstParams[A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(14010)], lstParams[A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(14021)]);
			}
			else if(lstParams.ContainsKey(A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(14107)) && lstParams[A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(14107)] != "")
			{
				strRequestUrl += string.Format(A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(14128), lstParams[A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(14107)]);
			}
			
			// For http and https URLs Create returns an HttpWebRequest. For other schemes the
			// as-cast yields null, and the next line throws NullReferenceException.
			request = System.Net.WebRequest.Create(strRequestUrl) as System.Net.HttpWebRequest;
			
			request.Method = strMethod;
			
			// The extra settings apply only to the compared method. Other methods keep the
			// HttpWebRequest defaults, including the 100-second timeout.
			if(strMethod == A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(11557))
			{
				// The body goes out without waiting for a 100 Continue reply. ServicePoint is
				// shared by requests to the same endpoint, so the setting persists for them.
				request.ServicePoint.Expect100Continue = false;
				// 20000 ms is 20 seconds.
				request.Timeout = 20000;
				request.ContentType = A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(14167);
			}
			
			// GetResponse throws WebException for error status codes, so failures reach the caller
			// as exceptions rather than as body text. The using blocks dispose the reader, stream
			// and response in reverse order even though return leaves from inside them.
			using (response = (System.Net.HttpWebResponse) request.GetResponse())
			using (responseStream = response.GetResponseStream())
			using (reader = new System.IO.StreamReader(responseStream))
			{
				return reader.ReadToEnd();
			}
		}

		/// <summary>
		/// Uses the same validation as GetFacebookDataResponse. EscapeUriString turns spaces into
		/// %20 but leaves /, ? and &amp; as they are, so the path can carry its own query string.
		/// </summary>
		public static string GetFacebookObjectResponse(
			string strPath, 
			string strOAuthToken)
		{
			string strRequestUrl = null;
			System.Net.HttpWebRequest request = null;
			System.Net.HttpWebResponse response = null;
			System.IO.Stream responseStream = null;
			System.IO.StreamReader reader = null;
			
			if(string.IsNullOrWhiteSpace(strPath))
			{
				throw new System.ArgumentNullException(A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(13730), A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(13741));
			}
			
			if(string.IsNullOrWhiteSpace(strOAuthToken))
			{
				throw new System.ArgumentNullException(A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(13798), A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(13821));
			}
			
			strRequestUrl = A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(14200) + System.Uri.EscapeUriString(strPath) + A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(14277) + strOAuthToken;
			
			request = System.Net.WebRequest.Create(strRequestUrl) as System.Net.HttpWebRequest;
			
			// The method and headers are fixed here, unlike GetFacebookDataResponse where the
			// caller picks the method.
			request.Method = A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(10760);
			request.ServicePoint.Expect100Continue = false;
			request.Timeout = 20000;
			request.ContentType = A.cb7bdfb4752dbf8559024c113dfb6644b.cea2f111e57cb6c8dda6066f50495c2c7(14167);
			
			using (response = (System.Net.HttpWebResponse) request.GetResponse())
			using (responseStream = response.GetResponseStream())
			using (reader = new System.IO.StreamReader(responseStream))
			{
				return reader.ReadToEnd();
			}
		}

	}

}
