/*
 * Whether a query covers only this record or also its related child records.
 */
namespace TelriNia.Xrm.PowerPack.PowerView.Models
{
    public enum Include
    {
        ThisRecordOnly = 1,

        RelatedChildRecords = 2
    }
}
