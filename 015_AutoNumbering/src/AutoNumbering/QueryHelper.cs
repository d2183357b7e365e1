/*
 * Wraps organization-service lookups as static helpers. Each Retrieve method builds one
 * QueryExpression whose entity, column and filter names all come from
 * StringResolver.ResolveString, adds conditions that the default And filter combines, and returns
 * the result of a single RetrieveMultiple call. Several methods share the same resolved entity and
 * columns (0x461 with 0x5f2, 0x670 and 0x48a; 0x12d3; 0xc52), so changing one resolved code
 * affects all of them. The license helpers describe the same entity and fields that
 * RetrieveConfigEntries queries, and they share the 0x1fb1 code with CreateOperationId. The class
 * keeps no state, and every method that talks to the organization takes the service as a
 * parameter.
 */
namespace AutoNumbering
{
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using System;

    internal static class QueryHelper
    {
        /// <summary>
        /// Finds rows whose 0x1c04 column equals key and whose 0xd67 column is the integer 0,
        /// leaving out the row with excludedId. Only 0x1c04 is returned, so callers can count or
        /// identify matches but read no other data. If the id of the record being saved is passed,
        /// a non-empty result means another row already holds the same key.
        /// </summary>
        public static EntityCollection RetrieveActiveByKeyAndId(IOrganizationService service, string key, Guid excludedId)
        {
            QueryExpression expression = new QueryExpression(StringResolver.ResolveString(0x461));
            expression.ColumnSet.AddColumn(StringResolver.ResolveString(0x1c04));
            expression.Criteria.AddCondition(StringResolver.ResolveString(0x1c04), ConditionOperator.Equal, new object[] { key });
            expression.Criteria.AddCondition(StringResolver.ResolveString(0x48a), ConditionOperator.NotEqual, new object[] { excludedId });
            expression.Criteria.AddCondition(StringResolver.ResolveString(0xd67), ConditionOperator.Equal, new object[] { 0 });
            return service.RetrieveMultiple(expression);
        }

        public static EntityCollection RetrieveByTwoKeys(IOrganizationService service, string firstKey, string secondKey)
        {
            QueryExpression expression = new QueryExpression(StringResolver.ResolveString(0x461));
            expression.ColumnSet.AddColumns(new string[] { StringResolver.ResolveString(0x5f2), StringResolver.ResolveString(0x670) });
            // The fresh FilterExpression uses the And operator by default, so a row matches only
            // when 0x5f2 equals firstKey and 0x670 equals secondKey.
            expression.Criteria = new FilterExpression();
            expression.Criteria.AddCondition(StringResolver.ResolveString(0x5f2), ConditionOperator.Equal, new object[] { firstKey });
            expression.Criteria.AddCondition(StringResolver.ResolveString(0x670), ConditionOperator.Equal, new object[] { secondKey });
            return service.RetrieveMultiple(expression);
        }

        /// <summary>
        /// Selects the same columns as RetrieveByKey but leaves out the row with excludedId, so an
        /// update does not match itself. 0x670 is not filtered, so rows with any second-key value
        /// under firstKey come back.
        /// </summary>
        public static EntityCollection RetrieveByKeyAndGuid(IOrganizationService service, string firstKey, Guid excludedId)
        {
            QueryExpression expression = new QueryExpression(StringResolver.ResolveString(0x461));
            expression.ColumnSet.AddColumns(new string[] { StringResolver.ResolveString(0x5f2), StringResolver.ResolveString(0x670), StringResolver.ResolveString(0x48a) });
            expression.Criteria = new FilterExpression();
            expression.Criteria.AddCondition(StringResolver.ResolveString(0x5f2), ConditionOperator.Equal, new object[] { firstKey });
            expression.Criteria.AddCondition(StringResolver.ResolveString(0x48a), ConditionOperator.NotEqual, new object[] { excludedId });
            return service.RetrieveMultiple(expression);
        }

        /// <summary>
        /// Returns rows whose 0x5f2 equals firstKey, with 0x5f2, 0x670 and 0x48a populated. No
        /// PageInfo is set, so only the service's first page of results is returned.
        /// </summary>
        public static EntityCollection RetrieveByKey(IOrganizationService service, string firstKey)
        {
            QueryExpression expression = new QueryExpression(StringResolver.ResolveString(0x461));
            expression.ColumnSet.AddColumns(new string[] { StringResolver.ResolveString(0x5f2), StringResolver.ResolveString(0x670), StringResolver.ResolveString(0x48a) });
            expression.Criteria = new FilterExpression();
            expression.Criteria.AddCondition(StringResolver.ResolveString(0x5f2), ConditionOperator.Equal, new object[] { firstKey });
            return service.RetrieveMultiple(expression);
        }

