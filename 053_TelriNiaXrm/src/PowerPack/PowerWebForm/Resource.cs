namespace TelriNia.Xrm.PowerPack.PowerWebForm
{
    /// <summary>
    /// The messages of ProcessWebFormActivityDetails and UrlBuilder (trace lines, errors and the record link format).
    /// </summary>
    internal static class Resource
    {
        // ProcessWebFormActivityDetails
        internal const string retrieving_associateactivitydetails = "Associating activity details: reading the activity details JSON...";
        internal const string nullvalue_associateactivitydetails = "The web form activity or its activity details JSON is empty.";
        internal const string retrievedjsonstring_associateactivitydetails = "Activity details JSON read.";
        internal const string retrieving_processingstatus = "Checking the processing status...";
        internal const string statusreasoninvalid_error = "The web form activity does not have the status reason this processing expects.";
        internal const string retrievedprocessingstatus = "Processing status checked.";
        internal const string retreiveingajsonobject = "Deserializing the activity details...";
        internal const string webformid_associateactivitydetails = "Web form id: {0}";
        internal const string formfieldguidmatches = "Activity ID {0} found...setting post detail";
        internal const string formidnotfound = "Activity ID {0} is attachment...setting post detail";
        internal const string newfieldadded = "_Attachment";
        internal const string errorcheckinglist = "Error building the activity details: {0}";
        internal const string creatingrelation_associateactivitydetails = "Associating the activity details with the web form activity...";
        internal const string retrievedaccountentity_associateactivitydetails = "Activity details associated.";
        internal const string moving_activity_details = "Setting the web form activity's status, web form, created on and subject...";
        internal const string setwebformidtoactivity_associateactivitydetails = "Web form {0} set on the activity.";
        internal const string setcreatedontoactivity = "Created on {0} set on the activity.";
        internal const string setsubjecttoactivity = "Subject {0} set on the activity.";
        internal const string retrievingwebformbname_associateactivitydetails = "Retrieving the web form's name...";
        internal const string updating_webformactivity = "Updating the web form activity...";
        internal const string updated_all_details = "Web form activity and its details updated.";
        internal const string errorassociatingdetails = "Error associating the activity details: {0}";
        // The inner message that 050's ProcessActivityCreation and ProcessWebFormActivity answer with the denied state.
        internal const string issue_associatingdetails = "No PowerWebForm activity found for specified id.";

        // UrlBuilder
        internal const string buildentityrecordurl = "{0}main.aspx?etc={1}&id={2}&pagetype=entityrecord";
        internal const string buildrecordurlerror = "Error building the record link: {0}";
        internal const string webformurlerror = "The link to record {0} could not be built.";
        internal const string getorgbaseurlerror = "Error retrieving the current organization: {0}";
        internal const string nullrecordfoundurlcrm = "The current organization was not found.";
        internal const string nullendpointfoundurlcrm = "The organization has no web application endpoint.";
        internal const string baseurlerror = "Error reading the web application endpoint: {0}";
        internal const string emptyendpointfoundurlcrm = "The organization's web application endpoint is empty.";
        internal const string geentitycodeerror = "Error retrieving the entity's object type code: {0}";
        internal const string emptyentitycoderror = "The entity has no object type code.";
    }
}
