/*
 * Runs as a post-operation plugin step that finds links in a record's text, expands each one not
 * yet stored through a web service, and saves each short/long pair as a record linked to the
 * triggering record. Execute checks the entity name, message and stage, then reads the target and
 * a registered post image. The post-type option decides which text fields it scans, and
 * ExtractUrls pulls the links from them. It then reads an access key with
 * GetBitlyConfigurationValue, skips links that UrlRecordExists already finds, and expands the rest
 * with ExpandShortUrl, which parses the JSON reply into the nested data-contract classes through
 * DeserializeJson. CreateUrlRecords writes all results only after every expansion has finished,
 * and any failure is traced and rethrown as InvalidPluginExecutionException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerPack.PowerSocial.Plugin
{
	public class BitlyURL : IPlugin
	{
		/// <summary>
		/// Stage 40 is the post-operation stage of the platform's event pipeline, so the triggering
		/// record has already been written when this code runs.
		/// </summary>
		private const int PostOperationStage = 40;
		private const string UpdateMessage = "Update";

		private const string UrlEntityName = "posoc_url";
		private const string ShortUrlAttribute = "posoc_shorturl";
		private const string LongUrlAttribute = "posoc_longurl";
		private const string SocialPostIdAttribute = "posoc_socialpostid";
		/// <summary>
		/// Option value that the publish option must equal for processing to go on; a null option
		/// is also accepted.
		/// </summary>
		private const int PublishValue = 363980002;

		private const string SocialPostEntityName = "posoc_socialpost";
		private const string MessageAttribute = "posoc_message";
		private const string SocialPostTypeAttribute = "posoc_socialposttype";
		private const string PublishAttribute = "posoc_publish";
		private const string StatusAttribute = "posoc_status";
		private const string ContentUrlAttribute = "posoc_contenturl";
		private const string PostSummaryAttribute = "posoc_postsummary";

		private const string ConfigurationEntityName = "posoc_powersocialconfiguration";
		private const string NameAttribute = "posoc_name";
		private const string ValueAttribute = "posoc_value";
		/// <summary>
		/// A post type equal to either of these two values selects the two-field scan in Execute;
		/// any other value scans the single message field.
		/// </summary>
		private const int ContentPostType = 363980005;
		private const int ContentPostTypeAlternate = 363980011;

		/// <summary>
		/// ExpandShortUrl passes this to string.Format with the access key as argument 0 and the
		/// short URL as argument 1.
		/// </summary>
		private string expandUrlFormat = A.c1752fc948e3d282524473654028d916a.c261e00b3b08424e22af9618e5cb9838f(3776);

		public BitlyURL()
		{
		}

		public void Execute(IServiceProvider serviceProvider)
		{
			IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
			// All three of these checks must hold to continue.
			bool shouldRun = context.PrimaryEntityName == A.c1752fc948e3d282524473654028d916a.c261e00b3b08424e22af9618e5cb9838f(2994) 
				&& context.MessageName == A.c1752fc948e3d282524473654028d916a.c261e00b3b08424e22af9618e5cb9838f(3027) 
				&& context.Stage == BitlyURL.PostOperationStage;
			// Returning here makes the plugin a no-op for any other entity, message or stage it
			// may be registered on.
			if (!shouldRun)
			{
				return;
			}
			ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
			try
			{
				IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
				// Queries and creates run with the rights of the user who started the operation,
				// not the plugin's registered user.
				IOrganizationService service = serviceFactory.CreateOrganizationService(context.InitiatingUserId);
				if (!(context.InputParameters.Contains(A.c1752fc948e3d282524473654028d916a.c261e00b3b08424e22af9618e5cb9838f(3040)) && context.InputParameters[A.c1752fc948e3d282524473654028d916a.c261e00b3b08424e22af9618e5cb9838f(3040)] is Entity))
				{
					return;
				}
				Entity target = (Entity)context.InputParameters[A.c1752fc948e3d282524473654028d916a.c261e00b3b08424e22af9618e5cb9838f(3040)];
				
				// Updates whose target lacks this attribute are ignored, so the plugin only acts
				// when that field is part of the change.
				if (!target.Contains(A.c1752fc948e3d282524473654028d916a.c261e00b3b08424e22af9618e5cb9838f(3053)))
				{
					return;
				}
				OptionSetValue publishOption = target.GetAttributeValue<OptionSetValue>(A.c1752fc948e3d282524473654028d916a.c261e00b3b08424e22af9618e5cb9838f(3078));
				bool shouldProcess = publishOption == null 
					|| publishOption.Value == BitlyURL.PublishValue;
				if (!shouldProcess)
				{
					return;
				}
				if (!context.PostEntityImages.Contains(A.c1752fc948e3d282524473654028d916a.c261e00b3b08424e22af9618e5cb9838f(3105)))
				{
					// A missing post image is a registration error; this exception is caught
					// below, written to the trace and replaced by the generic plugin exception.
					throw new Exception(A.c1752fc948e3d282524473654028d916a.c261e00b3b08424e22af9618e5cb9838f(3156));
				}
				Entity postImage = context.PostEntityImages[A.c1752fc948e3d282524473654028d916a.c261e00b3b08424e22af9618e5cb9838f(3105)];
				OptionSetValue postTypeOption = postImage.GetAttributeValue<OptionSetValue>(A.c1752fc948e3d282524473654028d916a.c261e00b3b08424e22af9618e5cb9838f(3219));
				// Without a post-type value there is no way to choose which fields to scan, so
				// nothing is done.
				if (postTypeOption == null)
				{
					return;
				}
				int postType = postTypeOption.Value;

				List<string> urls = new List<string>();
				bool isContentPost = postType == BitlyURL.ContentPostType 
					|| postType == BitlyURL.ContentPostTypeAlternate;
				if (isContentPost)
				{
					string firstText = postImage.GetAttributeValue<string>(A.c1752fc948e3d282524473654028d916a.c261e00b3b08424e22af9618e5cb9838f(3260));
					if (!string.IsNullOrWhiteSpace(firstText))
					{
						// The assignment replaces the empty list, and the second field's links are
						// appended to it, so both fields feed one list.
						urls = this.ExtractUrls(firstText);
					}
					string secondText = postImage.GetAttributeValue<string>(A.c1752fc948e3d282524473654028d916a.c261e00b3b08424e22af9618e5cb9838f(3293));
					if (!string.IsNullOrWhiteSpace(secondText))
					{
						urls.AddRange(this.ExtractUrls(secondText));
					}
				}
				else
				{
					string message = postImage.GetAttributeValue<string>(A.c1752fc948e3d282524473654028d916a.c261e00b3b08424e22af9618e5cb9838f(3328));
					if (string.IsNullOrWhiteSpace(message))
					{
						return;
					}
					urls = this.ExtractUrls(message);
				}

				// Returning before the configuration lookup means a post without links never needs
				// an access key.
				if (urls.Count == 0)
				{
					return;
				}

			    var postId = context.PrimaryEntityId;

			    var expandedUrls = new List<KeyValuePair<string, string>>();

				// This comes back empty when zero or several configuration records match, and in
				// that case the exception below aborts the run.
				string accessKey = this.GetBitlyConfigurationValue(service);
				if (string.IsNullOrWhiteSpace(accessKey))
				{
					throw new Exception(A.c1752fc948e3d282524473654028d916a.c261e00b3b08424e22af9618e5cb9838f(3355));
				}

				// A link that appears more than once is expanded and saved once.
				foreach (string shortUrl in urls.Distinct())
				{
					// Checking before expanding avoids a web call and a duplicate record for any
					// link already saved by an earlier update.
					if (!this.UrlRecordExists(service, shortUrl))
					{
						string longUrl = this.ExpandShortUrl(accessKey, shortUrl);
						if (!string.IsNullOrWhiteSpace(longUrl))
						{
							expandedUrls.Add(new KeyValuePair<string, string>(shortUrl, longUrl));
						}
					}
				}
				if (expandedUrls.Count > 0)
				{
					// Records are created only after all expansions succeed, so a failed web call
					// part way through leaves no new records.
					this.CreateUrlRecords(service, expandedUrls, postId);
				}
			}
			catch (Exception exception)
			{
				tracingService.Trace(A.c1752fc948e3d282524473654028d916a.c261e00b3b08424e22af9618e5cb9838f(3410), new object[]
				{
					exception.ToString()
				});
				throw new InvalidPluginExecutionException(A.c1752fc948e3d282524473654028d916a.c261e00b3b08424e22af9618e5cb9838f(3457));
			}
		}

		/// <summary>
		/// Each match runs from an occurrence of the start token up to, but not including, the next
		/// delimiter at or after it, or to the end of the text if no delimiter follows. For
		/// example, a start token at index 5 and a delimiter at index 20 yield Substring(5, 15),
		/// which covers indexes 5 to 19.
		/// </summary>
		private List<string> ExtractUrls(string text)
		{
			List<string> urls = new List<string>();
			int searchFrom = 0;
			int start = -1;
			int end = -1;
			int length = text.Length;
			string url = string.Empty;
			start = text.IndexOf(A.c1752fc948e3d282524473654028d916a.c261e00b3b08424e22af9618e5cb9838f(3500), searchFrom);
			while (start != -1)
			{
				end = text.IndexOf(A.c1752fc948e3d282524473654028d916a.c261e00b3b08424e22af9618e5cb9838f(3509), start);
				if (end != -1)
				{
					url = text.Substring(start, end - start);
					urls.Add(url);
					// The next search for the start token begins at the delimiter, so matches
					// never overlap.
					searchFrom = end;
				}
				else
				{
					url = text.Substring(start, length - start);
					urls.Add(url);
					break;
				}
				start = text.IndexOf(A.c1752fc948e3d282524473654028d916a.c261e00b3b08424e22af9618e5cb9838f(3500), searchFrom);
			}
			return urls;
		}

		private bool UrlRecordExists(IOrganizationService service, string shortUrl)
		{
			bool exists = false;
			// The entity and attribute keys here are the ones CreateUrlRecords writes, so this
			// finds the records that method creates.
			QueryExpression query = new QueryExpression(A.c1752fc948e3d282524473654028d916a.c261e00b3b08424e22af9618e5cb9838f(3512));
			query.ColumnSet.AddColumns(new string[] 
			{
				A.c1752fc948e3d282524473654028d916a.c261e00b3b08424e22af9618e5cb9838f(3531)
			});
			query.Criteria = new FilterExpression();
			query.Criteria.AddCondition(A.c1752fc948e3d282524473654028d916a.c261e00b3b08424e22af9618e5cb9838f(3531), ConditionOperator.Equal, new object[]
			{
				shortUrl
			});
			EntityCollection results = service.RetrieveMultiple(query);
            // Any hit counts, so a link stored more than once is not processed again.
			if (results != null && results.Entities != null && results.Entities.Count > 0)
			{
				exists = true;
			}
			return exists;
		}

		/// <summary>
		/// Looks up configuration records whose name equals a fixed key and returns their value
		/// field. The result is empty when there is no match, more than one match, or the value
		/// attribute is absent.
		/// </summary>
		private string GetBitlyConfigurationValue(IOrganizationService service)
		{
			string value = string.Empty;
			QueryExpression query = new QueryExpression(A.c1752fc948e3d282524473654028d916a.c261e00b3b08424e22af9618e5cb9838f(3560));
			query.ColumnSet.AddColumns(new string[]
			{
				A.c1752fc948e3d282524473654028d916a.c261e00b3b08424e22af9618e5cb9838f(3621),
				A.c1752fc948e3d282524473654028d916a.c261e00b3b08424e22af9618e5cb9838f(3642)
			});
			query.Criteria = new FilterExpression();
			query.Criteria.AddCondition(A.c1752fc948e3d282524473654028d916a.c261e00b3b08424e22af9618e5cb9838f(3621), ConditionOperator.Equal, new object[]
			{
				A.c1752fc948e3d282524473654028d916a.c261e00b3b08424e22af9618e5cb9838f(3665)
			});
			EntityCollection results = service.RetrieveMultiple(query);
			if (results != null && results.Entities != null && results.Entities.Count == 1)
			{
				Entity configuration = results.Entities[0];
				if (configuration.Contains(A.c1752fc948e3d282524473654028d916a.c261e00b3b08424e22af9618e5cb9838f(3642)))
				{
					value = configuration.GetAttributeValue<string>(A.c1752fc948e3d282524473654028d916a.c261e00b3b08424e22af9618e5cb9838f(3642));
				}
			}
			return value;
		}

		private void CreateUrlRecords(IOrganizationService service, List<KeyValuePair<string, string>> expandedUrls, Guid postId)
		{
			// One Create call per pair, each linked through an EntityReference to the social post
			// identified by postId.
			foreach (KeyValuePair<string, string> keyValuePair in expandedUrls)
			{
				Entity entity = new Entity(A.c1752fc948e3d282524473654028d916a.c261e00b3b08424e22af9618e5cb9838f(3512));
				entity[A.c1752fc948e3d282524473654028d916a.c261e00b3b08424e22af9618e5cb9838f(3531)] = keyValuePair.Key;
				entity[A.c1752fc948e3d282524473654028d916a.c261e00b3b08424e22af9618e5cb9838f(3702)] = keyValuePair.Value;
				entity[BitlyURL.SocialPostIdAttribute] = new EntityReference(BitlyURL.SocialPostEntityName, postId);
				service.Create(entity);
			}
		}

		/// <summary>
		/// Performs a synchronous HTTP call with a 20000 ms (20 second) timeout. Network or HTTP
		/// errors, and JSON that fails to deserialize, throw out of this method and end Execute. It
		/// returns an empty string unless the status code matches the expected value and the first
		/// expand entry's short URL equals the input exactly with a non-null long URL.
		/// </summary>
		private string ExpandShortUrl(string accessKey, string shortUrl)
		{
			string longUrl = string.Empty;
			string url = string.Format(this.expandUrlFormat, accessKey, shortUrl);
			HttpWebRequest httpWebRequest = WebRequest.Create(url) as HttpWebRequest;
			httpWebRequest.Method = A.c1752fc948e3d282524473654028d916a.c261e00b3b08424e22af9618e5cb9838f(3729);
			httpWebRequest.ServicePoint.Expect100Continue = false;
			httpWebRequest.Timeout = 20000;
			httpWebRequest.ContentType = A.c1752fc948e3d282524473654028d916a.c261e00b3b08424e22af9618e5cb9838f(3736);
			string responseText;
			using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
			using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
			{
				responseText = streamReader.ReadToEnd();
			}
			BitlyURL.BitlyExpandBody body = this.DeserializeJson<BitlyURL.BitlyExpandBody>(responseText);
			bool isSuccess = body != null 
				&& body.StatusCode == A.c1752fc948e3d282524473654028d916a.c261e00b3b08424e22af9618e5cb9838f(3769);
			if (isSuccess)
			{
                var hasExpand =
					body.Data != null 
					&& body.Data.Expand != null 
					&& body.Data.Expand.Length > 0;
                if (hasExpand)
				{
					// Only the first expand entry is examined; any further entries in the reply
					// are ignored.
					BitlyURL.Expand expand = body.Data.Expand[0];
					if (shortUrl == expand.ShortUrl && expand.LongUrl != null)
					{
						longUrl = expand.LongUrl;
					}
				}
			}
			return longUrl;
		}

		/// <summary>
		/// DataContractJsonSerializer throws if the JSON is malformed or a member marked IsRequired
		/// is missing.
		/// </summary>
		private T DeserializeJson<T>(string json)
		{
			DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(typeof(T));
			MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
			return (T)dataContractJsonSerializer.ReadObject(stream);
		}

		/// <summary>
		/// Top-level reply shape; status_code, status_txt and data must all be present or
		/// deserialization fails.
		/// </summary>
		[DataContract]
		public class BitlyExpandBody
		{
			private string statusCode;
			private string statusText;
			private BitlyURL.Data data;

			public BitlyExpandBody()
			{
			}

			[DataMember(IsRequired = true, Name = "status_code")]
			public string StatusCode
			{
				get
				{
					return this.statusCode;
				}
				set
				{
					this.statusCode = value;
				}
			}

			[DataMember(IsRequired = true, Name = "status_txt")]
			public string StatusText
			{
				get
				{
					return this.statusText;
				}
				set
				{
					this.statusText = value;
				}
			}

			[DataMember(IsRequired = true, Name = "data")]
			public BitlyURL.Data Data
			{
				get
				{
					return this.data;
				}
				set
				{
					this.data = value;
				}
			}
		}

		/// <summary>
		/// The expand array is optional, so a reply without it deserializes with Expand left null,
		/// which ExpandShortUrl checks for.
		/// </summary>
		[DataContract]
		public class Data
		{
			private BitlyURL.Expand[] expand;

			public Data()
			{
			}

			[DataMember(IsRequired = false, Name = "expand")]
			public BitlyURL.Expand[] Expand
			{
				get
				{
					return this.expand;
				}
				set
				{
					this.expand = value;
				}
			}
		}

		/// <summary>
		/// One expanded link entry; all of its members are optional, and only ShortUrl and LongUrl
		/// are read by ExpandShortUrl.
		/// </summary>
		[DataContract]
		public class Expand
		{
			private string globalHash;
			private string longUrl;
			private string shortUrl;
			private string userHash;

			public Expand()
			{
			}

			[DataMember(IsRequired = false, Name = "global_hash")]
			public string GlobalHash
			{
				get
				{
					return this.globalHash;
				}
				set
				{
					this.globalHash = value;
				}
			}

			[DataMember(IsRequired = false, Name = "long_url")]
			public string LongUrl
			{
				get
				{
					return this.longUrl;
				}
				set
				{
					this.longUrl = value;
				}
			}

			[DataMember(IsRequired = false, Name = "short_url")]
			public string ShortUrl
			{
				get
				{
					return this.shortUrl;
				}
				set
				{
					this.shortUrl = value;
				}
			}

			[DataMember(IsRequired = false, Name = "user_hash")]
			public string UserHash
			{
				get
				{
					return this.userHash;
				}
				set
				{
					this.userHash = value;
				}
			}
		}

	}
}
