// Imported by RetrieveData; nothing from it is used.
namespace Common
{
}

namespace TelriNia.Xrm.PowerPack.PowerAutoNumber
{
    /// <summary>
    /// The product code sent as OperationId.Code to the numbering service (016's deployment wizard sends the same).
    /// </summary>
    internal static class CRMID
    {
        public const string FRM_ID = "500";
    }
}

namespace TelriNia.Xrm.PowerPack.PowerAutoNumber.Common
{
    internal static class Cnst
    {
        public const string STEP_ERR_PLUGIN_NOT_APPLIED = "The PowerAutoNumber step is registered on a message it does not handle.";
    }
}
