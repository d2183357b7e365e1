using System;
using System.Linq;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace TelriNia.Tests.Part048
{
    public class WFActivityDetailEmailOptInTests
    {
        const int Email = 311060009;

        /// <summary>A customer with an opt-in of the given method and one active activity detail of it.</summary>
        static (CrmHost.CrmServer, EntityReference, Guid) Customer(int method)
        {
            var host = Host.Start();
            var customer = new EntityReference("contact", host.Service.Create(new Entity("contact") { ["fullname"] = "Ann Lee" }));
            var optIn = host.Service.Create(new Entity("powerdx_optin") { ["powerdx_optinmethod"] = new OptionSetValue(method), ["powerdx_customerfield"] = customer });
            host.Service.Create(new Entity("telrinia_activity_detail") { ["telrinia_optin"] = new EntityReference("powerdx_optin", optIn) });
            return (host, customer, optIn);
        }

        static void Submit(CrmHost.CrmServer host, Entity field) =>
            host.Service.Execute(new OrganizationRequest("powerdx_WFActivityDetailEmailOptIn") { ["InputCollection"] = field });

        static Entity Field(EntityReference customer, string email = "ann@example.com", string label = null)
        {
            var field = new Entity("powerdx_powerwebform_field") { ["powerdx_customerfield"] = customer };
            if (email != null) field["powerdx_email"] = email;
            if (label != null) field["powerdx_fieldclicklabel"] = label;
            return field;
        }

        [Fact]
        public void ASubmittedAddressOfACustomerWithAnEmailOptInGetsAnActivityDetail()
        {
            var (host, customer, optIn) = Customer(Email);

            Submit(host, Field(customer));

            var created = host.Organization.Rows("telrinia_activity_detail").Single(d => d.Contains("telrinia_address"));
            Assert.Equal("ann@example.com", created["telrinia_activityaddress"]);
            Assert.Equal(optIn, created.GetAttributeValue<EntityReference>("telrinia_optin").Id);
            Assert.Equal(311060000, created.GetAttributeValue<OptionSetValue>("telrinia_method").Value);
        }

        [Theory]
        [InlineData(Email, "DoNotCreateActivityDetail")]
        [InlineData(311060000, null)]
        public void TheOptOutLabelOrAnOptInOfAnotherMethodCreatesNothing(int method, string label)
        {
            var (host, customer, _) = Customer(method);

            Submit(host, Field(customer, label: label));

            Assert.Single(host.Organization.Rows("telrinia_activity_detail"));
        }

        [Theory]
        [InlineData(false, "ann@example.com", "Plugin exception: 'Target Field' is null")]
        [InlineData(true, null, "Plugin exception: Could not find email address in Field")]
        public void AMissingCustomerOrAddressFailsTheSubmission(bool withCustomer, string email, string message)
        {
            var (host, customer, _) = Customer(Email);

            var fault = Assert.Throws<FaultException<OrganizationServiceFault>>(() => Submit(host, Field(withCustomer ? customer : null, email)));

            Assert.EndsWith(message, fault.Detail.Message);
        }
    }
}
