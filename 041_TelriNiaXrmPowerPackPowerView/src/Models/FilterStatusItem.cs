/*
 * A selectable filter entry holding a status text, with current and previous selection flags.
 */
namespace TelriNia.Xrm.PowerPack.PowerView.Models
{
    public class FilterStatusItem : ISelectableItem
    {
        public FilterStatusItem() { }

        public bool IsSelected { get; set; }

        public bool PreviousSelection { get; set; }

        public string Status { get; set; }
    }
}
