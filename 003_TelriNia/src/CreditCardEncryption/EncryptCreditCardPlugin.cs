/*
 * Prepares a card record for encryption inside a plugin step. It reads the pre-operation entity
 * image from the execution context and fills each field the target entity lacks with the image's
 * value. It then checks the card number, decrypts any stored token and fills the CreditCard model
 * from the target entity. Results go back in the LocalSettings object, whose flags
 * (isSuccessfulEncryption, abortPlugin, updateWithGateway) tell the caller what to do next. The
 * pre-image must be loaded first, because every helper reads settings.PreImage. Failures are
 * logged through Functions rather than rethrown.
 */
using Microsoft.Xrm.Sdk;
using TelriNia.PowerCharge.EncryptCreditCard.Functions;
using TelriNia.PowerCharge.EncryptCreditCard.Models;
using TelriNia.Xrm.PowerCharge.Plugins;
using System;
using LocalSettings = TelriNia.PowerCharge.EncryptCreditCard.Models.LocalSettings;

namespace CreditCardEncryption {
	/// <summary>
	/// Encrypt is the public entry point here; the other methods are helpers that it calls in
	/// sequence.
	/// </summary>
	internal class EncryptCreditCardPlugin : po_EncryptCC
	{

		public EncryptCreditCardPlugin()
		{
		}

		#region Plugin Code

