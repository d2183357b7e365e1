using Microsoft.Xrm.Sdk.Metadata;

namespace TelriNia.Xrm.PowerPack.PowerGrid.Extensions.Save
{
    /// <summary>
    /// The field type codes the grid sends with each saved value: the attribute type codes that the
    /// configuration's attribute list gives it (AttributeMetadata.Type).
    /// </summary>
    public enum POFieldTypes
    {
        Boolean = AttributeTypeCode.Boolean,
        PicklistValue = AttributeTypeCode.Picklist,
        DateTime = AttributeTypeCode.DateTime,
        Decimal = AttributeTypeCode.Decimal,
        Float = AttributeTypeCode.Double,
        Int = AttributeTypeCode.Integer,
        Currency = AttributeTypeCode.Money,
        BigInt = AttributeTypeCode.BigInt,
        Party = AttributeTypeCode.PartyList
    }
}
