using System.Collections.ObjectModel;
using DynamixCRM.DataObjects.ReadingPane;

namespace TelriNia.Xrm.PowerPack.ReadingPane
{
    /// <summary>
    /// The reading pane's settings for one entity as the configuration screen edits them: the attribute chosen
    /// for the subject, the regarding title and the description (the first entry of each list counts), whether
    /// notes are appended, and the extra attributes shown with their labels.
    /// </summary>
    public class RPConfigObject
    {
        public ObservableCollection<RPAttribute> Subject { get; set; }

        public ObservableCollection<RPAttribute> RegardingTitle { get; set; }

        public ObservableCollection<RPAttribute> Description { get; set; }

        public bool AppendNote { get; set; }

        public ObservableCollection<RPAttribute> Attributes { get; set; }
    }
}
