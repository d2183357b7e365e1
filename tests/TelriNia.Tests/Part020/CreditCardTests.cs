using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Text;
using System.Threading.Tasks;
using CrmHost;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Helpers;
using Xunit;

namespace TelriNia.Tests.Part020
{
    // Create, Update, Delete and Transaction run the licence check first and catch its refusal: the record is saved
    // (or deleted) unprocessed and the refusal is in their logs.
    public class CreditCardTests
    {
        static CrmServer Start(params (string name, string value)[] parameters)
        {
            var host = Host.Start();
            foreach (var p in parameters)
                host.Organization.Insert(new Entity("powercharge_powerparam") { ["powercharge_name"] = p.name, ["powercharge_value"] = p.value });
            return host;
        }

        const string Refusal = "The type initializer for 'TelriNia.Xrm.PowerPack.Registration.LicenseKeyStatus' threw an exception.";

        // Nothing behind the licence ran: the key rows that checkEncryptionKeys makes are missing.
        static void NoKeyRows(CrmServer host) =>
            Assert.DoesNotContain(host.Organization.Rows("powercharge_powerparam"), r => ((string)r["powercharge_name"]).EndsWith("_key"));

        static Entity Card() => new Entity("pc_creditcard")
        {
            ["pc_name"] = "Ann's card", ["powercharge_cardnumber"] = "4111111111111111", ["powercharge_cardname"] = "Ann Lee",
            ["powercharge_expirationmonth"] = 12, ["powercharge_expirationyear"] = 30, ["pc_processing_type"] = new OptionSetValue(936710002),
        };

        [Fact]
        public void CreatingACardEndsAtTheLicenceAndCreateLogsStoresTheRefusal()
        {
            var host = Start();
            host.Organization.Insert(new Entity("pc_creditcard") { ["pc_name"] = "Log_Level", ["pc_processing_type"] = new OptionSetValue(1) });

            var id = host.Service.Create(Card());

            Assert.Equal("4111111111111111", host.Organization.Find("pc_creditcard", id)["powercharge_cardnumber"]);
            var log = Assert.Single(host.Organization.Rows("pc_credit_card_logs"));
            Assert.Equal(Refusal, log["pc_name"]);
            Assert.Equal("Ann's card", log["pc_object_direction"]);
            Assert.Equal(id, log.GetAttributeValue<EntityReference>("pc_credit_card_id").Id);
            NoKeyRows(host);
        }

        [Fact]
        public void CreateLogsStoresNothingWithoutASingleLogLevelRecord()
        {
            var host = Start();

            host.Service.Create(Card());

            Assert.Contains(host.Trace, t => t.StartsWith("No CC Found"));
            Assert.Empty(host.Organization.Rows("pc_credit_card_logs"));
        }

        [Fact]
        public void UpdatingACardEndsAtTheLicence()
        {
            var host = Start();
            var id = host.Organization.Insert(Card());

            var response = host.Service.Execute(new UpdateRequest { Target = new Entity("pc_creditcard", id) { ["powercharge_cardnumber"] = "5555555555554444" } });

            var logs = (Dictionary<string, string>)response.Results["LogsOutput"];
            Assert.Contains(logs, l => l.Key.StartsWith("[1] [] Error updating the credit card: ") && l.Key.Contains("RSA modulus is even") && l.Value == "Forced");
            Assert.Equal("5555555555554444", host.Organization.Find("pc_creditcard", id)["powercharge_cardnumber"]);
            NoKeyRows(host);
        }

        [Theory]
        [InlineData("all", new[] { "Saving logs" })]
        [InlineData(null, new[] { "creating powercharge_debuglogging" })] // only forced entries without the setting
        public void DeletingACardEndsAtTheLicenceAndLogsIt(string logging, string[] logs)
        {
            var host = logging == null ? Start() : Start(("powercharge_debuglogging", logging));
            var id = host.Organization.Insert(Card());

            host.Service.Delete("pc_creditcard", id);

            Assert.Contains(host.Trace, t => t.StartsWith("Error on Plugin: System.TypeInitializationException: " + Refusal));
            var rows = host.Organization.Rows("pc_credit_card_logs").ToList();
            Assert.Equal(logs, rows.Select(r => (string)r["pc_name"]));
            Assert.All(rows, r => Assert.Equal("Delete", r["pc_object_direction"]));
            Assert.Empty(host.Organization.Rows("pc_creditcard"));
            NoKeyRows(host);
        }

        [Theory]
        [InlineData("forced", 2, "T-1")] // "Writing Log..." too
        [InlineData("none", 1, "T-1")]
        [InlineData("none", 1, null)] // the description is not required
        public void ATransactionEndsAtTheLicenceAndItsForcedLogsAreStored(string state, int logs, string description)
        {
            var host = Start(("powercharge_logstate", state));
            var history = new Entity("powercharge_creditcardhistory") { ["powercharge_total"] = 10m, ["powercharge_transactionstatus"] = new OptionSetValue(1) };
            if (description != null) history["powercharge_description"] = description;

            var id = host.Service.Create(history);

            var rows = host.Organization.Rows("powercharge_ppcclog").ToList();
            Assert.Equal(logs, rows.Count);
            Assert.All(rows, r => Assert.Equal("", r.GetAttributeValue<string>("powercharge_eventtime"))); // the key's second segment, not the description
            Assert.All(rows, r => Assert.Equal(id, r.GetAttributeValue<EntityReference>("powercharge_creditcardhistoryid").Id));
            Assert.Contains(rows, r => ((string)r["powercharge_message"]).StartsWith("Error occured when updating Credit Card History:System.TypeInitializationException: " + Refusal));
            Assert.Equal(1, host.Organization.Find("powercharge_creditcardhistory", id).GetAttributeValue<OptionSetValue>("powercharge_transactionstatus").Value);
            NoKeyRows(host);
        }

