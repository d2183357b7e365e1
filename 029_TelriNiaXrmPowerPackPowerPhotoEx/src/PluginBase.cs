using System;
using Microsoft.Xrm.Sdk;

namespace Microsoft.Xrm.Plugins
{
    /// <summary>
    /// Base class of the plug-in template (source, not a package), with what PostCreateExecuteFile uses:
    /// Execute hands the server's context and the organization service, as the calling user, to
    /// ExecuteCrmPlugin.
    /// </summary>
    public abstract class PluginBase : IPlugin
    {
        protected PluginBase(Type childClassName)
        {
        }

        public void Execute(IServiceProvider serviceProvider)
        {
            ExecuteCrmPlugin(new LocalPluginContext(serviceProvider));
        }

        protected abstract void ExecuteCrmPlugin(LocalPluginContext localcontext);

        protected class LocalPluginContext
        {
            internal LocalPluginContext(IServiceProvider serviceProvider)
            {
                PluginExecutionContext = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                OrganizationService = factory.CreateOrganizationService(PluginExecutionContext.UserId);
            }

            internal IPluginExecutionContext PluginExecutionContext { get; private set; }

            internal IOrganizationService OrganizationService { get; private set; }
        }
    }
}
