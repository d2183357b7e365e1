using System;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.PowerShareCloud.CRMClasses;
using Xunit;

namespace TelriNia.Tests.Part034
{
    public class CreateActivityEmailTests
    {
        [Fact]
        public void SendingABundleEndsAtTheLicenceAndNothingIsSent()
        {
            var host = Host.Start();
            var ann = host.Service.Create(new Entity("contact") { ["fullname"] = "Ann Lee" });

            var fault = Assert.Throws<FaultException<OrganizationServiceFault>>(() => host.Service.Create(new Entity("pops_powersharebundle")
            {
                ["pops_subject"] = "Offer", ["pops_emailbody"] = "Your documents: {Insert document list}", ["pops_contactid"] = new EntityReference("contact", ann),
            }));

            Assert.Contains("The type initializer for 'TelriNia.Xrm.PowerPack.Registration.LicenseKeyStatus' threw an exception", fault.Message);
            Assert.Empty(host.Organization.Rows("pops_powersharebundle"));
            Assert.Empty(host.Organization.Rows("pops_powershareattachment"));
            Assert.Empty(host.Organization.Rows("email"));
        }

        [Fact]
        public void TheExpiryDateInTheDownloadLinkIsEncryptedSoThatThePageCanDecryptIt()
        {
            var encrypted = CryptorEngine.Encrypt("1/31/2025", true);

            Assert.NotEqual("1/31/2025", encrypted);
            Assert.Equal("1/31/2025", CryptorEngine.Decrypt(encrypted, true));
        }
    }
}
