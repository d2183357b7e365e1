/*
 * Keeps per-record settings, stored as XML on configuration records, in step with an updated
 * record. ApplyRecordUpdate reads a "number|name" value from the existing record and merges each
 * setting from the plugin target, falling back to the existing record. It finds the configuration
 * entry through GetConfigurationEntries, which rebuilds the entries through RelatedRecordSync when
 * there is not exactly one. UpdateSettingsXml then rewrites the XML element whose id matches the
 * record, and AppendSettingsElement adds one when none matches. A second entry gets the same edit,
 * or, when there is not exactly one, CreateSequenceRecords creates a configuration record, a
 * sequence record and a child record, in that order.
 */
namespace AutoNumbering {
    using System;
    using System.Linq;
    using System.Xml;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Client;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Query;
    using System.Xml.XPath;
    using System.Security;

    /// <summary>
    /// Holds only static methods, so the constructor adds no state.
    /// </summary>
    internal class ConfigurationSync {

        public ConfigurationSync() { }

        /// <summary>
        /// The execute plugin.
        /// </summary>
        /// <param name="context">
        /// The context.
        /// </param>
        /// <param name="service">
        /// The organization service.
        /// </param>
        public static void ApplyRecordUpdate(IPluginExecutionContext context, IOrganizationService service, Entity entity, Entity existingEntity)
        {
            EntityCollection matches;
            // The cast throws if the input parameter is missing or is not an Entity.
            var target = (Entity)context.InputParameters[StringResolver.ResolveString(126)];
            Guid configurationId, recordId;
            string entityName = "";
            int typeCode = 0;
            string settingName = "";
            string settingText = "";
            int settingNumber = 0;
            string settingFormat = "";
            var settingOption = false;
            var settingFlag = false;
            // The combined "number|name" value may be sent again but not changed: a differing
            // value aborts the whole update before anything is written.
            if (target.Contains(StringResolver.ResolveString(1522)))
            {
                if (existingEntity[StringResolver.ResolveString(1522)].ToString() != target[StringResolver.ResolveString(1522)].ToString())
                {
                    throw new Exception(StringResolver.ResolveString(3203));
                }
            }
            
            // The value is always read from the existing record, not the target. If the attribute
            // is absent, GetAttributeValue returns null and ToString throws.
            string combinedValue = existingEntity.GetAttributeValue<string>(StringResolver.ResolveString(1522)).ToString();
            // Example: "10001|myentity" splits into typeCode 10001 and entityName "myentity".
            string[] parts = combinedValue.Split(new[] { '|' });
            
            // A value without exactly one '|' ends the method quietly, with no change and no
            // error.
            if(parts.Length != 2) {
                return;
            }

            // int.Parse throws a FormatException when the first part is not a whole number.
            typeCode = int.Parse(parts[0]);
            entityName = parts[1];

            //Get the setting from the target
            if (target.Contains(StringResolver.ResolveString(3268))) settingText = target.GetAttributeValue<string>(StringResolver.ResolveString(3268)); else settingText = existingEntity.GetAttributeValue<string>(StringResolver.ResolveString(3268));
            // GetAttributeValue<int> returns 0 for an absent attribute, so a setting missing from
            // both the target and the existing record becomes 0, and a missing string becomes
            // null.
            if (target.Contains(StringResolver.ResolveString(3301))) settingNumber = target.GetAttributeValue<int>(StringResolver.ResolveString(3301)); else settingNumber = existingEntity.GetAttributeValue<int>(StringResolver.ResolveString(3301));
            if (target.Contains(StringResolver.ResolveString(3330))) settingFormat = target.GetAttributeValue<string>(StringResolver.ResolveString(3330)); else settingFormat = existingEntity.GetAttributeValue<string>(StringResolver.ResolveString(3330));
            if (target.Contains(StringResolver.ResolveString(1648))) settingName = target.GetAttributeValue<string>(StringResolver.ResolveString(1648)); else settingName = existingEntity.GetAttributeValue<string>(StringResolver.ResolveString(1648));
            // The flag defaults to false only when neither record carries it.
            if (target.Contains(StringResolver.ResolveString(3363))) settingFlag = target.GetAttributeValue<bool>(StringResolver.ResolveString(3363)); else if (existingEntity.Contains(StringResolver.ResolveString(3363))) settingFlag = existingEntity.GetAttributeValue<bool>(StringResolver.ResolveString(3363)); else settingFlag = false;
            OptionSetValue optionValue;
            if (target.Contains(StringResolver.ResolveString(3414))) optionValue = target.GetAttributeValue<OptionSetValue>(StringResolver.ResolveString(3414)); else optionValue = existingEntity.GetAttributeValue<OptionSetValue>(StringResolver.ResolveString(3431));
            // Only option values 0 and 1 are mapped. Any other value, or no value, leaves
            // settingOption at false.
            if (optionValue != null)
            {
                if (optionValue.Value == 0)
                {
                    settingOption = false;
                }
                else if (optionValue.Value == 1)
                {
                    settingOption = true;
                }
            }

            // The record id is read from the target. The cast throws if that key is missing.
            recordId = (Guid)target[StringResolver.ResolveString(1162)];
            
            // Only the first returned entry is used. An empty result falls through to the
            // exception at the end of the method.
            var configEntry = GetConfigurationEntries(entityName, context, service).Entities.FirstOrDefault();
            if (configEntry != null)
            {
                // The configuration id comes from a lookup on the entry, not from the entry's own
                // id.
                var configReference = (EntityReference)configEntry.Attributes[StringResolver.ResolveString(1799)];
                configurationId = configReference.Id;

                var result = UpdateSettingsXml(
                        service, 
                        configurationId,
                        settingName,
                        settingFlag,
                        settingOption,
                        settingText,
                        settingNumber, 
                        settingFormat, 
                        recordId);

                // UpdateSettingsXml reports failure as a message string instead of throwing, so
                // anything other than the success string is turned into an exception here. Nothing
                // that was written earlier is rolled back.
                if (result != StringResolver.ResolveString(1876))
                {
                    throw new Exception(StringResolver.ResolveString(3450));
                }

                // The entry is written back with the attribute values it had when it was
                // retrieved.
                service.Update(configEntry);

                // The second lookup uses a different key with the same entity name. Exactly one
                // match means that entry is updated. Zero matches, or more than one, lead to
                // creating new records.
                matches = QueryHelper.RetrieveByCombinedValue(service, entityName, StringResolver.ResolveString(2031));

                if (matches.Entities.Count != 1)
                {
                    // Creation can silently do nothing when its own lookups do not each return
                    // exactly one record.
                    CreateSequenceRecords(
                        target, 
                        service, 
                        entityName, 
                        settingName, 
                        settingOption, 
                        settingText, 
                        settingNumber, 
                        settingFormat, 
                        recordId, 
                        configurationId,
                        typeCode);
                }
                else
                {
                    var secondEntry = matches.Entities[0];

                    // The same steps as for the first entry are repeated against the second
                    // entry's configuration record.
                    configReference = (EntityReference)secondEntry.Attributes[StringResolver.ResolveString(1799)];
                    configurationId = configReference.Id;

                    result = UpdateSettingsXml(
                        service, 
                        configurationId,
                        settingName,
                        settingFlag,
                        settingOption,
                        settingText,
                        settingNumber, 
                        settingFormat, 
                        recordId);

                    if (result != StringResolver.ResolveString(1876))
                    {
                        throw new Exception(StringResolver.ResolveString(3592));
                    }

                    service.Update(secondEntry);
                }
            }
            else
            {
                // Reached when GetConfigurationEntries returns no entry, even after a rebuild.
                throw new Exception(StringResolver.ResolveString(3734));
            }
        }