        /// <summary>
        /// Reads 0x129c rows whose 0x20c1 column equals the resolved constant 0x20d2. The filter
        /// column is also selected, so it appears on each returned entity.
        /// </summary>
        public static EntityCollection RetrieveDefaultEntries(IOrganizationService service)
        {
            QueryExpression expression = new QueryExpression(StringResolver.ResolveString(0x129c));
            expression.ColumnSet.AddColumns(new string[] { StringResolver.ResolveString(0x1283), StringResolver.ResolveString(0x20c1) });
            expression.Criteria = new FilterExpression();
            expression.Criteria.AddCondition(StringResolver.ResolveString(0x20c1), ConditionOperator.Equal, new object[] { StringResolver.ResolveString(0x20d2) });
            return service.RetrieveMultiple(expression);
        }

        /// <summary>
        /// Queries the same 0x12d3 entity and columns as RetrieveSecondMatchingEntries. The two
        /// methods differ only in the value compared against 0x184, which is 0x3fb here.
        /// </summary>
        public static EntityCollection RetrieveFirstMatchingEntries(IOrganizationService service)
        {
            QueryExpression expression = new QueryExpression(StringResolver.ResolveString(0x12d3));
            expression.ColumnSet.AddColumns(new string[] { StringResolver.ResolveString(0x12ba), StringResolver.ResolveString(0x184) });
            expression.Criteria = new FilterExpression();
            expression.Criteria.AddCondition(StringResolver.ResolveString(0x184), ConditionOperator.Equal, new object[] { StringResolver.ResolveString(0x3fb) });
            return service.RetrieveMultiple(expression);
        }

        /// <summary>
        /// Identical to RetrieveFirstMatchingEntries except that 0x184 must equal 0x1d2.
        /// </summary>
        public static EntityCollection RetrieveSecondMatchingEntries(IOrganizationService service)
        {
            QueryExpression expression = new QueryExpression(StringResolver.ResolveString(0x12d3));
            expression.ColumnSet.AddColumns(new string[] { StringResolver.ResolveString(0x12ba), StringResolver.ResolveString(0x184) });
            expression.Criteria = new FilterExpression();
            expression.Criteria.AddCondition(StringResolver.ResolveString(0x184), ConditionOperator.Equal, new object[] { StringResolver.ResolveString(0x1d2) });
            return service.RetrieveMultiple(expression);
        }

        /// <summary>
        /// The id is compared as text. Guid.ToString() gives the hyphenated form without braces,
        /// for example 3f2504e0-4f89-11d3-9a0c-0305e82c3301, so 0x12ba must store ids in that
        /// format. count is compared as an int against 0x216e, and both conditions must hold.
        /// </summary>
        public static EntityCollection RetrieveByIdAndCount(IOrganizationService service, Guid id, int count)
        {
            QueryExpression expression = new QueryExpression(StringResolver.ResolveString(0x133f));
            expression.ColumnSet.AddColumns(new string[] { StringResolver.ResolveString(0x12ba), StringResolver.ResolveString(0x216e), StringResolver.ResolveString(0x131a) });
            expression.Criteria = new FilterExpression();
            expression.Criteria.AddCondition(StringResolver.ResolveString(0x12ba), ConditionOperator.Equal, new object[] { id.ToString() });
            expression.Criteria.AddCondition(StringResolver.ResolveString(0x216e), ConditionOperator.Equal, new object[] { count });
            return service.RetrieveMultiple(expression);
        }

        /// <summary>
        /// Uses the same text comparison of the Guid as RetrieveByIdAndCount, here against column
        /// 0x890 of entity 0x8c5, returning 0x2199 and 0x890.
        /// </summary>
        public static EntityCollection RetrieveByGuidId(IOrganizationService service, Guid id)
        {
            QueryExpression expression = new QueryExpression(StringResolver.ResolveString(0x8c5));
            expression.ColumnSet.AddColumns(new string[] { StringResolver.ResolveString(0x2199), StringResolver.ResolveString(0x890) });
            expression.Criteria = new FilterExpression();
            expression.Criteria.AddCondition(StringResolver.ResolveString(0x890), ConditionOperator.Equal, new object[] { id.ToString() });
            return service.RetrieveMultiple(expression);
        }

