using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.PowerCharge.EncryptCreditCard.Models;
using System.Reflection;
using Gateways_CC = TelriNia.Xrm.PowerCharge.Plugins.Gateways;
namespace TelriNia.PowerCharge.EncryptCreditCard.Functions
{

   public class Functions
    {

        public Functions()
        {

        }

        /// <summary>
        /// Function to get debug status
        /// </summary>
        /// <param name="Settings">the contextual solution settings</param>
        /// <returns>whether or not LogList is populatable</returns>
        public bool fncGetDebugValue(LocalSettings Settings, ITracingService tracingService)
        {
            //definitions
            bool blnReturn = false;
            string strValue = string.Empty;
            string strLog = string.Empty;

            //Retrieve Debug System Setting Value
            strValue = fncGetParameter("debug", Settings, tracingService);

            //target record doesn't exist, so create it with 0/false value as default
            if (strValue == StringHandling.notFoundVal)
            {
                Entity entNew = new Entity("po_systemlogconfiguration");
                entNew["po_systemlogkey"] = "debug";
                entNew["po_systemlogvalue"] = "0";

                strValue = "0";
                blnReturn = true;

                Settings.service.Create(entNew);
                strLog = "System Log Configuration keyed on debug created.  Please assign value of '1' to start logging.";
                fncLog_Forced(strLog, Settings);
            }

            //target record exists, and has a match of 1 (or true)
            if (strValue == "true" || strValue == "1")
            {
                blnReturn = true;
            }

            return blnReturn;
        }