        /// <summary>
        /// Returns the matching entries. When the count is not exactly one, it rebuilds them from a
        /// pre-image and queries again.
        /// </summary>
        private static EntityCollection GetConfigurationEntries(string entityName, IPluginExecutionContext context, IOrganizationService service)
        {
            var entries = QueryHelper.RetrieveByCombinedValue(service, entityName, StringResolver.ResolveString(1786));

            // Both zero and duplicate matches lead to a rebuild. With duplicates, every match is
            // deleted first, so the rebuild starts from none.
            if (entries.Entities.Count != 1)
            {
                if (entries.Entities.Count > 1)
                {
                    foreach (var entry in entries.Entities)
                    {
                        service.Delete(entry.LogicalName, entry.Id);
                    }
                }

                // The rebuild needs the pre-image under this key. Without it, the plugin fails
                // with an InvalidPluginExecutionException.
                if (context.PreEntityImages.Contains(StringResolver.ResolveString(1376)) && context.PreEntityImages[StringResolver.ResolveString(1376)] != null)
                {
                    RelatedRecordSync.Sync(context.PreEntityImages[StringResolver.ResolveString(1376)], service);

                    // The second query's count is not checked again. The caller takes the first
                    // entry, if any.
                    entries = QueryHelper.RetrieveByCombinedValue(service, entityName, StringResolver.ResolveString(1786));
                }
                else
                {
                    throw new InvalidPluginExecutionException(StringResolver.ResolveString(3898));
                }
            }

            return entries;
        }

