namespace TelriNia.Xrm.PowerPack.PowerCalendar.Extensions.FrontEnd
{
    /// <summary>
    /// Entity and attribute names, fetch templates and messages that OperationService reads.
    /// </summary>
    public static class Calendar
    {
        public const string APPOINTMENT_ENTITY = "appointment";
        public const string EVENT_ENTITY = "ppds_event";
        public const string RECURRING_APPOINTMENT_MASTER_ENTITY = "recurringappointmentmaster";
        public const string ENTITY_START_EVENT = "actualstart";
        public const string ENTITY_END_EVENT = "actualend";
        public const string EVENT_ENTITY_ISALLDAY = "isalldayevent";
        // {0} and {1}: the shifted start and end; {2}: the calling operation.
        public const string EVENT_CREATE_UPDATE_RESULT = "{2}: {0} - {1}";
        public const string USER_DONT_BELONG_TO_TEAM = "The user does not belong to any team.";
    }

    public static class Appointment
    {
        public const string APPOINTMENT_ENTITY_START_DATE = "scheduledstart";
        public const string ENTITY_END_DATE = "scheduledend";
    }

    public static class CrmCalendar
    {
        public const string NO_EVENTS_FOUND = "No events found.";
    }

    public static class Team
    {
        public const string NAME_ATTRIBUTE = "name";
        public const string DEFAULT_NAME = "Default";
        // {0}: the user's id.
        public const string FETCH_USER_MEMBER_TEAM = "<fetch mapping='logical'><entity name='team'><attribute name='name' /><attribute name='teamid' />"
            + "<link-entity name='teammembership' from='teamid' to='teamid' intersect='true'><filter><condition attribute='systemuserid' operator='eq' value='{0}' /></filter></link-entity>"
            + "</entity></fetch>";
        // The calling user's teams; FETCH_USER_TEAM_BU adds the default team of the user's business unit.
        public const string BASE_FETCH = "<fetch mapping='logical' distinct='true'><entity name='team'><attribute name='name' /><attribute name='teamid' /><order attribute='name' />"
            + "<link-entity name='teammembership' from='teamid' to='teamid' link-type='outer' alias='membership' />"
            + "<filter type='or'><condition entityname='membership' attribute='systemuserid' operator='eq-userid' />";
        public const string FETCH_USER_TEAM_BU = "<filter><condition attribute='isdefault' operator='eq' value='1' /><condition attribute='businessunitid' operator='eq-businessid' /></filter>";
        public const string FETCH_USER_TEAM_ENDING = "</filter></entity></fetch>";
    }

    public static class User
    {
        public const string NAME_ATTRIBUTE = "fullname";
        public const string IS_DISABLED = "isdisabled";
        public const string FETCH_OWNERID_ATTRIBUTE = "systemuserid";
        public const string FETCH_FULLNAME_ATTRIBUTE = "fullname";
        public const string FETCH_DISABLED_ATTRIBUTE = "isdisabled";
        // {0}: the team's id; {1} to {3}: the attributes read.
        public const string FETCH_GET_TEAM_USER_MEMBER = "<fetch mapping='logical'><entity name='systemuser'><attribute name='{1}' /><attribute name='{2}' /><attribute name='{3}' />"
            + "<link-entity name='teammembership' from='systemuserid' to='systemuserid' intersect='true'><filter><condition attribute='teamid' operator='eq' value='{0}' /></filter></link-entity>"
            + "</entity></fetch>";
    }
}
