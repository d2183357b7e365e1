/*
 * Plain settable record of an Id, Name, Value and OValue, with only a parameterless constructor.
 */
using System;

namespace TelriNia.Xrm.PowerPack.PowerWebTrafficConfiguration
{
    public class PropertyItem
    {
        // Properties.

        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public string OValue { get; set; }

        public PropertyItem()
        {
        }

    }
}
