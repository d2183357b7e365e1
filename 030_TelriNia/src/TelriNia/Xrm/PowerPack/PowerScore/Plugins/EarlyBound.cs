namespace TelriNia.Xrm.PowerPack.PowerScore.Plugins
{
    // The early-bound names the scoring plug-ins read: entity logical names, message names and the attributes of the
    // quick-form action records WebForm scores.
    internal static class Lead { internal const string EntityLogicalName = "lead"; }

    internal static class Contact { internal const string EntityLogicalName = "contact"; }

    internal static class Activity { internal const string EntityLogicalName = "activitypointer"; }

    internal static class MessageName { internal const string Create = "Create"; }

    internal static class Campaign
    {
        internal static class Schema { internal static class Attributes { internal const string name = "msdyn_campaignid"; } }
    }

    internal static class Msdyn_quickformaction
    {
        internal const string EntityLogicalName = "msdyn_quickformaction";
        internal static class Schema
        {
            internal static class Fields
            {
                internal const string Name = "msdyn_name";
                internal const string FieldValue = "msdyn_fieldvalue";
            }
        }
    }
}
