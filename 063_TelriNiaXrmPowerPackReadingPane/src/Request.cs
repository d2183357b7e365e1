using System;

namespace TelriNia.Xrm.PowerPack.ReadingPane
{
    /// <summary>
    /// The record a screen asks the reading pane to show. ReadingPaneViewModel keeps the last one and drops
    /// replies to any other (reference equality).
    /// </summary>
    public class Request
    {
        public string EntityName { get; set; }

        public Guid ObjectId { get; set; }
    }
}
