namespace TelriNia.PowerCharge.EncryptCreditCard.Enums
{
    /// <summary>
    /// The gateways whose post strings StringHandling.fncCleanPostString cleans with a list of their own. BeanStream is
    /// the gateway option value 100000001; the gateway option set holds no value for eTelegate or Moneris.
    /// </summary>
    public enum paymentGateway
    {
        beanstream = 100000001,
        etelegate = -1,
        moneris = -2
    }
}
