/*
 * Parses a comma-separated name=value argument string and, when both siteKey and secretKey are
 * present, sends the two keys to the web form web service under a signed OperationId. Execute
 * resolves the plugin context, the tracing service and an organization service for the calling
 * user, then passes the trimmed keys to CreateAndUpdateCaptchaKeys, which sets the success flag
 * from the service result. Any exception is caught in Execute, which stores its message in
 * errorMessage and leaves success false. Execute always ends by returning ToJSONString().
 */
#region

using System;
using System.Linq;
using System.Runtime.Serialization;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.WebServiceClient;
using TelriNia.Xrm.PowerPack.PowerWebForm;
using TelriNia.Xrm.Common;
using System.ServiceModel;
using System.Net;

#endregion

namespace TelriNia.Xrm.PowerPack.PowerWebForm.Extensions
{
	[DataContract]
	public class GoogleCaptchaExtensions : DrariVan
	{
		#region Properties

		/// <summary>
		/// Stays false unless the service call reports success; Execute's catch sets it back to
		/// false.
		/// </summary>
		private bool success = false;

		/// <summary>
		/// Filled only by Execute's catch, through GetErrorMessage.
		/// </summary>
		private string errorMessage = "";

		[DataMember]
		public bool Success { get { return success; } set { } }

		[DataMember]
		public string ErrorMessage { get { return errorMessage; } set { } }

		private string googleCaptchaSiteKey { get; set; }
		private string googleCaptchaSecretKey { get; set; }

		#endregion

		public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
		{
			var executionContext = pvdr.GetService(typeof(IPluginExecutionContext)) as IPluginExecutionContext;
			var tracingService = pvdr.GetService(typeof(ITracingService)) as ITracingService;
			var organizationServiceFactory = pvdr.GetService(typeof(IOrganizationServiceFactory)) as IOrganizationServiceFactory;
			// Operations through this service run as the user who triggered the plugin
			// (executionContext.UserId).
			var orgService =
				organizationServiceFactory.CreateOrganizationService(executionContext.UserId);
			try
			{
				// Forces TLS 1.2 for the outgoing web service call below; in .NET Framework this
				// setting applies to the whole process.
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

				// Plugin should contain arguments separated by commas (these come in as a single string)
				if (string.IsNullOrWhiteSpace(strParams))
				{
					throw new DrariVanException("Arguments must be provided.");
				}

				// For each extension within the string, separate out the argument name and values. 
				var argumentSet = strParams.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split('=')).ToDictionary(x => x[0], x => x[1]);

				// For example, "siteKey=abc, secretKey=xyz" splits on ", " into {siteKey: abc,
				// secretKey: xyz}. A piece without '=' or a repeated name throws while the
				// dictionary is built, and that exception lands in the catch below.
				if (strParams.Contains("siteKey"))
				{
					// Both names are required; if only one is given, nothing is sent and success
					// stays false.
					if ((argumentSet.ContainsKey("siteKey")) && (argumentSet.ContainsKey("secretKey")))
					{
						// Trim removes spaces around each value, so "siteKey= abc" yields "abc".
						googleCaptchaSiteKey = argumentSet["siteKey"].Trim();
						googleCaptchaSecretKey = argumentSet["secretKey"].Trim();
						tracingService.Trace("Extensions siteKey: " + googleCaptchaSiteKey);
						CreateAndUpdateCaptchaKeys(executionContext, tracingService, orgService, googleCaptchaSiteKey, googleCaptchaSecretKey);
					}
				}
			}
			catch (Exception ex)
			{
				success = false;
				errorMessage = GetErrorMessage(ex);
				tracingService.Trace("Extension Failed, Error : " + GetErrorMessage(ex) + "...");
			}
			return ToJSONString();
		}

		/// <summary>
		/// Builds an OperationId for this organization stamped with the current UTC time, signs it
		/// and calls the service at the organization's web form URL. It then sets success from
		/// result.Success. Exceptions from the call propagate to Execute's catch.
		/// </summary>
		private void CreateAndUpdateCaptchaKeys(IPluginExecutionContext executionContext, ITracingService tracingService,
					IOrganizationService orgService, string googleCaptchaSiteKey, string googleCaptchaSecretKey)
		{
			tracingService.Trace("Extension.googleCaptchaSiteKey.strParams value = " + googleCaptchaSiteKey);
			PowerWebFormServiceClient client = null;
			string webFormWebServiceUrl = string.Empty;
			
			OperationId id = new OperationId()
				{ OrgId = executionContext.OrganizationId.ToString(),
				OrgName = executionContext.OrganizationName,
				FeatureCode = "1120",
				Timestamp = DateTime.UtcNow
			}; 
			// Token must be set last, because Sign hashes OrgId, OrgName, FeatureCode and
			// Timestamp; changing any of them afterwards makes the token stale.
			id.Token = Signature.Sign(id);
			webFormWebServiceUrl = MainHelper.GetWebFormWebServiceURL(orgService) + "/webforminternalservice.svc";
			tracingService.Trace("Step 5 " + DateTime.Now + Environment.NewLine);
			client = MainHelper.GetWebFormWebService(webFormWebServiceUrl);
			var result = client.CreateAndUpdateCaptchaKeys(id, googleCaptchaSiteKey, googleCaptchaSecretKey);
			tracingService.Trace("Step 6 " + DateTime.Now + Environment.NewLine + "Step 7");
			client.Close();
			// On failure, result.Message is only traced; errorMessage stays empty.
			if (!result.Success)
			{
				success = false;
				tracingService.Trace("Dynamics WebFormService Key Update Failed. StackTrace : " + result.Message.ToString()
					+ " - " + DateTime.Now + Environment.NewLine);
			}
			else
			{
				success = true;
				tracingService.Trace("Extension.googleCaptchaSiteKey.strParams value = " + googleCaptchaSiteKey
					+ ", Token = " + id.Token);
			}
			tracingService.Trace("Extension.googleCaptchaSiteKey.strParams value = " + googleCaptchaSiteKey);
		}
		/// <summary>
		/// Only one level is unwrapped: the inner exception's message if there is one, otherwise
		/// the exception's own.
		/// </summary>
		private string GetErrorMessage(Exception ex)
		{
			string message = "";
			if (ex.InnerException != null) message = ex.InnerException.Message;
			else message = ex.Message;
			return message;
		}
	}
}