        /// <summary>
        /// Function to store and validate parameters retrieved from contextual instance of Credit Card entity
        /// </summary>
        /// <param name="Card">The Credit Card model</param>
        /// <param name="Settings">the contextual solution settings</param>
        /// <param name="objFunction">extension library class reference</param>
         /// <param name="service">the contextual organization service</param>
        /// <param name="tracingService">the contextual tracingservice</param>
        /// <returns></returns>
        public bool fncGetCCFormValues(CreditCard Card, LocalSettings Settings, Functions objFunctions,
                                       IOrganizationService service, ITracingService tracingService)
        {
            try
            {
                //definitions
                bool isValid = true;

                //perform dirty check to determine what needs to be encrypted
                if (Settings.Entity.Contains("po_cardnumber"))
                {
                  Card.cardNum = fncGetDCValueForString("po_cardnumber", Settings.Entity);

                  fncLog("po_cardnumber retrieved from Form", Settings, tracingService);

                  //credit card has already been encrypted when cardnumber starts with LastFourOfCardNumber prefix
                  if (!Card.cardNum.StartsWith(CreditCard.LastFourOfCardNumber))
                  {
                    if (Settings.Entity.Contains("po_nameoncard"))
                    {
                      Card.nameOnCard = fncGetDCValueForString("po_nameoncard", Settings.Entity);
                      Settings.logReference = Card.nameOnCard;
                    }
                    else
                    {
                      fncLog("po_nameoncard not found on Entity", Settings, tracingService);
                      isValid = false;
                      return isValid;
                    }


                    if (Settings.Entity.Contains("po_cardexpmonth"))
                    {
                      int intcardexpmonthonset = fncGetDCValueForInt("po_cardexpmonth", Settings.Entity);
                      Card.expMonth = intcardexpmonthonset.ToString();
                      if (Convert.ToInt32(Card.expMonth) < 1 || Convert.ToInt32(Card.expMonth) > 12)
                      {
                        fncLog_Forced("Expiration Month must be between 1 and 12", Settings);
                        isValid = false;
                        return isValid;
                      }
                    }
                    else
                    {
                      fncLog("po_cardexpmonth not found on Entity", Settings, tracingService);
                      isValid = false;
                      return isValid;
                    }

                    if (Settings.Entity.Contains("po_cardexpyear"))
                    {
                      int intcardexpyearonset = fncGetDCValueForInt("po_cardexpyear", Settings.Entity);

                      Card.expYear = intcardexpyearonset.ToString();

                      string strCurrentFullYear = DateTime.Now.Year.ToString();
                      string strChkYear = Card.expYear.ToString();
                      if (strChkYear.Length <= 2)
                        strChkYear = strCurrentFullYear.Substring(0, 2) + strChkYear;
                      if (Convert.ToInt32(strCurrentFullYear) > Convert.ToInt32(strChkYear) ||
                          Convert.ToInt32(strChkYear) > DateTime.Now.AddYears(50).Year)
                      {
                        string strValidExp = "Expiration Year must be ";
                        strValidExp += "greater than: ";
                        strValidExp += DateTime.Now.Year.ToString() + " and less than " + DateTime.Now.AddYears(50).Year.ToString();
                        strValidExp += " in YYYY format";
                        fncLog_Forced(strValidExp, Settings);
                        isValid = false;
                        return isValid;
                      }
                    }
                    else
                    {
                      fncLog("po_cardexpyear not found on Entity", Settings, tracingService);
                      isValid = false;
                      return isValid;
                    }

                    int intGateway = Settings.Entity.GetAttributeValue<OptionSetValue>("po_gateway").Value;
                    fncLog("Cardcode: " + intGateway.ToString(), Settings , tracingService);

                    if (Settings.Entity.Contains("po_billingstreet"))
                      Card.address1 = fncGetDCValueForString("po_billingstreet", Settings.Entity);
                    else
                    {
                      Card.address1 = string.Empty;
                    }

                    if (Settings.Entity.Contains("po_billingpostalcode"))
                      Card.zip = fncGetDCValueForString("po_billingpostalcode", Settings.Entity);
                    else
                    {
                      Card.zip = string.Empty;
                    }

                    if (Settings.Entity.Contains("po_cardcvv"))
                      Card.ccv = fncGetDCValueForString("po_cardcvv", Settings.Entity);
                    else Card.ccv = string.Empty;

                    if (Settings.Entity.Contains("po_tokenisvalid"))
                      Card.isValidToken = Settings.Entity.GetAttributeValue<bool>("po_tokenisvalid");
                    else Card.isValidToken = false;

                    if (Settings.Entity.Contains("po_billingfirstname"))
                      Card.firstname = fncGetDCValueForString("po_billingfirstname", Settings.Entity);
                    else Card.firstname = string.Empty;

                    if (Settings.Entity.Contains("po_billinglastname"))
                      Card.lastName = fncGetDCValueForString("po_billinglastname", Settings.Entity);
                    else Card.lastName = string.Empty;


                    if (Settings.Entity.Contains("po_billingphone"))
                      Card.phoneNumber = fncGetDCValueForString("po_billingphone", Settings.Entity);
                    else Card.phoneNumber = string.Empty;

                    if (Settings.Entity.Contains("po_billingemail"))
                      Card.email = fncGetDCValueForString("po_billingemail", Settings.Entity);
                    else Card.email = string.Empty;


                    if (Settings.Entity.Contains("po_billingstreet2"))
                      Card.address2 = fncGetDCValueForString("po_billingstreet2", Settings.Entity);
                    else Card.address2 = string.Empty;

                    if (Settings.Entity.Contains("po_billingcity"))
                      Card.city = fncGetDCValueForString("po_billingcity", Settings.Entity);
                    else Card.city = string.Empty;

                    if (Settings.Entity.Contains("po_billingstate"))
                      Card.state = fncGetDCValueForString("po_billingstate", Settings.Entity);
                    else Card.state = string.Empty;

                    if (Settings.Entity.Contains("po_billingcountry"))
                      Card.country = fncGetDCValueForString("po_billingcountry", Settings.Entity);
                    else Card.country = string.Empty;
                  }
                  else
                  {
                    fncLog("Credit Card already encrypted - nothing to encrypt", Settings, tracingService);
                    isValid = false;
                    return isValid;
                  }
                }
                else
                {
                  fncLog("po_cardnumber not found on Entity", Settings, tracingService);
                  isValid = false;
                  return isValid;
                }
                fncLog("End fncGetMaskedFormValues", Settings , tracingService);
                return isValid;
            }
            catch (Exception ex)
            {
                objFunctions.fncEncryptionAborted(objFunctions.fncLog_Exception(ex, Settings), Settings.Entity);
                return false;
            }
        }

