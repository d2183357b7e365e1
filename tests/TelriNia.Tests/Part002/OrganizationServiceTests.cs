using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Windows.Browser;
using TelriNia.Xrm.OrganizationService;
using Xunit;
using Sdk = Microsoft.Xrm.Sdk;

namespace TelriNia.Tests.Part002
{
    /// <summary>The screens' SOAP contracts against the server's: what a screen sends is read by the CRM stand-in as
    /// the server's own request, and what the server answers is read back by the screen.</summary>
    public class OrganizationServiceTests
    {
        static T Wire<T>(object message)
        {
            var stream = new MemoryStream();
            new DataContractSerializer(message.GetType()).WriteObject(stream, message);
            stream.Position = 0;
            return (T)new DataContractSerializer(typeof(T)).ReadObject(stream);
        }

        [Fact]
        public void AScreensQueryIsAnsweredByTheServerAndItsRecordsReadBack()
        {
            var host = Host.Start();
            var account = host.Service.Create(new Sdk.Entity("account") { ["name"] = "Contoso" });
            host.Service.Create(new Sdk.Entity("contact") { ["fullname"] = "Ann Lee", ["emailaddress1"] = "ann@example.com", ["parentcustomerid"] = new Sdk.EntityReference("account", account) });
            host.Service.Create(new Sdk.Entity("contact") { ["fullname"] = "Bob Ray", ["emailaddress1"] = "bob@example.com" });
            host.Service.Create(new Sdk.Entity("contact") { ["fullname"] = "Cy Day" });

            var query = new QueryExpression
            {
                EntityName = "contact",
                ColumnSet = new ColumnSet { Columns = new ObservableCollection<string> { "fullname", "parentcustomerid" } },
                Criteria = new FilterExpression
                {
                    FilterOperator = LogicalOperator.And,
                    Conditions = new ObservableCollection<ConditionExpression> { new ConditionExpression { AttributeName = "emailaddress1", Operator = ConditionOperator.Like, Values = new ObservableCollection<object> { "%@example.com" } } }
                },
                Orders = new ObservableCollection<OrderExpression> { new OrderExpression { AttributeName = "fullname", OrderType = OrderType.Descending } }
            };
            var answer = Wire<EntityCollection>(host.Service.RetrieveMultiple(Wire<Sdk.Query.QueryExpression>(query)));

            Assert.Equal(new[] { "Bob Ray", "Ann Lee" }, answer.Entities.Select(e => e.GetAttributeValue<string>("fullname")));
            var company = answer.Entities[1]["parentcustomerid"] as EntityReference;
            Assert.Equal(account, company.Id);
            Assert.Equal("Contoso", company.Name);
            Assert.False(answer.Entities[0].Attributes.ContainsKey("parentcustomerid"));
            Assert.Null(answer.Entities[0].GetAttributeValue<EntityReference>("parentcustomerid"));
        }

        [Fact]
        public void ARecordAScreenBuildsIsCreatedAndFoundByAttribute()
        {
            var host = Host.Start();
            var record = new Entity { LogicalName = "contact" };
            record["fullname"] = "Ann Lee";
            record["fullname"] = "Ann Ray";
            var id = host.Service.Create(Wire<Sdk.Entity>(record));

            var query = new QueryByAttribute
            {
                EntityName = "contact",
                ColumnSet = new ColumnSet { AllColumns = true },
                Attributes = new ObservableCollection<string> { "fullname" },
                Values = new ObservableCollection<object> { "Ann Ray" }
            };
            var found = Wire<EntityCollection>(host.Service.RetrieveMultiple(Wire<Sdk.Query.QueryByAttribute>(query))).Entities.Single();

            Assert.Equal(id, found.Id);
            Assert.Equal("Ann Ray", found["fullname"]);
            Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => found["emailaddress1"]);
        }

        [Fact]
        public void TheSoapServiceIsTheOrganizationServiceOfTheHostPagesServer()
        {
            Assert.Throws<InvalidOperationException>(() => ServiceUtility.GetSoapService());

            var context = new ScriptObject();
            context.SetProperty("getServerUrl", new Func<object[], object>(args => "http://127.0.0.1:5555/org1/"));
            context.SetProperty("getOrgUniqueName", new Func<object[], object>(args => "org1"));
            var page = new ScriptObject();
            page.SetProperty("context", context);
            var xrm = new ScriptObject();
            xrm.SetProperty("Page", page);
            HtmlPage.Window.SetProperty("Xrm", xrm);
            try
            {
                var service = (IClientChannel)ServiceUtility.GetSoapService();
                Assert.Equal("http://127.0.0.1:5555/org1/XRMServices/2011/Organization.svc/web", service.RemoteAddress.Uri.AbsoluteUri);
                Assert.Equal("/org1/main.aspx", ServiceUtility.PrependOrgName("/main.aspx"));
            }
            finally
            {
                HtmlPage.Window.SetProperty("Xrm", null);
            }
        }

        [Fact]
        public void AnExecuteRequestEndsAtTheHiddenPropertyNames()
        {
            var request = new OrganizationRequest();

            Assert.Throws<NotSupportedException>(() => request.RequestName = "RetrieveEntity");
            Assert.Throws<NotSupportedException>(() => request["EntityFilters"] = EntityFilters.Attributes);
        }
    }
}
