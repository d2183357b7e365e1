using System;

namespace TelriNia.Xrm.PowerPack.PowerFind.Extensions.Find
{
    /// <summary>
    /// One record found by a search; Type is the logical name of the entity it came from.
    /// </summary>
    public class FindRecord
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Company { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string Type { get; set; }
    }
}
