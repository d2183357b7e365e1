/*
 * Reads one record through the organization service and turns it into a display-ready Record for a
 * reading pane: subject, regarding, body, labelled fields and, optionally, its latest notes, each
 * chosen by a per-entity ConfigEntity. RetrieveRecord batches the record retrieve and an optional
 * annotation query into a single ExecuteMultipleRequest. The record retrieve is added first and
 * the notes query second, and GetNotesResponse relies on that order when it reads the second
 * response. GetValue and GetRegardingFromEntity turn raw attribute values into strings, preferring
 * the server's formatted values. ParseConfig and StringifyConfig convert the configuration list to
 * and from XML whose root children are named after entity logical names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerPack.ReadingPane
{

    public class ReadingPaneService
    {
        /// <summary>
        /// Page size of the notes query. It is also copied into every response, so callers know the
        /// most notes one response can hold.
        /// </summary>
        public const int NOTES_RETRIEVE_COUNT = 10;

        private IOrganizationService _service;

        public ReadingPaneService(IOrganizationService service)
        {
            _service = service;
        }

        /// <summary>
        /// Success stays false unless the record retrieve itself returns an entity; any failure
        /// there is reported in ErrorMessage. A failure of the notes query does not change Success
        /// and is reported separately in NotesMessage.
        /// </summary>
        public RetrieveRecordResponse RetrieveRecord(Guid entityId, ConfigEntity entityConfig)
        {
            var response = new RetrieveRecordResponse
            {
                NotesRetrieveCount = NOTES_RETRIEVE_COUNT,
                Success = false
            };

            // ContinueOnError false stops the batch at the first fault. ReturnResponses true is
            // required, because without it the retrieved entity and the notes page would not come
            // back.
            var retrieveRequest = new ExecuteMultipleRequest()
            {
                Settings = new ExecuteMultipleSettings
                {
                    ContinueOnError = false,
                    ReturnResponses = true
                },
                Requests = new OrganizationRequestCollection()
            };


            // Only the configured attribute names are requested. When nothing is configured, the
            // empty ColumnSet brings back no attribute columns and the record gets only its
            // ObjectId.
            var columnSet = new ColumnSet();

            if (!string.IsNullOrWhiteSpace(entityConfig.SubjectAttribute))
            {
                columnSet.Columns.Add(entityConfig.SubjectAttribute);
            }

            if (!string.IsNullOrWhiteSpace(entityConfig.RegardingAttribute))
            {
                columnSet.Columns.Add(entityConfig.RegardingAttribute);
            }

            if (!string.IsNullOrWhiteSpace(entityConfig.BodyAttribute))
            {
                columnSet.Columns.Add(entityConfig.BodyAttribute);
            }

            if (entityConfig.Attributes != null)
            {
                foreach (var attribute in entityConfig.Attributes)
                {
                    if (!string.IsNullOrWhiteSpace(attribute.Name))
                    {
                        columnSet.Columns.Add(attribute.Name);
                    }
                }
            }

            var recordRetrieve = new Microsoft.Xrm.Sdk.Messages.RetrieveRequest()
            {
                ColumnSet = columnSet,
                Target = new EntityReference()
                {
                    Id = entityId,
                    LogicalName = entityConfig.EntityName
                }
            };
            retrieveRequest.Requests.Add(recordRetrieve);

            // The Record is attached before the call, so even a failed response carries the
            // requested ObjectId.
            var record = new Record()
            {
                ObjectId = entityId
            };

            response.Record = record;

            // The notes query must come after the record retrieve, so that its response sits at
            // index 1 and the record's response at index 0.
            AddNotesRetrieveRequestIfConfigured(entityId, entityConfig, retrieveRequest);

            var executeResponse = _service.Execute(retrieveRequest) as ExecuteMultipleResponse;

            // Guards against a batch that came back without a first response before index 0 is
            // read.
            if (executeResponse == null || executeResponse.Responses == null || executeResponse.Responses.Count == 0 || executeResponse.Responses[0] == null)
            {
                response.ErrorMessage = "Execution error";
                return response;
            }

            var retrieveResponse = executeResponse.Responses[0];

            if (retrieveResponse.Fault != null)
            {
                response.ErrorMessage = retrieveResponse.Fault.Message;
                return response;
            }

            // The cast holds because index 0 is always the RetrieveRequest added above.
            var entity = ((Microsoft.Xrm.Sdk.Messages.RetrieveResponse)retrieveResponse.Response).Entity;

            // Retrieved entities leave out attributes whose value is null, so Contains keeps the
            // indexer from throwing, and the property simply stays unset.
            if (!string.IsNullOrWhiteSpace(entityConfig.SubjectAttribute) && entity.Contains(entityConfig.SubjectAttribute))
            {
                record.Subject = GetValue(entity[entityConfig.SubjectAttribute], entityConfig.SubjectAttribute, entity);
            }

            if (!string.IsNullOrWhiteSpace(entityConfig.RegardingAttribute) && entity.Contains(entityConfig.RegardingAttribute))
            {
                record.Regarding = GetRegardingFromEntity(entity[entityConfig.RegardingAttribute], entityConfig.RegardingAttribute, entity);
            }

            if (!string.IsNullOrWhiteSpace(entityConfig.BodyAttribute) && entity.Contains(entityConfig.BodyAttribute))
            {
                record.Body = GetValue(entity[entityConfig.BodyAttribute], entityConfig.BodyAttribute, entity);
            }


            // OrderBy is stable, so attributes with equal DisplayOrder keep their configured
            // order. A label is added only when the entity actually returned that attribute, so
            // the label count can be below the configured count.
            var attributes = (entityConfig.Attributes ?? new List<ConfigAttribute>()).OrderBy(x => x.DisplayOrder);
            foreach (var attribute in attributes)
            {
                if (!string.IsNullOrWhiteSpace(attribute.Name) && entity.Contains(attribute.Name))
                {
                    record.Labels.Add(new LabelItem()
                    {
                        Name = attribute.Label,
                        Value = GetValue(entity[attribute.Name], attribute.Name, entity)
                    });
                }
            }

            // Set before notes are processed, so a notes fault still yields a successful response
            // with NotesMessage filled in.
            response.Success = true;

            GetNotesResponse(entityConfig, executeResponse, response);

            return response;
        }

        /// <summary>
        /// Reads Responses[1] only when notes were requested, which is exactly when
        /// AddNotesRetrieveRequestIfConfigured added that second request.
        /// </summary>
        private void GetNotesResponse(ConfigEntity entityConfig, ExecuteMultipleResponse executeResponse, RetrieveRecordResponse response)
        {
            if (entityConfig.IncludeNotes)
            {
                var notesResponse = executeResponse.Responses[1];
                if (notesResponse.Fault != null)
                {
                    response.NotesMessage = notesResponse.Fault.Message;
                    return;
                }

                var notes = ((RetrieveMultipleResponse)notesResponse.Response).EntityCollection;
                // If the collection is null, the lifted comparison is false and nothing is read.
                // Total counts are copied only when at least one note came back, so with no notes
                // they keep their defaults.
                if (notes?.Entities.Count > 0)
                {
                    foreach (var note in notes.Entities)
                    {
                        // Dates and file size use the server-formatted strings. A missing key
                        // yields a default KeyValuePair, whose Value is null.
                        // GetAttributeValue<bool> gives false when isdocument is absent.
                        var noteItem = new NoteItem
                        {
                            CreatedBy = note.GetAttributeValue<EntityReference>("createdby").Name,
                            CreatedOn = note.FormattedValues.Where(kvp => kvp.Key == "createdon").FirstOrDefault().Value,
                            ModifiedBy = note.GetAttributeValue<EntityReference>("modifiedby").Name,
                            ModifiedOn = note.FormattedValues.Where(kvp => kvp.Key == "modifiedon").FirstOrDefault().Value,
                            FileName = note.GetAttributeValue<string>("filename"),
                            FileSizeText = note.FormattedValues.Where(kvp => kvp.Key == "filesize").FirstOrDefault().Value,
                            Id = note.Id,
                            IsAttachment = note.GetAttributeValue<bool>("isdocument"),
                            Note = note.GetAttributeValue<string>("notetext"),
                            Title = note.GetAttributeValue<string>("subject")
                        };

                        response.Record.Notes.Add(noteItem);
                    }

                    // Filled because the query sets ReturnTotalRecordCount. The second flag
                    // reports when the server stopped counting at its limit, in which case the
                    // total is not exact.
                    response.NotesTotalRecordCount = notes.TotalRecordCount;
                    response.NotesTotalRecordCountLimitExceeded = notes.TotalRecordCountLimitExceeded;
                }
            }
        }

        /// <summary>
        /// Queries annotations whose objectid equals the record, newest first, and returns only the
        /// first page. It does nothing when IncludeNotes is false, so the batch then holds a single
        /// request.
        /// </summary>
        private void AddNotesRetrieveRequestIfConfigured(Guid entityId, ConfigEntity entityConfig, ExecuteMultipleRequest retrieveRequest)
        {
            if (!entityConfig.IncludeNotes) return;

            var notesRequest = new QueryByAttribute()
            {
                EntityName = "annotation",
                ColumnSet = new ColumnSet()
                {
                    AllColumns = false,
                    Columns = {
                        "subject",
                        "notetext",
                        "isdocument",
                        "filename",
                        "filesize",
                        "createdon",
                        "createdby",
                        "modifiedon",
                        "modifiedby"
                    }
                }
            };
            notesRequest.Attributes.Add("objectid");
            notesRequest.Values.Add(entityId);
            notesRequest.Orders.Add(new OrderExpression()
            {
                AttributeName = "createdon",
                OrderType = OrderType.Descending
            });
            // For example, a record with 25 notes returns the 10 newest, and NotesTotalRecordCount
            // reports 25.
            notesRequest.PageInfo.Count = NOTES_RETRIEVE_COUNT;
            notesRequest.PageInfo.PageNumber = 1;
            notesRequest.PageInfo.ReturnTotalRecordCount = true;

            var retrieveMultipleRequest = new RetrieveMultipleRequest()
            {
                Query = notesRequest
            };
            retrieveRequest.Requests.Add(retrieveMultipleRequest);
        }

        /// <summary>
        /// A null or empty string gives an empty list. Otherwise XDocument.Parse throws on
        /// malformed XML. Every child of the root becomes one ConfigEntity named by the element's
        /// local name, whatever the root itself is called.
        /// </summary>
        public static List<ConfigEntity> ParseConfig(string configXml)
        {
            var configList = new List<ConfigEntity>();
            if (!string.IsNullOrEmpty(configXml))
            {
                var configXDoc = XDocument.Parse(configXml);
                foreach (var entityEl in configXDoc.Root.Elements())
                {
                    var entityName = entityEl.Name.LocalName;

                    var configItem = new ConfigEntity();
                    configItem.EntityName = entityName;

                    // Always a non-null list after parsing, even when no attributes element is
                    // present.
                    configItem.Attributes = new List<ConfigAttribute>();

                    var parseEl = entityEl.Element("subject");
                    // Empty elements leave the property unset, which RetrieveRecord treats the
                    // same as a missing element.
                    if (parseEl != null && !string.IsNullOrEmpty(parseEl.Value))
                    {
                        configItem.SubjectAttribute = parseEl.Value;
                    }

                    parseEl = entityEl.Element("regarding");
                    if (parseEl != null && !string.IsNullOrEmpty(parseEl.Value))
                    {
                        configItem.RegardingAttribute = parseEl.Value;
                    }

                    parseEl = entityEl.Element("body");
                    if (parseEl != null && !string.IsNullOrEmpty(parseEl.Value))
                    {
                        configItem.BodyAttribute = parseEl.Value;
                    }

                    parseEl = entityEl.Element("includenotes");
                    if (parseEl != null && !string.IsNullOrEmpty(parseEl.Value))
                    {
                        // The ToLower comparison makes "True" and "TRUE" count as true, while any
                        // other text, such as "yes" or "1", counts as false.
                        configItem.IncludeNotes = parseEl.Value.ToLower() == "true";
                    }

                    parseEl = entityEl.Element("attributes");
                    if (parseEl != null)
                    {
                        // Descendants finds attribute elements at any depth under attributes. Each
                        // one supplies the column name as its text and is expected to carry a
                        // label attribute.
                        foreach (var attributeEl in parseEl.Descendants("attribute"))
                        {
                            configItem.Attributes.Add(new ConfigAttribute()
                            {
                                Name = attributeEl.Value,
                                Label = attributeEl.Attribute("label").Value
                            });
                        }
                    }

                    configList.Add(configItem);
                }
            }

            return configList;
        }

        /// <summary>
        /// Writes the format ParseConfig reads. Null subject, regarding and body are written as
        /// empty elements, which ParseConfig reads back as unset. DisplayOrder is not written, so a
        /// round trip does not keep it.
        /// </summary>
        public static string StringifyConfig(List<ConfigEntity> configList)
        {
            var sb = new StringBuilder();
            // Fragment conformance with no declaration yields just the entities element and its
            // content.
            var settings = new XmlWriterSettings
            {
                ConformanceLevel = ConformanceLevel.Fragment,
                OmitXmlDeclaration = true
            };

            using (var writer = XmlWriter.Create(sb, settings))
            {
                writer.WriteStartElement("entities");

                foreach (var entityItem in configList)
                {
                    var subject = entityItem.SubjectAttribute ?? "";
                    var regarding = entityItem.RegardingAttribute ?? "";
                    var body = entityItem.BodyAttribute ?? "";
                    var includeNotes = entityItem.IncludeNotes;

                    writer.WriteStartElement(entityItem.EntityName);

                    writer.WriteStartElement("subject");
                    writer.WriteString(subject);
                    writer.WriteEndElement();

                    writer.WriteStartElement("regarding");
                    writer.WriteString(regarding);
                    writer.WriteEndElement();

                    writer.WriteStartElement("body");
                    writer.WriteString(body);
                    writer.WriteEndElement();

                    writer.WriteStartElement("includenotes");
                    // WriteValue of a bool writes lowercase true or false, which matches
                    // ParseConfig's comparison.
                    writer.WriteValue(includeNotes);
                    writer.WriteEndElement();

                    // The attributes element is left out entirely for a null or empty list.
                    // Reading that back gives an empty list.
                    if (entityItem.Attributes != null)
                    {
                        if (entityItem.Attributes.Count > 0)
                        {
                            writer.WriteStartElement("attributes");

                            foreach (var attribute in entityItem.Attributes)
                            {
                                writer.WriteStartElement("attribute");
                                writer.WriteAttributeString("label", attribute.Label);
                                writer.WriteString(attribute.Name);
                                writer.WriteEndElement();
                            }

                            writer.WriteEndElement(); //attributes
                        }
                    }

                    writer.WriteEndElement(); //entity
                }

                writer.WriteEndElement(); //entitites
                // Pushes any buffered output into the StringBuilder before it is read below.
                writer.Flush();
            }

            return sb.ToString();
        }

        /// <summary>
        /// A lookup supplies the id, the logical name as TypeName and the display name. Any other
        /// value becomes the Name through GetValue, with ID left at Guid.Empty and TypeName null. A
        /// null value gives an empty Regarding. Type is left 0 in every case.
        /// </summary>
        private Regarding GetRegardingFromEntity(object attributeValue, string attributeName, Entity entity)
        {
            var regardingId = Guid.Empty;
            string regardingName = null;
            var regardingType = 0;
            string regardingTypeName = null;


            if (attributeValue != null)
            {
                // This is an exact type match, so only a plain EntityReference takes the lookup
                // path.
                if (attributeValue.GetType() == typeof(EntityReference))
                {
                    var entityRef = (EntityReference)attributeValue;
                    regardingId = entityRef.Id;
                    regardingTypeName = entityRef.LogicalName;
                    regardingName = entityRef.Name;
                }
                else
                {
                    regardingName = GetValue(attributeValue, attributeName, entity);
                }
            }

            return new Regarding()
            {
                ID = regardingId,
                Name = regardingName,
                Type = regardingType,
                TypeName = regardingTypeName
            };
        }

        /// <summary>
        /// Returns null for a null value. A server-formatted value wins: an OptionSetValue of 3
        /// whose formatted value is "Active" gives "Active". Without a formatted value, the raw
        /// value is converted instead, and the same option set gives "3".
        /// </summary>
        private string GetValue(object attributeValue, string attributeName, Entity entity)
        {
            string value = null;
            if (attributeValue != null)
            {
                if (entity.FormattedValues.ContainsKey(attributeName))
                {
                    value = entity.FormattedValues[attributeName];
                }

                if (value == null)
                {
                    // Types that are not IConvertible, such as EntityReference, Money,
                    // OptionSetValue or Guid, report TypeCode.Object and go to the switch.
                    // Primitives, strings and DateTime are converted with Convert.ToString under
                    // the current culture.
                    var typeCode = Convert.GetTypeCode(attributeValue);
                    if (typeCode != TypeCode.Object)
                    {
                        value = Convert.ToString(attributeValue);
                    }
                    else
                    {
                        switch (attributeValue.GetType())
                        {
                            case Type efType when efType == typeof(EntityReference):
                                // A lookup without a formatted value shows its Name, which is null
                                // when the reference carries no name.
                                value = ((EntityReference)attributeValue).Name;
                                break;
                            case Type mType when mType == typeof(Money):
                                value = Convert.ToString(((Money)attributeValue).Value);
                                break;
                            case Type osvType when osvType == typeof(OptionSetValue):
                                value = Convert.ToString(((OptionSetValue)attributeValue).Value);
                                break;
                            default:
                                // Covers every other object type, for example a Guid, through its
                                // own ToString.
                                value = attributeValue.ToString();
                                break;
                        }
                    }
                }
            }
            return value;
        }
    }
}