        const string Rgb = "ABCDEFGHIJKLMNOP", Key = "ABCDEFGHIJKLMNOPQRSTUVWXYZABCDEF";

        static OrganizationRequest Confirm(string entity, Guid id) =>
            new OrganizationRequest("pwrcore_ConfirmStripeAuthentication") { ["PaymentInformation"] = new EntityReference(entity, id) };

        /// <summary>Runs the action while web requests go through a proxy on this machine (the default web proxy) that
        /// refuses every tunnel or, given a payment intent, opens it and answers as Stripe with that intent over TLS
        /// (a certificate made for the run); returns the request line it received.</summary>
        static string WithProxy(Action action, string paymentIntent = null)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var proxy = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            X509Certificate2 certificate = null;
            if (paymentIntent != null)
            {
                certificate = WebFormService.Certificate("api.stripe.com");
            }
            var served = Task.Run(() =>
            {
                using (var client = listener.AcceptTcpClient())
                {
                    var stream = client.GetStream();
                    var reader = new StreamReader(stream);
                    var request = reader.ReadLine();
                    while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                    var reply = Encoding.ASCII.GetBytes(paymentIntent == null ? "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n" : "HTTP/1.1 200 Connection established\r\n\r\n");
                    stream.Write(reply, 0, reply.Length);
                    if (paymentIntent != null)
                        using (var tls = new SslStream(stream))
                        {
                            tls.AuthenticateAsServer(certificate);
                            var head = "";
                            while (!head.EndsWith("\r\n\r\n")) head += (char)tls.ReadByte();
                            reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: " + paymentIntent.Length + "\r\nConnection: close\r\n\r\n" + paymentIntent);
                            tls.Write(reply, 0, reply.Length);
                        }
                    return request;
                }
            });
            try
            {
                action();
                return served.Wait(10000) ? served.Result : null;
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
                ServicePointManager.ServerCertificateValidationCallback = null;
                listener.Stop();
            }
        }

        [Fact]
        public void ConfirmingAStripePaymentAsksStripeForThePaymentIntentAndKeepsTheRowWhenItDoesNotAnswer()
        {
            var host = Start(("powercharge_rgb", Rgb), ("powercharge_key", Key), ("Stripe_Secret_Key", "sk_test"));
            var row = new Entity("pwrcore_paymentinformation")
            {
                ["pwrcore_paymentstage"] = new OptionSetValue(936710003),
                ["pwrcore_paymentperformedbycustomerdetail"] = new CreditCardHelper().encryptString("pi_123", Rgb, Key),
            };
            var id = host.Organization.Insert(row);

            var request = WithProxy(() => host.Service.Execute(Confirm("pwrcore_paymentinformation", id)));

            Assert.Equal("CONNECT api.stripe.com:443 HTTP/1.1", request);
            Assert.Equal(936710003, host.Organization.Find("pwrcore_paymentinformation", id).GetAttributeValue<OptionSetValue>("pwrcore_paymentstage").Value);
            Assert.Empty(host.Organization.Rows("pwrcore_transactionlogentry"));
        }

        [Theory]
        [InlineData("{\"id\":\"pi_123\",\"status\":\"requires_action\"}", 936710003, "Payment Information Row did not need to be updated. (no change to internal status)", null)]
        [InlineData("{\"id\":\"pi_123\",\"status\":\"succeeded\",\"created\":86400,\"charges\":{\"data\":[{\"id\":\"ch_1\"}]}}", 936710000, "Payment Information Row updated.", "ch_1")]
        public void ConfirmingAStripePaymentWritesStripesAnswerAndLogsItUnderTheTransaction(string paymentIntent, int stage, string report, string transaction)
        {
            var host = Start(("powercharge_rgb", Rgb), ("powercharge_key", Key), ("Stripe_Secret_Key", "sk_test"));
            var id = host.Organization.Insert(new Entity("pwrcore_paymentinformation")
            {
                ["pwrcore_paymentstage"] = new OptionSetValue(936710003),
                ["pwrcore_paymentperformedbycustomerdetail"] = new CreditCardHelper().encryptString("pi_123", Rgb, Key),
            });

            WithProxy(() => host.Service.Execute(Confirm("pwrcore_paymentinformation", id)), paymentIntent);

            var row = host.Organization.Find("pwrcore_paymentinformation", id);
            Assert.Equal(stage, row.GetAttributeValue<OptionSetValue>("pwrcore_paymentstage").Value);
            Assert.EndsWith(" - " + report, row.GetAttributeValue<string>("pwrcore_lastcompletionreport"));
            var logs = host.Organization.Rows("pwrcore_transactionlogentry").ToList();
            Assert.NotEmpty(logs);
            Assert.All(logs, l => Assert.Equal(transaction, l.GetAttributeValue<string>("pwrcore_transactionid")));
        }

        [Fact]
        public void ConfirmingTakesOnlyAPaymentInformationRowInTheConfirmingStage()
        {
            var host = Start();
            var id = host.Organization.Insert(new Entity("pwrcore_paymentinformation") { ["pwrcore_paymentstage"] = new OptionSetValue(936710000) });

            var fault = Assert.Throws<FaultException<OrganizationServiceFault>>(() => host.Service.Execute(Confirm("account", id)));
            Assert.Contains("needs to be of Entity Type pwrcore_paymentinformation", fault.Detail.Message);

            host.Service.Execute(Confirm("pwrcore_paymentinformation", id));
            Assert.Contains(host.Trace, t => t.StartsWith("Could not find a corresponding Payment Information row"));
        }
    }
}