        /// <summary>
        /// Returns the success string, or the message of any exception raised while reading,
        /// editing or saving the XML. Callers compare the result with the success string.
        /// </summary>
        private static string UpdateSettingsXml(
            IOrganizationService service,
            Guid configurationId,
            string settingName,
            bool settingFlag,
            bool settingOption,
            string settingText,
            int settingNumber,
            string settingFormat,
            Guid recordId)
        {
            try
            {
                var found = false;
                // Only the XML column is fetched. That is enough because only that column is
                // written back.
                var record = service.Retrieve(
                    StringResolver.ResolveString(3045),
                    configurationId,
                    new ColumnSet(new[] { StringResolver.ResolveString(3118)  }));

                // A null record yields a different string, which callers treat as failure.
                if (record == null) return StringResolver.ResolveString(3143);

                var xml = record.Attributes[StringResolver.ResolveString(3118)].ToString();

                var document = new XmlDocument();
                // With no resolver, external DTDs and entities are not fetched while loading.
                document.XmlResolver = null;
                document.LoadXml(xml);

                // Each child node is cast to XmlElement. A text or comment child throws an
                // InvalidCastException, which the catch below returns as a message.
                foreach (XmlElement element in document.DocumentElement.ChildNodes)
                {
                    // The match uses the Guid's default string form ("D", lowercase with hyphens).
                    // Every matching element is updated, not just the first.
                    if (element.Attributes[StringResolver.ResolveString(363)].Value == recordId.ToString())
                    {
                        // A missing format attribute is created here so that the value assignment
                        // further down finds it.
                        if (!element.HasAttribute(StringResolver.ResolveString(420)))
                        {
                            element.SetAttribute(StringResolver.ResolveString(420), settingFormat);
                        }

                        if (!element.HasAttribute(StringResolver.ResolveString(534)))
                        {
                            // If the attribute looked up here is absent, nameAttr is null and
                            // InsertAfter puts the new attribute at the start of the collection.
                            XmlAttribute nameAttr = element.Attributes[StringResolver.ResolveString(388)];
                            XmlAttribute insertAttr = document.CreateAttribute(StringResolver.ResolveString(534));

                            element.Attributes.InsertAfter(insertAttr, nameAttr);
                        }

                        if (!element.HasAttribute(StringResolver.ResolveString(555)))
                        {
                            XmlAttribute nameAttr = element.Attributes[StringResolver.ResolveString(388)];
                            XmlAttribute insertAttr = document.CreateAttribute(StringResolver.ResolveString(555));

                            element.Attributes.InsertAfter(insertAttr, nameAttr);
                        }

                        // The attributes set here are assumed to exist. The ones not created above
                        // throw a NullReferenceException when absent, and the message is returned.
                        element.Attributes[StringResolver.ResolveString(388)].Value = settingName;
                        element.Attributes[StringResolver.ResolveString(555)].Value = settingFlag.ToString();
                        element.Attributes[StringResolver.ResolveString(534)].Value = settingOption.ToString();
                        element.Attributes[StringResolver.ResolveString(397)].Value = settingText;
                        element.Attributes[StringResolver.ResolveString(443)].Value = settingNumber.ToString();
                        element.Attributes[StringResolver.ResolveString(420)].Value = settingFormat;
                        found = true;
                    }
                }

                // Only the root element's markup is stored, so any XML declaration or content
                // outside the root is dropped.
                xml = document.DocumentElement.OuterXml;
                record[StringResolver.ResolveString(3118)] = xml;

                // If no element matched, the in-memory record is discarded. AppendSettingsElement
                // fetches the record again and saves its own copy.
                if (!found)
                {
                    found = AppendSettingsElement(
                        service, 
                        configurationId, 
                        settingName, 
                        settingFlag, 
                        settingOption, 
                        settingText, 
                        settingNumber, 
                        settingFormat, 
                        recordId);
                }
                else
                {
                    service.Update(record);
                }

                return StringResolver.ResolveString(1876);
            }
            catch (Exception ex)
            {
                // Every failure, including from AppendSettingsElement, becomes a returned message
                // instead of an exception.
                return ex.Message;
            }
        }

