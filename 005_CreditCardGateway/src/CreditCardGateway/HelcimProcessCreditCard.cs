/*
 * Sends a card payment request over HTTP and writes the outcome back onto the record held in
 * settings.Entity. ProcessPayment drives the sequence: it checks the gateway name, then calls
 * LoadGatewaySettings for the account ID and gateway token, BuildPostString for the request body,
 * MaskSensitiveData for log-safe copies, SendRequest for the HTTP call, ParseResponse for the
 * reply, and UpdatePaymentRecord to write the result. The settings and creditCard objects are
 * shared state that the helpers change along the way, for example abortPlugin, postString,
 * cardStatus, transactionID and CRMOrderNumber. Most helpers catch their own exceptions, log them,
 * and return null, an empty string or an abort flag, and ProcessPayment stops when it sees one of
 * these.
 */
using System;
using System.Collections.Generic;

namespace CreditCardGateway {
    /// <summary>
    /// ProcessPayment is the only public method; every other method here has default (private)
    /// access.
    /// </summary>
    class HelcimProcessCreditCard : TelriNia.Xrm.PowerCharge.Plugins.po_ProcessCC
    {
        /// <summary>
        /// One shared instance serves two callers: MaskSensitiveData uses it to mask credentials,
        /// and ProcessPayment uses it to mask the transaction ID in the final log text.
        /// </summary>
        TelriNia.PowerCharge.ProcessCreditCard.Functions.StringHandling stringHandling = new TelriNia.PowerCharge.ProcessCreditCard.Functions.StringHandling();

        public HelcimProcessCreditCard()
        {
        }

