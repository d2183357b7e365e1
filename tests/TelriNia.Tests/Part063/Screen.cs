using System;
using System.ServiceModel;
using System.Threading;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Threading;
using CrmHost;
using Sdk = Microsoft.Xrm.Sdk;

namespace TelriNia.Tests.Part063
{
    /// <summary>A Silverlight screen's surroundings: the CRM stand-in's organization service answered over SOAP on
    /// 127.0.0.1, where 002's ServiceUtility finds it through the host page's Xrm context, and the screen thread
    /// (Deployment.Current's dispatcher) running on a thread of its own.</summary>
    public sealed class Screen : IDisposable
    {
        static readonly DeploymentDispatcher Thread = StartScreenThread();
        readonly ServiceHost _soap;

        static DeploymentDispatcher StartScreenThread()
        {
            DeploymentDispatcher dispatcher = null;
            var ready = new ManualResetEvent(false);
            var thread = new System.Threading.Thread(() => { dispatcher = Deployment.Current.Dispatcher; ready.Set(); Dispatcher.Run(); }) { IsBackground = true };
            thread.Start();
            ready.WaitOne();
            return dispatcher;
        }

        public Screen(CrmServer host)
        {
            var port = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            port.Start();
            var url = "http://127.0.0.1:" + ((System.Net.IPEndPoint)port.LocalEndpoint).Port + "/org1/";
            port.Stop();
            _soap = new ServiceHost(new Soap(host.Service), new Uri(url + "XRMServices/2011/Organization.svc/web"));
            _soap.AddServiceEndpoint(typeof(Sdk.IOrganizationService), new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue }, "");
            _soap.Open();
            var context = new ScriptObject();
            context.SetProperty("getServerUrl", new Func<object[], object>(args => url));
            var page = new ScriptObject();
            page.SetProperty("context", context);
            var xrm = new ScriptObject();
            xrm.SetProperty("Page", page);
            HtmlPage.Window.SetProperty("Xrm", xrm);
        }

        public void Dispose()
        {
            HtmlPage.Window.SetProperty("Xrm", null);
            _soap.Close();
        }

        /// <summary>Waits until the screen's condition holds (read on the screen thread, after what it queued).</summary>
        public static void Until(Func<bool> condition)
        {
            for (var end = DateTime.Now.AddSeconds(20); DateTime.Now < end; System.Threading.Thread.Sleep(20))
            {
                var done = new ManualResetEvent(false);
                var holds = false;
                Thread.BeginInvoke(() => { holds = condition(); done.Set(); });
                done.WaitOne();
                if (holds) return;
            }
            throw new TimeoutException("The screen did not reach the expected state (or Deployment.Current was reached first by a thread that runs no dispatcher).");
        }

        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true)]
        class Soap : Sdk.IOrganizationService
        {
            readonly Sdk.IOrganizationService _service;
            public Soap(Sdk.IOrganizationService service) { _service = service; }
            public Guid Create(Sdk.Entity entity) => _service.Create(entity);
            public Sdk.Entity Retrieve(string entityName, Guid id, Sdk.Query.ColumnSet columnSet) => _service.Retrieve(entityName, id, columnSet);
            public void Update(Sdk.Entity entity) => _service.Update(entity);
            public void Delete(string entityName, Guid id) => _service.Delete(entityName, id);
            public Sdk.OrganizationResponse Execute(Sdk.OrganizationRequest request) => _service.Execute(request);
            public void Associate(string entityName, Guid entityId, Sdk.Relationship relationship, Sdk.EntityReferenceCollection relatedEntities) => _service.Associate(entityName, entityId, relationship, relatedEntities);
            public void Disassociate(string entityName, Guid entityId, Sdk.Relationship relationship, Sdk.EntityReferenceCollection relatedEntities) => _service.Disassociate(entityName, entityId, relationship, relatedEntities);
            public Sdk.EntityCollection RetrieveMultiple(Sdk.Query.QueryBase query) => _service.RetrieveMultiple(query);
        }
    }
}
