namespace CreditCardGateway
{
    using System;
    using System.Text;

    using Microsoft.Crm.Sdk.Messages;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Query;

    using System.Net;
    using System.IO;

    using System.Linq;
    using System.Web;

    using TelriNia.PowerCharge.ProcessCreditCard.Functions;
    using TelriNia.Xrm.PowerCharge.Plugins;
    using CreditCard = TelriNia.PowerCharge.EncryptCreditCard.Models.CreditCard;

    internal class ProcessCreditCardPlugin : po_ProcessCC
    {
        private StringHandling stringHandling = new StringHandling();

        public void ProcessPayment(LocalSettings localSettings, CreditCard creditCard, Functions objF, ITracingService tracingService)
        {
            tracingService.Trace("po_ProcessCC.ProcessCreditCard()");
            try
            {
                if (localSettings.gatewayName != "BeanStream")
                {
                    objF.fncLog_Forced("Exiting the ProcessCreditCard - Wrong Payment Processor", localSettings, tracingService);
                    tracingService.Trace("po_ProcessCC.ProcessCreditCard() - Exiting");
                    return;
                }
                else
                {
                    objF.fncLog("ProcessCreditCard() - Processing Credit Card For " + localSettings.gatewayName, localSettings, tracingService);
                    tracingService.Trace("po_ProcessCC.ProcessCreditCard()");
                }

                bool debug = localSettings.debug;
                bool useReturn = false;

                string strResponse = "";
                string strPostString = "";

                string strGatewayResponse = "";

                string strReturnString = "";

                string strNameOnCard = creditCard.nameOnCard;
                string strAddress = creditCard.address1;
                string strCity = creditCard.city;
                string strState = creditCard.state;
                string strZIP = creditCard.zip;
                string strCountry = creditCard.country;
                string strPhone = creditCard.phoneNumber;
                string strEmail = creditCard.email;
                string strPreNote = "trnCardOwner=";

                // Call the function to check for any additional required security
                // This also returns any parameters passed in to be avilable as local resources
                localSettings = fncAdditionalSecurityCheck(localSettings, objF, tracingService);
                if (localSettings.abortPlugin)
                {
                    return;
                }

                objF.fncLog("Converting amount (numeric): ", localSettings, tracingService);
                tracingService.Trace("po_ProcessCC.ProcessCreditCard()");


                // creatting the string of parameters to pass with the request


                objF.fncLog("Creating the string for the transaction", localSettings, tracingService);
                tracingService.Trace("po_ProcessCC.ProcessCreditCard()");

                strPostString = fncCreatePostString(strPostString, strPreNote, localSettings, creditCard, objF, tracingService);
                if (String.IsNullOrWhiteSpace(strPostString)) { return; }


                creditCard.postString = strPostString;


                strResponse = fncMaskPostString(strPostString, localSettings, creditCard, objF, tracingService);
                if (String.IsNullOrWhiteSpace(strResponse)) { return; }
                tracingService.Trace("po_ProcessCC.ProcessCreditCard()");

                objF.fncLog("Credit Card Processing Response Returned: " + strResponse, localSettings, tracingService);
                objF.fncLog("Parsing Response", localSettings, tracingService);

                string strMaskedPostString = "";
                strGatewayResponse = fncSubmitPostString(strPostString, objF, localSettings, tracingService);

                if (String.IsNullOrWhiteSpace(strGatewayResponse))
                {
                    objF.fncLog_Forced("ProcessCreditCard() - TransactionID WAS returned " + strResponse, localSettings, tracingService);
                    tracingService.Trace("po_ProcessCC.ProcessCreditCard()");
                    return;
                }
                else
                {
                    objF.fncLog("ProcessCreditCard() - TransactionID WAS returned " + strResponse, localSettings, tracingService);
                    tracingService.Trace("po_ProcessCC.ProcessCreditCard()");


                    creditCard.cardStatus = strGatewayResponse; // Use the variable to hold the data for status (Approved/Declined)
                }

                strResponse = fncProgramError(creditCard.cardStatus, objF, localSettings, tracingService);

                if (String.IsNullOrWhiteSpace(strResponse))
                {
                    objF.fncLog_Forced("ProcessCreditCard() - returnStringProgramError = " + strResponse, localSettings, tracingService);
                    tracingService.Trace("po_ProcessCC.ProcessCreditCard()");
                    return;
                }


                strMaskedPostString = strResponse;
                strReturnString = fncCreditCardError(strResponse, strGatewayResponse, useReturn, creditCard, objF, localSettings, tracingService);
                strMaskedPostString = fncMaskFinal(strMaskedPostString, tracingService);
                strMaskedPostString = stringHandling.MaskData(creditCard.transactionID, strMaskedPostString, true, false); // Mask the transaction id

                if (String.IsNullOrWhiteSpace(strReturnString))
                {
                    objF.fncLog_Forced("ProcessCreditCard() - returnStringCCError = " + strResponse, localSettings, tracingService);
                    tracingService.Trace("po_ProcessCC.ProcessCreditCard()");
                    return;
                }

                objF.fncLog("returnStringCCError = " + strMaskedPostString, localSettings, tracingService);
                tracingService.Trace("po_ProcessCC.ProcessCreditCard()" + strMaskedPostString);


                fncUpdateOrder(localSettings, creditCard, objF, strResponse, strReturnString, tracingService);



            }
            catch (Exception ex)
            {
                objF.fncLog_Exception(ex, localSettings, objF, tracingService);
                return;
            }

            tracingService.Trace("end po_ProcessCC.ProcessCreditCard()");
        }