        /// <summary>
        /// Returns nothing. The result shows up only as changes to settings.Entity and creditCard,
        /// and every failure ends in a log entry followed by a plain return.
        /// </summary>
        public void ProcessPayment(TelriNia.Xrm.PowerCharge.Plugins.LocalSettings settings, TelriNia.PowerCharge.EncryptCreditCard.Models.CreditCard creditCard, TelriNia.PowerCharge.ProcessCreditCard.Functions.Functions functions, Microsoft.Xrm.Sdk.ITracingService tracingService)
        {
            tracingService.Trace(Messages2.GetString(44972));
            try
            {
                // Only the configured gateway name continues past this point; any other name exits
                // at once, before any setting is loaded or any request is sent.
                if (settings.gatewayName == Messages2.GetString(45069))
                {
                    functions.fncLog(Messages2.GetString(45082), settings, tracingService);
                    tracingService.Trace(Messages2.GetString(45232));
                }
                else
                {
                    // This exit uses the forced log call. So do the exits below that happen after
                    // the request is sent. The exits for abort, empty post string and failed
                    // masking return without logging here.
                    functions.fncLog_Forced(Messages2.GetString(45347), settings, tracingService);
                    tracingService.Trace(Messages2.GetString(45456));
                    return;
                }
                bool responseFlag = false;
                string maskedText = "";
                string postString = "";
                string response = "";
                string logText = "";
                string responseStatus = "";
                tracingService.Trace(Messages2.GetString(45517));
                // The returned settings replace the local ones. abortPlugin comes back true when
                // the account ID or token is missing or when loading throws.
                settings = LoadGatewaySettings(settings, functions, tracingService);
                if (settings.abortPlugin)
                    return;
                functions.fncLog(Messages2.GetString(45558), settings, tracingService);
                tracingService.Trace(Messages2.GetString(45639));
                functions.fncLog(Messages2.GetString(45678), settings, tracingService);
                // An empty or null result covers three cases: a failed return-order lookup (null),
                // a line-item total that does not match the card total (empty), and an exception
                // (empty). IsNullOrWhiteSpace catches all of them.
                postString = BuildPostString(postString, settings, creditCard, functions, tracingService);
                if (string.IsNullOrWhiteSpace(postString))
                    return;
                // The unmasked body is stored on the card object. Only the masked copy is meant
                // for logs.
                creditCard.postString = postString;
                // Here the masked copy only serves as a check, because it is overwritten with the
                // masked response a few lines later. An empty result means masking threw, for
                // example on a null token.
                maskedText = MaskSensitiveData(postString, settings, creditCard, functions, tracingService);
                if (string.IsNullOrWhiteSpace(maskedText))
                    return;
                functions.fncLog(Messages2.GetString(45759), settings, tracingService);
                // The request goes out with the raw postString, not the masked text.
                response = SendRequest(postString, functions, settings, tracingService);
                // The response is masked before the empty check. An empty response also gives
                // empty masked text, so the forced log line then carries only its fixed message.
                maskedText = MaskSensitiveData(response, settings, creditCard, functions, tracingService);
                if (string.IsNullOrWhiteSpace(response))
                {
                    functions.fncLog_Forced(Messages2.GetString(45838) + maskedText, settings, tracingService);
                    return;
                }
                else
                {
                    functions.fncLog(Messages2.GetString(45976) + maskedText, settings, tracingService);
                }
                tracingService.Trace(Messages2.GetString(46075));
                // cardStatus keeps the full raw response. UpdatePaymentRecord later searches it
                // for a marker to choose between its two status code values.
                creditCard.cardStatus = response;
                tracingService.Trace(Messages2.GetString(46176));
                // Once the response is known to be non-empty, masked text can only be empty here
                // if MaskSensitiveData threw.
                if (string.IsNullOrWhiteSpace(maskedText))
                {
                    functions.fncLog_Forced(Messages2.GetString(46245) + maskedText, settings, tracingService);
                    return;
                }
                logText = maskedText;
                // ParseResponse reads the raw response, not the masked one, and sets
                // creditCard.transactionID. That is why masking the transaction ID out of logText
                // must come after this call.
                responseStatus = ParseResponse(maskedText, response, responseFlag, creditCard, functions, settings, tracingService);
                // Duplicates are removed before the transaction ID is masked. The masking then
                // works on the shorter, de-duplicated text.
                logText = RemoveDuplicateParameters(logText);
                logText = stringHandling.MaskData(creditCard.transactionID, logText, true, false);
                // An empty status means the response could not be split into the expected
                // key/value pairs or lacked a required key. In that case nothing is written to the
                // entity.
                if (string.IsNullOrWhiteSpace(responseStatus))
                {
                    functions.fncLog_Forced(Messages2.GetString(46383) + maskedText, settings, tracingService);
                    return;
                }
                tracingService.Trace(Messages2.GetString(46523));
                tracingService.Trace(Messages2.GetString(46574));
                functions.fncLog(Messages2.GetString(46625) + logText, settings, tracingService);
                // Reached only after every earlier check has passed, and it receives the status
                // string from ParseResponse.
                UpdatePaymentRecord(settings, creditCard, functions, maskedText, responseStatus, tracingService);
            }
            catch (Exception ex)
            {
                // Exceptions thrown directly in this method, outside the helpers' own handlers,
                // end here. They are logged and leave the entity unchanged.
                tracingService.Trace(Messages2.GetString(46722));
                functions.fncLog_Exception(ex, settings, functions, tracingService);
                return;
            }
            tracingService.Trace(Messages2.GetString(46757));
        }

