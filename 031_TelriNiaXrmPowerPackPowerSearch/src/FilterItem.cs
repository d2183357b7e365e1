using ImageTools;

namespace TelriNia.Xrm.PowerPack.PowerSearch
{
    /// <summary>
    /// An entry of the search template's filter menu: a record type, its icon, and whether the search includes it.
    /// </summary>
    public class FilterItem
    {
        public bool IncludeInSearch { get; set; }

        public string TypeName { get; set; }

        public ExtendedImage Image { get; set; }

        public string ImageUrl { get; set; }

        public override string ToString()
        {
            return TypeName;
        }
    }
}