        private string fncCreatePostString(string strPostString, string strPreNote, LocalSettings localSettings, CreditCard creditCard, Functions objF, ITracingService tracingService)
        {
            tracingService.Trace("po_ProcessCC.fncCreatePostString()");

            try
            {

                strPostString = objF.fncAppendPostURL(strPostString, Messages2.GetString(31614), strPreNote);
                // MERCHANT_ID
                strPostString = objF.fncAppendPostURL(strPostString, "merchant_id", localSettings.accountNumber);
                // PASSCODE
                strPostString = objF.fncAppendPostURL(strPostString, "passCode", localSettings.apiPasskey);
                // USERNAME
                strPostString = objF.fncAppendPostURL(strPostString, "transactionUserName", localSettings.transactionUserName);
                // PASSWORD
                strPostString = objF.fncAppendPostURL(strPostString, "transactionPassword", localSettings.transactionPassword);
                // REQUESTOR_ORDER_ID
                strPostString = objF.fncAppendPostURL(strPostString, "ordernumber", localSettings.CRMOrderNumber);
                // AMOUNT
                strPostString = objF.fncAppendPostURL(strPostString, "orderAmount", creditCard.total);

                if (localSettings.IsReturn)
                {
                    LocalSettings returnSettings = objF.fncGetOrderToReturn(localSettings, objF, tracingService);
                    tracingService.Trace("po_ProcessCC.fncCreatePostString(2)");

                    if (returnSettings == null)
                    {
                        string strError = "Unable to locate any transactions to return";
                        objF.fncFailThisTransaction(strError, localSettings, objF, tracingService);
                        tracingService.Trace("end po_ProcessCC.fncCreatePostString(3)");
                        return null;
                    }
                    localSettings = returnSettings;

                    strPostString = objF.fncAppendPostURL(strPostString, "operationType", "R");
                    strPostString = objF.fncAppendPostURL(strPostString, "trnId", localSettings.returnTransID);
                }
                else
                {
                    strPostString = objF.fncAppendPostURL(strPostString, "customerCode", creditCard.token);
                }

                tracingService.Trace("end po_ProcessCC.fncCreatePostString(4)");

                return(strPostString);

            } catch (Exception ex)
            {
                objF.fncLog_Exception(ex, localSettings, objF, tracingService);
                return String.Empty;
            }
        }

