namespace TelriNia.Xrm.Providers
{
    /// <summary>
    /// Keys and actions of GetEntityInfo's "Action=..|Entity=..|Id=.." input, and its answer to an
    /// action it does not know.
    /// </summary>
    public static class Constants
    {
        public const string Action = "Action";
        public const string Entity = "Entity";
        public const string Id = "Id";

        public const string ActionGetObjectTypeCode = "GetObjectTypeCode";
        public const string ActionGetHasFormTemplates = "GetHasFormTemplates";
        public const string ActionGetEntityDisplayName = "GetEntityDisplayName";

        public const string UnknownAction = "UnknownAction";
    }
}
