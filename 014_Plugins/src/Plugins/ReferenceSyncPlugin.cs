/*
 * Builds or extends a group of linked records from one target entity. ProcessRecord reads a
 * pipe-separated number and name, plus optional settings, from the target. It then resolves five
 * lookup records that must each be unique. If a record already matches the source value,
 * ProcessRecord appends XML to existing definition records; otherwise it creates new definition,
 * relationship and role records. AppendAttributeXml edits a record's stored XML, CreateAttribute
 * builds new XML text, and CreateRelationship pairs a new attribute with a relationship and a role
 * record. Lookup failures before the first write end in a silent return, while later failures
 * throw InvalidPluginExecutionException.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System.ServiceModel;
using System.Security;
using System.Xml;
namespace Plugins
{
    class ReferenceSyncPlugin
    {
        public ReferenceSyncPlugin() { }
        /// <summary>
        /// Needs the target entity under a pooled input-parameter key. If the source value does not
        /// split into exactly two pipe-separated parts, the method returns without any query or
        /// write.
        /// </summary>
        public static void ProcessRecord(IPluginExecutionContext context,
            IOrganizationService service)
        {
            EntityCollection results;
            Entity target = (Entity)context.InputParameters[StringPool.ReadString(446)];
            Guid firstNumberedId;
            Guid fixedRecordId;
            Guid firstCodeId;
            Guid secondCodeId;
            Guid recordId;
            Guid relationshipId;
            Guid secondNumberedId;
            Guid secondAttributeId;
            string targetName = "";
            int targetNumber = 0;
            string displayName = "";
            string descriptionText = "";
            int lengthValue = 0;
            string formatText = "";
            bool flagValue = false;
            // The source attribute must be present: GetAttributeValue returns null when it is
            // absent, and calling ToString on that null throws before any check runs.
            string sourceValue = target.GetAttributeValue<string>(StringPool.ReadString(2223)).ToString();
            // For example, "12|Orders" gives the parts "12" and "Orders". "12" gives one part and
            // "1|a|b" gives three, and in both cases the whole method does nothing.
            string[] parts = sourceValue.Split(new char[] { '|' });
            if (parts.Length == 2)
            {
                string existingId;
                Entity firstMatch;
                EntityReference reference;
                string xmlResult;
                Entity relationship;
                Entity secondMatch;
                Guid attributeId;
                Entity roleEntity;
                // int.Parse throws FormatException for a non-numeric first part such as
                // "x|Orders"; it does not skip the record.
                targetNumber = int.Parse(parts[0]);
                targetName = parts[1];
                // The four optional settings keep their defaults (empty string, 0, false) when the
                // attribute is absent. The ?? covers a key that is present but holds null.
                if (target.Contains(StringPool.ReadString(3969))) descriptionText = target.GetAttributeValue<string>(StringPool.ReadString(3969)) ?? "";
                if (target.Contains(StringPool.ReadString(4002))) lengthValue = target.GetAttributeValue<int>(StringPool.ReadString(4002));
                if (target.Contains(StringPool.ReadString(4031))) formatText = target.GetAttributeValue<string>(StringPool.ReadString(4031)) ?? "";
                if (target.Contains(StringPool.ReadString(4064))) flagValue = target.GetAttributeValue<bool>(StringPool.ReadString(4064));
                else flagValue = false;
                // Unlike the optional settings, the display name and record id are required. A
                // missing name throws on ToString, and a missing id throws from the indexer.
                displayName = target.GetAttributeValue<string>(StringPool.ReadString(2349)).ToString();
                recordId = (System.Guid)target[StringPool.ReadString(1340)];
                // Each of these five lookups must match exactly one record; zero or several
                // matches end the method silently, before anything is written. The two numbered
                // lookups reuse the code ids found just before them, so this order must stay.
                results = EntityQueries.RetrieveByFixedNameAndStatus(service);
                if (results.Entities.Count != 1) return;
                fixedRecordId = results.Entities[0].Id;
                results = EntityQueries.RetrieveByFixedCodeOne(service);
                if (results.Entities.Count != 1) return;
                firstCodeId = results.Entities[0].Id;
                results = EntityQueries.RetrieveByFixedCodeTwo(service);
                if (results.Entities.Count != 1) return;
                secondCodeId = results.Entities[0].Id;
                results = EntityQueries.RetrieveByIdAndNumber(service, firstCodeId, targetNumber);
                if (results.Entities.Count != 1) return;
                firstNumberedId = results.Entities[0].Id;
                results = EntityQueries.RetrieveByIdAndNumber(service, secondCodeId, targetNumber);
                if (results.Entities.Count != 1) return;
                secondNumberedId = results.Entities[0].Id;
                // Any match on the full source value and record id selects the update path, and
                // the else branch creates everything from scratch. Only the presence of a match
                // matters here.
                results = EntityQueries.RetrieveByStringAndId(service, sourceValue, recordId);
                if (results.Entities.Count > 0)
                {
                    existingId = results.Entities[0].Id.ToString();
                    // In the update path a missing or ambiguous first match is an error and
                    // throws, unlike the silent returns above.
                    results = EntityQueries.RetrieveByConcatenatedText(service, targetName, StringPool.ReadString(2487));
                    if (results.Entities.Count != 1) throw new InvalidPluginExecutionException(StringPool.ReadString(6275));
                    firstMatch = results.Entities[0];
                    // The attribute id comes from a lookup attribute on the match. If the second
                    // match is not found, this same id is passed to CreateRelationship as the
                    // referenced attribute.
                    reference = (EntityReference)firstMatch.Attributes[StringPool.ReadString(2500)];
                    attributeId = reference.Id;
                    xmlResult = AppendAttributeXml(service, attributeId, displayName, descriptionText, lengthValue, formatText, recordId);
                    // AppendAttributeXml returns the same pooled success string that this line
                    // compares against. Any other result, such as its not-found string, aborts the
                    // plugin.
                    if (xmlResult != StringPool.ReadString(2577)) throw new InvalidPluginExecutionException(StringPool.ReadString(6421));
                    // firstMatch is sent back with the attributes it was retrieved with; the XML
                    // was already saved inside AppendAttributeXml.
                    service.Update(firstMatch);
                    results = EntityQueries.RetrieveByConcatenatedText(service, targetName, StringPool.ReadString(2732));
                    // When the second match is absent or not unique, a new attribute, relationship
                    // and role are created that point back at the first match's attribute id.
                    if (results.Entities.Count != 1) CreateRelationship(target, service, targetName, displayName, flagValue, descriptionText, lengthValue, formatText, recordId, firstCodeId, fixedRecordId, secondCodeId, secondNumberedId, attributeId);
                    else
                    {
                        secondMatch = results.Entities[0];
                        reference = (EntityReference)secondMatch.Attributes[StringPool.ReadString(2500)];
                        attributeId = reference.Id;
                        xmlResult = AppendAttributeXml(service, attributeId, displayName, descriptionText, lengthValue, formatText, recordId);
                        if (xmlResult != StringPool.ReadString(2577)) throw new InvalidPluginExecutionException(StringPool.ReadString(6561));
                        service.Update(secondMatch);
                    }
                }
                else
                {
                    // Two separate attribute records are created from identical inputs, one for
                    // each relationship built below.
                    attributeId = CreateAttribute(target, service, targetName, displayName, flagValue, descriptionText, lengthValue, formatText, recordId);
                    secondAttributeId = CreateAttribute(target, service, targetName, displayName, flagValue, descriptionText, lengthValue, formatText, recordId);
                    // The same Entity instance is created twice. The first Create uses the first
                    // code, numbered record and attribute. Before the second Create, four fields
                    // are overwritten with the second set, while every other field carries over,
                    // including the plain field holding attributeId.
                    relationship = new Entity(StringPool.ReadString(3855));
                    relationship[StringPool.ReadString(4955)] = false;
                    relationship[StringPool.ReadString(4986)] = new OptionSetValue(1);
                    relationship[StringPool.ReadString(5019)] = new BooleanManagedProperty(true);
                    relationship[StringPool.ReadString(5048)] = new BooleanManagedProperty(false);
                    relationship[StringPool.ReadString(5065)] = new OptionSetValue(0);
                    relationship[StringPool.ReadString(713)] = StringPool.ReadString(6701) + targetName;
                    relationship[StringPool.ReadString(5244)] = new EntityReference(StringPool.ReadString(5269), fixedRecordId);
                    relationship[StringPool.ReadString(5290)] = 10;
                    relationship[StringPool.ReadString(5299)] = new EntityReference(StringPool.ReadString(5324), firstCodeId);
                    relationship[StringPool.ReadString(5345)] = new OptionSetValue(20);
                    relationship[StringPool.ReadString(5356)] = new OptionSetValue(0);
                    relationship[StringPool.ReadString(5395)] = new EntityReference(StringPool.ReadString(5432), firstNumberedId);
                    relationship[StringPool.ReadString(2500)] = new EntityReference(StringPool.ReadString(3746), attributeId);
                    relationship[StringPool.ReadString(5465)] = attributeId;
                    service.Create(relationship);
                    relationship[StringPool.ReadString(713)] = StringPool.ReadString(5074) + targetName;
                    relationship[StringPool.ReadString(5395)] = new EntityReference(StringPool.ReadString(5432), secondNumberedId);
                    relationship[StringPool.ReadString(5299)] = new EntityReference(StringPool.ReadString(5324), secondCodeId);
                    relationship[StringPool.ReadString(2500)] = new EntityReference(StringPool.ReadString(3746), secondAttributeId);
                    // Only the second relationship's id is kept, and the role record below links
                    // to it.
                    relationshipId = service.Create(relationship);
                    // The role record ties the first attribute id to the second relationship,
                    // using the same fields and values as the role record in CreateRelationship.
                    roleEntity = new Entity(StringPool.ReadString(2946));
                    roleEntity[StringPool.ReadString(713)] = StringPool.ReadString(804);
                    roleEntity[StringPool.ReadString(5465)] = attributeId;
                    roleEntity[StringPool.ReadString(2893)] = new EntityReference(StringPool.ReadString(3855), relationshipId);
                    roleEntity[StringPool.ReadString(5486)] = StringPool.ReadString(804);
                    roleEntity[StringPool.ReadString(5019)] = new BooleanManagedProperty(true);
                    roleEntity[StringPool.ReadString(5509)] = new OptionSetValue(0);
                    roleEntity[StringPool.ReadString(5528)] = StringPool.ReadString(446);
                    service.Create(roleEntity);
                }
            }
        }
        /// <summary>
        /// Appends one new child element carrying five attributes to the root of the given record's
        /// XML column, saves the record, and returns a status string that the caller compares with
        /// the success value.
        /// </summary>
        private static string AppendAttributeXml(IOrganizationService service,
            Guid attributeId, string displayName,
            string descriptionText, int lengthValue,
            string formatText, Guid recordId)
        {
            try
            {
                Entity attribute;
                attribute =
                    service.Retrieve(StringPool.ReadString(3746),
                        attributeId,
                        new ColumnSet(new string[] { StringPool.ReadString(3819) }));
                if (attribute == null)
                {
                    return StringPool.ReadString(3844);
                }
                // A missing XML column throws here from the indexer and is rethrown below as
                // InvalidPluginExecutionException.
                string xml = attribute.Attributes[StringPool.ReadString(3819)].ToString();
                XmlDocument document = new XmlDocument();
                // Setting XmlResolver to null stops LoadXml from resolving external entities or
                // DTDs named in the stored text.
                document.XmlResolver = null;
                document.LoadXml(xml);
                XmlElement element = document.CreateElement(StringPool.ReadString(5567));
                XmlNode node = document.CreateNode(XmlNodeType.Attribute, StringPool.ReadString(713), null);
                node.Value = displayName;
                // SetNamedItem replaces any attribute that has the same name, so each of the five
                // names must differ for every value to survive.
                element.Attributes.SetNamedItem(node);
                // AppendChild runs after every attribute, but appending a node already in the tree
                // moves it, so the element ends up exactly once, as the root's last child.
                document.DocumentElement.AppendChild(element);
                node = document.CreateNode(XmlNodeType.Attribute, StringPool.ReadString(722), null);
                node.Value = descriptionText;
                element.Attributes.SetNamedItem(node);
                document.DocumentElement.AppendChild(element);
                node = document.CreateNode(XmlNodeType.Attribute, StringPool.ReadString(768), null);
                node.Value = lengthValue.ToString();
                element.Attributes.SetNamedItem(node);
                document.DocumentElement.AppendChild(element);
                node = document.CreateNode(XmlNodeType.Attribute, StringPool.ReadString(745), null);
                node.Value = formatText.ToString();
                element.Attributes.SetNamedItem(node);
                document.DocumentElement.AppendChild(element);
                node = document.CreateNode(XmlNodeType.Attribute, StringPool.ReadString(688), null);
                node.Value = recordId.ToString();
                element.Attributes.SetNamedItem(node);
                document.DocumentElement.AppendChild(element);
                // Only the root element's OuterXml is stored, so any XML declaration or other
                // prolog in the original text is dropped on save.
                xml = document.DocumentElement.OuterXml;
                attribute[StringPool.ReadString(3819)] = xml;
                service.Update(attribute);
                return StringPool.ReadString(2577);
            }
            catch (Exception ex)
            {
                // Every failure, including those from Retrieve and Update, is converted here; the
                // message is kept, but the original exception type and stack trace are not.
                throw new InvalidPluginExecutionException(ex.Message);
            }
        }
        /// <summary>
        /// Builds the definition XML by plain string concatenation and creates the record. The text
        /// values are escaped for XML before they are joined in.
        /// </summary>
        private static Guid CreateAttribute(Entity source, IOrganizationService service,
            string targetName, string displayName,
            bool flagValue, string descriptionText,
            int lengthValue, string formatText, Guid recordId)
        {
            bool defaultFlag = false;
            EntityCollection results;
            string fixedValue;
            // The lookup must find exactly one record. Otherwise creation throws, unlike the
            // silent returns in ProcessRecord.
            results = EntityQueries.RetrieveByFixedPair(service);
            if (results.Entities.Count != 1) throw new InvalidPluginExecutionException(StringPool.ReadString(4595));
            // fixedValue goes into the XML as read, without the escaping applied to the caller's
            // text values.
            fixedValue = results.Entities[0].Attributes[StringPool.ReadString(1203)].ToString();
            Entity attribute = new Entity(StringPool.ReadString(3746));
            // Booleans join in their ToString form, True or False, and defaultFlag is always
            // False. A length of 50 is written as the characters 50, and the record id uses the
            // default hyphenated Guid format.
            attribute[StringPool.ReadString(3819)] =
                StringPool.ReadString(4654) + SecurityElement.Escape(targetName)
                                        + StringPool.ReadString(4699) + fixedValue
                                        + StringPool.ReadString(4718) + SecurityElement.Escape(displayName)
                                        + StringPool.ReadString(4763) + defaultFlag.ToString()
                                        + StringPool.ReadString(6871) + flagValue
                                        + StringPool.ReadString(4792) + SecurityElement.Escape(descriptionText)
                                        + StringPool.ReadString(4823) + lengthValue.ToString()
                                        + StringPool.ReadString(4854) + SecurityElement.Escape(formatText)
                                        + StringPool.ReadString(4885) + recordId.ToString()
                                        + StringPool.ReadString(4920);
            // Returns the new record's id, which callers place into relationship lookups and
            // fields.
            return service.Create(attribute);
        }
        /// <summary>
        /// Creates one attribute, one relationship and one role record. The relationship copies the
        /// second one built in ProcessRecord's create path, but its plain Guid field holds the
        /// caller's existing attribute id.
        /// </summary>
        private static void CreateRelationship(Entity source, IOrganizationService service,
            string targetName, string displayName,
            bool flagValue, string descriptionText,
            int lengthValue, string formatText, Guid recordId, Guid firstCodeId, Guid fixedRecordId, Guid secondCodeId, Guid secondNumberedId, Guid referencedAttributeId)
        {
            Guid attributeId = CreateAttribute(source, service,
                targetName, displayName,
                flagValue, descriptionText,
                lengthValue, formatText, recordId);
            Entity relationship = new Entity(StringPool.ReadString(3855));
            relationship[StringPool.ReadString(4955)] = false;
            relationship[StringPool.ReadString(4986)] = new OptionSetValue(1);
            relationship[StringPool.ReadString(5019)] = new BooleanManagedProperty(true);
            relationship[StringPool.ReadString(5048)] = new BooleanManagedProperty(false);
            relationship[StringPool.ReadString(5065)] = new OptionSetValue(0);
            relationship[StringPool.ReadString(713)] = StringPool.ReadString(5074) + targetName;
            relationship[StringPool.ReadString(5244)] = new EntityReference(StringPool.ReadString(5269), fixedRecordId);
            relationship[StringPool.ReadString(5290)] = 10;
            relationship[StringPool.ReadString(5299)] = new EntityReference(StringPool.ReadString(5324), secondCodeId);
            relationship[StringPool.ReadString(5345)] = new OptionSetValue(20);
            relationship[StringPool.ReadString(5356)] = new OptionSetValue(0);
            relationship[StringPool.ReadString(5395)] = new EntityReference(StringPool.ReadString(5432), secondNumberedId);
            // The lookup points at the attribute just created, while the plain Guid field below
            // carries the id passed in from the first match.
            relationship[StringPool.ReadString(2500)] = new EntityReference(StringPool.ReadString(3746), attributeId);
            relationship[StringPool.ReadString(5465)] = referencedAttributeId;
            // The relationship must be created before the role record, because the role record
            // needs its returned id.
            Guid relationshipId = service.Create(relationship);
            Entity roleEntity = new Entity(StringPool.ReadString(2946));
            roleEntity[StringPool.ReadString(713)] = StringPool.ReadString(804);
            // The role record stores the referenced id rather than the new attribute's id, and
            // links to the relationship just created.
            roleEntity[StringPool.ReadString(5465)] = referencedAttributeId;
            roleEntity[StringPool.ReadString(2893)] = new EntityReference(StringPool.ReadString(3855), relationshipId);
            roleEntity[StringPool.ReadString(5486)] = StringPool.ReadString(804);
            roleEntity[StringPool.ReadString(5019)] = new BooleanManagedProperty(true);
            roleEntity[StringPool.ReadString(5509)] = new OptionSetValue(0);
            roleEntity[StringPool.ReadString(5528)] = StringPool.ReadString(446);
            service.Create(roleEntity);
        }
    }
}