        private string fncMaskPostString(string strPostString, LocalSettings localSettings, CreditCard creditCard, Functions objF, ITracingService tracingService)
        {
            tracingService.Trace("po_ProcessCC.fncMaskPostString()");

            try
            {
                string strMasked = strPostString;

                if (strMasked.Contains(localSettings.accountNumber))
                {
                    strMasked = stringHandling.MaskData(localSettings.accountNumber, strMasked, true, true);
                }

                if (strMasked.Contains(creditCard.token))
                {
                    strMasked = stringHandling.MaskData(creditCard.token, strMasked, true, true);
                }

                if (strMasked.Contains(localSettings.transactionPassword))
                {
                    strMasked = stringHandling.MaskData(localSettings.transactionPassword, strMasked, true, true);
                }

                if (strMasked.Contains(localSettings.transactionUserName))
                {
                    strMasked = stringHandling.MaskData(localSettings.transactionUserName, strMasked, true, true);
                }

                if (strMasked.Contains(localSettings.apiPasskey))
                {
                    strMasked = stringHandling.MaskData(localSettings.apiPasskey, strMasked, true, true);
                }

                tracingService.Trace("end po_ProcessCC.fncMaskPostString()");

                return strMasked;
            }
            catch (Exception ex)
            {
                objF.fncLog_Exception(ex, localSettings, objF, tracingService);
                tracingService.Trace("po_ProcessCC.fncMaskPostString() - Exiting");
                return string.Empty;
            }
        }

        private LocalSettings fncAdditionalSecurityCheck(LocalSettings localSettings, Functions objF, ITracingService tracingService)
        {
            tracingService.Trace("po_ProcessCC.fncAdditionalSecurityCheck()");

            try
            {
                localSettings.accountNumber = objF.fncGetParameter("accountNumber", localSettings, tracingService);
                localSettings.transactionUserName = objF.fncGetParameter("transactionUserName", localSettings, tracingService);
                localSettings.transactionPassword = objF.fncGetParameter("transactionPassword", localSettings, tracingService);
                localSettings.apiPasskey = objF.fncGetParameter("passCode", localSettings, tracingService);
                if (localSettings.accountNumber == null || localSettings.accountNumber == "")
                {
                    localSettings.abortPlugin = true;
                    ConfigurationError("BeanStream", "accountNumber", localSettings.accountNumber, localSettings, objF, tracingService);
                }

                if (localSettings.transactionUserName == null || localSettings.transactionUserName == "")
                {
                    localSettings.abortPlugin = true;
                    ConfigurationError("BeanStream", "transactionUserName", localSettings.transactionUserName, localSettings, objF, tracingService);
                }

                if (localSettings.transactionPassword == null || localSettings.transactionPassword == "")
                {
                    localSettings.abortPlugin = true;
                    ConfigurationError("BeanStream", "transactionPassword", localSettings.transactionPassword, localSettings, objF, tracingService);
                }

                if (localSettings.apiPasskey == null || localSettings.apiPasskey == "")
                {
                    localSettings.abortPlugin = true;
                    ConfigurationError("BeanStream", "passCode", localSettings.apiPasskey, localSettings, objF, tracingService);
                }


                tracingService.Trace("po_ProcessCC.fncAdditionalSecurityCheck()");

                return localSettings;

            }
            catch (Exception ex)
            {
                objF.fncLog_Exception(ex, localSettings, objF, tracingService);
                localSettings.abortPlugin = true; // Unknown error, abort
                tracingService.Trace("end po_ProcessCC.fncAdditionalSecurityCheck()");
                return localSettings;
            }
        }

        private string fncParseData(string strCardIdentifier, string[] arrParseMe, ITracingService tracingService)
        {
                tracingService.Trace("po_ProcessCC.fncParseData()");
                string strParsedResults = "";

                foreach (string strItem in arrParseMe)
                    if (strItem.Contains(strCardIdentifier))
                    {
                        return(strItem);
                    }

                tracingService.Trace("end po_ProcessCC.fncParseData()");

                return strParsedResults;
        }