        public static EntityCollection RetrieveByCombinedValue(IOrganizationService service, string firstPart, string secondPart)
        {
            QueryExpression expression = new QueryExpression(StringResolver.ResolveString(0xc52));
            expression.ColumnSet.AddColumns(new string[] { StringResolver.ResolveString(0x707), StringResolver.ResolveString(0x184), StringResolver.ResolveString(0x890) });
            expression.Criteria = new FilterExpression();
            // The parts go in reverse order. With firstPart "A" and secondPart "B", the compared
            // value is resolved 0x21d8, then "B", then resolved 0x2284, then "A". A null part is
            // concatenated as an empty string.
            expression.Criteria.AddCondition(StringResolver.ResolveString(0x184), ConditionOperator.Equal, new object[] { StringResolver.ResolveString(0x21d8) + secondPart + StringResolver.ResolveString(0x2284) + firstPart });
            return service.RetrieveMultiple(expression);
        }

        /// <summary>
        /// Reads 0x1e7f rows whose 0x1ec2 column equals 0x1fa2. GetLicenseKeyStatus describes these
        /// same entity and field codes to ConfigEntityInfo, so the two methods must change
        /// together.
        /// </summary>
        public static EntityCollection RetrieveConfigEntries(IOrganizationService service)
        {
            QueryExpression expression = new QueryExpression(StringResolver.ResolveString(0x1e7f));
            expression.ColumnSet.AddColumns(new string[] { StringResolver.ResolveString(0x54b), StringResolver.ResolveString(0x1ec2) });
            expression.Criteria = new FilterExpression();
            expression.Criteria.AddCondition(StringResolver.ResolveString(0x1ec2), ConditionOperator.Equal, new object[] { StringResolver.ResolveString(0x1fa2) });
            return service.RetrieveMultiple(expression);
        }

        /// <summary>
        /// Takes the organization id and name from the plugin execution context and delegates to
        /// the overload below.
        /// </summary>
        public static TelriNia.Xrm.PowerPack.Registration.LicenseKeyStatus GetLicenseKeyStatus(Microsoft.Xrm.Sdk.IPluginExecutionContext context, IOrganizationService service)
        {
            return GetLicenseKeyStatus(context.OrganizationId, context.OrganizationName, service);
        }

        /// <summary>
        /// Describes where the value is stored: entity 0x1e7f, name column 0x1ec2 holding 0x1fa2,
        /// and value column 0x54b. It passes that description, the 0x1fb1 code, the organization
        /// identity and the service to LicenseKeyStatus, which does the actual work; nothing is
        /// queried here directly.
        /// </summary>
        public static TelriNia.Xrm.PowerPack.Registration.LicenseKeyStatus GetLicenseKeyStatus(Guid organizationId, string organizationName, IOrganizationService service)
        {
            TelriNia.Xrm.PowerPack.Registration.ConfigEntityInfo info = new TelriNia.Xrm.PowerPack.Registration.ConfigEntityInfo
            {
                EntityName = StringResolver.ResolveString(0x1e7f),
                NameField = StringResolver.ResolveString(0x1ec2),
                ValueField = StringResolver.ResolveString(0x54b),
                NameFieldValue = StringResolver.ResolveString(0x1fa2)
            };
            return new TelriNia.Xrm.PowerPack.Registration.LicenseKeyStatus(info, StringResolver.ResolveString(0x1fb1), organizationId, organizationName, service);
        }

        /// <summary>
        /// Packs the organization identity and the caller's token into an OperationId. Code reuses
        /// the 0x1fb1 code given to LicenseKeyStatus, OrgId is the Guid's hyphenated text, and
        /// TokenVersion is a fixed constant that no input changes.
        /// </summary>
        public static TelriNia.Xrm.PowerPack.PowerAutoNumber.Library.OperationId CreateOperationId(Guid organizationId, string organizationName, string token)
        {
            return new TelriNia.Xrm.PowerPack.PowerAutoNumber.Library.OperationId
            {
                Code = StringResolver.ResolveString(0x1fb1),
                OrgId = organizationId.ToString(),
                OrgName = organizationName,
                Token = token,
                TokenVersion = 0x31255
            };
        }

