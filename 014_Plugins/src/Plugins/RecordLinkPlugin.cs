/*
 * Configures an autonumber definition that is stored as XML on records found by two lookups keyed
 * by a field name. Execute reads the entity from the plugin input and merges its settings with the
 * post image, letting input values win. It also splits a packed 'length|field' value from the post
 * image. It then rewrites the matching XML element on the first looked-up record through
 * UpdateAutonumberingXml, which falls back to AppendAutonumberingXml when no element carries the
 * autonumber id. The second record is updated the same way, or, when that lookup does not return
 * exactly one record, CreateRelationshipRecords builds a new XML record and the records that point
 * to it.
 */
using System;
using System.Xml;
using System.Security;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
namespace Plugins {
    /// <summary>
    /// Every member is static and all data passes through parameters, so calls share no state
    /// between executions.
    /// </summary>
    internal class RecordLinkPlugin {
        /// <summary>
        /// Paramétrage de l'autonumber sur l'entité sélectionnée dans la vue : mise à jour ou création de l'autonumber est insert du champs si nécessaire.
        /// </summary>
        /// <param name="context">IPluginExecutionContext du contexte.</param>
        /// <param name="service">IOrganizationService du service.</param>
        /// <param name="preImage">Entity</param>
        /// <param name="postImage">Entity</param>
        public static void Execute(IPluginExecutionContext context, IOrganizationService service, Entity preImage, Entity postImage) {
            EntityCollection results;
            // Entity taken from the input parameters by a direct cast, so a missing key or a value
            // that is not an Entity throws before any work is done.
            Entity parameters = ((Entity)(context.InputParameters[StringPool.ReadString(446)]));
            System.Guid autonumberid;
            System.Guid parametersId;
            string field = "";
            int length = 0;
            string format = "";
            string presuffix = "";
            int step = 0;
            string suffix = "";
            bool numericalprint = false;
            bool forceWorkflowCompatibility = false;
            // The packed length/field value may not change: if the input carries it and its text
            // differs from the post image's, the operation is rejected with an exception.
            if (parameters.Contains(StringPool.ReadString(2223))) {
                if (postImage[StringPool.ReadString(2223)].ToString() != parameters[StringPool.ReadString(2223)].ToString()) {
                    throw new Exception(StringPool.ReadString(3904));
                }
            }
            // The post image must hold this value, and splitting on '|' must give exactly two
            // parts, e.g. '12|abc' gives length 12 and field 'abc'; any other count ends the
            // method silently with nothing written.
            string[] parts = postImage.GetAttributeValue<string>(StringPool.ReadString(2223)).ToString().Split(new char[] {'|'});
            if((parts.Length != 2)) return;
            // Int32.Parse throws FormatException when the first part is not a whole number;
            // surrounding spaces are accepted, so ' 12' parses but '12a' does not.
            length = Int32.Parse(parts[0]);
            field = parts[1];
            // Each setting takes the input entity's value when present there and the post image's
            // value otherwise; GetAttributeValue returns null for a missing string and 0 for a
            // missing int, so step becomes 0 when neither side holds it.
            if (parameters.Contains(StringPool.ReadString(3969))) presuffix = parameters.GetAttributeValue<string>(StringPool.ReadString(3969)); else presuffix = postImage.GetAttributeValue<string>(StringPool.ReadString(3969));
            if (parameters.Contains(StringPool.ReadString(4002))) step = parameters.GetAttributeValue<int>(StringPool.ReadString(4002)); else step = postImage.GetAttributeValue<int>(StringPool.ReadString(4002));
            if (parameters.Contains(StringPool.ReadString(4031))) suffix = parameters.GetAttributeValue<string>(StringPool.ReadString(4031)); else suffix = postImage.GetAttributeValue<string>(StringPool.ReadString(4031));
            if (parameters.Contains(StringPool.ReadString(2349))) format = parameters.GetAttributeValue<string>(StringPool.ReadString(2349)); else format = postImage.GetAttributeValue<string>(StringPool.ReadString(2349));
            // Both sides are checked with Contains so that a flag absent from input and image
            // defaults to false.
            if (parameters.Contains(StringPool.ReadString(4064))) numericalprint = parameters.GetAttributeValue<bool>(StringPool.ReadString(4064)); else {
                if (postImage.Contains(StringPool.ReadString(4064))) numericalprint = postImage.GetAttributeValue<bool>(StringPool.ReadString(4064)); else numericalprint = false;
            }
            OptionSetValue tmpOption;
            if (parameters.Contains(StringPool.ReadString(4115))) tmpOption = parameters.GetAttributeValue<OptionSetValue>(StringPool.ReadString(4115)); else tmpOption = postImage.GetAttributeValue<OptionSetValue>(StringPool.ReadString(4115));
            // Only option values 0 and 1 are mapped; null or any other value leaves the flag
            // false.
            if((tmpOption != null)) {
                if((tmpOption.Value == 0)) forceWorkflowCompatibility = false; else if((tmpOption.Value == 1)) forceWorkflowCompatibility = true;
            }
            // The autonumber id must be present in the input entity or the cast throws; it is the
            // key matched against the id attribute of each XML element.
            autonumberid = ((System.Guid)(parameters[StringPool.ReadString(1340)]));
            // Exactly one record must match the field name in this first lookup; zero or several
            // abort the whole operation with an exception.
            results = EntityQueries.RetrieveByConcatenatedText(service, field, StringPool.ReadString(2487));
            if((results.Entities.Count != 1)) throw new Exception(StringPool.ReadString(4151));
            Entity entityUnique = results.Entities[0];
            // CreateRelationshipRecords writes this same attribute as a reference to the XML
            // storage record, so its Id names the record whose XML gets rewritten.
            EntityReference entUnique = ((EntityReference)(entityUnique.Attributes[StringPool.ReadString(2500)]));
            parametersId = entUnique.Id;
            // Any result other than the success string, including an exception message caught
            // inside the call, becomes an exception here.
            string res = UpdateAutonumberingXml(service, parametersId, format, numericalprint, forceWorkflowCompatibility, presuffix, step, suffix, autonumberid);
            if((res != StringPool.ReadString(2577))) throw new Exception(StringPool.ReadString(4311));
            service.Update(entityUnique);
            // Second lookup with a different key: when it does not find exactly one record, the
            // supporting records are created instead, using the parsed length to pick the field
            // relationship.
            results = EntityQueries.RetrieveByConcatenatedText(service, field, StringPool.ReadString(2732));
            if((results.Entities.Count != 1)) {
                CreateRelationshipRecords(parameters, service, field, format, forceWorkflowCompatibility, presuffix, step, suffix, autonumberid, parametersId, length);
            } else {
                Entity entityEditable = results.Entities[0];
                entUnique = ((EntityReference)(entityEditable.Attributes[StringPool.ReadString(2500)]));
                parametersId = entUnique.Id;
                // Same rewrite and success check as for the first record, with its own failure
                // message.
                res = UpdateAutonumberingXml(service, parametersId, format, numericalprint, forceWorkflowCompatibility, presuffix, step, suffix, autonumberid);
                if((res != StringPool.ReadString(2577))) throw new Exception(StringPool.ReadString(4453));
                service.Update(entityEditable);
            }
        }
        /// <summary>
        /// Returns the success pool string when an element was rewritten or appended; any exception
        /// is caught and its message returned, so callers must compare the result instead of
        /// relying on a throw.
        /// </summary>
        private static string UpdateAutonumberingXml(IOrganizationService service, System.Guid recordid, string format, bool numericalprint, bool forceWorkflowCompatibility, string prefix, int step, string suffix, System.Guid autonumberid) {
            try {
                bool updated = false;
                // Only the XML column is fetched, so the later Update sends back just that column.
                Entity entSource = service.Retrieve(StringPool.ReadString(3746), recordid, new ColumnSet(new string[] {
                            StringPool.ReadString(3819)}));
                if((entSource == null)) {
                    return StringPool.ReadString(3844);
                }
                string resStr = entSource.Attributes[StringPool.ReadString(3819)].ToString();
                XmlDocument xmlDoc = new XmlDocument();
                // A null resolver keeps LoadXml from fetching external DTDs or entities.
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(resStr);
                // Each child of the root is cast to XmlElement and must carry the id attribute; a
                // text or comment child, or an element without that attribute, throws, and the
                // catch returns the message.
                foreach (XmlElement eleSource in xmlDoc.DocumentElement.ChildNodes) {
                    // Guid.ToString() gives the lowercase hyphenated form and == compares exactly,
                    // so an id stored in another case or format does not match.
                    if((eleSource.Attributes[StringPool.ReadString(688)].Value == autonumberid.ToString())) {
                        // Missing attributes are created before the values are assigned, so the
                        // assignments below never reach a null attribute.
                        if(!eleSource.HasAttribute(StringPool.ReadString(745))) {
                            eleSource.SetAttribute(StringPool.ReadString(745), suffix);
                        }
                        // New attributes go right after the 713 attribute, which must already
                        // exist; both insertions use that anchor, so adding 859 then 880 leaves
                        // the order 713, 880, 859.
                        if(!eleSource.HasAttribute(StringPool.ReadString(859))) {
                            XmlAttribute oldAttSearchField = eleSource.Attributes[StringPool.ReadString(713)];
                            XmlAttribute newAttSearchField = xmlDoc.CreateAttribute(StringPool.ReadString(859));
                            eleSource.Attributes.InsertAfter(newAttSearchField, oldAttSearchField);
                        }
                        if(!eleSource.HasAttribute(StringPool.ReadString(880))) {
                            XmlAttribute oldAttSearchField = eleSource.Attributes[StringPool.ReadString(713)];
                            XmlAttribute newAttSearchField = xmlDoc.CreateAttribute(StringPool.ReadString(880));
                            eleSource.Attributes.InsertAfter(newAttSearchField, oldAttSearchField);
                        }
                        eleSource.Attributes[StringPool.ReadString(713)].Value = format;
                        // Booleans are stored through bool.ToString(), so the text is 'True' or
                        // 'False'.
                        eleSource.Attributes[StringPool.ReadString(880)].Value = numericalprint.ToString();
                        eleSource.Attributes[StringPool.ReadString(859)].Value = forceWorkflowCompatibility.ToString();
                        eleSource.Attributes[StringPool.ReadString(722)].Value = prefix;
                        eleSource.Attributes[StringPool.ReadString(768)].Value = step.ToString();
                        eleSource.Attributes[StringPool.ReadString(745)].Value = suffix;
                        // Every matching element is updated, not only the first, and the flag
                        // stays true once any element matches.
                        updated = true;
                    }
                }
                // Only the root element's OuterXml is kept, so an XML declaration or nodes outside
                // the root are dropped on save.
                resStr = xmlDoc.DocumentElement.OuterXml;
                entSource[StringPool.ReadString(3819)] = resStr;
                if(!updated) {
                    // With no match, the in-memory document is discarded and
                    // AppendAutonumberingXml reloads the record and adds an element; its bool
                    // result is ignored, and any exception it throws is caught below and returned
                    // as text.
                    AppendAutonumberingXml(service, recordid, format, numericalprint, forceWorkflowCompatibility, prefix, step, suffix, autonumberid);
                } else {
                    service.Update(entSource);
                }
                return StringPool.ReadString(2577);
            }
            catch (Exception ex) {
                return ex.Message;
            }
        }
        /// <summary>
        /// Creates a new XML storage record and returns its id. The fixed-pair lookup must return
        /// exactly one record, whose value is embedded in the text; any other count throws before
        /// anything is created.
        /// </summary>
        private static Guid CreateXmlRecord(Entity parameters, IOrganizationService organizationService, string recordname, bool forceWorkflowCompatibility, string format, string prefix, int step, string suffix, Guid autonumberid) {
            EntityCollection results = EntityQueries.RetrieveByFixedPair(organizationService);
            if((results.Entities.Count != 1)) throw new InvalidPluginExecutionException(StringPool.ReadString(4595));
            string fixedValue = results.Entities[0].Attributes[StringPool.ReadString(1203)].ToString();
            Entity xmlRecord = new Entity(StringPool.ReadString(3746));
            // format, prefix and suffix pass through SecurityElement.Escape, so 'A&B' is written
            // as 'A&amp;B'; the bool and int go in through their ToString, as 'True'/'False' and
            // digits.
            xmlRecord[StringPool.ReadString(3819)] = string.Concat(new object[] {
                StringPool.ReadString(4654), recordname,
                StringPool.ReadString(4699), fixedValue,
                StringPool.ReadString(4718), SecurityElement.Escape(format),
                StringPool.ReadString(4763), forceWorkflowCompatibility,
                StringPool.ReadString(4792), SecurityElement.Escape(prefix),
                StringPool.ReadString(4823), step,
                StringPool.ReadString(4854), SecurityElement.Escape(suffix),
                StringPool.ReadString(4885), autonumberid.ToString(),
                StringPool.ReadString(4920)});
            return organizationService.Create(xmlRecord);
        }
        /// <summary>
        /// Creates records in dependency order: storage record, then a relationship record
        /// referencing it, then a link record referencing that. If any of the three lookups does
        /// not return exactly one record, the method returns silently before creating anything, and
        /// Execute gets no signal.
        /// </summary>
        private static void CreateRelationshipRecords(Entity parameters, IOrganizationService organizationService, string recordname, string format, bool forceWorkflowCompatibility, string prefix, int step, string suffix, Guid autonumberid, Guid fieldid, int fieldlength) {
            EntityCollection customEntityRelationshipResults = EntityQueries.RetrieveByFixedNameAndStatus(organizationService);
            if((customEntityRelationshipResults.Entities.Count != 1)) {
                return;
            }
            Guid customEntityRelationshipid = customEntityRelationshipResults.Entities[0].Id;
            EntityCollection customEntityResults = EntityQueries.RetrieveByFixedCodeTwo(organizationService);
            if((customEntityResults.Entities.Count != 1)) {
                return;
            }
            Guid customEntityid = customEntityResults.Entities[0].Id;
            // fieldlength is the number parsed from the packed value in Execute and selects the
            // field relationship under the looked-up entity.
            EntityCollection entityFieldRelationshipResults = EntityQueries.RetrieveByIdAndNumber(organizationService, customEntityid, fieldlength);
            if((entityFieldRelationshipResults.Entities.Count != 1)) {
                return;
            }
            Guid entityFieldRelationshipid = entityFieldRelationshipResults.Entities[0].Id;
            // Created only after all three lookups passed, so a failed lookup leaves no storage
            // record behind.
            Guid fieldRecordId = CreateXmlRecord(parameters, organizationService, recordname, forceWorkflowCompatibility, format, prefix, step, suffix, autonumberid);
            Entity relationshipRecord = new Entity(StringPool.ReadString(3855));
            relationshipRecord[StringPool.ReadString(4955)] = false;
            relationshipRecord[StringPool.ReadString(4986)] = new OptionSetValue(1);
            relationshipRecord[StringPool.ReadString(5019)] = new BooleanManagedProperty(true);
            relationshipRecord[StringPool.ReadString(5048)] = new BooleanManagedProperty(false);
            relationshipRecord[StringPool.ReadString(5065)] = new OptionSetValue(0);
            // The name is a pool prefix followed by the field name, e.g. the prefix plus 'abc'.
            relationshipRecord[StringPool.ReadString(713)] = StringPool.ReadString(5074) + recordname;
            relationshipRecord[StringPool.ReadString(5244)] = new EntityReference(StringPool.ReadString(5269), customEntityRelationshipid);
            relationshipRecord[StringPool.ReadString(5290)] = 10;
            relationshipRecord[StringPool.ReadString(5299)] = new EntityReference(StringPool.ReadString(5324), customEntityid);
            relationshipRecord[StringPool.ReadString(5345)] = new OptionSetValue(20);
            relationshipRecord[StringPool.ReadString(5356)] = new OptionSetValue(0);
            relationshipRecord[StringPool.ReadString(5395)] = new EntityReference(StringPool.ReadString(5432), entityFieldRelationshipid);
            // Same attribute Execute reads to reach the storage record that holds the XML.
            relationshipRecord[StringPool.ReadString(2500)] = new EntityReference(StringPool.ReadString(3746), fieldRecordId);
            // fieldid is the storage record id resolved from the first lookup in Execute and is
            // set on both new records.
            relationshipRecord[StringPool.ReadString(5465)] = fieldid;
            Guid entityFieldRecordId = organizationService.Create(relationshipRecord);
            Entity linkRecord = new Entity(StringPool.ReadString(2946));
            linkRecord[StringPool.ReadString(713)] = StringPool.ReadString(804);
            linkRecord[StringPool.ReadString(5465)] = fieldid;
            // Points at the relationship record created just above, whose id exists only after
            // that Create returns.
            linkRecord[StringPool.ReadString(2893)] = new EntityReference(StringPool.ReadString(3855), entityFieldRecordId);
            linkRecord[StringPool.ReadString(5486)] = StringPool.ReadString(804);
            linkRecord[StringPool.ReadString(5019)] = new BooleanManagedProperty(true);
            linkRecord[StringPool.ReadString(5509)] = new OptionSetValue(0);
            linkRecord[StringPool.ReadString(5528)] = StringPool.ReadString(446);
            organizationService.Create(linkRecord);
        }
        /// <summary>
        /// Adds one element with all settings and the autonumber id under the root and saves the
        /// record. Returns true once saved, false when Retrieve gives null, and rethrows any
        /// failure as InvalidPluginExecutionException carrying the original message.
        /// </summary>
        private static bool AppendAutonumberingXml(IOrganizationService service, System.Guid recordid, string format, bool numericalprint, bool forceWorkflowCompatibility, string prefix, int step, string suffix, System.Guid autonumberid) {
            bool blnInsert = false;
            try {
                Entity entSource = service.Retrieve(StringPool.ReadString(3746), recordid, new ColumnSet(new string[] {
                            StringPool.ReadString(3819)}));
                if((entSource != null)) {
                    string resStr = entSource.Attributes[StringPool.ReadString(3819)].ToString();
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.XmlResolver = null;
                    xmlDoc.LoadXml(resStr);
                    XmlElement eleSource = xmlDoc.CreateElement(StringPool.ReadString(5567));
                    XmlNode attributeNode = xmlDoc.CreateNode(XmlNodeType.Attribute, StringPool.ReadString(713), null);
                    attributeNode.Value = format;
                    eleSource.Attributes.SetNamedItem(attributeNode);
                    // AppendChild runs after each attribute, but appending a node already in the
                    // tree moves it, so the root ends with exactly one new element as its last
                    // child.
                    xmlDoc.DocumentElement.AppendChild(eleSource);
                    attributeNode = xmlDoc.CreateNode(XmlNodeType.Attribute, StringPool.ReadString(880), null);
                    attributeNode.Value = numericalprint.ToString();
                    eleSource.Attributes.SetNamedItem(attributeNode);
                    xmlDoc.DocumentElement.AppendChild(eleSource);
                    attributeNode = xmlDoc.CreateNode(XmlNodeType.Attribute, StringPool.ReadString(859), null);
                    attributeNode.Value = forceWorkflowCompatibility.ToString();
                    eleSource.Attributes.SetNamedItem(attributeNode);
                    xmlDoc.DocumentElement.AppendChild(eleSource);
                    attributeNode = xmlDoc.CreateNode(XmlNodeType.Attribute, StringPool.ReadString(722), null);
                    attributeNode.Value = prefix;
                    eleSource.Attributes.SetNamedItem(attributeNode);
                    xmlDoc.DocumentElement.AppendChild(eleSource);
                    attributeNode = xmlDoc.CreateNode(XmlNodeType.Attribute, StringPool.ReadString(768), null);
                    attributeNode.Value = step.ToString();
                    eleSource.Attributes.SetNamedItem(attributeNode);
                    xmlDoc.DocumentElement.AppendChild(eleSource);
                    attributeNode = xmlDoc.CreateNode(XmlNodeType.Attribute, StringPool.ReadString(745), null);
                    attributeNode.Value = suffix;
                    eleSource.Attributes.SetNamedItem(attributeNode);
                    xmlDoc.DocumentElement.AppendChild(eleSource);
                    // The id attribute is written last, in the same Guid.ToString() form that
                    // UpdateAutonumberingXml compares against.
                    attributeNode = xmlDoc.CreateNode(XmlNodeType.Attribute, StringPool.ReadString(688), null);
                    attributeNode.Value = autonumberid.ToString();
                    eleSource.Attributes.SetNamedItem(attributeNode);
                    xmlDoc.DocumentElement.AppendChild(eleSource);
                    resStr = xmlDoc.DocumentElement.OuterXml;
                    entSource[StringPool.ReadString(3819)] = resStr;
                    service.Update(entSource);
                    blnInsert = true;
                }
            }
            catch (Exception ex) {
                throw new InvalidPluginExecutionException(ex.Message);
            }
            return blnInsert;
        }
    }
}
