/*
 * Loads a single record for the reading pane and converts the configuration that drives it between
 * XML and objects. RetrieveRecord puts the record retrieve and, when notes are enabled, a notes
 * query into one ExecuteMultiple call. It reads the answers by position: the record at index 0 and
 * the notes at index 1. GetDisplayValue and GetRegarding turn raw attribute values into display
 * text. ParseConfig and StringifyConfig are static and read or write the same element names from
 * StringTable, so text written by one can be read back by the other.
 */
namespace TelriNia.Xrm.PowerPack.ReadingPane
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Xml;
    using System.Xml.Linq;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Query;

    /// <summary>
    /// Retrieves records for the reading pane and reads and writes its configuration.
    /// </summary>
    public class ReadingPaneService
    {
        /// <summary>
        /// Page size of the notes query. It is also returned to the caller as NotesRetrieveCount,
        /// so the pane can compare it with the total count.
        /// </summary>
        public const int NOTES_RETRIEVE_COUNT = 10;

        /// <summary>
        /// Every Execute call goes through this connection, which the constructor takes as given.
        /// </summary>
        private IOrganizationService _service;

        public ReadingPaneService(IOrganizationService service)
        {
            _service = service;
        }

        /// <summary>
        /// Fills a Record from one server round trip. Success becomes true only when the retrieve
        /// item has no fault. A failure caused by the notes query alone is reported in NotesMessage
        /// and leaves Success unchanged.
        /// </summary>
        public RetrieveRecordResponse RetrieveRecord(Guid entityId, ConfigEntity entityConfig)
        {
            Record record = new Record { ObjectId = entityId };
            RetrieveRecordResponse result = new RetrieveRecordResponse
            {
                NotesRetrieveCount = NOTES_RETRIEVE_COUNT,
                Success = false,
                Record = record
            };

            // With ContinueOnError false the batch stops at the first fault. ReturnResponses true
            // is needed because the code reads the RetrieveResponse and RetrieveMultipleResponse
            // objects from the items.
            ExecuteMultipleRequest request = new ExecuteMultipleRequest
            {
                Settings = new ExecuteMultipleSettings { ContinueOnError = false, ReturnResponses = true },
                Requests = new OrganizationRequestCollection()
            };

            // Only the configured attribute names are requested. Blank names are skipped, so a
            // config with no names asks for an empty column set.
            ColumnSet columns = new ColumnSet();
            if (!string.IsNullOrWhiteSpace(entityConfig.SubjectAttribute))
            {
                columns.Columns.Add(entityConfig.SubjectAttribute);
            }
            if (!string.IsNullOrWhiteSpace(entityConfig.RegardingAttribute))
            {
                columns.Columns.Add(entityConfig.RegardingAttribute);
            }
            if (!string.IsNullOrWhiteSpace(entityConfig.BodyAttribute))
            {
                columns.Columns.Add(entityConfig.BodyAttribute);
            }
            if (entityConfig.Attributes != null)
            {
                foreach (ConfigAttribute attribute in entityConfig.Attributes)
                {
                    if (!string.IsNullOrWhiteSpace(attribute.Name))
                    {
                        columns.Columns.Add(attribute.Name);
                    }
                }
            }

            RetrieveRequest retrieveRequest = new RetrieveRequest
            {
                ColumnSet = columns,
                Target = new EntityReference { Id = entityId, LogicalName = entityConfig.EntityName }
            };
            // Order matters here: the retrieve goes in first so that it is Responses[0].
            // AddNotesRequest appends the notes query second, which ProcessNotesResponse reads as
            // Responses[1].
            request.Requests.Add(retrieveRequest);
            AddNotesRequest(entityId, entityConfig, request);

            ExecuteMultipleResponse response = _service.Execute(request) as ExecuteMultipleResponse;

            // A missing response or an empty response list gives the StringTable message, and
            // Success stays false.
            if (response == null || response.Responses == null || response.Responses.Count == 0 || response.Responses[0] == null)
            {
                result.ErrorMessage = StringTable.Get(63918);
            }
            else
            {
                ExecuteMultipleResponseItem item = response.Responses[0];
                if (item.Fault != null)
                {
                    result.ErrorMessage = item.Fault.Message;
                }
                else
                {
                    // entity.Contains is checked below because the server leaves null attributes
                    // out of the returned entity. Such fields keep the empty defaults from Record.
                    Entity entity = ((RetrieveResponse)item.Response).Entity;

                    if (!string.IsNullOrWhiteSpace(entityConfig.SubjectAttribute) && entity.Contains(entityConfig.SubjectAttribute))
                    {
                        record.Subject = GetDisplayValue(entity[entityConfig.SubjectAttribute], entityConfig.SubjectAttribute, entity);
                    }
                    if (!string.IsNullOrWhiteSpace(entityConfig.RegardingAttribute) && entity.Contains(entityConfig.RegardingAttribute))
                    {
                        record.Regarding = GetRegarding(entity[entityConfig.RegardingAttribute], entityConfig.RegardingAttribute, entity);
                    }
                    if (!string.IsNullOrWhiteSpace(entityConfig.BodyAttribute) && entity.Contains(entityConfig.BodyAttribute))
                    {
                        record.Body = GetDisplayValue(entity[entityConfig.BodyAttribute], entityConfig.BodyAttribute, entity);
                    }

                    if (entityConfig.Attributes != null)
                    {
                        // OrderBy is a stable sort. Attributes from ParseConfig, which never sets
                        // DisplayOrder, therefore share one value and keep their config order.
                        foreach (ConfigAttribute attribute in entityConfig.Attributes.OrderBy(a => a.DisplayOrder))
                        {
                            if (!string.IsNullOrWhiteSpace(attribute.Name) && entity.Contains(attribute.Name))
                            {
                                record.Labels.Add(new LabelItem
                                {
                                    Name = attribute.Label,
                                    Value = GetDisplayValue(entity[attribute.Name], attribute.Name, entity)
                                });
                            }
                        }
                    }

                    // Set before the notes are processed, so a notes fault cannot undo a
                    // successful record load.
                    result.Success = true;
                    ProcessNotesResponse(entityConfig, response, result);
                }
            }

            return result;
        }

        /// <summary>
        /// Builds one ConfigEntity for each child of the root element, using the child's local name
        /// as the entity name. A null or empty string returns an empty list. Malformed XML makes
        /// XDocument.Parse throw.
        /// </summary>
        public static List<ConfigEntity> ParseConfig(string configXml)
        {
            List<ConfigEntity> configList = new List<ConfigEntity>();
            if (!string.IsNullOrEmpty(configXml))
            {
                XDocument document = XDocument.Parse(configXml);
                foreach (XElement entityElement in document.Root.Elements())
                {
                    ConfigEntity config = new ConfigEntity();
                    config.EntityName = entityElement.Name.LocalName;
                    // Attributes is always a non-null list here, even when the XML has no
                    // attribute section.
                    config.Attributes = new List<ConfigAttribute>();

                    XElement element = entityElement.Element(StringTable.Get(64011));
                    // An empty element counts as unset and leaves the property null. This matches
                    // StringifyConfig, which writes null values as empty elements.
                    if (element != null && !string.IsNullOrEmpty(element.Value))
                    {
                        config.SubjectAttribute = element.Value;
                    }
                    element = entityElement.Element(StringTable.Get(64014));
                    if (element != null && !string.IsNullOrEmpty(element.Value))
                    {
                        config.RegardingAttribute = element.Value;
                    }
                    element = entityElement.Element(StringTable.Get(549));
                    if (element != null && !string.IsNullOrEmpty(element.Value))
                    {
                        config.BodyAttribute = element.Value;
                    }
                    element = entityElement.Element(StringTable.Get(64017));
                    if (element != null && !string.IsNullOrEmpty(element.Value))
                    {
                        // The text is lowercased before the comparison, so case in the stored
                        // value does not matter. A missing or empty element leaves IncludeNotes at
                        // its default.
                        config.IncludeNotes = element.Value.ToLower() == StringTable.Get(1459);
                    }
                    element = entityElement.Element(StringTable.Get(64020));
                    if (element != null)
                    {
                        // Descendants also finds matching elements nested deeper than direct
                        // children. Each element's text is the attribute name, and the label comes
                        // from an XML attribute on it.
                        foreach (XElement attributeElement in element.Descendants(StringTable.Get(64025)))
                        {
                            config.Attributes.Add(new ConfigAttribute
                            {
                                Name = attributeElement.Value,
                                Label = attributeElement.Attribute(StringTable.Get(64028)).Value
                            });
                        }
                    }

                    configList.Add(config);
                }
            }
            return configList;
        }

        /// <summary>
        /// Writes the list as a single root element with one child per entity, which is the shape
        /// ParseConfig expects.
        /// </summary>
        public static string StringifyConfig(List<ConfigEntity> configList)
        {
            StringBuilder builder = new StringBuilder();
            XmlWriterSettings settings = new XmlWriterSettings();
            // Fragment conformance together with OmitXmlDeclaration gives the bare element text
            // with no XML declaration.
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            settings.OmitXmlDeclaration = true;

            using (XmlWriter writer = XmlWriter.Create(builder, settings))
            {
                writer.WriteStartElement(StringTable.Get(64031));
                foreach (ConfigEntity config in configList)
                {
                    // Null values become empty elements. ParseConfig treats empty elements as
                    // unset, so a null survives a round trip.
                    string subject = config.SubjectAttribute ?? "";
                    string regarding = config.RegardingAttribute ?? "";
                    string body = config.BodyAttribute ?? "";
                    bool includeNotes = config.IncludeNotes;

                    writer.WriteStartElement(config.EntityName);

                    writer.WriteStartElement(StringTable.Get(64011));
                    writer.WriteString(subject);
                    writer.WriteEndElement();

                    writer.WriteStartElement(StringTable.Get(64014));
                    writer.WriteString(regarding);
                    writer.WriteEndElement();

                    writer.WriteStartElement(StringTable.Get(549));
                    writer.WriteString(body);
                    writer.WriteEndElement();

                    writer.WriteStartElement(StringTable.Get(64017));
                    // WriteValue writes a bool in XML Schema form, that is "true" or "false".
                    writer.WriteValue(includeNotes);
                    writer.WriteEndElement();

                    // An empty or null list writes no attribute section. ParseConfig then produces
                    // an empty list, not null.
                    if (config.Attributes != null && config.Attributes.Count > 0)
                    {
                        writer.WriteStartElement(StringTable.Get(64020));
                        foreach (ConfigAttribute attribute in config.Attributes)
                        {
                            writer.WriteStartElement(StringTable.Get(64025));
                            writer.WriteAttributeString(StringTable.Get(64028), attribute.Label);
                            writer.WriteString(attribute.Name);
                            writer.WriteEndElement();
                        }
                        writer.WriteEndElement();
                    }

                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                writer.Flush();
            }
            return builder.ToString();
        }

        /// <summary>
        /// Reads the notes result from the second batch item. It must use the same IncludeNotes
        /// test as AddNotesRequest so that it reads index 1 only when that request was added.
        /// </summary>
        private void ProcessNotesResponse(ConfigEntity entityConfig, ExecuteMultipleResponse response, RetrieveRecordResponse result)
        {
            if (!entityConfig.IncludeNotes)
            {
                return;
            }

            ExecuteMultipleResponseItem item = response.Responses[1];
            if (item.Fault != null)
            {
                result.NotesMessage = item.Fault.Message;
                return;
            }

            EntityCollection notes = ((RetrieveMultipleResponse)item.Response).EntityCollection;
            if (notes != null && notes.Entities.Count > 0)
            {
                foreach (Entity note in notes.Entities)
                {
                    // When a key is missing from FormattedValues, FirstOrDefault returns a default
                    // KeyValuePair, so the formatted fields become null instead of throwing.
                    NoteItem noteItem = new NoteItem
                    {
                        CreatedBy = note.GetAttributeValue<EntityReference>(StringTable.Get(64034)).Name,
                        CreatedOn = note.FormattedValues.Where(kv => kv.Key == StringTable.Get(63611)).FirstOrDefault().Value,
                        ModifiedBy = note.GetAttributeValue<EntityReference>(StringTable.Get(64053)).Name,
                        ModifiedOn = note.FormattedValues.Where(kv => kv.Key == StringTable.Get(2870)).FirstOrDefault().Value,
                        FileName = note.GetAttributeValue<string>(StringTable.Get(64074)),
                        FileSizeText = note.FormattedValues.Where(kv => kv.Key == StringTable.Get(64144)).FirstOrDefault().Value,
                        Id = note.Id,
                        IsAttachment = note.GetAttributeValue<bool>(StringTable.Get(64091)),
                        Note = note.GetAttributeValue<string>(StringTable.Get(64112)),
                        Title = note.GetAttributeValue<string>(StringTable.Get(64129))
                    };
                    result.Record.Notes.Add(noteItem);
                }
                // The totals are only set when at least one note came back. Otherwise they keep
                // whatever defaults the response type has.
                result.NotesTotalRecordCount = notes.TotalRecordCount;
                result.NotesTotalRecordCountLimitExceeded = notes.TotalRecordCountLimitExceeded;
            }
        }

        /// <summary>
        /// Adds the notes query only when IncludeNotes is set, and always after the record
        /// retrieve.
        /// </summary>
        private void AddNotesRequest(Guid entityId, ConfigEntity entityConfig, ExecuteMultipleRequest request)
        {
            if (!entityConfig.IncludeNotes)
            {
                return;
            }

            QueryByAttribute query = new QueryByAttribute { EntityName = StringTable.Get(9758) };
            ColumnSet columns = new ColumnSet { AllColumns = false };
            columns.Columns.Add(StringTable.Get(64129));
            columns.Columns.Add(StringTable.Get(64112));
            columns.Columns.Add(StringTable.Get(64091));
            columns.Columns.Add(StringTable.Get(64074));
            columns.Columns.Add(StringTable.Get(64144));
            columns.Columns.Add(StringTable.Get(63611));
            columns.Columns.Add(StringTable.Get(64034));
            columns.Columns.Add(StringTable.Get(2870));
            columns.Columns.Add(StringTable.Get(64053));
            query.ColumnSet = columns;

            // QueryByAttribute pairs Attributes[i] with Values[i], so this single pair matches
            // rows whose lookup equals entityId.
            query.Attributes.Add(StringTable.Get(9779));
            query.Values.Add(entityId);
            // Sorts newest first by the StringTable.Get(63611) column. It then takes page 1 of
            // NOTES_RETRIEVE_COUNT rows, here 10, and asks for the total count as well.
            query.Orders.Add(new OrderExpression { AttributeName = StringTable.Get(63611), OrderType = OrderType.Descending });
            query.PageInfo.Count = NOTES_RETRIEVE_COUNT;
            query.PageInfo.PageNumber = 1;
            query.PageInfo.ReturnTotalRecordCount = true;

            request.Requests.Add(new RetrieveMultipleRequest { Query = query });
        }

        /// <summary>
        /// An EntityReference supplies the id, logical name and name. Any other non-null value only
        /// supplies Name, through GetDisplayValue. Type stays 0 in every case, and a null value
        /// gives an empty Guid and null strings.
        /// </summary>
        private Regarding GetRegarding(object value, string attributeName, Entity entity)
        {
            Guid id = Guid.Empty;
            string name = null;
            int type = 0;
            string typeName = null;

            if (value != null)
            {
                if (value.GetType() == typeof(EntityReference))
                {
                    EntityReference reference = (EntityReference)value;
                    id = reference.Id;
                    typeName = reference.LogicalName;
                    name = reference.Name;
                }
                else
                {
                    name = GetDisplayValue(value, attributeName, entity);
                }
            }

            return new Regarding { ID = id, Name = name, Type = type, TypeName = typeName };
        }

        /// <summary>
        /// Returns the server's formatted value when there is one, for example an option set label.
        /// Otherwise it converts the raw value. A null value returns null.
        /// </summary>
        private string GetDisplayValue(object value, string attributeName, Entity entity)
        {
            string text = null;
            if (value != null)
            {
                if (entity.FormattedValues.ContainsKey(attributeName))
                {
                    text = entity.FormattedValues[attributeName];
                }

                if (text == null)
                {
                    // Types that report a non-Object TypeCode, such as int, decimal, DateTime or
                    // string, use Convert.ToString. Guid reports Object, so it ends in the final
                    // ToString branch.
                    if (Convert.GetTypeCode(value) != TypeCode.Object)
                    {
                        text = Convert.ToString(value);
                    }
                    else
                    {
                        Type valueType = value.GetType();
                        if (valueType == typeof(EntityReference))
                        {
                            text = ((EntityReference)value).Name;
                        }
                        else if (valueType == typeof(Money))
                        {
                            text = Convert.ToString(((Money)value).Value);
                        }
                        else if (valueType == typeof(OptionSetValue))
                        {
                            // Without a formatted value an option set shows its number. For
                            // example, OptionSetValue(3) gives "3".
                            text = Convert.ToString(((OptionSetValue)value).Value);
                        }
                        else
                        {
                            text = value.ToString();
                        }
                    }
                }
            }
            return text;
        }
    }
}