        /// <summary>
        /// Function to assemble querystring for http request to payment gateway
        /// </summary>
        /// <param name="strPostURL">the querystring being built</param>
        /// <param name="strPropertyName">name of the string parameter being added</param>
        /// <param name="strValue">value of the string parameter being added</param>
        /// <returns>Querystring with parameter and value added'</returns>
        public string fncAppendPostURL(string strPostURL, string strPropertyName, string strValue)
        {
            if (!string.IsNullOrWhiteSpace(strValue) && strValue != "0")
            {
              strPostURL = strPostURL + strPropertyName + strValue;
            }
            return strPostURL;
        }

        /// <summary>
        /// Parameterization of creating random 16 chararcter string - to be used as RGB for encryption
        /// </summary>
        /// <param name="Settings">Universal solution configurations</param>
        /// <returns>16 char string rgb</returns>
        public string fncBuildRGB(LocalSettings Settings)
        {
            string strLog = "";
            string strRGB = "";
              Entity entRGB = new Entity("po_systemlogconfiguration");
              entRGB["po_systemlogkey"] = "rgb";
              strRGB = RandomString(16, false).ToUpper();
              entRGB["po_systemlogvalue"] = strRGB.ToString();
              Settings.service.Create(entRGB);

            strLog = "RGB Created- ";

            fncLog_Forced(strLog, Settings);
          return strRGB;
        }
        #region credit card encrypt/decrypt utility functions
        #region non-utility
        /// <summary>
        /// Parameterization of creating random 32 charater string - to be used as KEY for encryption
        /// </summary>
        /// <param name="Settings">Universal solution configurations</param>
        /// <returns>32 char string key</returns>
        public string fncBuildKEY(LocalSettings Settings)
        {
          string strLog = "";
          string strKey = "";
          Entity entKey = new Entity("po_systemlogconfiguration");
          entKey["po_systemlogkey"] = "key";
          strKey = RandomString(32, false).ToUpper();
          entKey["po_systemlogvalue"] = strKey.ToString();
          Settings.service.Create(entKey);

          strLog = "Key Created- ";

          fncLog_Forced(strLog, Settings);
          return strKey;
        }
        #endregion

        /// <summary>
        /// Function to decrypt the encrypted data
        /// </summary>
        /// <param name="EncryptedText">The Encrypted string to be decrypted</param>
        /// <param name="strRGB">The rgb</param>
        /// <param name="strKey">The key</param>
        /// <returns>decrypted string</returns>
        public string fncDecryptString(string EncryptedText, string strRGB, string strKey)
        {

            byte[] value = Convert.FromBase64String(EncryptedText);
            MemoryStream ms = new MemoryStream();

            SymmetricAlgorithm _alg = SymmetricAlgorithm.Create();
            byte[] ivBytes = ASCIIEncoding.ASCII.GetBytes(strRGB);
            byte[] keyBytes = ASCIIEncoding.ASCII.GetBytes(strKey);
            CryptoStream cs = new CryptoStream(ms, _alg.CreateDecryptor(keyBytes, ivBytes), CryptoStreamMode.Write);

            cs.Write(value, 0, value.Length);

            cs.Close();

            return UTF8Encoding.UTF8.GetString(ms.ToArray());
        }

        /// <summary>
        /// Define Gateway by id from entity alias to Gateways
        /// </summary>
        /// <param name="Settings">Currently Staged Instance of the Object</param>
        public LocalSettings fncDefineGateway(LocalSettings Settings)
        {
                if (Settings.Entity.Contains("po_gateway"))
                {
                    OptionSetValue gateway = Settings.Entity.GetAttributeValue<OptionSetValue>("po_gateway");

                    switch (gateway.Value)
                    {
                        case (int)Gateways_CC.SelectGateway:
                            Settings.gatewayName = Gateways_CC.SelectGateway.ToString();
                            Settings.gatewayValue = (int)Gateways_CC.SelectGateway;
                            break;

                        case (int)Gateways_CC.Default:
                            Settings.gatewayName = Gateways_CC.Default.ToString();
                            Settings.gatewayValue = (int)Gateways_CC.Default;
                            break;

                        case (int)Gateways_CC.AuthorizeNet:
                            Settings.gatewayName = Gateways_CC.AuthorizeNet.ToString();
                            Settings.gatewayValue = (int)Gateways_CC.AuthorizeNet;
                            break;

                    case (int)Gateways_CC.Helcim:
                      Settings.gatewayName = Gateways_CC.Helcim.ToString();
                      Settings.gatewayValue = (int)Gateways_CC.Helcim;
                      break;

                    case (int)Gateways_CC.BeanStream:
                        Settings.gatewayName = Gateways_CC.BeanStream.ToString();
                        Settings.gatewayValue = (int)Gateways_CC.BeanStream;
                        break;

                        case (int)Gateways_CC.BrainTree:
                            Settings.gatewayName = Gateways_CC.BrainTree.ToString();
                            Settings.gatewayValue = (int)Gateways_CC.BrainTree;
                            break;

                    case (int)Gateways_CC.ePN:
                      Settings.gatewayName = Gateways_CC.ePN.ToString();
                      Settings.gatewayValue = (int)Gateways_CC.ePN;
                      break;

                  }
            }
            return Settings;
        }