        public static EntityCollection RetrieveSettingRecords(IOrganizationService service)
        {
            QueryExpression expression = new QueryExpression(StringResolver.ResolveString(0x228d));
            expression.ColumnSet.AddColumns(new string[] { StringResolver.ResolveString(0x1360), StringResolver.ResolveString(0x229e) });
            expression.Criteria = new FilterExpression();
            expression.Criteria.AddCondition(StringResolver.ResolveString(0x229e), ConditionOperator.Equal, new object[] { StringResolver.ResolveString(0x22b3) });
            return service.RetrieveMultiple(expression);
        }

        public static AutoNumberClient CreateAutoNumberClient(IOrganizationService service, out bool isCustomService)
        {
            string serviceUrl = null;
            isCustomService = false;
            // GetServiceUrl fills both out values. serviceUrl must come back non-null, because
            // Trim below is called on it directly.
            TelriNia.Xrm.PowerPack.PowerAutoNumber.Plugins.AutoNumber.Util.CustomServiceHelper.GetServiceUrl(service, out isCustomService, out serviceUrl);
            // Lets replies be as large as int.MaxValue bytes and gives each send two minutes
            // before it times out.
            System.ServiceModel.BasicHttpBinding binding = new System.ServiceModel.BasicHttpBinding
            {
                MaxReceivedMessageSize = int.MaxValue,
                MaxBufferPoolSize = int.MaxValue,
                SendTimeout = TimeSpan.FromMinutes(2.0)
            };
            // Leading and trailing whitespace and letter case are ignored when checking for the
            // prefix resolved from 0x22d2. A match turns on Transport security and anything else
            // uses None, so the mode follows the address itself.
            if (serviceUrl.Trim().ToLower().StartsWith(StringResolver.ResolveString(0x22d2)))
            {
                binding.Security.Mode = System.ServiceModel.BasicHttpSecurityMode.Transport;
            }
            else
            {
                binding.Security.Mode = System.ServiceModel.BasicHttpSecurityMode.None;
            }
            // The trimmed, lowercased text is used only for the check above; the EndpointAddress
            // is built from serviceUrl unchanged.
            return new AutoNumberClient(binding, new System.ServiceModel.EndpointAddress(serviceUrl));
        }

        /// <summary>
        /// Acts only when entity 0x461 has no rows at all. It then looks for 0xc52 rows whose 0x184
        /// equals 0x1684 and, if exactly one exists, sets that record's state to 1. Zero or several
        /// matches leave everything unchanged.
        /// </summary>
        public static void SetFallbackRecordState(IOrganizationService service)
        {
            QueryExpression query = new QueryExpression(StringResolver.ResolveString(0x461));
            query.ColumnSet.AddColumns(new string[] { StringResolver.ResolveString(0x48a) });
            // No filter is applied, so any single 0x461 row is enough to skip the rest of the
            // method.
            if (service.RetrieveMultiple(query).Entities.Count == 0)
            {
                QueryExpression fallbackQuery = new QueryExpression(StringResolver.ResolveString(0xc52));
                fallbackQuery.ColumnSet.AddColumns(new string[] { StringResolver.ResolveString(0x166f), StringResolver.ResolveString(0x184), StringResolver.ResolveString(0x890) });
                fallbackQuery.Criteria = new FilterExpression();
                fallbackQuery.Criteria.AddCondition(StringResolver.ResolveString(0x184), ConditionOperator.Equal, new object[] { StringResolver.ResolveString(0x1684) });
                EntityCollection fallbackRecords = service.RetrieveMultiple(fallbackQuery);
                if (fallbackRecords.Entities.Count == 1)
                {
                    Entity entity = fallbackRecords.Entities[0];
                    Microsoft.Crm.Sdk.Messages.SetStateRequest request = new Microsoft.Crm.Sdk.Messages.SetStateRequest();
                    // The moniker is built from the returned entity's logical name and id, so it
                    // targets the single 0xc52 row found above.
                    request.EntityMoniker = new EntityReference(entity.LogicalName, entity.Id);
                    request.State = new OptionSetValue(1);
                    // A status of -1 asks the platform to apply the default status reason for the
                    // requested state.
                    request.Status = new OptionSetValue(-1);
                    service.Execute(request);
                }
            }
        }
    }
}