		/// <summary>
		/// Returns the same settings object with flags set instead of throwing. Any exception in
		/// the body is caught, marks the run unsuccessful and aborted, and is passed to
		/// fncEncryptionAborted together with the target entity.
		/// </summary>
		public LocalSettings Encrypt(CreditCard creditCard, LocalSettings settings, Functions functions, Microsoft.Xrm.Sdk.IOrganizationService service, Microsoft.Xrm.Sdk.IPluginExecutionContext context, Microsoft.Xrm.Sdk.ITracingService tracer) { tracer.Trace(MaskTokens.GetString(44529), new object[] { });try {
			// A pre-image under the expected alias is required, since no field can be backfilled
			// without it, so a missing image marks the run failed and aborted before anything else
			// is touched.
			if (context.PreEntityImages.Contains(MaskTokens.GetString(35048)) && context.PreEntityImages[MaskTokens.GetString(35048)] != null) //PreImage
				settings.PreImage = context.PreEntityImages[MaskTokens.GetString(35048)]; 
			else { //STOP_ABORT
				var message = MaskTokens.GetString(44596);
				functions.fncLog_Forced(message,settings);
				settings.isSuccessfulEncryption = false;
				settings.abortPlugin = true;
				tracer.Trace(MaskTokens.GetString(44754), new object[] { });return settings;
			}
				// Copied before logReference is read on the next line: if neither the target nor
				// the image has this field, CopyFromPreImage sets it to an empty string, so the
				// indexer below finds a value.
				CopyFromPreImage(MaskTokens.GetString(8356),creditCard,settings,tracer);
				settings.logReference = settings.Entity[MaskTokens.GetString(8356)].ToString();
				functions.fncLog(MaskTokens.GetString(44888),settings,tracer);
				// A failed check returns early without setting abortPlugin, so the caller sees a
				// stop but not an abort; only one more field is backfilled first.
				if (!ValidateCardNumber(settings,functions,service,tracer)) {
					CopyFromPreImage(MaskTokens.GetString(11018),creditCard,settings,tracer);
					settings.updateWithGateway = false; //We don't need to update the record with Secure IDS
					tracer.Trace(MaskTokens.GetString(44951), new object[] { });
					return settings;
				}
				// Each call writes only its own field, so their order among themselves does not
				// matter, but all must run before the block below reads them through the entity
				// indexer.
				CopyFromPreImage(MaskTokens.GetString(23073),creditCard,settings,tracer);
				CopyFromPreImage(MaskTokens.GetString(23284),creditCard,settings,tracer);
				CopyFromPreImage(MaskTokens.GetString(35248),creditCard,settings,tracer);
				CopyFromPreImage(MaskTokens.GetString(8552),creditCard,settings,tracer);
				CopyFromPreImage(MaskTokens.GetString(8887),creditCard,settings,tracer);
				CopyFromPreImage(MaskTokens.GetString(9314),creditCard,settings,tracer);
				CopyFromPreImage(MaskTokens.GetString(9887),creditCard,settings,tracer);
				CopyFromPreImage(MaskTokens.GetString(9731),creditCard,settings,tracer);
				CopyFromPreImage(MaskTokens.GetString(9931),creditCard,settings,tracer);
				CopyFromPreImage(MaskTokens.GetString(9956),creditCard,settings,tracer);
				CopyFromPreImage(MaskTokens.GetString(9853),creditCard,settings,tracer);
				CopyFromPreImage(MaskTokens.GetString(10039),creditCard,settings,tracer);
				CopyFromPreImage(MaskTokens.GetString(10060),creditCard,settings,tracer);
				CopyFromPreImage(MaskTokens.GetString(10075),creditCard,settings,tracer);
				CopyFromPreImage(MaskTokens.GetString(9874),creditCard,settings,tracer);
				CopyFromPreImage(MaskTokens.GetString(10092),creditCard,settings,tracer);
				CopyFromPreImage(MaskTokens.GetString(9979),creditCard,settings,tracer);
				CopyFromPreImage(MaskTokens.GetString(10008),creditCard,settings,tracer);

				// The token is stored encrypted in the pre-image; it is trimmed, then decrypted
				// with the rgb and key held in settings, and both the encrypted and plain forms
				// are kept on the card.
				if (settings.PreImage.Contains(MaskTokens.GetString(17726))) {
					creditCard.tokenEncrypted = settings.PreImage[MaskTokens.GetString(17726)].ToString().Trim();
					creditCard.token = functions.fncDecryptString(creditCard.tokenEncrypted,settings.rgb,settings.key);
				}
				settings = functions.fncDefineGateway(settings); // Need to get and decrypt token before defining gateway
				// A missing flag counts as not valid; a value Convert.ToBoolean cannot parse
				// throws and lands in the catch below.
				if (settings.PreImage.Contains(MaskTokens.GetString(9900)))
					creditCard.isValidToken = System.Convert.ToBoolean(settings.PreImage[MaskTokens.GetString(9900)]);
				else
					creditCard.isValidToken = false;

				#region Populate/Overwrite Incoming Fields
					// Fields read here with the plain indexer were backfilled above with either
					// the image value or an empty string, so they are normally present; the
					// optional ones are still guarded with Contains.
					creditCard.nameOnCard = settings.logReference.ToString();	
					creditCard.cardNum = settings.Entity[MaskTokens.GetString(8552)].ToString();	
					creditCard.expMonth = settings.Entity[MaskTokens.GetString(8887)].ToString();
					creditCard.expYear = settings.Entity[MaskTokens.GetString(9314)].ToString();
					creditCard.firstname = settings.Entity[MaskTokens.GetString(9931)].ToString();
					creditCard.lastName = settings.Entity[MaskTokens.GetString(9956)].ToString();
					creditCard.address1 = settings.Entity[MaskTokens.GetString(9853)].ToString();
					creditCard.zip = settings.Entity[MaskTokens.GetString(9874)].ToString();
					if (settings.Entity.Contains(MaskTokens.GetString(9887)))
						creditCard.ccv = settings.Entity[MaskTokens.GetString(9887)].ToString();
					if (settings.Entity.Contains(MaskTokens.GetString(10039)))	
						creditCard.address2 = settings.Entity[MaskTokens.GetString(10039)].ToString();
					if (settings.Entity.Contains(MaskTokens.GetString(10060)))	
						creditCard.city = settings.Entity[MaskTokens.GetString(10060)].ToString();
					if (settings.Entity.Contains(MaskTokens.GetString(10075)))	
						creditCard.state = settings.Entity[MaskTokens.GetString(10075)].ToString();
					if (settings.Entity.Contains(MaskTokens.GetString(10092)))		
						creditCard.country = settings.Entity[MaskTokens.GetString(10092)].ToString();	
					if (settings.Entity.Contains(MaskTokens.GetString(9979)))		
						creditCard.phoneNumber = settings.Entity[MaskTokens.GetString(9979)].ToString();
					if (settings.Entity.Contains(MaskTokens.GetString(10008)))
						creditCard.email = settings.Entity[MaskTokens.GetString(10008)].ToString();
				#endregion Populate/OverWrite Incoming Fields

					// One of two suffixes is appended depending on updateWithGateway, so the log
					// records whether the gateway update will happen.
					var strEncryptionLog = MaskTokens.GetString(45087);
					if (settings.updateWithGateway)
						strEncryptionLog += MaskTokens.GetString(45174);
					else
						strEncryptionLog += MaskTokens.GetString(45279);

					functions.fncLog(strEncryptionLog,settings,tracer);
					tracer.Trace(MaskTokens.GetString(45380), new object[] { });
return settings;
} catch (Exception ex) {
// Unlike failures caught in the helpers, an exception here also sets abortPlugin.
settings.isSuccessfulEncryption = false;
settings.abortPlugin = true;
string strLogEntry = functions.fncLog_Exception(ex,settings);
functions.fncEncryptionAborted(strLogEntry,settings.Entity);
tracer.Trace(MaskTokens.GetString(45421), new object[] { });
return settings;
}  
	}// End of plugin
/// <summary>
/// Fills one field on the target only when the target lacks it. One field name is copied from the
/// image without a Contains check, so a missing image value throws and the catch absorbs it; other
/// names fall back to an empty string, except two names that are left absent.
/// </summary>
void CopyFromPreImage(string fieldName,CreditCard creditCard,LocalSettings settings,Microsoft.Xrm.Sdk.ITracingService tracer) {
tracer.Trace(MaskTokens.GetString(45492), new object[] { });
try {
	if (!settings.Entity.Contains(fieldName)) {
		if (fieldName == MaskTokens.GetString(9731))	
			settings.Entity[fieldName] = settings.PreImage[fieldName];
		else {
			if (settings.PreImage.Contains(fieldName))
				settings.Entity[fieldName] = settings.PreImage[fieldName];
			else {
				if (fieldName != MaskTokens.GetString(23073) && fieldName != MaskTokens.GetString(23284))
					settings.Entity[fieldName] = string.Empty;
			}
		}
	}
} catch (Exception ex) {
	// Marks the run unsuccessful but not aborted and returns normally, so Encrypt goes on with the
	// next field; a new Functions instance is created because none is passed in.
	settings.isSuccessfulEncryption = false;
	var functions = new Functions();
	string strLogEntry = functions.fncLog_Exception(ex,settings);
	functions.fncEncryptionAborted(strLogEntry,settings.Entity);
tracer.Trace(MaskTokens.GetString(45557), new object[] { });
return;
}  
tracer.Trace(MaskTokens.GetString(45626), new object[] { });
}
/// <summary>
/// Turns any exception from the card check into a logged false result, so Encrypt takes its
/// early-return path rather than its own catch.
/// </summary>
bool ValidateCardNumber(LocalSettings settings,Functions functions,Microsoft.Xrm.Sdk.IOrganizationService service,Microsoft.Xrm.Sdk.ITracingService tracer) {
tracer.Trace(MaskTokens.GetString(45665), new object[] { });
try {
tracer.Trace(MaskTokens.GetString(45740), new object[] { });
return CheckCardNumber(settings,functions,tracer);
 } catch (Exception ex) {
settings.isSuccessfulEncryption = false;
string strLogEntry = functions.fncLog_Exception(ex,settings);
functions.fncEncryptionAborted(strLogEntry,settings.Entity);
tracer.Trace(MaskTokens.GetString(45789), new object[] { });
return false;
}  
}
/// <summary>
/// Returns false when the card number starts with a specific prefix or is absent from both the
/// target and the image. The target value is tested first; when the target has none, the image
/// value is copied into the target as a string before the same prefix test, so Encrypt later finds
/// it there.
/// </summary>
bool CheckCardNumber(LocalSettings settings,Functions functions,Microsoft.Xrm.Sdk.ITracingService tracer) {
tracer.Trace(MaskTokens.GetString(45868), new object[] { });
var isValid = true;
if (settings.Entity.Contains(MaskTokens.GetString(8552))) {
	var cardNumber = settings.Entity[MaskTokens.GetString(8552)].ToString();
	if (cardNumber.StartsWith(MaskTokens.GetString(8694))) {
		var reference = string.Empty;
		// The reference is optional; without it the stop message is logged with an empty string in
		// its place.
		if (settings.PreImage.Contains(MaskTokens.GetString(8356)))
			reference = settings.PreImage[MaskTokens.GetString(8356)].ToString();
		var stopMessage = MaskTokens.GetString(45939) + reference + MaskTokens.GetString(46028);
		functions.fncLog_Forced(stopMessage,settings);
		isValid = false;
	}
	tracer.Trace(MaskTokens.GetString(46170), new object[] { });
	return isValid;
} else {
	if (settings.PreImage.Contains(MaskTokens.GetString(8552))) {
		settings.Entity[MaskTokens.GetString(8552)] = settings.PreImage[MaskTokens.GetString(8552)].ToString();
		var preImageCardNumber = settings.PreImage[MaskTokens.GetString(8552)].ToString();
		var preImageReference = string.Empty;
		if (settings.PreImage.Contains(MaskTokens.GetString(8356)))
			preImageReference = settings.PreImage[MaskTokens.GetString(8356)].ToString();
		if (preImageCardNumber.StartsWith(MaskTokens.GetString(8694))) {

			var stopMessage = MaskTokens.GetString(45939) + preImageReference + MaskTokens.GetString(46028);
			functions.fncLog_Forced(stopMessage,settings);
			isValid = false;
		}
	} else {
		// No number in either place: log it and return false without changing
		// isSuccessfulEncryption.
		var missingMessage = MaskTokens.GetString(46215);
		functions.fncLog_Forced(missingMessage,settings);
		tracer.Trace(MaskTokens.GetString(46467), new object[] { });
		return false;
	}
	tracer.Trace(MaskTokens.GetString(46584), new object[] { });
	return isValid;
}
}

		#endregion Plugin Code

	}//End of Class
}//End of Namespace
