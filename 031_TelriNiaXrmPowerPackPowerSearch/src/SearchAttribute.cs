/*
 * Pairs an attribute name with its AttributeTypeCode, held as two settable properties.
 */
using TelriNia.Xrm.OrganizationService;
namespace TelriNia.Xrm.PowerPack.PowerSearch
{
    public class SearchAttribute
    {
        public string Name
        {
            get;
            set;
        }

        public AttributeTypeCode Type
        {
            get;
            set;
        }
    }
}
