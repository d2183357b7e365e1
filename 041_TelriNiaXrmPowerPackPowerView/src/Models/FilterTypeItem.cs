using TelriNia.Xrm.OrganizationService;

namespace TelriNia.Xrm.PowerPack.PowerView.Models
{
    /// <summary>
    /// Selectable filter entry for one activity type, identified by the metadata of its entity.
    /// </summary>
    public class FilterTypeItem : ISelectableItem
    {
        public FilterTypeItem() { }

        public bool IsSelected { get; set; }

        public bool PreviousSelection { get; set; }

        /// <summary>
        /// Meta data of the entity that hold this activity type.
        /// </summary>
        public EntityMeta EntityMeta { get; set; }
    }
}
