/*
 * A plugin whose only action is to set the process-wide TLS protocol to 1.2; it reads nothing from
 * the service provider.
 */
using Microsoft.Xrm.Sdk;
using System;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Operations.Plugins
{
    public class CheckBoxHandler:IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        }
    }
}
