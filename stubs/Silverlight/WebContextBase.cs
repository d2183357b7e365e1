// Stand-in for WCF RIA Services' WebContextBase (System.ServiceModel.DomainServices.Client, not served): the
// application's web context; Current is the one made last.
namespace System.ServiceModel.DomainServices.Client.ApplicationServices
{
    public class WebContextBase
    {
        public WebContextBase()
        {
            Current = this;
        }

        public static WebContextBase Current { get; private set; }
    }
}
