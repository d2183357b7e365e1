namespace TelriNia.Xrm.PowerCharge.Plugins
{
    public enum Gateways
    {
        SelectGateway = 100000003,
        Default = 100000000,
        BeanStream = 100000001,
        BrainTree = 100000002,
        AuthorizeNet = 936710001,
        ePN = 936710000,
        Helcim = 936710011
    };
    public enum TransactionStatusCode
    {
        Open = 1,
        Canceled = 3,
        Scheduled = 4,
        CompletedTransactionOK = 936710000,
        CompletedTransactionFailed = 936710001,
        CompletedOtherFailure = 936710002
    }
    public enum TransactionType_ACH
    {
        Refund = 936710001,
        Charge = 936710000
    }
}
namespace TelriNia.Xrm.PowerPack.PowerCharge.ACH.Models
{
    // ACH gateways
    public enum Gateways_ACH
    {
        AuthorizeNet = 936710000,
        Default = 936710001,
        Invalid = -100
    }
    // ACH Account Type
    public enum ACHType
    {
        BusinessChecking = 936710000,
        Checking = 936710001,
        Savings = 936710002,
        Invalid = -100
    }
}
namespace TelriNia.Xrm.PowerPack.PowerCharge.Globals.Models
{
    // operation message enum
    public enum OperationMessage
    {
        Create,
        Update,
        Delete
    }
    public enum ProcessName
    {
        EncryptACH = 10000,
        EncryptCC = 20000,
        UpdateACH = 30000,
        UpdateCC = 40000,
        DeleteACH = 50000,
        DeleteCC = 60000,
        ProcessACH = 70000,
        ProcessCC = 80000
    }
}