        /// <summary>
        /// The postString parameter is an accumulator that starts as an empty string. The method
        /// returns the full body on success, null when the return-order lookup fails, and an empty
        /// string on a total mismatch or an exception.
        /// </summary>
        string BuildPostString(string postString, TelriNia.Xrm.PowerCharge.Plugins.LocalSettings settings, TelriNia.PowerCharge.EncryptCreditCard.Models.CreditCard creditCard, TelriNia.PowerCharge.ProcessCreditCard.Functions.Functions functions, Microsoft.Xrm.Sdk.ITracingService tracingService)
        {
            tracingService.Trace(Messages2.GetString(46800));
            try
            {
                // Each append call returns a new string, so the order of these calls sets the
                // order of parameters in the body.
                postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(46887), settings.AccountID);
                postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(46910), settings.GatewayToken);
                postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(46925), settings.CRMOrderNumber);
                // Convert.ToDecimal throws on a total that is not numeric. The exception lands in
                // the catch below and the method returns an empty string.
                postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(46944), string.Format(Messages2.GetString(46961), Convert.ToDecimal(creditCard.total)));
                decimal lineItemTotal;
                if (settings.IsReturn)
                {
                    // In the return branch, the order to return must be found first. If it is not
                    // found, the transaction is failed and null is returned, which makes
                    // ProcessPayment stop.
                    var returnSettings = functions.fncGetOrderToReturn(settings, functions, tracingService);
                    if (returnSettings == null)
                    {
                        var _reason = Messages2.GetString(46974);
                        functions.fncFailThisTransaction(_reason, settings, functions, tracingService);
                        return null;
                    }
                    // This replaces only this method's local settings. All later attribute reads
                    // in this method use returnSettings, while the caller keeps its own reference.
                    settings = returnSettings;
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(47216), Messages2.GetString(47229));
                }
                else
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(47216), Messages2.GetString(47242));
                }
                // Starts the running total at zero. Only a few Money attributes below add to it.
                lineItemTotal = new decimal();
                postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(47259), creditCard.token);
                postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(47282), creditCard.f4l4);
                postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(47303), Messages2.GetString(2624));
                postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(47332), string.Empty);
                postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(47343), creditCard.firstname + Messages2.GetString(31371) + creditCard.lastName);
                // Each optional attribute follows the same pattern. If the entity holds it, its
                // value is sent; otherwise the same parameter name is sent with an empty value, so
                // the set of parameter names stays fixed.
                if (settings.Entity.Contains(Messages2.GetString(47376)))
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(47403), creditCard.nameOnCard.ToString());
                }
                else
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(47403), string.Empty);
                }
                if (settings.Entity.Contains(Messages2.GetString(47430)))
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(47457), settings.Entity.Attributes[Messages2.GetString(47430)].ToString());
                }
                else
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(47457), string.Empty);
                }
                if (settings.Entity.Contains(Messages2.GetString(47486)))
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(47517), settings.Entity.Attributes[Messages2.GetString(47486)].ToString());
                }
                else
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(47517), string.Empty);
                }
                if (settings.Entity.Contains(Messages2.GetString(47552)))
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(47579), settings.Entity.Attributes[Messages2.GetString(47552)].ToString());
                }
                else
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(47579), string.Empty);
                }
                if (settings.Entity.Contains(Messages2.GetString(47608)))
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(47653), settings.Entity.Attributes[Messages2.GetString(47690)].ToString());
                }
                else
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(47653), string.Empty);
                }
                if (settings.Entity.Contains(Messages2.GetString(47735)))
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(47760), settings.Entity.Attributes[Messages2.GetString(47735)].ToString());
                }
                else
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(47760), string.Empty);
                }
                if (settings.Entity.Contains(Messages2.GetString(47801)))
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(47834), settings.Entity.Attributes[Messages2.GetString(47801)].ToString());
                }
                else
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(47834), string.Empty);
                }
                if (settings.Entity.Contains(Messages2.GetString(47869)))
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(47910), settings.Entity.Attributes[Messages2.GetString(47869)].ToString());
                }
                else
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(47910), string.Empty);
                }
                postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(47953), string.Empty);
                if (settings.Entity.Contains(Messages2.GetString(47998)))
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(46925), settings.Entity.Attributes[Messages2.GetString(47998)].ToString());
                }
                else
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(46925), string.Empty);
                }
                if (settings.Entity.Contains(Messages2.GetString(48019)))
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(48046), settings.Entity.Attributes[Messages2.GetString(48019)].ToString());
                }
                else
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(48046), string.Empty);
                }
                if (settings.Entity.Contains(Messages2.GetString(48071)))
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(48094), settings.Entity.Attributes[Messages2.GetString(48071)].ToString());
                }
                else
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(48094), string.Empty);
                }
                if (settings.Entity.Contains(Messages2.GetString(48115)))
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(48136), settings.Entity.Attributes[Messages2.GetString(48115)].ToString());
                }
                else
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(48136), string.Empty);
                }
                if (settings.Entity.Contains(Messages2.GetString(48155)))
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(48194), settings.Entity.Attributes[Messages2.GetString(48155)].ToString());
                }
                else
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(48194), string.Empty);
                }
                if (settings.Entity.Contains(Messages2.GetString(48231)))
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(48264), settings.Entity.Attributes[Messages2.GetString(48231)].ToString());
                }
                else
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(48264), string.Empty);
                }
                if (settings.Entity.Contains(Messages2.GetString(48295)))
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(48322), settings.Entity.Attributes[Messages2.GetString(48295)].ToString());
                }
                else
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(48322), string.Empty);
                }
                if (settings.Entity.Contains(Messages2.GetString(48347)))
                {
                    // The cast assumes the attribute holds a Money value. Any other type throws
                    // InvalidCastException, the catch returns an empty string, and no request is
                    // sent.
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(48374), ((Microsoft.Xrm.Sdk.Money)settings.Entity.Attributes[Messages2.GetString(48347)]).Value.ToString());
                    // Four Money attributes add to lineItemTotal: this one and the three that
                    // follow the non-summed one below.
                    lineItemTotal += ((Microsoft.Xrm.Sdk.Money)settings.Entity.Attributes[Messages2.GetString(48347)]).Value;
                }
                else
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(48374), string.Empty);
                }
                if (settings.Entity.Contains(Messages2.GetString(48399)))
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(48420), settings.Entity.Attributes[Messages2.GetString(48399)].ToString());
                }
                else
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(48420), string.Empty);
                }
                if (settings.Entity.Contains(Messages2.GetString(48439)))
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(48478), settings.Entity.Attributes[Messages2.GetString(48439)].ToString());
                }
                else
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(48478), string.Empty);
                }
                if (settings.Entity.Contains(Messages2.GetString(48515)))
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(48548), settings.Entity.Attributes[Messages2.GetString(48515)].ToString());
                }
                else
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(48548), string.Empty);
                }
                if (settings.Entity.Contains(Messages2.GetString(48579)))
                {
                    // This Money value is sent but not added to lineItemTotal, so it plays no part
                    // in the total check.
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(48606), ((Microsoft.Xrm.Sdk.Money)settings.Entity.Attributes[Messages2.GetString(48579)]).Value.ToString());
                }
                else
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(48606), string.Empty);
                }
                if (settings.Entity.Contains(Messages2.GetString(48631)))
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(48658), ((Microsoft.Xrm.Sdk.Money)settings.Entity.Attributes[Messages2.GetString(48631)]).Value.ToString());
                    lineItemTotal += ((Microsoft.Xrm.Sdk.Money)settings.Entity.Attributes[Messages2.GetString(48631)]).Value;
                }
                else
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(48658), string.Empty);
                }
                if (settings.Entity.Contains(Messages2.GetString(48683)))
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(48708), ((Microsoft.Xrm.Sdk.Money)settings.Entity.Attributes[Messages2.GetString(48683)]).Value.ToString());
                    lineItemTotal += ((Microsoft.Xrm.Sdk.Money)settings.Entity.Attributes[Messages2.GetString(48683)]).Value;
                }
                else
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(48708), string.Empty);
                }
                if (settings.Entity.Contains(Messages2.GetString(48731)))
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(48766), ((Microsoft.Xrm.Sdk.Money)settings.Entity.Attributes[Messages2.GetString(48731)]).Value.ToString());
                    lineItemTotal += ((Microsoft.Xrm.Sdk.Money)settings.Entity.Attributes[Messages2.GetString(48731)]).Value;
                }
                else
                {
                    postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(48766), string.Empty);
                }
                // The address and phone fields come from the card object, not from the entity, and
                // are appended without any presence check.
                postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(48799), creditCard.address1);
                postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(48832), creditCard.city);
                postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(48859), creditCard.state);
                postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(48894), creditCard.zip);
                postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(48933), creditCard.country);
                postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(48966), creditCard.phoneNumber);
                postString = functions.fncAppendPostURL_Helcim(postString, Messages2.GetString(49007), string.Empty);
                // The check only runs when at least one summed amount is present. The comparison
                // is done on decimal values, so 10.50 and "10.5" count as equal.
                if (lineItemTotal > decimal.Zero)
                {
                    // Example: summed attributes of 7.50 and 2.50 give 10.00. A card total of "10"
                    // passes, while a total of "12" fails and aborts the payment.
                    if (lineItemTotal != Convert.ToDecimal(creditCard.total))
                    {
                        // On a mismatch a status is written to the entity without any request
                        // being sent. The empty return makes ProcessPayment stop without logging
                        // anything.
                        UpdatePaymentRecord(settings, creditCard, functions, string.Empty, Messages2.GetString(49050), tracingService);
                        return string.Empty;
                    }
                }
                tracingService.Trace(Messages2.GetString(32284));
                return postString;
            }
            catch (Exception ex)
            {
                // Returning an empty string rather than a partial body ensures that a half-built
                // request is never sent.
                functions.fncLog_Exception(ex, settings, functions, tracingService);
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns one of two fixed status strings when the reply parses, or an empty string
        /// otherwise. Parsing is done on the raw response, and on success creditCard.transactionID
        /// and settings.CRMOrderNumber are updated.
        /// </summary>
        string ParseResponse(string maskedResponse, string response, bool responseFlag, TelriNia.PowerCharge.EncryptCreditCard.Models.CreditCard creditCard, TelriNia.PowerCharge.ProcessCreditCard.Functions.Functions functions, TelriNia.Xrm.PowerCharge.Plugins.LocalSettings settings, Microsoft.Xrm.Sdk.ITracingService tracingService)
        {
            tracingService.Trace(Messages2.GetString(49240));
            Dictionary<string, string> values = new Dictionary<string, string>();
            functions.fncLog(Messages2.GetString(49343), settings, tracingService);
            try
            {
                if (!string.IsNullOrEmpty(response))
                {
                    functions.fncLog(Messages2.GetString(49438), settings, tracingService);
                    // One substring is removed and another is replaced with the same separator
                    // string that RemoveDuplicateParameters puts before each part. Then the text
                    // is split on '&'.
                    string cleaned = response.Replace(Messages2.GetString(49531), string.Empty).Replace(Messages2.GetString(49534), Messages2.GetString(816));
                    if (!string.IsNullOrEmpty(cleaned) && cleaned.Length >= 1)
                    {
                        // The last character is dropped whatever it is. An input of length one
                        // becomes empty and then yields no pairs.
                        cleaned = cleaned.Remove(cleaned.Length - 1);
                        string[] pairs = cleaned.Split('&');
                        foreach (string pair in pairs)
                        {
                            // Only the text before the first and second '=' is kept. For example,
                            // "k=a=b" stores key k with value a, and a pair with no '=' is
                            // skipped.
                            string[] parts = pair.Split('=');
                            if (parts.Length > 1)
                                values.Add(parts[0], parts[1]);
                        }
                        functions.fncLog(Messages2.GetString(49537), settings, tracingService);
                        // All five keys must be present. A missing one throws
                        // KeyNotFoundException, which gives an empty status, and ProcessPayment
                        // then writes nothing to the entity.
                        string resultCode = values[Messages2.GetString(49624)];
                        string transactionId = values[Messages2.GetString(49641)];
                        string responseMessage = values[Messages2.GetString(49668)];
                        string orderNumber = values[Messages2.GetString(49699)];
                        string authCode = values[Messages2.GetString(49714)];
                        string result;
                        // The comparison is exact and case-sensitive. Any other result code,
                        // including one with different casing or surrounding spaces, takes the
                        // second branch.
                        if (resultCode == Messages2.GetString(2615))
                        {
                            functions.fncLog(Messages2.GetString(49737), settings, tracingService);
                            result = Messages2.GetString(49824);
                        }
                        else
                        {
                            functions.fncLog(Messages2.GetString(49869) + values[Messages2.GetString(49668)], settings, tracingService);
                            result = Messages2.GetString(49956);
                        }
                        // The transaction ID and order number are stored for both outcomes, not
                        // only for the first one.
                        creditCard.transactionID = transactionId;
                        settings.CRMOrderNumber = orderNumber;
                        functions.fncLog(Messages2.GetString(50031), settings, tracingService);
                        tracingService.Trace(Messages2.GetString(50148));
                        return result;
                    }
                    else
                    {
                        functions.fncLog(Messages2.GetString(50275), settings, tracingService);
                        tracingService.Trace(Messages2.GetString(50390));
                        return string.Empty;
                    }
                }
                else
                {
                    functions.fncLog(Messages2.GetString(50275), settings, tracingService);
                    tracingService.Trace(Messages2.GetString(50390));
                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                functions.fncLog_Exception(ex, settings, functions, tracingService);
                return string.Empty;
            }
        }

        /// <summary>
        /// Writes into settings.Entity only; it makes no service call of its own. The status code
        /// value is chosen from the raw response held in creditCard.cardStatus.
        /// </summary>
        void UpdatePaymentRecord(TelriNia.Xrm.PowerCharge.Plugins.LocalSettings settings, TelriNia.PowerCharge.EncryptCreditCard.Models.CreditCard creditCard, TelriNia.PowerCharge.ProcessCreditCard.Functions.Functions functions, string maskedResponse, string status, Microsoft.Xrm.Sdk.ITracingService tracingService)
        {
            tracingService.Trace(Messages2.GetString(50497));
            try
            {
                functions.fncLog(Messages2.GetString(50598), settings, tracingService);
                DateTime now = DateTime.Now;
                // The marker search is case-sensitive. A null cardStatus throws here, the
                // exception is logged, and no fields are written.
                if (creditCard.cardStatus.Contains(Messages2.GetString(50685)))
                {
                    settings.objStatusCode.Value = 936710000;
                }
                else
                    settings.objStatusCode.Value = 936710001;
                // The return order number is written only for returns. For other payments the
                // entity keeps whatever value it already had.
                if (settings.IsReturn)
                    settings.Entity[Messages2.GetString(9154)] = settings.returnOrderNum.ToString();
                settings.Entity[Messages2.GetString(9193)] = status.ToString();
                settings.Entity[Messages2.GetString(11309)] = creditCard.transactionID;
                settings.Entity[Messages2.GetString(9234)] = settings.CRMOrderNumber;
                // Both date fields get the same local-time value because they share one
                // DateTime.Now reading.
                settings.Entity[Messages2.GetString(9263)] = now;
                settings.Entity[Messages2.GetString(9300)] = now;
                settings.Entity[Messages2.GetString(9319)] = settings.objStateCode;
                settings.Entity[Messages2.GetString(9338)] = settings.objStatusCode;
            }
            catch (Exception ex)
            {
                functions.fncLog_Exception(ex, settings, functions, tracingService);
                return;
            }
            tracingService.Trace(Messages2.GetString(33325));
        }

        /// <summary>
        /// Reads both credentials into settings and sets abortPlugin when either is empty or when
        /// reading throws. This method never resets the flag to false.
        /// </summary>
        TelriNia.Xrm.PowerCharge.Plugins.LocalSettings LoadGatewaySettings(TelriNia.Xrm.PowerCharge.Plugins.LocalSettings settings, TelriNia.PowerCharge.ProcessCreditCard.Functions.Functions functions, Microsoft.Xrm.Sdk.ITracingService tracingService)
        {
            tracingService.Trace(Messages2.GetString(50706));
            try
            {
                settings.AccountID = functions.fncGetParameter(Messages2.GetString(22634), settings, tracingService);
                settings.GatewayToken = functions.fncGetParameter(Messages2.GetString(50809), settings, tracingService);
                // The two checks are independent, so when both values are missing both
                // configuration errors are reported.
                if (string.IsNullOrEmpty(settings.AccountID))
                {
                    settings.abortPlugin = true;
                    ConfigurationError(Messages2.GetString(45069), Messages2.GetString(22634), settings.AccountID, settings, functions, tracingService);
                }
                if (string.IsNullOrEmpty(settings.GatewayToken))
                {
                    settings.abortPlugin = true;
                    ConfigurationError(Messages2.GetString(45069), Messages2.GetString(50850), settings.GatewayToken, settings, functions, tracingService);
                }
                tracingService.Trace(Messages2.GetString(50889));
                return settings;
            }
            catch (Exception ex)
            {
                functions.fncLog_Exception(ex, settings, functions, tracingService);
                settings.abortPlugin = true;
                return settings;
            }
        }

        /// <summary>
        /// Returns the first entry that contains searchText as a substring, or an empty string when
        /// none matches. An empty searchText matches the first entry, and a null entry throws.
        /// </summary>
        string FindMatchingEntry(string searchText, string[] entries)
        {
            string result = "";
            foreach (string entry in entries)
            {
                if (entry.Contains(searchText))
                {
                    return entry;
                }
            }
            return result;
        }

        /// <summary>
        /// Masks the card token, account ID and gateway token wherever they appear in the text. It
        /// returns an empty string if anything throws, and callers treat that as a reason to stop.
        /// </summary>
        string MaskSensitiveData(string text, TelriNia.Xrm.PowerCharge.Plugins.LocalSettings settings, TelriNia.PowerCharge.EncryptCreditCard.Models.CreditCard creditCard, TelriNia.PowerCharge.ProcessCreditCard.Functions.Functions functions, Microsoft.Xrm.Sdk.ITracingService tracingService)
        {
            functions.fncLog(Messages2.GetString(50940), settings, tracingService);
            tracingService.Trace(Messages2.GetString(51029));
            try
            {
                string masked = text;
                // string.Contains throws on a null argument. A null token or credential therefore
                // ends in the catch and returns an empty result.
                if (masked.Contains(creditCard.token))
                {
                    masked = stringHandling.MaskData(creditCard.token, masked, true, true);
                }
                if (masked.Contains(settings.AccountID))
                    masked = stringHandling.MaskData(settings.AccountID, masked, true, true);
                if (masked.Contains(settings.GatewayToken))
                    masked = stringHandling.MaskData(settings.GatewayToken, masked, true, true);
                tracingService.Trace(Messages2.GetString(34147));
                return masked;
            }
            catch (Exception ex)
            {
                functions.fncLog_Exception(ex, settings, functions, tracingService);
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the response body as text, or an empty string on any failure. The test or live
        /// choice is read from a parameter each time the method is called.
        /// </summary>
        string SendRequest(string postString, TelriNia.PowerCharge.ProcessCreditCard.Functions.Functions functions, TelriNia.Xrm.PowerCharge.Plugins.LocalSettings settings, Microsoft.Xrm.Sdk.ITracingService tracingService)
        {
            tracingService.Trace(Messages2.GetString(51126));
            try
            {
                string responseText = "";
                string url = string.Empty;
                string testFlag = string.Empty;
                string mode = functions.fncGetParameter(Messages2.GetString(51211), settings, tracingService);
                // ToLower makes the mode match case-insensitive. A null parameter value throws
                // here and the method returns an empty string.
                if (mode.ToLower() == Messages2.GetString(40015))
                {
                    testFlag = Messages2.GetString(2615);
                    postString = postString + Messages2.GetString(51234) + testFlag;
                    url = Messages2.GetString(51247);
                }
                else if (mode.ToLower() == Messages2.GetString(39848))
                {
                    testFlag = Messages2.GetString(2618);
                    postString = postString + Messages2.GetString(51234) + testFlag;
                    url = Messages2.GetString(51308);
                }
                // When the mode matched neither value, url is still empty. WebRequest.Create then
                // throws, and the method returns an empty string without sending anything.
                System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                // This sets the protocol for the whole process, not just this request, and it must
                // run before the request stream is opened.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                request.Method = Messages2.GetString(37);
                request.ContentType = Messages2.GetString(46);
                // The timeout is 180000 ms, which is three minutes.
                request.Timeout = 180000;
                request.KeepAlive = false;
                using (System.IO.Stream requestStream = request.GetRequestStream())
                {
                    // The body is encoded as ASCII, so any non-ASCII character, such as an
                    // accented name, is sent as '?'.
                    byte[] bytes = System.Text.Encoding.ASCII.GetBytes(postString);
                    requestStream.Write(bytes, 0, bytes.Length);
                    requestStream.Close();
                }

                // An error HTTP status makes GetResponse throw a WebException. It is caught below,
                // so the caller sees only an empty string.
                using (System.Net.WebResponse webResponse = request.GetResponse())
                {
                    System.IO.Stream responseStream = webResponse.GetResponseStream();
                    System.IO.StreamReader reader = new System.IO.StreamReader(responseStream, System.Text.Encoding.UTF8);
                    responseText = reader.ReadToEnd();
                }
                tracingService.Trace(Messages2.GetString(51361));
                return responseText;
            }
            catch (Exception ex)
            {
                functions.fncLog_Exception(ex, settings, functions, tracingService);
                return string.Empty;
            }
        }

        /// <summary>
        /// Splits the text on '&amp;' and keeps each part only if it is not already contained in
        /// the result. A separator string is put before every kept part, including the first, so
        /// the result starts with the separator.
        /// </summary>
        string RemoveDuplicateParameters(string text)
        {
            string result = string.Empty;
            string[] parts = text.Split('&');
            foreach (string part in parts)
            {
                // This is a substring test, not an exact match. Example: after "a=10" is kept, a
                // later "a=1" is skipped. An empty part is always skipped, because every string
                // contains the empty string.
                if (result.Contains(part))
                {
                    continue;
                }
                // Example: "x=1&y=2&x=1" becomes separator + "x=1" + separator + "y=2".
                result = result + Messages2.GetString(816) + part;
            }
            return result;
        }
    }
}
