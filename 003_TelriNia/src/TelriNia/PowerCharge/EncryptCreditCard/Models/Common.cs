namespace TelriNia.PowerCharge.EncryptCreditCard.Models
{
    /// <summary>
    /// The token marker written on an update without a gateway change ("token|date|"), and the reason recorded when
    /// an update is not tokenized.
    /// </summary>
    public static class Common
    {
        public const string HELCIM_EXTERNALIDENTIFIER_TOKEN_PIPE_OPERATOR = "|";
        public const string HELCIM_EXTERNALIDENTIFIER_TOKEN_PIPE_OPERATOR_AS_NOTE = "|";
        public const string NO_TOKENIZATION_OPERATION_ON_UPDATE_REASON = "No tokenization on this update: the card could not be read from the record before it was saved.";
    }
}