        private string fncMaskFinal(string strMaskedPostString, ITracingService tracingService)
        {
            tracingService.Trace("po_ProcessCC.fncMaskFinal()");

            string strFinal = string.Empty;
            string[] strArray;

            strArray = strMaskedPostString.Split('&');

            foreach (string strItem in strArray)
            {
                if (strFinal.Contains(strItem))
                {
                    continue;
                }

                strFinal = strFinal + "&" + strItem;
            }

            tracingService.Trace("po_ProcessCC.fncMaskFinal()");

            return strFinal;
        }

        private string fncSubmitPostString(string strPostString, Functions objF, LocalSettings localSettings, ITracingService tracingService)
        {
            tracingService.Trace("po_ProcessCC.fncSubmitPostString()");

            try
            {
                string returnString = "";

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; //Set Security for web connection to Tls12 to support TLS1.x

                string url = "https://api.beanstream.com/api/v1/payments";
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";


                request.ContentType = "application/json";
                request.Timeout = 180000;
                request.KeepAlive = false;


                byte[] byteArray;
                using (var streamWriter = request.GetRequestStream())
                {
                    byteArray = System.Text.Encoding.ASCII.GetBytes(strPostString);
                    streamWriter.Write(byteArray, 0, byteArray.Length);
                    streamWriter.Close();
                }

                string strHex = "";
                foreach (byte b in byteArray)
                    strHex += b;


                WebResponse response;
                using (response = request.GetResponse())
                {
                    tracingService.Trace("po_ProcessCC.fncSubmitPostString()");
                    Stream stream = response.GetResponseStream();
                    Encoding enc = System.Text.Encoding.UTF8;
                    StreamReader reader = new StreamReader(stream, enc);
                    char[] cbuffer = new char[256];
                    int byteRead = reader.Read(cbuffer, 0, 256);
                    returnString = "";


                    while (byteRead > 0)
                    {
                        returnString = returnString + (new String(cbuffer, 0, byteRead));
                        byteRead = reader.Read(cbuffer, 0, 256);
                    }
                }
                tracingService.Trace("po_ProcessCC.fncSubmitPostString()");

                return returnString;

            }
            catch (Exception ex)
            {
                objF.fncLog_Exception(ex, localSettings, objF, tracingService);
                tracingService.Trace("po_ProcessCC.fncSubmitPostString() - Exiting");
                return string.Empty;
            }
        }

        private string fncCreditCardError(string strReturnString, string gatewayResponse, bool useReturn, CreditCard creditCard, Functions objF, LocalSettings localSettings, ITracingService tracingService)
        {
            tracingService.Trace("po_ProcessCC.fncCreditCardError()");

            try
            {
                string[] arrParseMe;
                bool hasApproved = false;
                // ! Do Not Edit ! Default Behavior
                arrParseMe = strReturnString.Split('&');

                if (gatewayResponse.Contains("approved"))
                {
                    hasApproved = true;
                }

                if (gatewayResponse.Contains("DECLINE"))
                {
                    useReturn = true;
                }

                string strReturnCheck = fncParseData("trnApproved=", arrParseMe, tracingService);
                string strTransID = fncParseData("trnId=", arrParseMe, tracingService);
                string strRespCode = fncParseData("responseCode=", arrParseMe, tracingService);
                string strResp = fncParseData("message=", arrParseMe, tracingService);
                string strOrder = fncParseData("trnOrderNumber=", arrParseMe, tracingService);
                string strAmount = fncParseData("trnAmount=", arrParseMe, tracingService);
                string strType = fncParseData("trnType=", arrParseMe, tracingService);
                string strMessage = fncParseData("messageId=", arrParseMe, tracingService);
                string strAdditional = fncParseData(Messages2.GetString(32688), arrParseMe, tracingService);

                int intChar = 0;
                // reformat our error message
                // If Decline (true)
                if (useReturn)
                {
                    tracingService.Trace("po_ProcessCC.fncCreditCardError() - useReturn = True");
                    if (hasApproved)
                    {
                        strReturnString = Messages2.GetString(32776);
                    }
                    else
                    {
                        strReturnString = Messages2.GetString(32829);
                    }
                    strReturnString = strReturnString + "&" + strReturnCheck + "&" + strRespCode + "&" + strResp + "&" + strAmount + "&" + strType + "&" + strMessage + "&" + strAdditional;
                }
                else
                {
                    tracingService.Trace("po_ProcessCC.fncCreditCardError() - useReturn = False");
                    if (hasApproved)
                    {
                        strReturnString = Messages2.GetString(32915);
                    }
                    else
                    {
                        strReturnString = Messages2.GetString(32968);
                    }
                    strReturnString = strReturnString + "&" + strRespCode + "&" + strResp + "&" + strReturnCheck + "&" + strAmount + "&" + strType + "&" + strMessage + "&" + strAdditional;
                }

                intChar = strTransID.IndexOf('=');
                creditCard.transactionID = strTransID.Substring(intChar + 1);
                if (strOrder.Contains('='))
                {
                    localSettings.CRMOrderNumber = strOrder.Split('=')[1];
                }

                tracingService.Trace("end po_ProcessCC.fncCreditCardError()");

                return (strReturnString);
            }
            catch (Exception ex)
            {
                objF.fncLog_Exception(ex , localSettings, objF, tracingService);
                tracingService.Trace("po_ProcessCC.fncCreditCardError() - Exiting");
                return string.Empty;
            }
        }

