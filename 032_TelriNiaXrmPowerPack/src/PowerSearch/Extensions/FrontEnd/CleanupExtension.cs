/*
 * Defines a data-contract cleanup extension whose only behavior is passing two fixed groups of
 * DataCleanupOption values to its base class.
 */
using System.Runtime.Serialization;
using TelriNia.Xrm.PowerPack.Configuration;

namespace TelriNia.Xrm.PowerPack.PowerSearch.Extensions.FrontEnd
{
    [DataContract]
    public class CleanupExtension : CleanupExtensionBase
    {
        /// <summary>
        /// The first group holds just the auto-number schedule; the second holds the five activity,
        /// system log, duplicate detection, import and bulk cleanup schedules.
        /// </summary>
        public CleanupExtension()
            : base(new[]
                {
                    DataCleanupOption.AutoNumberSchedule,
                }, new[]
                {
                    DataCleanupOption.ActivitySchedules,
                    DataCleanupOption.ActivitySchedulesSystemLog,
                    DataCleanupOption.DuplicateDetectionSchedule,
                    DataCleanupOption.ImportSchedule,
                    DataCleanupOption.BulkCleanupSchedule
                })
        {

        }
    }
}
