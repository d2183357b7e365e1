/*
 * Holds one find result as plain settable properties: an entity name, two record counts starting
 * at zero and an exceeded flag starting at false.
 */
namespace TelriNia.Xrm.PowerPack.PowerFind.Extensions.Find
{
    public class Total
    {
        private string _entity;
        private int _records = 0;
        private int _totalRecords = 0;
        private bool _exceeded = false;

        /// <summary>
        /// The parameterless constructor leaves every property at its field default, so callers
        /// fill in values through the setters.
        /// </summary>
        public Total()
        { }

        public string Entity
        {
            get { return _entity; }
            set { _entity = value; }
        }

        public int Records
        {
            get { return _records; }
            set { _records = value; }
        }

        public int TotalRecords
        {
            get { return _totalRecords; }
            set { _totalRecords = value; }
        }

        public bool Exceeded
        {
            get { return _exceeded; }
            set { _exceeded = value; }
        }
    }
}