        /// <summary>
        /// Called when an error occurs during encryption.  
        /// </summary>
        /// <param name="message">The captured Exception or Message</param>
        /// <param name="entity">the current instance of the Credit Card entity</param>
        public void fncEncryptionAborted(String message, Entity entity)
        {
            message = DateTime.Now.ToString() + " - " + message;

            if (message.Length > 250)
                message = message.Substring(0, 249);

            string cardNumber = string.Empty;

            if (entity.Contains("po_cardnumber"))
            {
                string strCardnumber = entity.GetAttributeValue<string>("po_cardnumber");
                cardNumber = CreditCard.LastFourOfCardNumber + strCardnumber.Substring(strCardnumber.Length - 4);

              if (strCardnumber == "XXXX") cardNumber = "Blocked";
            }
            else
            {
                cardNumber = "Key Not Found";
            }

            entity["po_cardnumber"] = cardNumber;
            entity["po_cardcvv"] = string.Empty;
            entity["po_tokenisvalid"] = false;
            entity["po_reviewlog"] = message;
        }

        /// <summary>
        /// Function to encrypt the string
        /// </summary>
        /// <param name="ClearText">text to be encrypted</param>
        /// <param name="strRGB">the rgb</param>
        /// <param name="strKey">they key</param>
        /// <returns>encrypted text</returns>
        public string fncEncryptString(string ClearText, string strRGB, string strKey)
        {
            byte[] value = UTF8Encoding.UTF8.GetBytes(ClearText);
            SymmetricAlgorithm _alg = SymmetricAlgorithm.Create();

            MemoryStream ms = new MemoryStream();

            byte[] ivBytes = ASCIIEncoding.ASCII.GetBytes(strRGB);
            byte[] keyBytes = ASCIIEncoding.ASCII.GetBytes(strKey);
            CryptoStream cs = new CryptoStream(ms, _alg.CreateEncryptor(keyBytes, ivBytes), CryptoStreamMode.Write);
            cs.Write(value, 0, value.Length);
            cs.Close();
            //returns encrypted text in base 64 format
            return System.Convert.ToBase64String(ms.ToArray());
        }
        #endregion

    //method to get value of contextual execution system settings
        public string fncGetParameter(string strParameter, LocalSettings Settings, ITracingService tracingService)
        {
          string strValue = "";
          strParameter = strParameter.ToLower();

          QueryByAttribute querySysParameters = new QueryByAttribute("po_systemlogconfiguration");
          querySysParameters.ColumnSet = new ColumnSet(new string[] { "po_systemlogkey", "po_systemlogvalue" });
          querySysParameters.Attributes.AddRange(new string[] { "po_systemlogkey" });
          querySysParameters.Values.AddRange(new object[] { strParameter.ToString() });

          EntityCollection entsSysParameters = Settings.service.RetrieveMultiple(querySysParameters);

          if (entsSysParameters.Entities.Count() == 0)
          {
            strValue = StringHandling.notFoundVal;
            fncLog("Debug - No Result Found for Parameter Name - " + strParameter, Settings, tracingService);
          }
          else if (entsSysParameters.Entities.Count() > 1)
          {
            strValue = "Duplicate Parameters Detected";
            fncLog("Debug - Duplicate Parameters Detected For Parameter - " + strParameter, Settings, tracingService);
          }
          else
            strValue = entsSysParameters.Entities[0].Attributes["po_systemlogvalue"].ToString();

          return strValue;
        }

