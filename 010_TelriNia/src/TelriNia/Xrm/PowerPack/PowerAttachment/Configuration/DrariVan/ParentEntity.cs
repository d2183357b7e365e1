/*
 * Lists the parent record kinds an attachment can belong to; each EnumMember value matches its
 * member name.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerAttachment.Configuration.DrariVan
{
    public enum ParentEntity
    {
        [EnumMember(Value = "Notes")]
        Notes,
        [EnumMember(Value = "Email")]
        Email,
        [EnumMember(Value = "Appointment")]
        Appointment
    }
}