        /// <summary>
        /// Builds a new configuration XML record by text concatenation from the single global
        /// config entry. It throws unless exactly one such entry exists. The text values are
        /// escaped, so XML special characters in the settings are stored as character entities.
        /// </summary>
        private static Guid CreateConfigurationRecord(Entity target, IOrganizationService service, string entityName, bool settingOption, string settingName, string settingText, int settingNumber, string settingFormat, Guid recordId)
        {
            // The query must return exactly one entry. Zero entries and duplicates both throw
            // before anything is created.
            var entries = QueryHelper.RetrieveConfigEntries(service);

            if (entries.Entities.Count != 1)
            {
                throw new InvalidPluginExecutionException(StringResolver.ResolveString(4068));
            }
            
            var value = entries.Entities[0].Attributes[StringResolver.ResolveString(1355)].ToString();

            var record = new Entity(StringResolver.ResolveString(3045));

            // The bool, int and Guid values are inserted without escaping because their text forms
            // ("True"/"False", digits, hex with hyphens) hold no XML special characters.
            record[StringResolver.ResolveString(3118)] = StringResolver.ResolveString(4127) + SecurityElement.Escape(entityName) + StringResolver.ResolveString(4172) + SecurityElement.Escape(value) + StringResolver.ResolveString(4191) + SecurityElement.Escape(settingName) + StringResolver.ResolveString(4236) + settingOption + StringResolver.ResolveString(4265) + SecurityElement.Escape(settingText) + StringResolver.ResolveString(4296) + settingNumber + StringResolver.ResolveString(4327) + SecurityElement.Escape(settingFormat) + StringResolver.ResolveString(4358) + recordId + StringResolver.ResolveString(4393);

            // Returns the new record's id. The sequence record below references it.
            return service.Create(record);
        }

        /// <summary>
        /// Creates a configuration record, a sequence record that references it, and a child record
        /// that references the sequence, in that order because each needs the id of the one before.
        /// </summary>
        private static void CreateSequenceRecords(
            Entity target,
            IOrganizationService service,
            string entityName,
            string settingName,
            bool settingOption,
            string settingText,
            int settingNumber,
            string settingFormat,
            Guid recordId,
            Guid configurationId,
            int typeCode)
        {
            var entries = QueryHelper.RetrieveDefaultEntries(service);

            // Each of the three lookups must return exactly one record. Otherwise the method
            // returns quietly and creates nothing.
            if (entries.Entities.Count != 1)
            {
                return;
            }

            var firstId = entries.Entities[0].Id;

            entries = QueryHelper.RetrieveSecondMatchingEntries(service);

            if (entries.Entities.Count != 1)
            {
                return;
            }

            var secondId = entries.Entities[0].Id;

            // The third lookup uses the second id together with the type code parsed from the
            // combined value.
            entries = QueryHelper.RetrieveByIdAndCount(service, secondId, typeCode);

            if (entries.Entities.Count != 1)
            {
                return;
            }

            var thirdId = entries.Entities[0].Id;

            // The configuration record is created only after all three lookups succeed, so a
            // failed lookup leaves no partial records.
            var configId = CreateConfigurationRecord(target, service, entityName, settingOption, settingName, settingText, settingNumber, settingFormat, recordId);

            var sequence = new Entity(StringResolver.ResolveString(3154));

            sequence[StringResolver.ResolveString(4428)] = false;

            sequence[StringResolver.ResolveString(4459)] = new OptionSetValue(1);
            sequence[StringResolver.ResolveString(4492)] = new BooleanManagedProperty(true);
            sequence[StringResolver.ResolveString(4521)] = new BooleanManagedProperty(false);
            sequence[StringResolver.ResolveString(4538)] = new OptionSetValue(0);
            // The name is a fixed prefix followed by the entity name from the combined value.
            sequence[StringResolver.ResolveString(388)] = StringResolver.ResolveString(4547) + entityName;
            sequence[StringResolver.ResolveString(4739)] = new EntityReference(StringResolver.ResolveString(4764), firstId);

            sequence[StringResolver.ResolveString(4785)] = 10;

            sequence[StringResolver.ResolveString(4794)] = new EntityReference(StringResolver.ResolveString(4819), secondId);

            sequence[StringResolver.ResolveString(4840)] = new OptionSetValue(20);
            sequence[StringResolver.ResolveString(4851)] = new OptionSetValue(0);

            sequence[StringResolver.ResolveString(4890)] = new EntityReference(StringResolver.ResolveString(4927), thirdId);

            // The new configuration record is referenced here, while the next field stores the id
            // of the configuration found earlier, so both are linked.
            sequence[StringResolver.ResolveString(1799)] = new EntityReference(StringResolver.ResolveString(3045), configId);

            sequence[StringResolver.ResolveString(4960)] = configurationId;

            // The returned id links the child record created next.
            var sequenceId = service.Create(sequence);

            var child = new Entity(StringResolver.ResolveString(2245));

            child[StringResolver.ResolveString(388)] = StringResolver.ResolveString(479);
            // The child carries the same earlier configuration id as the sequence.
            child[StringResolver.ResolveString(4960)] = configurationId;
            child[StringResolver.ResolveString(2192)] = new EntityReference(StringResolver.ResolveString(3154), sequenceId);
            child[StringResolver.ResolveString(4981)] = StringResolver.ResolveString(479);
            child[StringResolver.ResolveString(4492)] = new BooleanManagedProperty(true);
            child[StringResolver.ResolveString(5004)] = new OptionSetValue(0);

            child[StringResolver.ResolveString(5023)] = StringResolver.ResolveString(126);

            service.Create(child);
        }