        private void fncUpdateOrder(LocalSettings localSettings, CreditCard creditCard, Functions objF, string strResponse, string strReturnString, ITracingService tracingService)
        {
            tracingService.Trace("po_ProcessCC.fncUpdateOrder()");

            try
            {
                objF.fncLog("Updating E-commerce order object", localSettings, tracingService);

                DateTime nowDateTime = DateTime.Now; // Set the date of transaction

                // If Decline (true)
                if (creditCard.cardStatus.Contains("DECLINE"))
                {
                    localSettings.objStatusCode.Value = 936710001;
                }
                else
                {
                    localSettings.objStatusCode.Value = 936710000;
                }

                if (localSettings.IsReturn) // Returns
                {
                    localSettings.Entity["po_ecommerce_transaction_return"] = localSettings.returnOrderNum.ToString();
                }

                localSettings.Entity["po_ecommerce_creditcardtransactionnumber"] = strReturnString.ToString();
                localSettings.Entity["po_transid"] = creditCard.transactionID;
                localSettings.Entity["ecommerce_ordernumber"] = localSettings.CRMOrderNumber;
                localSettings.Entity["ecommerce_actualobject_date"] = nowDateTime;
                localSettings.Entity["ecommerce_actualobject_datetime"] = nowDateTime;
                localSettings.Entity["po_ordersubstatus"] = localSettings.objStateCode;
                localSettings.Entity["statuscode"] = localSettings.objStatusCode;
                tracingService.Trace("end po_ProcessCC.fncUpdateOrder()");
            }
            catch (Exception ex)
            {
                objF.fncLog_Exception(ex, localSettings, objF, tracingService);
                tracingService.Trace("end po_ProcessCC.fncUpdateOrder()");
            }
        }
        private string fncProgramError(string strReturnVariable, Functions objF, LocalSettings localSettings, ITracingService tracingService)
        {
            tracingService.Trace("po_ProcessCC.fncProgramError()");

            try
            {
                string strCleaned = strReturnVariable;
                strCleaned = stringHandling.HexStrip_BeanStream(Messages2.GetString(31359), strCleaned);

                if (strCleaned.Contains('+'))
                {
                    strCleaned = strCleaned.Replace('+', ' ');
                }

                if (strCleaned.Contains(Messages2.GetString(31362)))
                {
                    strCleaned = strCleaned.Replace(Messages2.GetString(31362), "&");
                }

                if (strCleaned.Contains(Messages2.GetString(31374)))
                {
                    strCleaned = strCleaned.Replace(Messages2.GetString(31374), "&");
                }

                tracingService.Trace("po_ProcessCC.fncProgramError()");
                return(strCleaned);
            }
            catch (Exception ex)
            {
                objF.fncLog_Exception(ex, localSettings, objF, tracingService);
                tracingService.Trace("po_ProcessCC.fncProgramError() - Error");
                return string.Empty;
            }
        }
    }
}
