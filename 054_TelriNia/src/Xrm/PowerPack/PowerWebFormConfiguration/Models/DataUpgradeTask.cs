/*
 * Runs a data upgrade against CRM on a background thread, reporting progress through Progress
 * change notifications and completion through Finished. Start obtains a SOAP organization service
 * and passes it to a BackgroundWorker. The worker reads every powf_webform record, newest first,
 * and writes "*upgrade*" to each form whose powf_synctostaging value is blank. It then marks that
 * form's powf_formfield records whose value is null. Each Begin call is waited on immediately, so
 * the work runs sequentially. Failures are recorded in ErrorMessage, which listeners read after
 * Finished.
 */
using System;
using System.ComponentModel;
using TelriNia.Xrm.OrganizationService;
using System.Windows.Controls;

namespace TelriNia.Xrm.PowerPack.PowerWebFormConfiguration.Models
{
    public class DataUpgradeTask : INotifyPropertyChanged
    {
        /// <summary>
        /// Attribute present on both web forms and form fields. The upgrade fills it in wherever it
        /// is empty.
        /// </summary>
        private const string CRM_SYNC_ATTRIBUTE_NAME = "powf_synctostaging";

        private string _progress;
        private string _errorMessage;

        public DataUpgradeTask()
        {
        }

        public string Progress
        {
            get
            {
                return _progress;
            }
            set
            {
                _progress = value;
                OnPropertyChanged("Progress");
            }
        }

        /// <summary>
        /// Read-only from outside. It is set only in the catch blocks and holds the stage name plus
        /// the caught exception text.
        /// </summary>
        public string ErrorMessage
        {
            get
            {
                return _errorMessage;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            if (null != PropertyChanged)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Raised on the worker thread when the work ends, or on the caller's thread if Start
        /// fails. Handlers that touch the UI therefore need to dispatch.
        /// </summary>
        public event EventHandler Finished;
        protected void OnFinished()
        {
            if (null != Finished)
            {
                Finished(this, new EventArgs());
            }
        }

        public void Start()
        {
            try
            {
                BackgroundWorker backgroundWorker = new BackgroundWorker();
                backgroundWorker.DoWork += new DoWorkEventHandler(backgroundWorker_DoWork);
                IOrganizationService service = ServiceUtility.GetSoapService();
                // The service is created on the calling thread and passed in as the worker
                // argument. No RunWorkerCompleted handler is attached, so Finished is the only
                // completion signal.
                backgroundWorker.RunWorkerAsync(service);

            }
            catch (Exception ex)
            {
                _errorMessage = "An error has occured: Starting data upgrade - " + ex.ToString();
                OnFinished();
            }
        }

        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                QueryExpression q = new QueryExpression()
                {
                    EntityName = "powf_webform",
                    ColumnSet = new ColumnSet { Columns = new System.Collections.ObjectModel.ObservableCollection<string> { "powf_name", CRM_SYNC_ATTRIBUTE_NAME } },
                    Orders = new System.Collections.ObjectModel.ObservableCollection<OrderExpression> { new OrderExpression { AttributeName = "modifiedon", OrderType = OrderType.Descending } }
                };

                IOrganizationService service = e.Argument as IOrganizationService;
                var webFormResult = service.BeginRetrieveMultiple(q, null, null);

                Progress = "Processing the data upgrade...";

                // Blocks the worker until the query completes, so EndRetrieveMultiple can be
                // called straight after.
                webFormResult.AsyncWaitHandle.WaitOne();
                try
                {
                    EntityCollection entityCollection = service.EndRetrieveMultiple(webFormResult);
                    if (null != entityCollection && null != entityCollection.Entities)
                    {
                        int count = entityCollection.Entities.Count;
                        for (int formIndex = 0; formIndex < count; formIndex++)
                        {
                            Entity entity = entityCollection.Entities[formIndex];
                            // For example, with 3 forms the text runs from "Processing record 1 of
                            // 3..." to "Processing record 3 of 3...".
                            Progress = string.Format("Processing record {0} of {1}...", formIndex + 1, count);
                            string syncValue = entity.GetAttributeValue<string>(CRM_SYNC_ATTRIBUTE_NAME);
                            // Only forms whose sync value is null, empty or whitespace are
                            // updated. If that update throws, continue skips the whole form,
                            // including its fields.
                            if (string.IsNullOrWhiteSpace(syncValue))
                            {
                                Entity update = new Entity { LogicalName = entity.LogicalName, Id = entity.Id };
                                update[CRM_SYNC_ATTRIBUTE_NAME] = "*upgrade*";
                                var updateWebFormResult = service.BeginUpdate(update, null, null);
                                updateWebFormResult.AsyncWaitHandle.WaitOne();
                                try
                                {
                                    service.EndUpdate(updateWebFormResult);
                                }
                                catch { continue; } //web form has dependencies update fail
                            }

                            // Fields are selected by a null sync value and a powf_webform lookup
                            // equal to this form's Id. Unlike the form check above, whitespace
                            // values are not matched here.
                            QueryExpression formFieldQuery = new QueryExpression()
                            {
                                EntityName = "powf_formfield",
                                ColumnSet = new ColumnSet { Columns = new System.Collections.ObjectModel.ObservableCollection<string> { "powf_name" } },
                                Criteria = new FilterExpression()
                                {
                                    FilterOperator = LogicalOperator.And,
                                    Conditions = new System.Collections.ObjectModel.ObservableCollection<ConditionExpression> 
                                    { 
                                        new ConditionExpression { AttributeName = CRM_SYNC_ATTRIBUTE_NAME, Operator = ConditionOperator.Null },
                                        new ConditionExpression { AttributeName = "powf_webform", Operator = ConditionOperator.Equal, Values = { entity.Id } } 
                                    }
                                }
                            };

                            var formFieldResult = service.BeginRetrieveMultiple(formFieldQuery, null, null);
                            formFieldResult.AsyncWaitHandle.WaitOne();
                            try
                            {
                                EntityCollection formFieldCollection = service.EndRetrieveMultiple(formFieldResult);
                                if (null != formFieldCollection && null != formFieldCollection.Entities)
                                {
                                    foreach (var formField in formFieldCollection.Entities)
                                    {
                                        Entity fieldUpdate = new Entity { LogicalName = formField.LogicalName, Id = formField.Id };
                                        fieldUpdate[CRM_SYNC_ATTRIBUTE_NAME] = "*upgrade*";
                                        var updateFormFieldResult = service.BeginUpdate(fieldUpdate, null, null);
                                        updateFormFieldResult.AsyncWaitHandle.WaitOne();
                                        try
                                        {
                                            // A field whose update fails is skipped, and the loop
                                            // moves on to the next field.
                                            service.EndUpdate(updateFormFieldResult);
                                        }
                                        catch { }
                                    }
                                }
                            }
                            catch { } //no fields
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any error here, such as the form query failing in EndRetrieveMultiple, ends
                    // the loop. Finished is still raised just below.
                    _errorMessage = "An error has occured: Processing data upgrade - " + ex.ToString();
                }

                OnFinished();
            }
            catch (Exception ex)
            {
                _errorMessage = "An error has occured: Retrieving CRM data - " + ex.ToString();
                OnFinished();
            }
        }
    }
}
