/*
 * Contract for list items that keep both a current and a previous selection flag.
 */
namespace TelriNia.Xrm.PowerPack.PowerView.Models
{
    public interface ISelectableItem
    {
        bool IsSelected { get; set; }

        bool PreviousSelection { get; set; }
    }
}
