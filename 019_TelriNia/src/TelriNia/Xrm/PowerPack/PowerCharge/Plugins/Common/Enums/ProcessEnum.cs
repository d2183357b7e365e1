/*
 * Numbers the create, update, delete and process operations for credit cards and ACH, with zero as
 * undefined.
 */
namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.Common.Enums
{
    public enum ProcessEnum
    {
        Undefined = 0,
        CreateCreditCard = 1,
        UpdateCreditCard = 2,
        DeleteCreditCard = 3,
        ProcessCreditCard = 4,
        CreateACH = 5,
        UpdateACH = 6,
        DeleteACH = 7,
        ProcessACH = 8,
    }
}
