using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace TelriNia.Tests
{
    /// <summary>The web-form service (the product's cloud service, not rebuilt) answered over HTTPS on this machine, with a
    /// certificate made for the run: each SOAP request ("path operation body") is added to Requests, and every operation
    /// answers Success with Message, or the reply parts in Parts when they are set.</summary>
    sealed class WebFormService : IDisposable
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly List<string> Requests = new List<string>();
        public bool Success = true;
        public string Message = "done";
        public string Parts;
        public readonly string Url;

        /// <summary>A certificate made for the run for HOST, the only one this process then accepts.</summary>
        internal static X509Certificate2 Certificate(string host)
        {
            var keys = new RsaKeyPairGenerator();
            keys.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            var pair = keys.GenerateKeyPair();
            var builder = new X509V3CertificateGenerator();
            builder.SetSerialNumber(BigInteger.One);
            builder.SetIssuerDN(new X509Name("CN=" + host));
            builder.SetSubjectDN(new X509Name("CN=" + host));
            builder.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            builder.SetNotAfter(DateTime.UtcNow.AddDays(1));
            builder.SetPublicKey(pair.Public);
            var store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry(host, new AsymmetricKeyEntry(pair.Private), new[] { new X509CertificateEntry(builder.Generate(new Asn1SignatureFactory("SHA256WithRSA", pair.Private))) });
            var pfx = new MemoryStream();
            store.Save(pfx, host.ToCharArray(), new SecureRandom());
            var certificate = new X509Certificate2(pfx.ToArray(), host);
            ServicePointManager.ServerCertificateValidationCallback = (sender, presented, chain, errors) => presented.GetCertHashString() == certificate.GetCertHashString();
            return certificate;
        }

        public WebFormService()
        {
            var certificate = Certificate("127.0.0.1");

            listener.Start();
            Url = "https://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            Task.Run(() =>
            {
                while (true)
                {
                    using (var tls = new SslStream(listener.AcceptTcpClient().GetStream()))
                    {
                        tls.AuthenticateAsServer(certificate);
                        var head = new StringBuilder();
                        while (!head.ToString().EndsWith("\r\n\r\n")) head.Append((char)tls.ReadByte());
                        Write(tls, "HTTP/1.1 100 Continue\r\n\r\n");
                        var body = new byte[int.Parse(Regex.Match(head.ToString(), "Content-Length: *(\\d+)", RegexOptions.IgnoreCase).Groups[1].Value)];
                        for (int read = 0; read < body.Length; ) read += tls.Read(body, read, body.Length - read);
                        var request = Encoding.UTF8.GetString(body);
                        var soap = Regex.Match(request, "xmlns:s=\"([^\"]+)\"").Groups[1].Value;
                        var operation = Regex.Match(request, "<s:Body[^>]*><(\\w+)").Groups[1].Value;
                        lock (Requests) Requests.Add(head.ToString().Split(' ')[1] + " " + operation + " " + request);
                        var reply = "<s:Envelope xmlns:s=\"" + soap + "\"><s:Body><" + operation + "Response xmlns=\"http://tempuri.org/\">" + (Parts ?? "<" + operation
                            + "Result xmlns:a=\"http://schemas.datacontract.org/2004/07/TelriNia.Xrm.PowerPack.PowerWebForm.Staging\"><a:Message>" + Message
                            + "</a:Message><a:Success>" + (Success ? "true" : "false") + "</a:Success></" + operation + "Result>") + "</" + operation + "Response></s:Body></s:Envelope>";
                        Write(tls, "HTTP/1.1 200 OK\r\nContent-Type: " + (soap.Contains("2003") ? "application/soap+xml" : "text/xml") + "; charset=utf-8\r\nContent-Length: "
                            + Encoding.UTF8.GetByteCount(reply) + "\r\nConnection: close\r\n\r\n" + reply);
                    }
                }
            });
        }

        static void Write(Stream stream, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            listener.Stop();
            ServicePointManager.ServerCertificateValidationCallback = null;
        }
    }
}
