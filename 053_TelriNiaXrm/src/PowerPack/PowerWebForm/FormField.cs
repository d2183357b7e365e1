/*
 * Holds one web form field's mapping, label, value and type settings as plain settable properties
 * with no logic, so unset members keep their type defaults.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using System;

namespace TelriNia.Xrm.PowerPack.PowerWebForm
{
    public class FormField
    {
        public Guid ActivityDetailId { get; set; }

        public string MapToField { get; set; }

        public string FieldValue { get; set; }

        public int search { get; set; }

        /// <summary>
        /// Nullable, so it stays null until a type is assigned.
        /// </summary>
        public AttributeTypeCode? FieldType { get; set; }

        public int OptionValue { get; set; }

        public string FieldLabel { get; set; }

        public int FieldValueType { get; set; }

        public bool AttachtoRecord { get; set; }
    }
}
