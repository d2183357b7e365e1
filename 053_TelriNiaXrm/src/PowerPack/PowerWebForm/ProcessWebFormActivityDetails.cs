/*
 * Turns the JSON stored on a web form activity into child detail records and links them to it.
 * AssociateActivityDetails checks the activity and the optional status, deserializes the JSON,
 * loads the form field records of the referenced web form, and passes both to getListOfEntities,
 * which shapes one unsaved detail entity per submitted entry. Each detail is created, the set is
 * associated with the activity in one call, and the activity is then updated with status, web form
 * lookup, created-on, subject and form name. Any failure is traced and rethrown as
 * InvalidPluginExecutionException.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerWebForm.Processes.Entities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelriNia.Xrm.PowerPack.PowerWebForm
{
    public class ProcessWebFormActivityDetails
    {
        private IOrganizationService _service { get; set; }
        private Entity _webFormActivity { get; set; }
        public ITracingService _tracer { get; set; }

        /// <summary>
        /// Stores the dependencies as given; the tracer is called on the first line of
        /// AssociateActivityDetails and again in its catch, so it must be set.
        /// </summary>
        public ProcessWebFormActivityDetails(IOrganizationService service, Entity webFormActivity, ITracingService tracer)
        {
            _webFormActivity = webFormActivity;
            _service = service;
            _tracer = tracer;
        }
        /// <summary>
        /// With the default of 0 the status check is skipped; any other value must equal the
        /// activity's current status reason value or the method throws before anything is written.
        /// </summary>
        public void AssociateActivityDetails(int processingStatus = 0)
        {
            try
            {
                _tracer.Trace(Resource.retrieving_associateactivitydetails);
                // Rejects a null activity, or JSON that is exactly an empty string, before
                // anything is parsed or saved.
                if (null == _webFormActivity || string.Empty == _webFormActivity.GetAttributeValue<string>(PowerWebForm_Activity.Fields.ActivityDetailsJson))
                {
                    throw new InvalidPluginExecutionException(Resource.nullvalue_associateactivitydetails);
                }

                string dataJsonString = _webFormActivity.GetAttributeValue<string>(PowerWebForm_Activity.Fields.ActivityDetailsJson);

                _tracer.Trace(Resource.retrievedjsonstring_associateactivitydetails);

                _tracer.Trace(Resource.retrieving_processingstatus);
                if (processingStatus != 0)
                {
                    // If the status reason attribute is absent, .Value throws, and the catch below
                    // turns that into an InvalidPluginExecutionException.
                    if (_webFormActivity.GetAttributeValue<OptionSetValue>(PowerWebForm_Activity.Fields.StatusCode).Value != processingStatus)
                    {
                        throw new InvalidPluginExecutionException(Resource.statusreasoninvalid_error);
                    }
                }

                _tracer.Trace(Resource.retrievedprocessingstatus);

                _tracer.Trace(Resource.retreiveingajsonobject);

                WebFormActivity activityDetails = Utility.ToObjectFromJSON<WebFormActivity>(dataJsonString);
                // A payload without a detail list becomes an empty list, so no details are created
                // and the association call receives an empty collection.
                List<WebFormActivityDetail> retrivedObjects = activityDetails.ActivityDetails ?? new List<WebFormActivityDetail>();

                _tracer.Trace(string.Format(Resource.webformid_associateactivitydetails, activityDetails.WebFormId));
                // Loads the form fields that belong to the submitted web form so each entry can be
                // matched by id. A form without fields gives an empty collection.
                EntityCollection collection = Utility.GetCollectionOfEntities(_service, new ColumnSet(null), Processes.Entities.FormField.EntityLogicalName,
                    new ConditionExpression(Processes.Entities.FormField.Fields.PowerWebForm, ConditionOperator.Equal, activityDetails.WebFormId), _tracer) ?? new EntityCollection();

                List<Entity> parentDetails = getListOfEntities(retrivedObjects, collection, _tracer);

                EntityReferenceCollection relatedEntities = new EntityReferenceCollection();
                foreach (Entity item in parentDetails)
                {
                    // Each detail is created first to obtain its id, and the references are
                    // gathered so all of them are associated in a single call; details created
                    // before a later failure are not removed by this method.
                    relatedEntities.Add(new EntityReference(Processes.Entities.PowerWebForm_Activity_Detail.EntityLogicalName, _service.Create(item)));
                }
                Relationship relationship = new Relationship(PowerWebForm_Activity.RelationshipNames.PowerWebForm_Activity_Detail_PowerWebForm_Activity_Detail_ActivityId);

                _tracer.Trace(Resource.creatingrelation_associateactivitydetails);
                _service.Associate(PowerWebForm_Activity.EntityLogicalName, _webFormActivity.Id, relationship, relatedEntities);
                _tracer.Trace(Resource.retrievedaccountentity_associateactivitydetails);

                //update activity with webform reference
                _tracer.Trace(Resource.moving_activity_details);
                // Sets the status reason to a fixed option value once the details are associated.
                _webFormActivity[PowerWebForm_Activity.Fields.StatusCode] = new OptionSetValue(311060001);
                _tracer.Trace(string.Format(Resource.setwebformidtoactivity_associateactivitydetails, activityDetails.WebFormId));
                _webFormActivity[PowerWebForm_Activity.Fields.PowerWebForm] = new EntityReference(PowerWebForm_Activity.Fields.PowerWebForm, activityDetails.WebFormId);
                _tracer.Trace(string.Format(Resource.setcreatedontoactivity, activityDetails.OverriddenCreatedOn));
                // Copies the payload's timestamp over the activity's created-on value.
                _webFormActivity[PowerWebForm_Activity.Fields.CreatedOn] = activityDetails.OverriddenCreatedOn;
                _tracer.Trace(string.Format(Resource.setsubjecttoactivity, activityDetails.Subject));
                _webFormActivity[PowerWebForm_Activity.Fields.Subject] = activityDetails.Subject;

                _tracer.Trace(Resource.retrievingwebformbname_associateactivitydetails);
                // Reads only the name column of the web form record; if that record is not found,
                // Retrieve throws and the method fails after the details were already created.
                _webFormActivity[PowerWebForm_Activity.Fields.PowerWebFormName] = _service.Retrieve(PowerWebForm_Activity.Fields.PowerWebForm, activityDetails.WebFormId,
                    new ColumnSet(PowerWebForm_Activity.Fields.PowerWebFormName)).GetAttributeValue<string>(PowerWebForm_Activity.Fields.PowerWebFormName);
                _tracer.Trace(Resource.updating_webformactivity);
                // Update sends every attribute held in _webFormActivity, including any it was
                // loaded with, not only those set above.
                _service.Update(_webFormActivity);
                _tracer.Trace(Resource.updated_all_details);
            }
            catch (Exception ex)
            {
                _tracer.Trace(string.Format(Resource.errorassociatingdetails, ex.ToString()));
                // The outer exception's message is the full text of the caught exception, while
                // the inner exception carries the resource message.
                throw new InvalidPluginExecutionException(ex.ToString(), new InvalidPluginExecutionException(Resource.issue_associatingdetails));
            }

        }

        /// <summary>
        /// Builds unsaved detail entities in the order of objectList. An entry whose FormFieldId
        /// matches a loaded form field gets a lookup to it and its own Name; any other entry gets
        /// the resource placeholder name and no lookup; both keep Value and OverriddenCreatedOn.
        /// With entries for ids A and B and only A loaded, A becomes a linked detail and B an
        /// unlinked one.
        /// </summary>
        private List<Entity> getListOfEntities(List<WebFormActivityDetail> objectList, EntityCollection collection, ITracingService tracer)
        {
            List<Entity> detailEntities = new List<Entity>();
            try
            {
                foreach (var item in objectList)
                {
                    // Searches the loaded fields linearly for each entry, so cost grows with
                    // entries times fields.
                    if (collection.Entities.FirstOrDefault(x => x.Id == item.FormFieldId) != null)
                    {
                        tracer.Trace(string.Format(Resource.formfieldguidmatches, item.FormFieldId));
                        Entity newentity = new Entity(Processes.Entities.PowerWebForm_Activity_Detail.EntityLogicalName);
                        newentity[PowerWebForm_Activity_Detail.Fields.FormFieldId] = new EntityReference(Processes.Entities.FormField.EntityLogicalName, item.FormFieldId);
                        newentity[PowerWebForm_Activity_Detail.Fields.Name] = item.Name;
                        newentity[PowerWebForm_Activity_Detail.Fields.Value] = item.Value;
                        newentity[PowerWebForm_Activity_Detail.Fields.CreatedOn] = item.OverriddenCreatedOn;
                        detailEntities.Add(newentity);
                    }
                    else
                    {
                        tracer.Trace(string.Format(Resource.formidnotfound, item.FormFieldId));
                        Entity newentity = new Entity(Processes.Entities.PowerWebForm_Activity_Detail.EntityLogicalName);
                        newentity[PowerWebForm_Activity_Detail.Fields.Name] = string.Format(Resource.newfieldadded);
                        newentity[PowerWebForm_Activity_Detail.Fields.Value] = item.Value;
                        newentity[PowerWebForm_Activity_Detail.Fields.CreatedOn] = item.OverriddenCreatedOn;
                        detailEntities.Add(newentity);
                    }

                }

            }
            catch (Exception ex)
            {
                tracer.Trace(string.Format(Resource.errorcheckinglist, ex.ToString()));
                // A bare throw keeps the original stack trace for the catch in
                // AssociateActivityDetails.
                throw;
            }
            return detailEntities;

        }

    }
}