        /// <summary>
        /// Adds one settings element for the record to the configuration's XML and saves it.
        /// Returns false only when the record comes back null.
        /// </summary>
        private static bool AppendSettingsElement(IOrganizationService service, Guid configurationId, string settingName, bool settingFlag, bool settingOption, string settingText, int settingNumber, string settingFormat, Guid recordId)
        {
            var added = false;
            try
            {
                var record = service.Retrieve(
                    StringResolver.ResolveString(3045), 
                    configurationId, 
                    new ColumnSet(new[] { StringResolver.ResolveString(3118) }));

                if (record != null)
                {
                    var xml = record.Attributes[StringResolver.ResolveString(3118)].ToString();
                    var document = new XmlDocument();
                    document.XmlResolver = null;
                    document.LoadXml(xml);

                    // The element is attached to the root by the first AppendChild. Later
                    // AppendChild calls move the already-attached element to the end, so it
                    // appears once, as the last child.
                    var element = document.CreateElement(StringResolver.ResolveString(5062));

                    // Attributes are created with no namespace, matching the plain attribute names
                    // read by UpdateSettingsXml.
                    var attribute = document.CreateNode(XmlNodeType.Attribute, StringResolver.ResolveString(388), null);
                    attribute.Value = settingName;
                    element.Attributes.SetNamedItem(attribute);
                    document.DocumentElement.AppendChild(element);

                    attribute = document.CreateNode(XmlNodeType.Attribute, StringResolver.ResolveString(555), null);
                    attribute.Value = settingFlag.ToString();
                    element.Attributes.SetNamedItem(attribute);
                    document.DocumentElement.AppendChild(element);

                    attribute = document.CreateNode(XmlNodeType.Attribute, StringResolver.ResolveString(534), null);
                    attribute.Value = settingOption.ToString();
                    element.Attributes.SetNamedItem(attribute);
                    document.DocumentElement.AppendChild(element);

                    attribute = document.CreateNode(XmlNodeType.Attribute, StringResolver.ResolveString(397), null);
                    attribute.Value = settingText;
                    element.Attributes.SetNamedItem(attribute);
                    document.DocumentElement.AppendChild(element);

                    attribute = document.CreateNode(XmlNodeType.Attribute, StringResolver.ResolveString(443), null);
                    attribute.Value = settingNumber.ToString();
                    element.Attributes.SetNamedItem(attribute);
                    document.DocumentElement.AppendChild(element);

                    attribute = document.CreateNode(XmlNodeType.Attribute, StringResolver.ResolveString(420), null);
                    attribute.Value = settingFormat;
                    element.Attributes.SetNamedItem(attribute);
                    document.DocumentElement.AppendChild(element);

                    // The id attribute is written in the same Guid string form that
                    // UpdateSettingsXml compares against.
                    attribute = document.CreateNode(XmlNodeType.Attribute, StringResolver.ResolveString(363), null);
                    attribute.Value = recordId.ToString();
                    element.Attributes.SetNamedItem(attribute);
                    document.DocumentElement.AppendChild(element);

                    // As in UpdateSettingsXml, only the root element's markup is stored.
                    xml = document.DocumentElement.OuterXml;
                    record[StringResolver.ResolveString(3118)] = xml;
                    service.Update(record);

                    added = true;
                }
            }
            catch (Exception ex)
            {
                // Only the message is kept. Inside UpdateSettingsXml this exception is caught
                // again and returned as a string.
                throw new InvalidPluginExecutionException(ex.Message);
            }

            return added;
        }
    }
}
