/*
 * Decides whether solution components are still in use by reading a JSON verdict stored on a
 * configuration record, and builds the error that blocks a deletion. The constructor fixes the
 * entity, the name and value columns, and the message to match. AnyExist queries for the record
 * whose name equals that message and deserializes its value into ComponentValidationResponse.
 * RaiseError turns the result into a plugin exception.
 */
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.Common.SolutionCleanup
{
    public class ComponentValidator
    {
        private readonly string _powerPackName;
        private readonly string _entityName;
        private readonly string _nameField;
        private readonly string _valueField;
        private readonly string _cleanupExtensionMessage;

        public ComponentValidator(string powerPackName, string entityName, string nameField, string valueField, string cleanupExtensionMessage)
        {
            _powerPackName = powerPackName;
            _entityName = entityName;
            _nameField = nameField;
            _valueField = valueField;
            _cleanupExtensionMessage = cleanupExtensionMessage;
        }

        public bool AnyExist(IOrganizationService service)
        {
            QueryExpression query = new QueryExpression(_entityName);
            query.ColumnSet.AddColumns(_nameField, _valueField);
            // Matches the stored message exactly; only the first returned row is used, and the
            // query sets no ordering.
            query.Criteria.AddCondition(_nameField, ConditionOperator.Equal, _cleanupExtensionMessage);
            // Reads without taking shared locks, so the check does not block on concurrent
            // writers.
            query.NoLock = true;
            Entity first = service.RetrieveMultiple(query).Entities.FirstOrDefault();
            // No matching record means nothing reports components in use, so deletion is not
            // blocked.
            if (first == null)
                return false;
            string response = first.GetAttributeValue<string>(_valueField);
            // A null value makes GetBytes throw, and malformed JSON makes ReadObject throw;
            // neither is caught here.
            var responseObject = DeserializeResponse<ComponentValidationResponse>(response);
            return responseObject.AnyExist;
        }

        public string GetErrorMessage(string powerPackName)
        {
            // Two lines: the refusal, then the configuration entry (value "<name>_Removed") that
            // lifts the restriction.
            return string.Format("Cannot delete {0} because a component is still in use.\n", powerPackName) + 
                string.Format("If this error persists, you can remove this restriction by setting the value to T in TelriNia Advanced Configuration for an entry with the type 'CleanupException' and the value '{0}_Removed'", powerPackName);
        }

        /// <summary>
        /// Always throws; inside a plugin this aborts the operation and shows the message to the
        /// user.
        /// </summary>
        public void RaiseError(string powerPackName)
        {
            throw new InvalidPluginExecutionException(GetErrorMessage(powerPackName));
        }
        
        private T DeserializeResponse<T>(string response)
        {
            // Encoding.Unicode writes UTF-16LE bytes, which the JSON reader detects on its own.
            var stream = new MemoryStream(Encoding.Unicode.GetBytes(response));
            try
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
            finally
            {
                if (stream != null)
                    stream.Dispose();
            }
        }
    }
}
