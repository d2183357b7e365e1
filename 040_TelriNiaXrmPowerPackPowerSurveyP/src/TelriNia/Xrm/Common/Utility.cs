/*
 * Helpers for reading a comma-separated key-and-value text and for reaching the product's web
 * services. GetParm finds a key, reads the value after it up to its closing delimiter, can cut
 * both out of the caller's string, and returns the key's index or -1.
 */
using System;

namespace TelriNia.Xrm.Common
{
	/// <summary>
	/// Summary description for Utility.
	/// </summary>
	public static class Utility
	{

		public static int GetParm(ref string text, string item, string defaultItem, bool remove, out string value)
		{
			
			int nStart = -1;
			value = defaultItem;
			
			if (text == null || item == null)
			{
				value = null;
			} else {		
				nStart = text.IndexOf(item);
				int nEnd = -1;
				if (nStart == -1)
				{
					value = defaultItem;
				} else {			
					int nPos = nStart + item.Length;
					if (nPos < text.Length)
					{
						// The character after the key picks the end: a quote, apostrophe or comma
						// ends at its next copy, a bracket or brace at its closer, a parenthesis
						// at its balancing one. For "a=[x,y],b=2" and key "a=", the value is "x,y"
						// and removal leaves ",b=2".
						switch(text.Substring(nPos, 1))
						{
							case "\"":
							case "'":
							case ",":
								nEnd = text.IndexOf(text.Substring(nPos, 1), ++nPos);
								break;
							case "[":
								nEnd = text.IndexOf("]", ++nPos);
								break;
							case "{":
								nEnd = text.IndexOf("}", ++nPos);								
								break;
							case "(":
								int nPrenCnt = 1;
								for(nEnd = nPos = ++nPos; nEnd < text.Length && nPrenCnt > 0; ++nEnd)
								{
									switch(text.Substring(nEnd, 1))
									{
										case "(":
											++nPrenCnt;
											break;
										case ")":
											--nPrenCnt;
											break;
									}
								}
								if (nEnd == text.Length)
								{
									nEnd = text.Length - 1;
								} else {
									--nEnd;
								}
								break;
							default:
								// With no opening delimiter the value starts at this character and
								// runs to the next comma or the end: key "b=" in "a=1,b=2" gives
								// "2".
								nEnd = text.IndexOf(",", nPos);
								break;
						}
						if (nEnd == -1)
						{
							nEnd = text.Length;
						}
						value = text.Substring(nPos, nEnd - nPos);
					} else {
						nEnd = text.Length - 1;
					}
					if (remove)
					{
						// nEnd can equal the length when no closer was found, so it is pulled back
						// to keep Remove in range.
						if (nEnd >= text.Length)
						{
							nEnd = text.Length - 1;
						}
						text = text.Remove(nStart, nEnd - nStart + 1);
					}
				}
			}
			return nStart;
		}

		/// <summary>
		/// Takes the default before the key, the reverse of the main overload.
		/// </summary>
		public static int GetParm(ref string text, string defaultItem, string item, out string value)
		{
			return GetParm(ref text, item, defaultItem, false, out value);
		}

		public static int GetParm(ref string text, string item, out string value)
		{
			return GetParm(ref text, item, "", false, out value);
		}


		/// <summary>
		/// The base address of the product's web services: carbon_value2 of the SERVICE-URL row of
		/// carbon_extensionconfig (the row ConfigExtension's refreshconfigs seeds), without a
		/// trailing slash; null when there is no such row.
		/// </summary>
		public static string GetWebServiceUrl(Microsoft.Xrm.Sdk.IOrganizationService service)
		{
			var query = new Microsoft.Xrm.Sdk.Query.QueryByAttribute("carbon_extensionconfig") { ColumnSet = new Microsoft.Xrm.Sdk.Query.ColumnSet("carbon_value2") };
			query.AddAttributeValue("carbon_name", "SERVICE-URL");
			var rows = service.RetrieveMultiple(query).Entities;
			return rows.Count == 0 ? null : rows[0].GetAttributeValue<string>("carbon_value2")?.TrimEnd('/');
		}

		public static System.ServiceModel.ChannelFactory<T> CreateChannelFactory<T>(string url)
		{
			return TelriNia.Xrm.PowerPack.PowerSurveyPlus.Extensions.Helper.GetChannelFactory<T>(url);
		}
	}
}