        /// <summary>
        /// Used to fail Encryption silently without throwing exceptions
        /// </summary>
        /// <param name="message">The error being thrown</param>
        /// <param name="service">The organizational service</param>
        /// <param name="tracingService">The contextual trace instance</param>
        public void fncFailMessage(String message, LocalSettings Settings, IOrganizationService service, ITracingService tracingService)
        {

            Settings.Entity["po_reviewlog"] = message;
            fncLog("Used To Intentionally fail Encryption Silently - " + message, Settings, tracingService);
        }

        /// <summary>
        /// Creates a random string of upper case letters
        /// </summary>
        /// <param name="size">number of characters</param>
        /// <param name="lowerCase">whether the result is returned in lower case</param>
        /// <returns>the random string</returns>
        private string RandomString(int size, bool lowerCase)
        {
            StringBuilder builder = new StringBuilder();
            char ch;
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                byte[] buffer = new byte[4];
                for (int i = 0; i < size; i++)
                {
                    rng.GetBytes(buffer);
                    double sample = BitConverter.ToUInt32(buffer, 0) / ((double)uint.MaxValue + 1d);
                    ch = Convert.ToChar(Convert.ToInt32(Math.Floor(26 * sample + 65)));
                    builder.Append(ch);
                }
            }
            if (lowerCase)
                return builder.ToString().ToLower();
            else return builder.ToString();
        }

        /// <summary>
        /// Reads a trimmed string attribute from the entity
        /// </summary>
        /// <param name="strAttribute">the attribute name</param>
        /// <param name="entity">the entity holding the attribute</param>
        /// <returns>the trimmed value or an empty string</returns>
        private string fncGetDCValueForString(string strAttribute, Entity entity)
        {
            string strValue = string.Empty;
            try
            {
                strValue = entity.GetAttributeValue<string>(strAttribute);
                if (string.IsNullOrWhiteSpace(strValue))
                    strValue = string.Empty;
                else strValue = strValue.Trim();
            }
            catch
            {
            }
            return strValue;
        }

        /// <summary>
        /// Reads an integer attribute from the entity
        /// </summary>
        /// <param name="strAttribute">the attribute name</param>
        /// <param name="entity">the entity holding the attribute</param>
        /// <returns>the value or int.MinValue when not available</returns>
        private int fncGetDCValueForInt(string strAttribute, Entity entity)
        {
            int intValue = int.MinValue;
            try
            {
                if (entity.Contains(strAttribute))
                    intValue = entity.GetAttributeValue<int>(strAttribute);
            }
            catch
            {
            }
            return intValue;
        }

        #region Comparison Functions
        /// <summary>
        /// Wrapper function for logging  'debug' system settings log message - conditioned on the global 'debug' flag in solution which is used here
        /// </summary>
        /// <param name="message"></param>
        /// <param name="Settings"></param>
        /// <param name="tracingService"></param>
        public void fncLog(String message, LocalSettings Settings, ITracingService tracingService)
        {
          Log(message, Settings.debug, Settings.logReference, Settings.logList, Settings.service, tracingService);
        }

        /// <summary>
        /// Function for logging run-time 'debug' system settings log message - conditioned on the global 'debug' flag in solution
        /// </summary>
        /// <param name="strLog">the log message</param>
        /// <param name="debug">whether or not debugging is being carried out</param>
        /// <param name="logReference">the contextual jog reference</param>
        /// <param name="logList">the list of logs</param>
        /// <param name="service">the organization service</param>
        /// <param name="tracingService">the contextual tracing service</param>
        public void Log(String strLog, bool debug, String logReference, EntityCollection logList, IOrganizationService service, ITracingService tracingService)
        {
          if (!debug)
          {
            return;
          }
          else
          {
            if (strLog.Length > 450)
              strLog = strLog.Substring(0, 449);

            string strLogReference = String.Empty;
            if (!string.IsNullOrWhiteSpace(logReference))
              strLogReference = logReference.ToString();

            Entity entLog = new Entity("po_logging");
            entLog["po_jobreference"] = strLogReference;
            entLog["po_logvalue"] = strLog;
            logList.Entities.Add(entLog);
          }
        }

