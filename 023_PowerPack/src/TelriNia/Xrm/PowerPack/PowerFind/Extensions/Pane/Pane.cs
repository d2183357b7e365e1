/*
 * Builds a reading pane for one record. The JSON parameter string is read into a PaneRetrieve,
 * which picks the configuration entry for the requested entity, retrieves that entity's configured
 * columns and, if enabled, its latest notes, and fills a Pane. PaneExtension.Execute drives this,
 * stores the pane, marks success and returns the string from ToJSONString. Values become display
 * strings, with the server's formatted values taking priority. PaneRetrieve keeps note totals in
 * fields that GetNotes fills and GetData copies afterwards, so those two steps must run in that
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk;
using System.ServiceModel;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.Common;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Xml.Linq;
using TelriNia.Xrm.PowerPack.PowerFind.Extensions.Config;
using Microsoft.Xrm.Sdk.Messages;
using ConfigAttribute = TelriNia.Xrm.PowerPack.ReadingPane.ConfigAttribute;

namespace TelriNia.Xrm.PowerPack.PowerFind.Extensions.Pane
{
    /// <summary>
    /// One configured extra column of the pane as a label and display value pair, with the label
    /// taken from configuration and the value from the record.
    /// </summary>
    [DataContract]
    public class PaneAttribute
    {
        [DataMember]
        public string Value { get; set; }
        [DataMember]
        public string Label { get; set; }
    }

    /// <summary>
    /// One annotation attached to the record, flattened to strings for output, with Attachment set
    /// only when the note is a document.
    /// </summary>
    [DataContract]
    public class Note
    {
        [DataMember]
        public Guid Id { get; set; }
        [DataMember]
        public string CreatedOn { get; set; }
        [DataMember]
        public string CreatedBy { get; set; }
        [DataMember]
        public string ModifiedOn { get; set; }
        [DataMember]
        public string ModifiedBy { get; set; }
        [DataMember]
        public string Title { get; set; }
        [DataMember]
        public string Body { get; set; }
        [DataMember]
        public bool Attachment { get; set; }
        [DataMember]
        public string AttachmentName { get; set; }
    }

    /// <summary>
    /// Logical name and id of the record that the regarding lookup points to, so the pane can link
    /// to it.
    /// </summary>
    [DataContract]
    public class Reference
    {
        [DataMember]
        public string EntityName { get; set; }
        [DataMember]
        public Guid Id { get; set; }
    }

    /// <summary>
    /// Result of one retrieve: the record's title, regarding, description, extra attributes and,
    /// when configured, up to ten notes with their overall count.
    /// </summary>
    [DataContract]
    public class Pane
    {
        [DataMember]
        public string EntityName { get; set; }
        [DataMember]
        public Guid Id { get; set; }
        [DataMember]
        public string Title { get; set; }
        [DataMember]
        public string Regarding { get; set; }
        [DataMember]
        public Reference RegardingReference { get; set; }
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public List<Note> Notes { get; set; }
        [DataMember]
        public int TotalNotes { get; set; }
        [DataMember]
        public bool TotalNotesExceeded { get; set; }
        [DataMember]
        public List<PaneAttribute> Attributes { get; set; }
    }

    /// <summary>
    /// Entry point that turns a JSON parameter string into a serialized pane, keeping the outcome
    /// in fields exposed through data members.
    /// </summary>
    [DataContract]
    public class PaneExtension : TelriNia.Xrm.Common.DrariVan
    {
        /// <summary>
        /// Execute is the only code shown that writes _pane and _success, and the getters read them
        /// back.
        /// </summary>
        private Pane _pane;
        private bool _success = false;
        private string _error = "";

        [DataMember]
        public bool Success
        {
            get
            {
                return _success;
            }
            set
            {
                value = _success;
            }
        }
        [DataMember]
        public Pane Pane
        {
            get
            {
                return _pane;
            }
            set
            {
                value = _pane;
            }
        }
        [DataMember]
        public string ErrorMessage
        {
            get
            {
                return _error;
            }
            set
            {
                value = _error;
            }
        }

        /// <summary>
        /// Parses the parameters, builds the pane and sets success only after GetData returns, so
        /// any exception from parsing or retrieval leaves _success false and propagates to the
        /// caller.
        /// </summary>
        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            PaneRetrieve retrieve = GetParams(strParams);
            _pane = retrieve.GetData(svc);

            _success = true;

            return ToJSONString();
        }

        /// <summary>
        /// The string is encoded as UTF-16 and handed to DataContractJsonSerializer, which detects
        /// that encoding from the bytes. Because PaneRetrieve has no DataContract attribute, its
        /// public read/write properties Id, EntityName and Config are what get filled.
        /// </summary>
        private PaneRetrieve GetParams(string strParams)
        {
            PaneRetrieve retrieve = null; // may be null

            using (MemoryStream ms = new System.IO.MemoryStream(System.Text.UnicodeEncoding.Unicode.GetBytes(strParams)))
            {
                DataContractJsonSerializer reader = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(PaneRetrieve));

                retrieve = reader.ReadObject(ms) as PaneRetrieve;
            }

            return retrieve;
        }
    }

    /// <summary>
    /// Holds the request and does the work: one configuration list, one target entity name and id,
    /// plus note totals filled as a side effect of GetNotes.
    /// </summary>
    public class PaneRetrieve
    {
        private Guid _entityId;
        private string _entityName;
        private List<ConfigEntity> _config;
        /// <summary>
        /// Written only by GetNotes and only when at least one note comes back, so with no notes
        /// they keep 0 and false.
        /// </summary>
        private bool _exceeded = false;
        private int _totalNotes = 0;

        public PaneRetrieve() { }

        public Guid Id
        {
            get { return _entityId; }
            set { _entityId = value; }
        }

        public string EntityName
        {
            get { return _entityName; }
            set { _entityName = value; }
        }

        public List<ConfigEntity> Config
        {
            get { return _config; }
            set { _config = value; }
        }

        /// <summary>
        /// Scans Config in order and uses the first entry whose EntityName matches exactly,
        /// case-sensitively; for example, with entries for "email" and "task", a request for "task"
        /// uses the second.
        /// </summary>
        public Pane GetData(IOrganizationService service)
        {
            foreach (ConfigEntity entity in this.Config)
            {
                if (this.EntityName == entity.EntityName)
                {
                    return GetData(service, entity, this.Id);
                }
            }

            // Reached only when no entry's EntityName equals the requested name.
            throw new System.ArgumentException("No configuration matches this entity.");
        }

        /// <summary>
        /// Asks only for the columns named in the configuration, then maps whichever of them the
        /// record returned onto the pane.
        /// </summary>
        private Pane GetData(IOrganizationService svc, ConfigEntity config, Guid entityId)
        {
            ColumnSet cols = new ColumnSet();

            // Blank or null subject, regarding and body names are skipped so that no empty column
            // name is requested.
            if (config.SubjectAttribute != null && config.SubjectAttribute != "")
                cols.AddColumn(config.SubjectAttribute);

            if (config.RegardingAttribute != null && config.RegardingAttribute != "")
                cols.AddColumn(config.RegardingAttribute);

            if (config.BodyAttribute != null && config.BodyAttribute != "")
                cols.AddColumn(config.BodyAttribute);

            // Extra attribute names are added as given, with no blank check.
            if (config.Attributes != null)
            {
                foreach (ConfigAttribute attr in config.Attributes)
                {
                    cols.AddColumn(attr.Name);
                }
            }

            // retrieve entity
            Entity entity = svc.Retrieve(this.EntityName, entityId, cols);
            if (entity != null)
            {
                Pane pane = new Pane();
                pane.EntityName = this.EntityName;
                pane.Id = entityId;

                // The ?? "" keeps a null configured name from reaching Contains as a key; an empty
                // name is never a returned column, so that field is simply left unset.
                if (entity.Contains(config.SubjectAttribute ?? ""))
                    pane.Title = GetFormattedValue(config.SubjectAttribute, entity);
                // The raw value is kept as well as its display text, because GetReference needs
                // the lookup object and not the string.
                if (entity.Contains(config.RegardingAttribute ?? ""))
                {
                    object regarding = entity[config.RegardingAttribute];
                    pane.Regarding = GetFormattedValue(config.RegardingAttribute, entity);
                    pane.RegardingReference = GetReference(regarding);
                }
                if (entity.Contains(config.BodyAttribute ?? ""))
                    pane.Description = GetFormattedValue(config.BodyAttribute, entity);

                // Only attributes the record returned are added, in configuration order, so a
                // column the record does not return yields no entry instead of an empty one.
                if (config.Attributes != null)
                {
                    pane.Attributes = new List<PaneAttribute>();

                    foreach (ConfigAttribute attr in config.Attributes)
                    {
                        if (entity.Contains(attr.Name))
                        {
                            PaneAttribute a = new PaneAttribute();
                            a.Label = attr.Label;
                            a.Value = GetFormattedValue(attr.Name, entity);
                            pane.Attributes.Add(a);
                        }
                    }
                }

                // GetNotes must run before the two totals are copied, since it is what sets them.
                if (config.IncludeNotes)
                {
                    pane.Notes = GetNotes(svc);
                    pane.TotalNotes = _totalNotes;
                    pane.TotalNotesExceeded = _exceeded;
                }

                return pane;
            }
            else
                throw new System.Exception("No such record.");
        }

        /// <summary>
        /// Every caller checks Contains first, so the key is present. The server's formatted value
        /// wins, for example an option set label; otherwise a lookup gives its name, Money its
        /// decimal amount, an OptionSetValue its number (Value 3 gives "3") and anything else its
        /// ToString.
        /// </summary>
        private string GetFormattedValue(string attributeName, Entity entity)
        {
            object attribute = entity[attributeName];
            if (attribute != null)
            {
                if (entity.FormattedValues.ContainsKey(attributeName))
                    return entity.FormattedValues[attributeName];
                
                // The type is compared exactly, so only these three SDK types get special
                // handling.
                System.Type type = attribute.GetType();
                if (type == typeof(EntityReference))
                    return ((EntityReference)attribute).Name;
                else if (type == typeof(Money))
                    return ((Money)attribute).Value.ToString();
                else if (type == typeof(OptionSetValue))
                    return ((OptionSetValue)attribute).Value.ToString();
                else
                    return attribute.ToString();
            }
            else
                return null;
        }

        private Reference GetReference(object regarding)
        {
            Reference entityRef = null; // may be null
            if (typeof(EntityReference) == regarding.GetType())
            {
                entityRef = new Reference();
                entityRef.EntityName = ((EntityReference)regarding).LogicalName;
                entityRef.Id = ((EntityReference)regarding).Id;
            }
            return entityRef;
        }

        /// <summary>
        /// Reads the first page of annotations whose objectid is this record's id, newest
        /// modification first. It returns null when there are none, and otherwise records the total
        /// and limit flag.
        /// </summary>
        private List<Note> GetNotes(IOrganizationService svc)
        {
            List<Note> notes = null; // may be null

            QueryExpression query = new QueryExpression
            {
                EntityName = "annotation",
                ColumnSet = new ColumnSet(new string[] { "createdby", "createdon", "modifiedon", "modifiedby", "subject", "notetext", "isdocument", "filename" }),
            };
            query.Criteria.FilterOperator = LogicalOperator.And;
            query.Criteria.Conditions.Add(new ConditionExpression("objectid", ConditionOperator.Equal, this.Id));
            query.Orders.Add(new OrderExpression("modifiedon", OrderType.Descending));
            // NoLock asks the server to read without taking shared locks.
            query.NoLock = true;

            // Page size 10 caps the list. ReturnTotalRecordCount makes the server fill
            // TotalRecordCount, so 15 notes yield 10 entries and a total of 15.
            query.PageInfo.Count = 10;
            query.PageInfo.PageNumber = 1;
            query.PageInfo.ReturnTotalRecordCount = true;

            EntityCollection results = svc.RetrieveMultiple(query);
            if (results != null && results.Entities.Count > 0)
            {
                notes = new List<Note>();

                foreach(Entity ent in results.Entities)
                {
                    Note note = new Note();
                    note.Id = ent.Id;
                    if (ent.Contains("createdby"))
                        note.CreatedBy = ent.GetAttributeValue<EntityReference>("createdby").Name;
                    if (ent.Contains("createdon"))
                        note.CreatedOn = ent.GetAttributeValue<DateTime>("createdon").ToString();
                    if (ent.Contains("modifiedby"))
                        note.ModifiedBy = ent.GetAttributeValue<EntityReference>("modifiedby").Name;
                    if (ent.Contains("modifiedon"))
                        note.ModifiedOn = ent.GetAttributeValue<DateTime>("modifiedon").ToString();
                    if (ent.Contains("subject"))
                        note.Title = ent.GetAttributeValue<string>("subject");
                    if (ent.Contains("notetext"))
                        note.Body = ent.GetAttributeValue<string>("notetext");
                    // GetAttributeValue<bool> gives false when isdocument is absent, so such notes
                    // count as having no attachment.
                    if (ent.GetAttributeValue<bool>("isdocument"))
                    {
                        note.Attachment = true;

                        if (ent.Contains("filename"))
                            note.AttachmentName = ent.GetAttributeValue<string>("filename");
                    }

                    notes.Add(note);
                }

                // TotalRecordCountLimitExceeded is true when the server stopped counting at its
                // limit, so TotalNotes then is not the exact count.
                _totalNotes = results.TotalRecordCount;
                _exceeded = results.TotalRecordCountLimitExceeded;
            }

            return notes;
        }
    }

}
