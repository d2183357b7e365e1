/*
 * Defines the public-facing enums for bank account type, eCheck type, request action, service mode
 * and validation mode. Their numbering differs from the same-named schema enums, so converting
 * between them must go by name rather than by cast.
 */
namespace AuthorizeNet
{
    public enum BankAccountType
    {
        Checking = 0,
        BusinessChecking = 1,
        Savings = 2
    }

    public enum EcheckType
    {
        ARC = 0,
        BOC = 1,
        CCD = 2,
        PPD = 3,
        TEL = 4,
        WEB = 5
    }

    public enum RequestAction
    {
        Authorize = 0,
        Capture = 1,
        AuthorizeAndCapture = 2,
        Credit = 3,
        Void = 4,
        PriorAuthCapture = 5,
        UnlinkedCredit = 6
    }

    public enum ServiceMode
    {
        Test = 0,
        Live = 1
    }

    public enum ValidationMode
    {
        None = 0,
        TestMode = 1,
        LiveMode = 2
    }
}
