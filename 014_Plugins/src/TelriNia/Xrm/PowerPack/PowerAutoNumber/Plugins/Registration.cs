/*
 * Forwards every execution to RegistrationHandler.Process with a ConfigurationEntity describing
 * where settings live: entity poa_powerautonumber, with name column poa_name and value column
 * poa_value.
 */
using System;

using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.PowerAutoNumber.Properties;
using TelriNia.Xrm.PowerPack.PowerAutoNumber.Plugins;

//Project PowerAutoNumber
//Project Files: Registration.cs
namespace TelriNia.Xrm.PowerPack.PowerAutoNumber.Plugins
{
    public class Registration: IPlugin
    {
        public Registration()
        {
        }

        public void Execute(IServiceProvider serviceProvider)
        {
            IServiceProvider provider = serviceProvider;

            ConfigurationEntity entity = new ConfigurationEntity();
            entity.EntityName = "poa_powerautonumber";

            // These are column names handed to the handler, not values.
            entity.POName = "poa_name";
            entity.POValue = "poa_value";
    
            RegistrationHandler.Process(provider, entity);

        }
    }
}
