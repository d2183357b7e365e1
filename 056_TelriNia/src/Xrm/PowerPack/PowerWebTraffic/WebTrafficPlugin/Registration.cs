/*
 * Plug-in that passes its service provider and a configuration entity naming poc_pocsolution and
 * its poc_solutionid field to RegistrationHandler.Process.
 */
using System;
using Microsoft.Xrm.Sdk;

namespace TelriNia.Xrm.PowerPack.PowerWebTraffic.WebTrafficPlugin
{
    public class Registration : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            var service = serviceProvider;
            var configurationEntity = new ConfigurationEntity
            {
                EntityName = "poc_pocsolution",
                POName = "poc_solutionid",
                POValue = "00000000-0000-0000-0000-000000000000"
            };
            RegistrationHandler.Process(service, configurationEntity);
        }

    }
}
