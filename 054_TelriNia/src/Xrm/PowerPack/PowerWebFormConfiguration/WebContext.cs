/*
 * Gives WebContextBase a typed Current accessor. It casts the shared base instance to WebContext,
 * so the cast throws if that instance is of another type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.ServiceModel.DomainServices.Client.ApplicationServices;

namespace TelriNia.Xrm.PowerPack.PowerWebFormConfiguration
{
    public sealed class WebContext : WebContextBase
    {        
    	public WebContext()
    	{}
    	
    	public new static WebContext Current
        {
            get { return (WebContext)WebContextBase.Current; }
        }
    }
}
