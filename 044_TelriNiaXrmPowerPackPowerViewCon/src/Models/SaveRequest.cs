/*
 * Saves a list of configuration records to the organization service one at a time, creating,
 * updating or deleting each according to its flag. Save starts a chain of steps that are queued on
 * the UI dispatcher: HandleNext advances a shared index, ProcessCurrent begins the asynchronous
 * service call for that record, and each completion callback logs any error and queues the next
 * step. Ignored records and exceptions raised before the call skip straight to the next step. When
 * the index passes the end, Delete-flagged entries are dropped from the list and SaveCompleted is
 * raised, with failures collected in Errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using TelriNia.Xrm.OrganizationService;
using TelriNia.Xrm.PowerPack;

namespace TelriNia.Xrm.PowerPack.PowerViewConfiguration.Models
{
    public class SaveRequest
    {
        /// <summary>
        /// Starts at -1 so the first HandleNext moves it to 0. Callbacks read it to find their
        /// record, which works because the next step is queued only after the current call's
        /// callback has finished.
        /// </summary>
        private int index = -1;
        /// <summary>
        /// The constructor stores the caller's list itself, so the caller sees new Ids, flag
        /// changes and removed Delete entries on that same list.
        /// </summary>
        private List<RecordConfig> _list = new List<RecordConfig>();
        /// <summary>
        /// Each pair holds a record Name and its error text. Entries only accumulate; nothing here
        /// clears them.
        /// </summary>
        private List<System.Collections.Generic.KeyValuePair<string, string>> _errors = new List<System.Collections.Generic.KeyValuePair<string, string>>();

        public SaveRequest(List<RecordConfig> configs)
        {
            _list = configs;
        }

        public List<System.Collections.Generic.KeyValuePair<string,string>> Errors
        {
            get { return _errors; }
        }

        public event EventHandler SaveCompleted;

        /// <summary>
        /// Returns before any record is processed, because it only queues the first step.
        /// Completion is signalled through SaveCompleted.
        /// </summary>
        public void Save()
        {

                StartNext();
        }

        private void ProcessCurrent()
        {
            
                try
                {
                    // The proxy is also passed as the async state, so each callback calls the
                    // matching End method on the same instance.
                    var proxy = ServiceUtility.GetSoapService();

                    switch (_list[index].Flag)
                    {
                        // No service call is made for these records; the chain moves on at once.
                        case RecordConfigFlag.Ignore:
                            StartNext();
                            break;
                        case RecordConfigFlag.Create:
                            var entity = new Entity()
                                         {
                                             LogicalName = "configuration",
                                             Attributes = new AttributeCollection()
                                                          {
                                                              new TelriNia.Xrm.OrganizationService.KeyValuePair<string, object>
                                                                  {
                                                                      // On create, the name is stored with the
                                                                      // "view_" prefix that the load looks for. For
                                                                      // example, Name "account" is saved as
                                                                      // "view_account". Updates do not send the name.
                                                                      Key = "name",
                                                                      Value = "view_" + _list[index].Name
                                                                  },
                                                              new TelriNia.Xrm.OrganizationService.KeyValuePair<string, object>
                                                                  {
                                                                      Key = "value",
                                                                      Value = _list[index].Value
                                                                  }
                                                          }
                                         };
                            proxy.BeginCreate(entity, client_onCreateRecordCompleted, proxy);
                            break;
                        case RecordConfigFlag.Update:

                            entity = new Entity()
                                         {
                                             LogicalName = "configuration",
                                             Attributes = new AttributeCollection()
                                                          {
                                                              new TelriNia.Xrm.OrganizationService.KeyValuePair<string, object>
                                                                  {
                                                                      // Updates identify the record by this id attribute
                                                                      // on the entity. Only the value is written.
                                                                      Key = "configurationid",
                                                                      Value = _list[index].Id
                                                                  },
                                                              new TelriNia.Xrm.OrganizationService.KeyValuePair<string, object>
                                                                  {
                                                                      Key = "value",
                                                                      Value = _list[index].Value
                                                                  }
                                                          }
                                         };
                            proxy.BeginUpdate(entity, client_onUpdateRecordCompleted, proxy);
                            break;
                        case RecordConfigFlag.Delete:
                            // Only the entity name and Id are sent. The entry stays in the list
                            // until the final step removes it.
                            proxy.BeginDelete("configuration", _list[index].Id, client_onDeleteRecordCompleted,
                                              proxy);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures while getting the proxy or starting the call. Unlike the
                    // callbacks, the message gets no prefix.
                    _errors.Add(new System.Collections.Generic.KeyValuePair<string, string>(_list[index].Name, ServiceUtility.ConvertToString(ex)));
                    StartNext();
                }
        }

        private void client_onCreateRecordCompleted(IAsyncResult result)
        {
            try
            {
                var guid = ((IOrganizationService) result.AsyncState).EndCreate(result);
                // The new Id is stored and the flag reset to Ignore, so a later save of the same
                // list does not create the record again. If EndCreate throws, the flag stays
                // Create.
                _list[index].Id = guid;
                _list[index].Flag = RecordConfigFlag.Ignore;
            }
            catch (Exception ex)
            {
                _errors.Add(new System.Collections.Generic.KeyValuePair<string, string>(_list[index].Name, "Failed to create record in CRM: " + ServiceUtility.ConvertToString(ex)));
            }
            finally
            {
                // Runs whether EndCreate succeeded or threw, so one failed record does not stop
                // the rest.
                StartNext();
            }
        }

        private void client_onUpdateRecordCompleted(IAsyncResult result)
        {
            try
            {
                ((IOrganizationService)result.AsyncState).EndUpdate(result);
            }
            catch (Exception ex)
            {
                _errors.Add(new System.Collections.Generic.KeyValuePair<string, string>(_list[index].Name,"Failed to update record in CRM: " + ServiceUtility.ConvertToString(ex)));
            }
            finally
            {
                StartNext();
            }
        }

        private void client_onDeleteRecordCompleted(IAsyncResult result)
        {
            try
            {
                ((IOrganizationService)result.AsyncState).EndDelete(result);
            }
            catch (Exception ex)
            {
                _errors.Add(new System.Collections.Generic.KeyValuePair<string, string>(_list[index].Name,"Failed to delete record in CRM: " + ServiceUtility.ConvertToString(ex)));
            }
            finally
            {
                StartNext();
            }
        }


        private void StartNext()
        {
            // HandleNext runs later on the UI thread, whatever thread the callback ran on. Because
            // the step is queued rather than called directly, a run of Ignore records does not
            // nest calls on the stack.
            Deployment.Current.Dispatcher.BeginInvoke(HandleNext);
        }

        private void OnSaveCompleted()
        {
            // No handler may be subscribed.
            if (SaveCompleted != null)
            {
                SaveCompleted(this, new EventArgs());
            }
        }

        private void HandleNext()
        {
            index ++ ;
            // With three records, index takes 0, 1 and 2, and reaching 3 finishes the save. An
            // empty list finishes on the first step.
            if (index >= _list.Count)
            {
                // Delete entries are removed whether or not their delete call succeeded. A failed
                // delete shows up only in Errors.
                _list.RemoveAll(i => i.Flag == RecordConfigFlag.Delete);
                
                OnSaveCompleted();
            }
            else
            {
                ProcessCurrent();
            }
        }
    }
}
