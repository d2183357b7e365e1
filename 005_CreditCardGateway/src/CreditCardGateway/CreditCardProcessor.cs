/*
 * Sends a card charge or return to a payment gateway over TLS 1.2 and records the outcome on the
 * entity held in LocalSettings. ProcessPayment drives the flow: it checks the configured gateway
 * name, loads and checks credentials with fncSettings, decrypts the card token, picks the
 * transaction type, builds the post body with fncGenerateURL, sends it with fncPOST, splits the
 * comma-separated reply and passes a summary to fncStatusUpdate. The LocalSettings and CreditCard
 * objects are shared and changed by each step, so later steps depend on earlier ones having run.
 * Failures are logged and end the call early instead of propagating.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.Xrm.Sdk;
using System.Net;
using System.IO;
using TelriNia.Xrm.PowerCharge.Plugins;
using fn = TelriNia.PowerCharge.ProcessCreditCard.Functions;
using CreditCard = TelriNia.PowerCharge.EncryptCreditCard.Models.CreditCard;

namespace CreditCardGateway
{
    /// <summary>
    /// ConfigurationError is called unqualified and is not declared here, so it is inherited from
    /// po_ProcessCC.
    /// </summary>
    class CreditCardProcessor : po_ProcessCC
    {
		/// <summary>
		/// One helper instance serves every method for removing characters, stripping quotes and
		/// masking secrets.
		/// </summary>
		fn.StringHandling strHandling = new fn.StringHandling();
		
        
        /// <summary>
        /// Nothing is posted and the entity is not touched unless the gateway name matches,
        /// credentials pass fncSettings, the body is non-blank and the reply is non-blank. Each
        /// early exit writes a forced log entry first.
        /// </summary>
        public void ProcessPayment(LocalSettings vObjLocalSettings, CreditCard vCreditCard, fn.Functions fc, ITracingService objTracingService)
        {
            objTracingService.Trace(Messages2.GetString(34792));
            if (vObjLocalSettings.gatewayName == Messages2.GetString(34877))
            {
                fc.fncLog(Messages2.GetString(34884), vObjLocalSettings, objTracingService);
                objTracingService.Trace(Messages2.GetString(35028));
            }
            else
            {
                fc.fncLog_Forced(Messages2.GetString(35121), vObjLocalSettings, objTracingService);
                objTracingService.Trace(Messages2.GetString(35224));
                return;
            }

            // Both strings are stripped from the finished post body before it is masked, logged
            // and sent.
            string[] vCleanup ={ Messages2.GetString(35321), Messages2.GetString(35324) };
            string cStrPostData = string.Empty; string cStrLogText = string.Empty; string cStrResult = string.Empty;
            string cStrResultSummary = string.Empty; string cStrRetDx = string.Empty; objTracingService.Trace(Messages2.GetString(35327));

            try
            {
                // fncSettings changes and returns the same object. abortPlugin is set if any
                // credential equals one of two rejected values.
                vObjLocalSettings = fncSettings(vObjLocalSettings, fc, objTracingService);
                if (vObjLocalSettings.abortPlugin)
                {
                    fc.fncLog_Forced(Messages2.GetString(35412), vObjLocalSettings, objTracingService);
                    objTracingService.Trace(Messages2.GetString(35531));
                    return;
                }

                // The plain token exists only on vCreditCard and in the post body. It is masked
                // before the body is logged.
                vCreditCard.token = fc.DecryptString(vCreditCard.tokenEncrypted, vObjLocalSettings.rgb, vObjLocalSettings.key, objTracingService).Trim(); //Space in token at end of string
                // For a return, fncGetOrderToReturn supplies a replacement settings object. A null
                // result fails the transaction through fncFailThisTransaction and stops before
                // anything is posted.
                if (vObjLocalSettings.IsReturn)
                {
                    vCreditCard.transactionType = Messages2.GetString(8737); var returnSettings = fc.fncGetOrderToReturn(vObjLocalSettings, fc, objTracingService);
                    objTracingService.Trace(Messages2.GetString(35636)); if (returnSettings == null)
                    {
                        string failMessage = Messages2.GetString(35713);
                        fc.fncFailThisTransaction(failMessage, vObjLocalSettings, fc, objTracingService);
                        objTracingService.Trace(Messages2.GetString(35949));
                        return;
                    }
                    vObjLocalSettings = returnSettings;
                }
                else { vCreditCard.transactionType = Messages2.GetString(36026); objTracingService.Trace(Messages2.GetString(36035)); };
                // The Entity indexer throws if this attribute is absent. The outer catch then logs
                // it and ends the call.
                vCreditCard.total = vObjLocalSettings.Entity[Messages2.GetString(11290)].ToString(); objTracingService.Trace(Messages2.GetString(36108));
                // fncGenerateURL returns an empty string after catching its own exception, which
                // is what the blank check below detects.
                cStrPostData = fncGenerateURL(cStrPostData, fc, vCreditCard, vObjLocalSettings, objTracingService);
                if (string.IsNullOrWhiteSpace(cStrPostData)) { fc.fncLog_Forced(Messages2.GetString(36183), vObjLocalSettings, objTracingService); objTracingService.Trace(Messages2.GetString(36302)); return; }
                foreach (string cStrCln in vCleanup) { cStrPostData = strHandling.RemoveCharacters(cStrPostData, cStrCln, string.Empty); }

                // Masking works on a separate copy. The unmasked cStrPostData is still needed for the
                // POST on line 75, so the masked value must never be assigned back to it.
                string cStrPostDataMasked = cStrPostData;
                // The token is masked with a different last flag from the three credentials masked
                // after it.
                cStrPostDataMasked = strHandling.MaskData(vCreditCard.token, cStrPostDataMasked, true, false);
                cStrPostDataMasked = strHandling.MaskData(vObjLocalSettings.password, cStrPostDataMasked, true, true);
                cStrPostDataMasked = strHandling.MaskData(vObjLocalSettings.accountNumber, cStrPostDataMasked, true, true);
                cStrPostDataMasked = strHandling.MaskData(vObjLocalSettings.restrictKey, cStrPostDataMasked, true, true);

                fc.fncLog(Messages2.GetString(36407) + cStrPostDataMasked.ToString(), vObjLocalSettings, objTracingService);
                // fncPOST returns an empty string on any failure. A blank reply returns here, so
                // fncStatusUpdate never runs and no status is written.
                cStrResult = fncPOST(cStrPostData, fc, vObjLocalSettings, objTracingService);
                if (string.IsNullOrWhiteSpace(cStrResult)) { fc.fncLog_Forced(Messages2.GetString(36476), vObjLocalSettings, objTracingService); objTracingService.Trace(Messages2.GetString(36630)); return; }
                // The raw reply is kept in cardStatus because fncStatusUpdate derives the status
                // code from it.
                fc.fncLog(Messages2.GetString(36733), vObjLocalSettings, objTracingService); objTracingService.Trace(Messages2.GetString(36848)); vCreditCard.cardStatus = cStrResult;
                // Fields are read by position: 0 and 1 feed the summary, 3 becomes CRMOrderNumber,
                // and 4 is the transaction ID.
                string[] vReslts = cStrResult.Split(',');

                cStrResultSummary = string.Empty;
                // When this branch matches, the summary is just the marker text. No fields are
                // parsed, so CRMOrderNumber and transactionID keep their earlier values.
                if (vCreditCard.transactionType.ToLower() == Messages2.GetString(36945) && cStrResult.Contains(Messages2.GetString(36958)))
                {
                    cStrResultSummary = Messages2.GetString(36958);
                    fc.fncLog_Forced(Messages2.GetString(37043), vObjLocalSettings, objTracingService);
                    objTracingService.Trace(Messages2.GetString(37269));
                }
                else
                {
                    try
                    {
                        // The summary is field 0, then separator and field 1 only for the other
                        // transaction types, then separator and field 3, each unquoted and
                        // trimmed. For the reply "A","B","C","D","12345678" of a non-matching
                        // type, this gives A + sep + B + sep + D.
                        string cStrPriord = string.Empty; if (vCreditCard.transactionType.ToLower() != Messages2.GetString(36945))
                        { cStrPriord += Messages2.GetString(37378); cStrPriord += strHandling.RemoveQuotes(vReslts[1]).Trim(); } cStrResultSummary +=
                            strHandling.RemoveQuotes(vReslts[0]).Trim();
                        cStrResultSummary += cStrPriord; cStrResultSummary += Messages2.GetString(37378);
                        string cStrCompanyValue = strHandling.RemoveQuotes(vReslts[3]).Trim();
                        vObjLocalSettings.CRMOrderNumber = cStrCompanyValue;
                        cStrResultSummary += cStrCompanyValue;
                        // Only the last four characters of field 4 enter the log text after a
                        // prefix. "12345678" gives "5678". Math.Max keeps the start at zero for
                        // shorter values, so "12" stays "12". Fields 0 to 3 are logged unchanged.
                        cStrRetDx = vReslts[4]; cStrRetDx = strHandling.RemoveQuotes(cStrRetDx); cStrRetDx = Messages2.GetString(11881) +
                        cStrRetDx.Substring(Math.Max(0, cStrRetDx.Length - 4)); cStrLogText = vReslts[0] + Messages2.GetString(37385) + vReslts[1] + Messages2.GetString(37385) + vReslts[2] +
                        Messages2.GetString(37385) + vReslts[3] + Messages2.GetString(37388) + cStrRetDx + Messages2.GetString(37393); vCreditCard.transactionID =
                        strHandling.RemoveQuotes(vReslts[4]).Trim();
                    }
                    catch (IndexOutOfRangeException)
                    {
                        // A reply with fewer than five fields falls back to field 0 alone.
                        // Clearing the log text makes the summary the logged value. If field 3
                        // existed, CRMOrderNumber was already assigned before the exception.
                        cStrResultSummary = strHandling.RemoveQuotes(vReslts[0]).Trim(); cStrLogText = string.Empty;
                    }
                } if (string.IsNullOrWhiteSpace(cStrLogText))
                { fc.fncLog(Messages2.GetString(37396) + cStrResultSummary, vObjLocalSettings, objTracingService); objTracingService.Trace(Messages2.GetString(37479) + cStrResultSummary); }
                else
                {
                    fc.fncLog(Messages2.GetString(37396) + cStrLogText, vObjLocalSettings, objTracingService); objTracingService.Trace(Messages2.GetString(37524) +
                    cStrLogText);
                }
                // Reached only when a non-blank reply was received and parsed.
                fncStatusUpdate(vObjLocalSettings, vCreditCard, fc, cStrResultSummary, objTracingService);

            }
            catch (Exception ex)
            { fc.fncLog_Exception(ex, vObjLocalSettings, fc, objTracingService); objTracingService.Trace(Messages2.GetString(37581)); return; }
            // Also reached when fncStatusUpdate swallowed its own exception.
            objTracingService.Trace(Messages2.GetString(37650));
        }

        /// <summary>
        /// Appends each name/value pair in turn through fncAppendPostURL, starting from the string
        /// passed in, which the caller gives as empty. The append order is the order of pairs in
        /// the body.
        /// </summary>
        private string fncGenerateURL(string cStrPostData, fn.Functions fc, CreditCard vCreditCard, LocalSettings vObjLocalSettings, ITracingService objTracingService)
        {
            objTracingService.Trace(Messages2.GetString(37689));
            try
            {
                string cStrAddress = string.Empty;
                // This field always carries the same fixed value, whatever the card or settings.
                string cStrKount = Messages2.GetString(37770);
                // The second address line and its separator are added only when it is non-blank,
                // so a blank second line leaves address1 as it is.
                if (!string.IsNullOrWhiteSpace(vCreditCard.address2))
                {
                    cStrAddress = vCreditCard.address1 + Messages2.GetString(31371) + vCreditCard.address2;
                }
                else { cStrAddress = vCreditCard.address1; }
                cStrPostData = fc.fncAppendPostURL(cStrPostData, Messages2.GetString(37783), Messages2.GetString(37794)); cStrPostData = fc.fncAppendPostURL(cStrPostData,
                Messages2.GetString(37799), vCreditCard.transactionType);
                cStrPostData = fc.fncAppendPostURL(cStrPostData, Messages2.GetString(37820), vObjLocalSettings.accountNumber); cStrPostData = fc.fncAppendPostURL(cStrPostData, Messages2.GetString(37845),
                vCreditCard.token);
                cStrPostData = fc.fncAppendPostURL(cStrPostData, Messages2.GetString(37864), cStrKount); cStrPostData = fc.fncAppendPostURL(cStrPostData, Messages2.GetString(37875),
                vObjLocalSettings.password);
                cStrPostData = fc.fncAppendPostURL(cStrPostData, Messages2.GetString(37896), vObjLocalSettings.restrictKey); cStrPostData = fc.fncAppendPostURL(cStrPostData, Messages2.GetString(37923), vCreditCard.total);
                cStrPostData = fc.fncAppendPostURL(cStrPostData, Messages2.GetString(37938), vCreditCard.companyName); cStrPostData = fc.fncAppendPostURL(cStrPostData, Messages2.GetString(37957), vCreditCard.expMonth);
                cStrPostData = fc.fncAppendPostURL(cStrPostData, Messages2.GetString(37978), vCreditCard.expYear); cStrPostData = fc.fncAppendPostURL(cStrPostData, Messages2.GetString(37997), cStrAddress);
                cStrPostData = fc.fncAppendPostURL(cStrPostData, Messages2.GetString(38016), vCreditCard.zip); objTracingService.Trace(Messages2.GetString(38027));
                return cStrPostData;
            }
            catch (Exception ex) { fc.fncLog_Exception(ex, vObjLocalSettings, fc, objTracingService); objTracingService.Trace(Messages2.GetString(38062)); return string.Empty; }
        }
        /// <summary>
        /// Sets the status code from the reply and writes summary, order number, timestamps, state
        /// and status onto the entity. For two specific account numbers the summary gets a prefix.
        /// Returns also write returnOrderNum, and the transaction ID is written only when
        /// non-blank. Values are assigned to the entity here; nothing in this method saves it.
        /// </summary>
        private void fncStatusUpdate(LocalSettings vObjLocalSettings, CreditCard vCreditCard, fn.Functions fc, string cStrResultSummary, ITracingService objTracingService)
        {
            objTracingService.Trace(Messages2.GetString(38127));
            try
            {
                fc.fncLog(Messages2.GetString(38222), vObjLocalSettings, objTracingService);
                // The time is read once so both timestamp attributes below get the same value.
                DateTime objDteN = DateTime.Now; string cStrStatusChar = vCreditCard.cardStatus.ToString();
                // The first character of the reply is taken, skipping one leading quote: "A",...
                // gives A, and A,... also gives A.
                if (cStrStatusChar.Substring(0, 1) == "\"") cStrStatusChar = cStrStatusChar.Substring(1, 1);
                else cStrStatusChar = cStrStatusChar.Substring(0, 1); objTracingService.Trace(Messages2.GetString(38321));
                // Any of three markers in the reply, or a matching first character, selects
                // 936710000. Every other reply selects 936710001.
                if (vCreditCard.cardStatus.Contains(Messages2.GetString(38404)) ||
                vCreditCard.cardStatus.Contains(Messages2.GetString(26832)) || vCreditCard.cardStatus.Contains(Messages2.GetString(38423)
                ) || cStrStatusChar.ToLower() == Messages2.GetString(38434))
                {
                    vObjLocalSettings.objStatusCode.Value = 936710000;
                }
                else
                {
                    vObjLocalSettings.objStatusCode.Value = 936710001;
                } objTracingService.Trace(Messages2.GetString(38437)); if (vObjLocalSettings.accountNumber == Messages2.GetString(38512) ||
                vObjLocalSettings.accountNumber ==
                Messages2.GetString(38525)) vObjLocalSettings.Entity[Messages2.GetString(9193)] = (Messages2.GetString(38536) + cStrResultSummary); else
                vObjLocalSettings.Entity[Messages2.GetString(9193)] = cStrResultSummary; if (vObjLocalSettings.IsReturn)
                    vObjLocalSettings.Entity[Messages2.GetString(9154)] =
                    vObjLocalSettings.returnOrderNum; if (!string.IsNullOrWhiteSpace(vCreditCard.transactionID)) vObjLocalSettings.Entity[Messages2.GetString(11309)] = vCreditCard
                    .transactionID; vObjLocalSettings.Entity[Messages2.GetString(9234)] = vObjLocalSettings.CRMOrderNumber; vObjLocalSettings.Entity[Messages2.GetString(9263)] = objDteN;
                // State and status are assigned last, with the status value chosen above.
                vObjLocalSettings.Entity[Messages2.GetString(9300)] = objDteN; vObjLocalSettings.Entity[Messages2.GetString(9319)] = vObjLocalSettings.objStateCode; vObjLocalSettings
                    .Entity[Messages2.GetString(9338)] = vObjLocalSettings.objStatusCode; objTracingService.Trace(Messages2.GetString(33325));
            }
            catch (Exception ex)
            { fc.fncLog_Exception(ex, vObjLocalSettings, fc, objTracingService); objTracingService.Trace(Messages2.GetString(33374)); }
        }
        /// <summary>
        /// Reads the account number, restrict key and password as parameters. Each is checked
        /// separately, so every rejected parameter gets its own ConfigurationError call and a
        /// single failure is enough to abort. The same object is returned.
        /// </summary>
        private LocalSettings fncSettings(LocalSettings vObjLocalSettings, fn.Functions fc, ITracingService objTracingService)
        {
            objTracingService.Trace(Messages2.GetString(38575));
            vObjLocalSettings.accountNumber = fc.fncGetParameter(Messages2.GetString(22523), vObjLocalSettings, objTracingService);
            vObjLocalSettings.restrictKey = fc.fncGetParameter(Messages2.GetString(38672), vObjLocalSettings, objTracingService);
            vObjLocalSettings.password = fc.fncGetParameter(Messages2.GetString(38703), vObjLocalSettings, objTracingService); objTracingService.Trace(Messages2.GetString(38728));


            if (vObjLocalSettings.accountNumber == Messages2.GetString(8371) || vObjLocalSettings.accountNumber == Messages2.GetString(9784))
            {
                ConfigurationError(Messages2.GetString(34877), Messages2.GetString(22523), vObjLocalSettings.accountNumber,
                vObjLocalSettings, fc, objTracingService);
                vObjLocalSettings.abortPlugin = true;
            }
            if (vObjLocalSettings.restrictKey == Messages2.GetString(8371) || vObjLocalSettings.restrictKey == Messages2.GetString(9784))
            {
                ConfigurationError(Messages2.GetString(34877), Messages2.GetString(38672), vObjLocalSettings.restrictKey,
                vObjLocalSettings, fc, objTracingService); vObjLocalSettings.abortPlugin = true;
            }
            if (vObjLocalSettings.password == Messages2.GetString(8371) || vObjLocalSettings.password == Messages2.GetString(9784))
            {
                ConfigurationError(Messages2.GetString(34877), Messages2.GetString(38703), vObjLocalSettings.password,
                vObjLocalSettings, fc, objTracingService); vObjLocalSettings.abortPlugin = true;
            }
            objTracingService.Trace(Messages2.GetString(38787));
            return vObjLocalSettings;
        }
        /// <summary>
        /// Any exception, including a timeout or a WebException that GetResponse throws for an
        /// error status, is logged and yields an empty string.
        /// </summary>
        private string fncPOST(string cStrPostData, fn.Functions fc, LocalSettings vObjLocalSettings, ITracingService objTracingService)
        {
            objTracingService.Trace(Messages2.GetString(38838));
            try
            {
                string cStrResp = "";
                // ServicePointManager is process-wide, so this TLS setting also applies to later
                // requests made in the same process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                string cStrUrl =
                Messages2.GetString(38917); HttpWebRequest objHttpReq = (HttpWebRequest)WebRequest.Create(cStrUrl);
                objHttpReq.Method = Messages2.GetString(37);
                // 180000 ms is a three-minute timeout. With KeepAlive off, the connection is
                // closed after this request.
                objHttpReq.ContentType = Messages2.GetString(46); objHttpReq.Timeout = 180000;
                objHttpReq.KeepAlive = false;
                byte[] cbtPost;
                using (Stream objHttpStrm = objHttpReq.GetRequestStream())
                {
                    objTracingService.Trace(Messages2.GetString(39036));
                    // ASCII encoding turns any non-ASCII character in the body into '?'.
                    cbtPost = Encoding.ASCII.GetBytes(cStrPostData);
                    objHttpStrm.Write(cbtPost, 0, cbtPost.Length);
                    objHttpStrm.Close();
                }
                using (WebResponse objHttpResp = objHttpReq.GetResponse())
                {
                    objTracingService.Trace(Messages2.GetString(39063));
                    Stream objDatStrm = objHttpResp.GetResponseStream();
                    Encoding objEnc = Encoding.UTF8;
                    StreamReader objRdStrm = new StreamReader(objDatStrm, objEnc);
                    Char[] cbtRead = new Char[256];
                    // The response is decoded as UTF-8 and read in 256-character chunks until Read
                    // returns 0, with each chunk appended to cStrResp.
                    int iCtRead = objRdStrm.Read(cbtRead, 0, 256); cStrResp = ""; while (iCtRead > 0)
                    {
                        cStrResp = cStrResp + new string(cbtRead, 0, iCtRead);
                        iCtRead = objRdStrm.Read(cbtRead, 0, 256);
                    } }
                objTracingService.Trace(Messages2.GetString(34546));
                return cStrResp;
            }
            catch (Exception ex) { fc.fncLog_Exception(ex, vObjLocalSettings, fc, objTracingService); objTracingService.Trace(Messages2.GetString(39102)); return string.Empty; }
        }
    }
}
