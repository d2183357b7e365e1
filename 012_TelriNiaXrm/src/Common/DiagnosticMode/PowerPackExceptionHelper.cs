/*
 * Decides whether plugin errors are raised or only traced, using a flag kept on each instance. The
 * flag comes from a small XML fragment, which is either passed in directly or read from the
 * popat_value column that a query finds for a processing step id. Throw checks the flag
 * afterwards, so a toggle must run on the same instance before Throw for it to take effect. Until
 * a toggle sets it, errors are thrown.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System.Xml;

namespace TelriNia.Xrm.Common.DiagnosticMode
{
    public class PowerPackExceptionHelper
    {
        private bool _failSilently = false;

        public void ToggleFailSilently(string failSilentlyXml)
        {
            var doc = new XmlDocument();
            // With no resolver, LoadXml does not fetch external resources named in the XML;
            // malformed XML still throws out of this method.
            doc.XmlResolver = null;
            doc.LoadXml(failSilentlyXml);
            // This reads attribute1 on the document's root element. Only the exact value "1"
            // turns silent mode on; a missing attribute or any other value turns it off.
            _failSilently = doc.DocumentElement.Attributes["attribute1"] != null && doc.DocumentElement.Attributes["attribute1"].Value == "1";
        }

        public void ToggleFailSilently(Guid sdkmessageprocessingstepid, IOrganizationService service)
        {
            // Both links are inner joins, so only configuration rows tied to the given step
            // through an exception-handling row come back.
            string fetchxml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' no-lock='true'><entity name='popat_powerattachmentconfiguration' ><all-attributes /><link-entity name='popat_powerattachmentexceptionhandling' visible='false' from='popat_powerattachmentconfigurationid' to='popat_powerattachmentconfigurationid' link-type='inner' alias='es1' ><all-attributes /><link-entity name='sdkmessageprocessingstep' from='sdkmessageprocessingstepid' to='es1.popat_sdkmessageprocessingstep' link-type='inner' alias='ab1' ><all-attributes /><filter type='and' ><condition attribute='sdkmessageprocessingstepid' operator='eq' value='{0}' /></filter></link-entity></link-entity></entity></fetch>", sdkmessageprocessingstepid);
            var results = service.RetrieveMultiple(new FetchExpression(fetchxml));
            // Anything other than exactly one row, or a row without the value, leaves the current
            // flag as it was.
            if (results != null && results.Entities.Count == 1 && (results[0].Contains("popat_value") || results[0].Contains("es1.popat_value")))
            {
                // Columns from a linked entity come back under the alias and wrapped in AliasedValue,
                // so the string has to be unwrapped before parsing.
                object value = results[0].Contains("popat_value") ? results[0]["popat_value"] : results[0]["es1.popat_value"];
                string failSilentlyXml = value is AliasedValue ? (string)((AliasedValue)value).Value : (string)value;
                if (!string.IsNullOrEmpty(failSilentlyXml))
                    ToggleFailSilently(failSilentlyXml);
            }
        }

        public void Throw(System.Exception ex, string message = null, ITracingService tracer = null)
        {
            // With a tracer, a given message is traced in place of the exception text, not in
            // addition to it.
            if (tracer != null)
            {
                if (!string.IsNullOrEmpty(message))
                    tracer.Trace(message);
                else
                    tracer.Trace(ex.ToString());
            }

            // When silent mode is on, the method returns normally and the caller carries on after
            // the failure.
            if (!_failSilently)
                throw new InvalidPluginExecutionException(ex.ToString());
        }
    }
}
