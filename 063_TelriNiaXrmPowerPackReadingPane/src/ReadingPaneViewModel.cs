/*
 * Drives a reading pane that shows one record at a time. RetrieveConfig loads per-entity settings
 * into _configuration, and RetrieveRecord then uses the entry for a request's entity name to fetch
 * only the configured columns. It builds a ReadingPaneRecord from them, with a subject, a
 * regarding value, an HTML body and labelled values. When an entity's settings ask for notes,
 * RetrieveNotes appends the record's annotations to the body before the record is published.
 * Records are cached by id, only the response to the latest request is used, and bound properties
 * changed from asynchronous callbacks are set through the dispatcher. RetrieveConfig or
 * LoadDefaultConfig must fill the configuration before RetrieveRecord can fetch anything, and most
 * caught exceptions are reported through ViewModelMessage rather than rethrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using DynamixCRM.DataObjects.ReadingPane;
using TelriNia.Xrm.OrganizationService;

namespace TelriNia.Xrm.PowerPack.ReadingPane
{
    public class ReadingPaneViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised by OnViewModelMessage, either directly or queued through Handle, to pass
        /// informational text and exception descriptions to the view.
        /// </summary>
        public event ViewModelMessageEventHandler ViewModelMessage;

        /// <summary>
        /// The most recent request passed to RetrieveRecord. An asynchronous response whose request
        /// does not equal this one is dropped, so only the latest selection reaches CurrentRecord.
        /// </summary>
        private Request _request;
        private ReadingPaneRecord _currentRecord;
        /// <summary>
        /// Handed to each ReadingPaneConfigViewModel created for loading or saving the settings.
        /// </summary>
        private ConfigurationEntity Config = new ConfigurationEntity();
        /// <summary>
        /// Stays empty when the service utility returns no base url, so note attachment links then
        /// start with "/Activities".
        /// </summary>
        private string _serverBaseUrl = "";
        private string _progress = "";
        private bool _processing;
        private bool _configHasData;
        /// <summary>
        /// Per-entity settings keyed by entity logical name. RetrieveConfig adds to it and
        /// LoadDefaultConfig replaces it, and RetrieveRecord reads from it.
        /// </summary>
        private Dictionary<string, ConfigEntity> _configuration = new Dictionary<string, ConfigEntity>();
        /// <summary>
        /// Cache of built records keyed only by record id. It holds entries until ClearCache, even
        /// after the configuration changes.
        /// </summary>
        private Dictionary<Guid, ReadingPaneRecord> _existingRecords = new Dictionary<Guid, ReadingPaneRecord>();

        /// <summary>
        /// Makes the constructor that takes a configuration the only way to create an instance.
        /// </summary>
        private ReadingPaneViewModel()
        { }

        public ReadingPaneViewModel(ConfigurationEntity configuration)
        {
            Config = configuration;

            // The base url is read once here and reused for every attachment link that
            // RetrieveNotes writes.
            var serverBaseUrl = TelriNia.Xrm.OrganizationService.ServiceUtility.GetServerBaseUrl();
            if (serverBaseUrl != null)
                _serverBaseUrl = serverBaseUrl.ToString();
        }

        /// <summary>
        /// Current reading pane entity record
        /// </summary>
        public ReadingPaneRecord CurrentRecord
        {
            get { return _currentRecord; }
            set
            {
                _currentRecord = value;
                NotifyPropertyChanged("CurrentRecord");
            }
        }

        /// <summary>
        /// What is going on right now
        /// </summary>
        public string Progress
        {
            get { return _progress; }
            set
            {
                _progress = value;
                NotifyPropertyChanged("Progress");
            }
        }

        /// <summary>
        /// True if something is happening such as retrieving the config or the selected record
        /// </summary>
        public bool Processing
        {
            get
            {
                return _processing;
            }
            set
            {
                _processing = value;
                NotifyPropertyChanged("Processing");
            }
        }

        /// <summary>
        /// Indicates whether the entity config has entries
        /// </summary>
        public bool ConfigHasData
        {
            get { return _configHasData; }
            set
            {
                _configHasData = value;
                NotifyPropertyChanged("ConfigHasData");
            }
        }

        /// <summary>
        /// Used by every bindable property setter below. It raises the event on whatever thread
        /// calls it, so callbacks reach these setters only through Dispatcher.BeginInvoke.
        /// </summary>
        public void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Retrieves the reading pane configuration
        /// </summary>
        public void RetrieveConfig()
        {
            try
            {
                // The busy flags are set before the load starts. Whether the load succeeds or
                // fails, the finally block inside the ConfigLoaded handler clears them.
                Processing = true;
                Progress = "Retrieving configuration...";

                var vm = new ReadingPaneConfigViewModel(Config);
                // The handler is attached before LoadConfig runs, so that the completion event
                // cannot be missed.
                vm.ConfigLoaded += (r) =>
                                       {
                                           try
                                           {
                                               var data = vm.EntityReadingPaneConfig;
                                               if (data != null)
                                               {
                                                   // Each entry becomes a flat ConfigEntity. Subject,
                                                   // regarding and description are stored as lists, but
                                                   // only their first element's Name is used, and a
                                                   // missing or empty list leaves that attribute as an
                                                   // empty string.
                                                   foreach (var entityConfig in data)
                                                   {
                                                       var Subject = "";
                                                       var Regarding = "";
                                                       var Body = "";

                                                       var value = entityConfig.Value;
                                                       var includeNotes = value.AppendNote;
                                                       if (value.Subject != null && value.Subject.Count > 0)
                                                           Subject = value.Subject[0].Name;
                                                       if (value.RegardingTitle != null && value.RegardingTitle.Count > 0)
                                                           Regarding = value.RegardingTitle[0].Name;
                                                       if (value.Description != null && value.Description.Count > 0)
                                                           Body = value.Description[0].Name;

                                                       var config = new ConfigEntity
                                                       {
                                                           EntityName = entityConfig.Key,
                                                           SubjectAttribute = Subject,
                                                           RegardingAttribute = Regarding,
                                                           BodyAttribute = Body, 
                                                           IncludeNotes = includeNotes,
                                                           Attributes = new System.Collections.Generic.List<ConfigAttribute>()
                                                       };

                                                       if (value.Attributes != null && value.Attributes.Count > 0)
                                                           foreach (RPAttribute attribute in value.Attributes)
                                                               config.Attributes.Add(new ConfigAttribute
                                                               {
                                                                   Name = attribute.Name,
                                                                   Label = attribute.Label
                                                               });

                                                       // Dictionary.Add throws on a key that is already
                                                       // present. If RetrieveConfig runs twice, that
                                                       // exception goes to the catch below and entities
                                                       // after the duplicate are not loaded.
                                                       _configuration.Add(entityConfig.Key, config);
                                                   }

                                                   // ConfigHasData reflects the total count in
                                                   // _configuration, so it stays unchanged when the
                                                   // loaded data is null.
                                                   Deployment.Current.Dispatcher.BeginInvoke(() => ConfigHasData = _configuration.Count > 0);
                                               }
                                           }
                                           catch (Exception exception)
                                           {
                                               Handle(exception);
                                           }
                                           finally
                                           {
                                               Deployment.Current.Dispatcher.BeginInvoke(() =>
                                                   {
                                                       Progress = "";
                                                       Processing = false;
                                                   });
                                           }
                                       };
                // The load completes asynchronously. This catch only covers failures raised while
                // the load is being started.
                vm.LoadConfig();
            }
            catch (Exception exception)
            {
                Handle(exception);
            }

        }

        /// <summary>
        /// Retrieves and populates CurrentRecord from configuration settings
        /// </summary>
        public void RetrieveRecord(Request request)
        {
            try
            {
                // The request is stored before the cache check. Even a cache hit makes any
                // response still pending for an earlier request fail the equality check and be
                // ignored.
                _request = request;

                // A cached record is shown at once, with no configuration lookup or server call.
                // The busy flags are reset in case an earlier retrieval left them set.
                if (_existingRecords.ContainsKey(request.ObjectId))
                {
                    CurrentRecord = _existingRecords[request.ObjectId];
                    Processing = false;
                    Progress = "";
                    return;
                }

                // With no settings for the entity, a message is raised synchronously and nothing
                // is fetched. Processing keeps whatever value it had.
                if (!_configuration.ContainsKey(request.EntityName))
                {
                    OnViewModelMessage(ViewModelMessageLevel.Information, "Unable to find configuration for " + request.EntityName + ".  Please check the configuration to ensure it is set up for this entity.");
                    return;
                }

                Processing = true;
                Progress = "Retrieving record";

                var config = _configuration[request.EntityName];
                
                var soapService = TelriNia.Xrm.OrganizationService.ServiceUtility.GetSoapService();

                // Only the configured attributes are requested. Blank names are skipped, and any
                // configured name can later be looked up in the returned entity.
                var columnSet = new ColumnSet();
                columnSet.Columns = new ObservableCollection<string>();
                if (!string.IsNullOrWhiteSpace(config.SubjectAttribute)) columnSet.Columns.Add(config.SubjectAttribute);
                if (!string.IsNullOrWhiteSpace(config.RegardingAttribute)) columnSet.Columns.Add(config.RegardingAttribute);
                if (!string.IsNullOrWhiteSpace(config.BodyAttribute)) columnSet.Columns.Add(config.BodyAttribute);
                if (config.Attributes != null)
                    foreach (var attribute in config.Attributes)
                        if (!string.IsNullOrWhiteSpace(attribute.Name)) columnSet.Columns.Add(attribute.Name);

                // The request and the service travel in AsyncState, so the callback can compare
                // the request with _request and call EndRetrieve on the same service.
                soapService.BeginRetrieve(request.EntityName, request.ObjectId, columnSet,
                               (c) =>
                               {
                                   try
                                   {
                                       // Element 0 is the request and element 1 is the service,
                                       // matching the array built at the end of this call.
                                       var sentRequest = ((object[])c.AsyncState)[0] as Request;

                                       if (!sentRequest.Equals(_request))
                                           return;

                                       var service = ((object[])c.AsyncState)[1] as IOrganizationService;

                                       var data = service.EndRetrieve(c);
                                       // The settings are read again at the time of the response.
                                       // Because the equality check passed, _request refers to the
                                       // same entity name as the sent request.
                                       var currentConfig = _configuration[_request.EntityName];
                                       var record = new ReadingPaneRecord();
                                       record.ObjectId = _request.ObjectId;
                                       record.Labels = new System.Collections.Generic.List<LabelItem>();
                                       // The record is cached before its fields are filled, and
                                       // before any notes are appended. Later cache hits return
                                       // this same object.
                                       if (!_existingRecords.ContainsKey(record.ObjectId))
                                       {
                                           _existingRecords.Add(record.ObjectId, record);
                                       }

                                       // An attribute is read only when it is configured and
                                       // present in the response. A value the server leaves out of
                                       // the entity keeps the record's property unset.
                                       if (!string.IsNullOrWhiteSpace(currentConfig.RegardingAttribute) &&
                                           data.Attributes.ContainsKey(currentConfig.RegardingAttribute))
                                       {
                                           record.Regarding = GetRegardingValue(data[currentConfig.RegardingAttribute], currentConfig.RegardingAttribute, data);
                                       }

                                       if (!string.IsNullOrWhiteSpace(currentConfig.SubjectAttribute) && data.Attributes.ContainsKey(currentConfig.SubjectAttribute))
                                       {
                                           record.Subject = GetValue(data[currentConfig.SubjectAttribute], currentConfig.SubjectAttribute, data);
                                       }

                                       if (!string.IsNullOrWhiteSpace(currentConfig.BodyAttribute) && data.Attributes.ContainsKey(currentConfig.BodyAttribute))
                                       {
                                           // Only a body with text is escaped and wrapped in HTML,
                                           // and an email body is kept exactly as retrieved. For
                                           // example, for a task the text "a<b" becomes "a&lt;b"
                                           // inside the styled html and body tags, while a missing
                                           // value becomes an empty string.
                                           var body = GetValue(data[currentConfig.BodyAttribute], currentConfig.BodyAttribute, data);

                                           if (body != null)
                                           {
                                               if (!currentConfig.EntityName.Equals("email"))
                                               {
                                                   body = FormatString(body);
                                                   // Only line breaks equal to Environment.NewLine are
                                                   // turned into <br /> tags, and any other line break
                                                   // character is left in the text.
                                                   body = "<html><body style='font-size: 12px; font-family:Segoe UI'>" + body.Replace(Environment.NewLine, "<br />") + "</body></html>";
                                               }
                                           }
                                           else
                                               body = "";
                                           
                                           record.Body = body;
                                       }

                                       // Labels follow the configured attribute order. A
                                       // configured attribute that is absent from the response
                                       // adds no label.
                                       if (currentConfig.Attributes != null)
                                           foreach (var attribute in currentConfig.Attributes)
                                           {
                                               if (!string.IsNullOrWhiteSpace(attribute.Name) && data.Attributes.ContainsKey(attribute.Name))
                                               {
                                                   record.Labels.Add(new LabelItem
                                                   {
                                                       Name = attribute.Label,
                                                       Value = GetValue(data[attribute.Name], attribute.Name, data)
                                                   });
                                               }
                                           }

                                       // With notes enabled, RetrieveNotes publishes the record
                                       // once the notes query finishes. Otherwise the record is
                                       // published here on the dispatcher together with the reset
                                       // of the busy flags.
                                       if (currentConfig.IncludeNotes) RetrieveNotes(record, service);
                                       else Deployment.Current.Dispatcher.BeginInvoke(
                                           () =>
                                               {
                                                   CurrentRecord = record;
                                                   Progress = "";
                                                   Processing = false;
                                               }
                                           );
                                   }
                                   catch (Exception exception)
                                   {
                                       // On failure the busy flags are cleared, but CurrentRecord
                                       // keeps its previous value.
                                       Handle(exception);
                                       Deployment.Current.Dispatcher.BeginInvoke(() =>
                                           {
                                               Progress = "";
                                               Processing = false;
                                           });
                                   }
                               }, new object[] { request, soapService });
            }
            catch (Exception exception)
            {
                Handle(exception);
            }
            
        }

        /// <summary>
        /// Clears the current record
        /// </summary>
        public void Clear()
        {
            // Sets an empty record instead of null, so bindings to the record's properties still
            // have an object to read.
            CurrentRecord = new ReadingPaneRecord();
        }

        /// <summary>
        /// Clears the record cache
        /// </summary>
        public void ClearCache()
        {
            // Only the record cache is emptied. The configuration and CurrentRecord are left as
            // they are.
            _existingRecords.Clear();
        }

        /// <summary>
        /// Sets the configuration to the values passed and saves to the CRM database
        /// </summary>
        public void LoadDefaultConfig(Dictionary<string, ConfigEntity> defaultConfig)
        {
            // The in-memory settings are replaced before saving. New retrievals use them even if
            // the conversion or the save below throws, while ConfigHasData is not updated here.
            _configuration = defaultConfig;
            
            try
            {
                var dictionary = new Dictionary<string, RPConfigObject>();
                foreach (var entityConfig in defaultConfig)
                {
                    // This is the inverse of the mapping in RetrieveConfig. For example, a
                    // SubjectAttribute of "title" becomes a one-element Subject list that loads
                    // back as "title", and a blank attribute becomes a null list, which loads back
                    // as an empty string.
                    var rpConfigObject = new RPConfigObject
                    {
                        AppendNote = entityConfig.Value.IncludeNotes,
                        Description = string.IsNullOrWhiteSpace(entityConfig.Value.BodyAttribute) ? null : new ObservableCollection<RPAttribute> {new RPAttribute {Name = entityConfig.Value.BodyAttribute}},
                        RegardingTitle = string.IsNullOrWhiteSpace(entityConfig.Value.RegardingAttribute) ? null : new ObservableCollection<RPAttribute> { new RPAttribute { Name = entityConfig.Value.RegardingAttribute } },
                        Subject = string.IsNullOrWhiteSpace(entityConfig.Value.SubjectAttribute) ? null : new ObservableCollection<RPAttribute> { new RPAttribute { Name = entityConfig.Value.SubjectAttribute } }
                    };
                    // Attributes is always a collection, empty when the entity has no extra
                    // attributes, unlike the three single-attribute lists above.
                    rpConfigObject.Attributes = new ObservableCollection<RPAttribute>();
                    if (entityConfig.Value.Attributes != null)
                        foreach (var configAttribute in entityConfig.Value.Attributes)
                            rpConfigObject.Attributes.Add(new RPAttribute {Label = configAttribute.Label, Name = configAttribute.Name});

                    dictionary.Add(entityConfig.Key, rpConfigObject);
                }

                var vm = new ReadingPaneConfigViewModel(Config);
                
                // The settings are saved through a separate config view model built from the same
                // ConfigurationEntity that RetrieveConfig uses.
                vm.SaveConfig(dictionary);
            }
            catch (Exception exception)
            {
                Handle(exception);
            }
        }

        /// <summary>
        /// Fetches the notes linked to the record and appends them to its Body as HTML. Only this
        /// method's callback assigns CurrentRecord and clears the busy flags when notes are
        /// enabled.
        /// </summary>
        void RetrieveNotes(ReadingPaneRecord recordBeingRetrieved, IOrganizationService service)
        {
            var query = new QueryByAttribute();
            query.EntityName = "annotation";
            query.ColumnSet = new ColumnSet
                {
                    AllColumns = false,
                    Columns =
                        new ObservableCollection<string>
                            {
                                "subject",
                                "notetext",
                                "isdocument",
                                "filename",
                                "filesize",
                                "createdon",
                                "ownerid",
                                "modifiedon",
                                "modifiedby"
                            }
                };
            // The query matches notes whose objectid equals the record's id, and they are listed
            // newest first by createdon.
            query.Attributes = new ObservableCollection<string> {"objectid"};
            query.Values = new ObservableCollection<object> {recordBeingRetrieved.ObjectId};
            query.Orders = new ObservableCollection<OrderExpression>
                               {
                                   new OrderExpression
                                       {AttributeName = "createdon", OrderType = OrderType.Descending}
                               };

            // The service and the record are passed in AsyncState, so the callback needs nothing
            // from fields that a newer request may have changed.
            service.BeginRetrieveMultiple(query, ar =>
                {
                    var args = (object[]) ar.AsyncState;
                    var svc = (IOrganizationService) args[0];
                    var rec = ((ReadingPaneRecord) args[1]);

                    try
                    {
                        var results = svc.EndRetrieveMultiple(ar);

                        // With no notes the body is left as it was. When Body is null, appending
                        // yields the notes markup alone.
                        if (results != null && results.Entities.Count > 0)
                        {
                            var sb = new StringBuilder();
                            sb.Append("Notes:<br /><br />");
                            foreach (var note in results.Entities)
                            {
                                var isDocument = note.GetAttributeValue<bool>("isdocument");
                                // Note fields are HTML-escaped through FormatString before they
                                // are embedded. Null or blank values are passed through, and
                                // AppendFormat writes them as empty text.
                                sb.AppendFormat("<div style='font-weight: bold'>Subject:&nbsp;<span style='font-weight: normal'>{0}</span></div>", FormatString(note.GetAttributeValue<string>("subject")));
                                // Creation and modification times use the server's formatted
                                // display strings rather than the raw date values.
                                sb.AppendFormat("<div style='font-weight: bold'>Created on:&nbsp;<span style='font-weight: normal'>{0}</span></div><div style='font-weight: bold'>Created by:&nbsp;<span style='font-weight: normal'>{1}</span></div>", FormatString(note.FormattedValues.Where(f => f.Key == "createdon").FirstOrDefault().Value), FormatString(note.GetAttributeValue<EntityReference>("ownerid").Name));
                                sb.AppendFormat("<div style='font-weight: bold'>Modified on:&nbsp;<span style='font-weight: normal'>{0}</span></div><div style='font-weight: bold'>Modified by:&nbsp;<span style='font-weight: normal'>{1}</span></div>", FormatString(note.FormattedValues.Where(f => f.Key == "modifiedon").FirstOrDefault().Value), FormatString(note.GetAttributeValue<EntityReference>("modifiedby").Name));

                                if (isDocument)
                                {
                                    var filename = note.GetAttributeValue<string>("filename");
                                    // The link is the server's download address of a note's
                                    // attachment (type 5), with the note id filling placeholder {2}.
                                    // The file size in {1} is inserted without escaping.
                                    sb.AppendFormat("<div style='white-space: pre-wrap; padding-top: 6px; padding-bottom: 6px;'><a href='" + _serverBaseUrl + "/Activities/Attachment/download.aspx?AttachmentType=5&AttachmentId={2}' target='_blank'>{0}</a> {1}</div>", FormatString(filename), note.FormattedValues.Where(f => f.Key == "filesize").FirstOrDefault().Value, note.GetAttributeValue<Guid>("annotationid"));

                                }

                                var text = FormatString(note.GetAttributeValue<string>("notetext"));
                                // Note text is added only when it is not blank, and each note ends
                                // with a horizontal rule.
                                if (!string.IsNullOrWhiteSpace(text))
                                    sb.AppendFormat("<div style='white-space: pre-wrap; padding-top: 6px; padding-bottom: 6px;'>{0}</div>", text.Replace(Environment.NewLine, "<br />"));
                                sb.Append("<hr />");
                            }

                            sb.Append("<br />");
                            rec.Body += sb.ToString();
                        }
                    }
                    catch (Exception exception)
                    {
                        // An error whose inner message says the resource does not exist or cannot
                        // be accessed is silenced. The record is then still shown without notes.
                        var isAnnotationError = false;
                        if (exception.InnerException != null)
                        {
                            isAnnotationError = exception.InnerException.Message.Contains("does not exist or you do not have permissions to access resource.");
                        }

                        if (!isAnnotationError)
                        {
                            Handle(exception);
                        }
                    }
                    finally
                    {
                        // The record is published in every case, including when the notes query
                        // failed, so the pane never stays busy.
                        Deployment.Current.Dispatcher.BeginInvoke(() =>
                            {
                                CurrentRecord = recordBeingRetrieved; 
                                Progress = "";
                                Processing = false;
                            }
                            );
                    }
                }, new object[] { service, recordBeingRetrieved });
        }

        /// <summary>
        /// Returns the string value of an attribute
        /// </summary>
        private string GetValue(object o, string attributeName, Entity entity)
        {
            // Returns null for a null value. Otherwise the server's formatted value for the
            // attribute takes precedence over the raw one.
            string value = null;
            if (o != null)
            {
                var kv = entity.FormattedValues.Where(k => k.Key == attributeName).FirstOrDefault();
                if (kv != null)
                {
                    value = kv.Value;
                }

                if (value == null)
                {
                    // Primitive values such as numbers, dates and strings are converted with
                    // Convert.ToString. Other objects go to the type checks below. For example, an
                    // OptionSetValue of 3 with no formatted entry gives "3", and a reference gives
                    // its Name.
                    if (Convert.GetTypeCode(o) != TypeCode.Object)
                    {
                        value = Convert.ToString(o);
                    }
                    else
                    {
                        var type = o.GetType();
                        if (type == typeof(EntityReference))
                        {
                            value = ((EntityReference)o).Name;
                        }
                        else if (type == typeof(Money))
                        {
                            value = Convert.ToString(((Money)o).Value);
                        }

                        else if (type == typeof(OptionSetValue))
                        {
                            value = Convert.ToString(((OptionSetValue)o).Value);
                        }
                        else
                        {
                            value = o.ToString();
                        }
                    }
                }
            }

            return value;
        }

        /// <summary>
        /// Returns an image name based on the file extension
        /// </summary>
        private string GetFileType(string filename)
        {
            // Maps a file name's last extension to an icon image name. The comparison is
            // case-sensitive and needs a character after the last dot. For example, "report.pdf"
            // gives "pdf.gif", but "report.PDF" and "file." give "unknown.gif".
            var fileType = "unknown.gif";
            if (!string.IsNullOrWhiteSpace(filename))
            {
                var index = filename.LastIndexOf(".");
                if (index != -1 && index + 1 < filename.Length)
                {
                    var extension = filename.Substring(index + 1);
                    switch (extension)
                    {
                        case "zip":
                        case "cab":
                            fileType = "zip.gif";
                            break;
                        case "pdf":
                            fileType = "pdf.gif";
                            break;
                        case "png":
                        case "jpg":
                        case "jpeg":
                        case "bmp":
                        case "gif":
                            fileType = "image.gif";
                            break;
                        case "doc":
                        case "dot":
                        case "docx":
                        case "docm":
                        case "dotx":
                        case "dotm":
                        case "docb":
                            fileType = "word.gif";
                            break;
                        case "xls":
                        case "xlt":
                        case "xlsx":
                        case "xlsm":
                        case "xltx":
                        case "xltm":
                        case "xlsb":
                        case "xla":
                        case "xlam":
                        case "xll":
                        case "xlw":
                            fileType = "excel.gif";
                            break;
                        case "ppt":
                        case "pps":
                        case "pptx":
                        case "pptm":
                        case "potx":
                        case "ppsx":
                        case "ppsm":
                        case "sldx":
                        case "sldm":
                            fileType = "powerpoint.gif";
                            break;
                        default:
                            fileType = "unknown.gif";
                            break;
                    }
                }
            }
            return fileType;
        }

        /// <summary>
        /// Returns a formatted string based on input value
        /// </summary>
        private string FormatString(string value)
        {
            // Null, empty or whitespace-only input is returned unchanged, without escaping.
            if (string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            // The ampersand is replaced first so the entities added afterwards are not escaped
            // again. For example, "<a&b>" becomes "&lt;a&amp;b&gt;".
            return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
        }

        /// <summary>
        /// Builds a Regarding from the attribute's value. A reference supplies its id, logical name
        /// and name, while any other value supplies only a display name through GetValue and an
        /// empty id.
        /// </summary>
        private Regarding GetRegardingValue(object o, string attributeName, Entity entity)
        {
            var id = System.Guid.Empty;
            string name = null;
            var type = 0;
            string typeName = null;

            if (o != null)
            {
                var valueType = o.GetType();
                if (valueType == typeof (EntityReference))
                {
                    var reference = (EntityReference) o;
                    id = reference.Id;
                    typeName = reference.LogicalName;
                    name = reference.Name;
                }
                else
                {
                    name = GetValue(o, attributeName, entity);
                }
            }

            // Type stays 0 in every case. For a null value, ID is Guid.Empty and Name and TypeName
            // are null.
            return new Regarding {ID = id, Name = name, Type = type, TypeName = typeName};
        }

        private void Handle(Exception exception)
        {
            // Every exception is reported at the Information level, converted to text by
            // ServiceUtility and queued on the dispatcher, so it can be called from callbacks.
            Deployment.Current.Dispatcher.BeginInvoke(() => OnViewModelMessage(ViewModelMessageLevel.Information, ServiceUtility.ConvertToString(exception)));
        }

        private void OnViewModelMessage(ViewModelMessageLevel level, string message)
        {
            // Raises the event on the caller's thread. Callers that may run off the dispatcher go
            // through Handle instead.
            if (ViewModelMessage != null)
                ViewModelMessage(this, new ViewModelMessageEventArgs(level, message));
        }
    }
}
