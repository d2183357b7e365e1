using System.Collections.Generic;
using DynamixCRM.DataObjects.ReadingPane;

namespace TelriNia.Xrm.PowerPack.ReadingPane
{
    /// <summary>
    /// An entity offered in the reading pane's configuration, with its attributes once they are loaded.
    /// </summary>
    public class RPEntity
    {
        public string LogicalName { get; set; }

        public string DisplayName { get; set; }

        public string SchemaName { get; set; }

        /// <summary>
        /// The entity's icon address, or null.
        /// </summary>
        public string Image { get; set; }

        public List<RPAttribute> Attributes { get; set; }
    }
}
