/*
 * Subclass of CleanupExtensionBase that fixes its constructor arguments: one assembly file name
 * and four entity names, held in static arrays and passed unchanged to the base constructor.
 */
using System;
using System.Runtime.Serialization;
using TelriNia.Xrm.PowerPack.Configuration;

namespace TelriNia.Xrm.PowerPack.PowerView.Extensions
{
    [DataContract]
    public class CleanupExtension : CleanupExtensionBase
    {
        private static readonly String[] uniqueAssembly = new String[] { "TelriNia.Xrm.PowerPack.PowerView.Extensions.dll" };
        private static readonly String[] uniqueEntity = new String[] { "po_onview_config", "po_attribute_mapping", "po_entity_mapping", "po_activity_mapping" };
        public CleanupExtension() : base(uniqueAssembly, uniqueEntity) { }
    }
}
