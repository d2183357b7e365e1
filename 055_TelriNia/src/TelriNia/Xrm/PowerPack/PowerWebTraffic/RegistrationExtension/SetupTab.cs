/*
 * Handles a request string of the form action|data. Execute first strips any double quote that
 * follows a C or D, then splits the string in ValidateParams and hands both parts to Util.Execute.
 * It answers with this object's Success, Message and ResponseData as a JSON string. The three
 * properties read private fields that only Execute changes, so the response shows whatever that
 * one call set. Any exception, including a missing or unsplittable input, becomes a response
 * rather than being thrown.
 */
#region Using Directives

using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.Common;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;

#endregion

namespace TelriNia.Xrm.PowerPack.PowerWebTraffic.RegistrationExtension
{
    /// <summary>
    /// One row of the list that Util.Execute returns and ResponseData carries.
    /// </summary>
    [DataContract]
    public class DomainRow
    {
        [DataMember]
        public Guid Id { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Value { get; set; }
    }

    [DataContract]
    public class SetupTabExtension : DrariVan
    {
        #region Properties

        private bool _success = false;
        /// <summary>
        /// The setter discards its value, so any assignment, including one made during
        /// deserialization, leaves Success unchanged; only Execute sets it to true.
        /// </summary>
        [DataMember]
        public bool Success
        {
            get { return _success; }
            set { }
        }

        private string _message = "";
        [DataMember]
        public string Message
        {
            get { return _message; }
            set { }
        }

        /// <summary>
        /// Stays null when Util.Execute returns null, so ResponseData is then null in the response.
        /// </summary>
        private List<DomainRow> _responseData = null;
        [DataMember]
        public List<DomainRow> ResponseData
        {
            get { return _responseData; }
            set { }
        }

        #endregion

        #region Overrides

        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            ITracingService tracer = (ITracingService)pvdr.GetService(typeof(ITracingService));
            tracer.Trace("strParams = {0}", "");

            try
            {
                // Together with the next line this removes a double quote that directly follows a
                // D or C and keeps all other quotes. Quotes become ^, D^ and C^ lose the ^, then
                // every ^ turns back into a quote. For example a|D"x becomes a|Dx, and any ^
                // already in the input ends up as a double quote.
                string tempStrParams = strParams.Replace('"', '^').Replace("D^", "D");
                strParams = tempStrParams.Replace("C^", "C").Replace('^', '"');
                tracer.Trace("cleaned strParams = {0}", strParams);

                // The input is expected as "action|data". It is split at the first "|" only, so the
                // second part keeps any further "|".
                if (ValidateParams(strParams, out var action, out var requestData, out var exception))
                {
                    //param validated, now invoke the extension
                    tracer.Trace("Executing!", "");

                    List<DomainRow> lsRows = Util.Execute(action, requestData, svc, tracer);

                    tracer.Trace("executed!", "");

                    if (lsRows != null)
                    {
                        _responseData = lsRows;
                    }

                    _success = true;

                    tracer.Trace("Returning json = {0}", ToJSONString());

                    return ToJSONString();
                }
                else
                {
                    throw new ArgumentException("strParams is required.", exception);
                }
            }
            catch (Exception e)
            {
                // Every failure is answered with Success false, the details held in Message
                // and the trace.
                tracer.Trace("Exception = {0}", new[] { e });
                this._message = "Exception = " + e.ToString();
                return ToJSONString();
            }
        }

        #endregion

        #region Internal methods

        /// <summary>
        /// A null or blank string throws directly. A string with no | returns false with the caught
        /// exception, because Split then yields one element and reading pms[1] throws; Execute's
        /// catch handles both cases.
        /// </summary>
        private bool ValidateParams(string strParams, out string action, out string requestData, out Exception exception)
        {
            bool success = false;

            action = null;
            requestData = null;
            exception = null;

            if (string.IsNullOrWhiteSpace(strParams))
            {
                throw new ArgumentException("strParams is required.");
            }

            try
            {
                string[] pms = strParams.Split(new[] { '|' }, 2);

                action = pms[0];
                requestData = pms[1];

                success = true;
            }
            catch (Exception e)
            {
                exception = e;
            }

            return success;
        }

        #endregion
    }
}