        /// <summary>
        /// Wrapper function for Logging guaranteed log message
        /// </summary>
        /// <param name="message">the log message</param>
        /// <param name="Settings">the contextual solution settings</param>
        public void fncLog_Forced(string message, LocalSettings Settings)
        {
          Log_Forced(message, Settings.logReference, Settings.logList, Settings.service);
        }

        /// <summary>
        /// Function for logging a guaranteed log message to log list
        /// </summary>
        /// <param name="message">the log message</param>
        /// <param name="logReference">the contextual reference</param>
        /// <param name="logList">the contextual log</param>
        /// <param name="service">the contextual organization service</param>
        public void Log_Forced(string message, string logReference, EntityCollection logList,
                               IOrganizationService service)
        {
          string strLogReference = string.Empty;

          if (message.Length > 450)
            message = message.Substring(0, 449);

          if (!string.IsNullOrWhiteSpace(logReference))
            strLogReference = logReference.ToString();

          Entity entLog = new Entity("po_logging");
          entLog["po_jobreference"] = strLogReference;
          entLog["po_logvalue"] = message;
          logList.Entities.Add(entLog);
        }

        /// <summary>
        /// Wrapper Log to log data about exception - into designated 'debug' jog log
        /// </summary>
        /// <param name="ex">the contextual exception object</param>
        /// <param name="Settings">the contextual solution settings</param>
        /// <returns></returns>
        public string fncLog_Exception(Exception ex, LocalSettings Settings)
        {
          return Log_Exception(ex, Settings.logReference, Settings.test, Settings.logList, Settings.service);
        }

        /// <summary>
        /// Function for logging about exception - to be used during debuggin - and optionally sent to logs table if debug flag is up - logging to be aggregated afterwards
        /// </summary>
        /// <param name="ex">exception object</param>
        /// <param name="logReference">the contextual reference</param>
        /// <param name="test">the test quartile - if applicable</param>
        /// <param name="logList">the contextual log</param>
        /// <param name="service">the contextual organization ervice</param>
        /// <returns></returns>
        public string Log_Exception(Exception ex, string logReference, int? test, EntityCollection logList,
                                    IOrganizationService service)
        {
          try
          {
            string strSource = ex.Source.ToString();
            string strMessage = ex.Message.ToString();
            string strExceptionType = ex.GetType().ToString();
            string strLogEntry = string.Empty;
            string strReturn = string.Empty;

            strReturn = "An error has occurred, please check pt_Log table.";
            strReturn += "  This is the information about the page - with testgroup.";
            strReturn += "  Click On New Quote";
            strReturn += "<br/>";
            strReturn += "<br/>Method Name: " + strExceptionType;

            string strStackTraceMethod = string.Empty;

            if (test != null)
            {
              strLogEntry = "test" + test + "-";
            }
            else strLogEntry = "home" + "-";
            strLogEntry += "<br/>";
            strLogEntry += "<br/>Method Name: " + strExceptionType + "<br/>";
            strLogEntry += "<br/>Base Exception: " + strSource + "<br/>";
            strLogEntry += "<br/>StackTrace Method: " + strStackTraceMethod + "<br/>";
            strLogEntry += "<br/>Stack Trace: " + strMessage;
            Log_Forced(strLogEntry, logReference, logList, service);
            return strReturn;
          }
          catch (Exception exc)
          {
            MethodBase method = exc.GetBaseException().TargetSite;
            string strErrorLog = "<b>Error has occurred:</b>";
            strErrorLog = strErrorLog + "<br/><b>Method Name:</b> " + exc.GetType().ToString();
            strErrorLog = strErrorLog + "<br/><b>In Module:</b> " + exc.Source.ToString();
            strErrorLog = strErrorLog + "<br/><b>Base Exception -</b> " + exc.Message.ToString();
            Log_Forced(strErrorLog, logReference, logList, service);

            return "Generic Divert";
          }
        }

        /// <summary>
        /// Method to send logs
        /// </summary>
        /// <param name="Settings">the contextual solution settings</param>
        public void sendLogs(LocalSettings Settings)
        {
            foreach (Entity entLog in Settings.logList.Entities)
            {
                Settings.service.Create(entLog);
            }
        }


        #endregion
    }
}
