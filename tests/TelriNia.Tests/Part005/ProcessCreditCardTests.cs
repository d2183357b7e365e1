using System;
using System.Linq;
using CrmHost;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace TelriNia.Tests.Part005
{
    public class ProcessCreditCardTests
    {
        // A pre-authorised transaction on a payment method: behind the licence it would be closed as Approved at once.
        static Guid Charge(CrmServer host)
        {
            var method = host.Organization.Insert(new Entity("po_paymentmethod") { ["po_name"] = "Ann Lee", ["statuscode"] = new OptionSetValue(936710001) });
            return host.Service.Create(new Entity("po_creditcard")
            {
                ["po_name"] = "Order 1", ["po_total"] = new Money(10m), ["po_defaultprocessingmode"] = true,
                ["po_IsReturn"] = new EntityReference("po_paymentmethod", method)
            });
        }

        static string Logs(CrmServer host, Guid id) => string.Join("\n", host.Organization.Rows("powobj_processcreditcardlog")
            .Where(l => (string)l["powobj_referenceid"] == id.ToString()).Select(l => (string)l["powobj_name"]));

        // Nothing behind the licence ran: the order is not closed and no gateway was looked up.
        static void AssertNothingProcessed(CrmServer host, Guid id)
        {
            Assert.False(host.Organization.Find("po_creditcard", id).Contains("po_processingresult"));
            Assert.DoesNotContain(host.Organization.Rows("po_configsettings"), r => (string)r["po_name"] == "loginIdVerificationCode");
        }

        [Fact]
        public void ProcessingATransactionEndsAtTheLicenceAndLeavesTheRecordUnprocessed()
        {
            var host = Host.Start();
            var key = new string('K', 120);
            host.Organization.Insert(new Entity("powobj_powercharge_configuration") { ["powobj_name"] = "licensekey", ["powobj_value"] = key });
            host.Organization.Insert(new Entity("po_configsettings") { ["po_name"] = "licenseKey", ["po_value"] = key });
            var id = Charge(host);

            Assert.Contains("The type initializer for 'TelriNia.Xrm.PowerPack.Registration.LicenseKeyStatus' threw an exception", Logs(host, id));
            AssertNothingProcessed(host, id);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)] // a key row without a value is no key
        public void ATransactionWithoutALicenceKeyFailsBeforeTheLicenceIsChecked(bool blankKeyRow)
        {
            var host = Host.Start();
            if (blankKeyRow) host.Organization.Insert(new Entity("powobj_powercharge_configuration") { ["powobj_name"] = "licensekey" });
            var id = Charge(host);

            Assert.Contains("To fail this CC and stop processing: License key not found, inactive or not valid.", Logs(host, id));
            Assert.DoesNotContain("LicenseKeyStatus", Logs(host, id));
            AssertNothingProcessed(host, id);
        }
    }
}
