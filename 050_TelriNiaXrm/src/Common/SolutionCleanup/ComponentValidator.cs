/*
 * Looks up one configured record whose name column equals a given message text, parses the JSON in
 * its value column into ComponentValidationResponse and reports that object's AnyExist flag.
 * Entity, columns and message text all come from the constructor, so one instance answers for one
 * record kind and message. RaiseError turns the text from GetErrorMessage into an
 * InvalidPluginExecutionException.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.Common.SolutionCleanup
{
    public class ComponentValidator
    {
        private string m_PowerPackName;
        private string m_EntityName;
        private string m_NameField;
        private string m_ValueField;
        private string m_CleanupExtensionMessage;

        public ComponentValidator(string powerPackName, string entityName, string nameField, string valueField, string cleanupExtensionMessage)
        {
            m_PowerPackName = powerPackName;
            m_EntityName = entityName;
            m_NameField = nameField;
            m_ValueField = valueField;
            m_CleanupExtensionMessage = cleanupExtensionMessage;
        }

        public bool AnyExist(IOrganizationService service)
        {
            var fetch = new QueryExpression(m_EntityName);
            fetch.ColumnSet.AddColumns(m_NameField, m_ValueField);
            fetch.Criteria.AddCondition(m_NameField, ConditionOperator.Equal, m_CleanupExtensionMessage);
            // NoLock reads without waiting on row locks held by other transactions.
            fetch.NoLock = true;

            var entities = service.RetrieveMultiple(fetch);

            // Only the first match counts; with no match the answer is false rather than an error.
            var record = entities.Entities.FirstOrDefault();
            if (record == null)
                return false;

            // A matching record with no value text makes the deserialization step throw instead of
            // returning false.
            var result = record.GetAttributeValue<string>(m_ValueField);

            return FromJSONString<ComponentValidationResponse>(result).AnyExist;
        }

        public string GetErrorMessage(string powerPackName)
        {
            return String.Format(@"Other TelriNia ""{0}"" users have found validation errors on an associated ""{0}"" solution.", powerPackName) +
                       String.Format(@"You or another administrator must resolve associated ""{0}"" solutions before uninstalling this ""{0}"" solution.", powerPackName);
        }

        public void RaiseError(string powerPackName)
        {
            // InvalidPluginExecutionException is the SDK's way to fail the plugin step and show
            // this message to the user.
            throw new InvalidPluginExecutionException(GetErrorMessage(powerPackName));
        }

        T FromJSONString<T>(string JSON)
        {
            using (var ms = new MemoryStream(Encoding.Unicode.GetBytes(JSON)))
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(ms);
            }
        }
    }
}
