/*
 * Loads organization entity metadata asynchronously in two phases. First, one RetrieveAllEntities
 * call lists entities, which are then filtered and sorted. Then RetrieveEntity is called for each
 * listed entity, strictly one after another. Every step, whether it succeeds or fails, ends in
 * BeginNext, which queues Next on the UI dispatcher. Next advances the position and either
 * requests the next entity or raises RetrieveCompleted. Exceptions are recorded in Errors instead
 * of being thrown, so the chain always reaches completion.
 */
using System;
using System.ComponentModel;
using System.Linq;
using TelriNia.Xrm.OrganizationService;
using System.Windows;

namespace TelriNia.Xrm.PowerPack.PowerViewConfiguration.Models
{
    // Inside the namespace, so that KeyValuePair is the framework's and not the SOAP proxy's.
    using System.Collections.Generic;

    public class RetrieveMetadataRequest : INotifyPropertyChanged
    {
        private string _progress;
        /// <summary>
        /// Starts at -1 so the first call to Next moves to index 0 of _allEntities.
        /// </summary>
        private int _currentPosition = -1;
        /// <summary>
        /// The filtered and sorted list from phase one, indexed by _currentPosition.
        /// </summary>
        private List<EntityMetadata> _allEntities = new List<EntityMetadata>();
        /// <summary>
        /// Full metadata in the order the responses succeeded. An entity whose request failed is
        /// missing here, so indexes may not match _allEntities.
        /// </summary>
        private List<EntityMetadata> _entities = new List<EntityMetadata>();
        /// <summary>
        /// The key is "RetrieveEntities" for phase-one failures, or the entity's display label for
        /// per-entity failures. The value is the converted exception text.
        /// </summary>
        private List<KeyValuePair<string, string>> _errors = new List<KeyValuePair<string, string>>();

        public RetrieveMetadataRequest()
        {
        }

        public string Progress
        {
            get { return _progress; }
            set { _progress = value; RaisePropertyChanged("Progress"); }
        }

        public List<EntityMetadata> Entities { get { return _entities; } }

        public List<KeyValuePair<string, string>> Errors { get { return _errors; } }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion

        #region Events

        public event EventHandler RetrieveCompleted;
        /// <summary>
        /// Raised only from Next, once the position has passed the last entity.
        /// </summary>
        private void onRetrieveCompleted()
        {
            if (this.RetrieveCompleted != null)
            {
                this.RetrieveCompleted(this, new EventArgs());
            }
        }

        #endregion

        #region Methods

        public void Retrieve()
        {
            this.RetrieveEntities();
        }

        private void RetrieveEntities()
        {
            try
            {
                Progress = "Retrieving entities ...";

                OrganizationRequest req = new OrganizationRequest();
                req.RequestName = "RetrieveAllEntities";

                // Asks only for entity-level data in the list call. Full details
                // (EntityFilters.All) are fetched per entity later.
                req["EntityFilters"] = EntityFilters.Entity;
                req["RetrieveAsIfPublished"] = false;

                IOrganizationService service = ServiceUtility.GetSoapService();
                // The service is passed as the async state so the callback can call EndExecute on
                // the same proxy.
                service.BeginExecute(req, new AsyncCallback(RetrieveEntitiesCallback), service);
            }
            catch (Exception ex)
            {
                _errors.Add(new KeyValuePair<string, string>("RetrieveEntities", ServiceUtility.ConvertToString(ex)));
                // _allEntities is still empty at this point, so the following Next raises
                // RetrieveCompleted immediately.
                BeginNext();
            }
        }

        private void RetrieveEntitiesCallback(IAsyncResult asyncResult)
        {
            try
            {
                var response = ((IOrganizationService)asyncResult.AsyncState).EndExecute(asyncResult);

                //convert the entity list to a list
                var metaList = (System.Collections.ObjectModel.ObservableCollection<EntityMetadata>)response["EntityMetadata"];
                // Keeps entities whose IsValidForAdvancedFind is true (null counts as false) and
                // drops activitypointer, then sorts by the user-localized display label. An
                // exception here leaves _allEntities as it was before this assignment.
                _allEntities = metaList.Where(e => e.IsValidForAdvancedFind != null && e.IsValidForAdvancedFind.Value && e.LogicalName != "activitypointer").OrderBy(e => e.DisplayName.UserLocalizedLabel.Label).ToList();
            }
            catch (Exception ex)
            {
                _errors.Add(new KeyValuePair<string, string>("RetrieveEntities", ServiceUtility.ConvertToString(ex)));
            }
            finally
            {
                // The finally block continues the chain whether or not the list was parsed.
                BeginNext();
            }
        }

        private void RetrieveEntityDetails()
        {
            try
            {
                // The same display label is used for progress text and as the error key, so an
                // entity without a user-localized label fails here and is handled in the catch.
                Progress = "Retrieving details for entity: " + _allEntities[_currentPosition].DisplayName.UserLocalizedLabel.Label + " ...";

                OrganizationRequest req = new OrganizationRequest();
                req.RequestName = "RetrieveEntity";

                req["EntityFilters"] = EntityFilters.All;
                req["LogicalName"] = _allEntities[_currentPosition].LogicalName;
                req["MetadataId"] = new Guid();
                req["RetrieveAsIfPublished"] = false;

                IOrganizationService service = ServiceUtility.GetSoapService();
                service.BeginExecute(req, new AsyncCallback(RetrieveEntityDetailsCallback), service);
            }
            catch (Exception ex)
            {
                // Records the failure under the entity's label and moves on to the next entity.
                _errors.Add(new KeyValuePair<string, string>(_allEntities[_currentPosition].DisplayName.UserLocalizedLabel.Label, ServiceUtility.ConvertToString(ex)));
                BeginNext();
            }
        }

        private void RetrieveEntityDetailsCallback(IAsyncResult asyncResult)
        {
            try
            {
                var response = ((IOrganizationService)asyncResult.AsyncState).EndExecute(asyncResult);
                var entity = (EntityMetadata)response["EntityMetadata"];

                _entities.Add(entity);
            }
            catch (Exception ex)
            {
                // A failed entity is skipped; only the error entry remains.
                _errors.Add(new KeyValuePair<string, string>(_allEntities[_currentPosition].DisplayName.UserLocalizedLabel.Label, "Error deserializing metadata: " + ServiceUtility.ConvertToString(ex)));
            }
            finally
            {
                BeginNext();
            }
        }

        private void BeginNext()
        {
            // Posting Next to the dispatcher runs progress updates and the next request on the UI
            // thread. Each step also starts from a fresh call instead of nesting inside the
            // previous callback.
            Deployment.Current.Dispatcher.BeginInvoke(this.Next);
        }

        private void Next()
        {
            // Example with 3 entities: positions 0, 1 and 2 fetch details. The fourth call reaches
            // 3, which is not less than 3, so RetrieveCompleted is raised. With no entities, the
            // first call reaches 0 and completes at once.
            _currentPosition++;

            if (_currentPosition < _allEntities.Count)
            {
                this.RetrieveEntityDetails();
            }
            else
            {
                // Entities and Errors are final at this point, and the event is raised on the
                // dispatcher thread.
                onRetrieveCompleted();
            }
        }

        #endregion
    }
}
