namespace TelriNia.Xrm.PowerPack.Configuration
{
    /// <summary>
    /// Named groups of records an add-on leaves behind; CleanupExtensionBase treats the name of each
    /// option as the name of a component, like the string lists of the other cleanup extensions.
    /// </summary>
    public enum DataCleanupOption
    {
        AutoNumberSchedule,
        ActivitySchedules,
        ActivitySchedulesSystemLog,
        DuplicateDetectionSchedule,
        ImportSchedule,
        BulkCleanupSchedule
    }
}
