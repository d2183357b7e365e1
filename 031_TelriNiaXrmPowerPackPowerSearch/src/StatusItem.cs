/*
 * Holds an integer value together with its display name as a plain pair.
 */
namespace TelriNia.Xrm.PowerPack.PowerSearch
{
    public class StatusItem
    {
        public int Value
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }
    }
}
