/*
 * Exercises Adcs and the credential helpers against the test CA that TestCa.Use selects:
 * submitting CSRs, listing templates and CA certificates, revoking, fetching by request id, and
 * running calls under parsed or stored credentials. Every test builds its own Adcs instances, so
 * the state the tests share is what the constructor sets: the active test CA and the
 * CREDENTIAL_STORE variable. Results are checked by subject and issuer strings, by the PKCS#7
 * bundle that Utils.GetCertsFromP7 splits, or, for revocation, by the files the CA keeps in
 * TestCa.Folder.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using CERTCLILib;
using SollaTra.CAs;
using SollaTra.Credentials;
using SollaTra.crypto;
using SollaTra.model;
using Xunit;

namespace Security.Tests
{
    public class AdcsTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so this runs before every test and sets
        /// CREDENTIAL_STORE to a folder under TestCa.Home before any CredentialStore call.
        /// </summary>
        public AdcsTests()
        {
            TestCa.Use();
            Environment.SetEnvironmentVariable("CREDENTIAL_STORE", Path.Combine(TestCa.Home, "credentials"));
        }

        /// <summary>
        /// Decodes a base64 DER certificate, the form submitRequest returns when its last argument
        /// is false.
        /// </summary>
        private static X509Certificate2 Cert(string base64)
        {
            return new X509Certificate2(Convert.FromBase64String(base64));
        }

        /// <summary>Submits straight to the CA, as another client would, and returns the request id.</summary>
        private static int SubmitToCa(string template)
        {
            // Goes around Adcs to the COM request object, so only the CA decides the request's
            // fate; the returned id is what getIssuedCertFromCA is later given.
            var request = new CCertRequest();
            request.Submit(1, SollaTra.utils.Utils.CleanCsr(TestCa.Csr("direct")), "CertificateTemplate:" + template, TestCa.Config);
            return request.GetRequestId();
        }

        [Fact]
        public void SubmitRequestReturnsTheIssuedCertificate()
        {
            // With the last argument false the result is a single certificate; with true, as
            // below, it is a PKCS#7 bundle holding the issued certificate and the CA certificate.
            X509Certificate2 issued = Cert(new Adcs().submitRequest(TestCa.Csr("web.example.org"), TestCa.Config, "WebServer", false));

            Assert.Equal("CN=web.example.org", issued.Subject);
            Assert.Equal("CN=" + TestCa.Name, issued.Issuer);

            ArrayList chain = SollaTra.utils.Utils.GetCertsFromP7(new Adcs().submitRequest(TestCa.Csr("chain.example.org"), TestCa.Config, "WebServer", true));
            // Subjects are sorted so the check doesn't depend on the bundle's order, which means
            // the expected array must already be in sorted order.
            Assert.Equal(new[] { "CN=chain.example.org", "CN=" + TestCa.Name }, chain.Cast<X509Certificate2>().Select(c => c.Subject).OrderBy(s => s).ToArray());
        }

        [Fact]
        public void SubmitRequestApprovesATemplateThatNeedsApproval()
        {
            // The Manual template needs approval at the CA, and the test expects submitRequest to
            // still return the issued certificate.
            Assert.Equal("CN=manual.example.org", Cert(new Adcs().submitRequest(TestCa.Csr("manual.example.org"), TestCa.Config, "Manual", false)).Subject);
        }

        [Fact]
        public void SubmitRequestFailsWithTheCaMessage()
        {
            // A CA rejection comes back as a plain Exception whose message starts with a fixed
            // prefix and includes the CA's own text naming the template.
            Exception e = Assert.Throws<Exception>(() => new Adcs().submitRequest(TestCa.Csr("x"), TestCa.Config, "NoSuchTemplate", false));
            Assert.StartsWith("The submission of the CSR to the CA failed: ", e.Message);
            Assert.Contains("NoSuchTemplate", e.Message);

            // Input the CA can't take as a CSR is not wrapped: the exact type must be
            // COMException, not the plain Exception used above.
            Assert.Throws<System.Runtime.InteropServices.COMException>(() => new Adcs().submitRequest("bm90IGEgcmVxdWVzdA==", TestCa.Config, "WebServer", false));
        }

        [Fact]
        public void SubmitRequestWithoutCaConfigTakesTheCaFromTheConfiguration()
        {
            // An empty config string makes Adcs find the CA itself; GetDefaultCa and
            // ChooseCaFromList must both resolve to TestCa.Config.
            Assert.Equal("CN=" + TestCa.Name, Cert(new Adcs().submitRequest(TestCa.Csr("any.example.org"), "", "WebServer", false)).Issuer);
            Assert.Equal(TestCa.Config, Adcs.GetDefaultCa());
            Assert.Equal(TestCa.Config, Adcs.ChooseCaFromList());
        }

        [Fact]
        public void TemplatesAndCaCertificates()
        {
            // Assert.Equal compares the arrays element by element, so the template order matters
            // too.
            Assert.Equal(new[] { "WebServer", "Manual" }, new Adcs().getTemplates(TestCa.Config).Cast<string>().ToArray());

            ArrayList caCerts = new Adcs().getCaCerts(TestCa.Config);
            // Single fails unless exactly one certificate comes back.
            Assert.Equal("CN=" + TestCa.Name, ((X509Certificate2)caCerts.Cast<object>().Single()).Subject);

            Exception e = Assert.Throws<Exception>(() => new Adcs().getTemplates("host\\No Such CA"));
            Assert.StartsWith("There was an error obtaining the templates", e.Message);
        }

        [Fact]
        public void RevokeCertMarksTheCertificateRevoked()
        {
            X509Certificate2 issued = Cert(new Adcs().submitRequest(TestCa.Csr("revoke.example.org"), TestCa.Config, "WebServer", false));

            new Adcs().revokeCert(TestCa.Config, issued.SerialNumber, "Key Compromise");

            // The CA keeps each issued certificate as a .cer file with a .revoked file beside it
            // whose first line is the reason code; "Key Compromise" is recorded as 1.
            string cer = Directory.GetFiles(TestCa.Folder, "*.cer").Single(f => new X509Certificate2(f).SerialNumber == issued.SerialNumber);
            Assert.Equal("1", File.ReadAllLines(Path.ChangeExtension(cer, ".revoked"))[0]);

            // An unknown serial fails with a message asking the user to check it.
            Exception e = Assert.Throws<Exception>(() => new Adcs().revokeCert(TestCa.Config, "0123456789", "superseded"));
            Assert.Contains("Check the serial number is correct", e.Message);
        }

        [Fact]
        public void IssuedCertificatesAreRetrievedByRequestId()
        {
            var chain = SollaTra.utils.Utils.GetCertsFromP7(new Adcs().getIssuedCertFromCA(SubmitToCa("WebServer"), TestCa.Config));
            Assert.Contains("CN=direct", chain.Cast<X509Certificate2>().Select(c => c.Subject));

            int pending = SubmitToCa("Manual");
            // A request held for approval raises CertPendingException carrying the same request id
            // that was submitted.
            CertPendingException e = Assert.Throws<CertPendingException>(() => new Adcs().getIssuedCertFromCA(pending, TestCa.Config));
            Assert.Equal(pending, e.RequestId);
            Assert.StartsWith("The certificate is still pending issuance", e.Message);

            // A request the CA denies raises the same exception type; only the message tells it
            // apart from a pending one.
            int denied = SubmitToCa("Unknown");
            e = Assert.Throws<CertPendingException>(() => new Adcs().getIssuedCertFromCA(denied, TestCa.Config));
            Assert.Equal(denied, e.RequestId);
            Assert.StartsWith("The request was denied.", e.Message);
        }

        [Theory]
        [InlineData("CORP\\svc-ca", "svc-ca", "CORP")]
        [InlineData("svc-ca@corp.example.org", "svc-ca", "corp.example.org")]
        public void CaCredentialsAreParsedDecryptedAndUsedThroughTheImpersonator(string username, string user, string domain)
        {
            // The key must be set first: the password is encrypted with it here and SetCreds
            // relies on the same key to read it.
            AgentCrypto.EncryptionKey = Convert.ToBase64String(new byte[32]);
            var credential = new CaCredential { username = username, password = TestCa.Encrypt("secret", AgentCrypto.EncryptionKey) };

            Adcs ca = CredUtils.SetCreds(new Adcs(), credential);

            Assert.Equal(user, CredUtils.GetUsername(credential));
            Assert.Equal(domain, CredUtils.GetDomain(credential));
            // The submission now runs through the impersonator that SetCreds set up and must still
            // succeed.
            Assert.Equal("CN=imp.example.org", Cert(ca.submitRequest(TestCa.Csr("imp.example.org"), TestCa.Config, "WebServer", false)).Subject);
        }

        [Fact]
        public void CaCredentialInAnotherFormatIsRejected()
        {
            // A username with neither a backslash nor an @ is refused when SetCreds is called.
            Exception e = Assert.Throws<Exception>(() => CredUtils.SetCreds(new Adcs(), new CaCredential { username = "justauser", password = "x" }));
            Assert.StartsWith("There was a problem with the credential provided.", e.Message);
        }

        [Fact]
        public void StoredCredentialIsUsedThroughTheImpersonator()
        {
            // The credential is stored under the name adcs-test and read back field by field, with
            // the password returned as plain text.
            CredentialStore.AddCredential("adcs-test", "svc-ca", "secret", "CORP");
            Assert.Equal("svc-ca", CredentialStore.GetUsername("adcs-test"));
            Assert.Equal("CORP", CredentialStore.GetDomain("adcs-test"));
            Assert.Equal("secret", CredentialStore.GetPassword("adcs-test"));

            var ca = new Adcs();
            // setCredentialName makes later calls run under the stored credential of that name.
            ca.setCredentialName("adcs-test");
            Assert.Equal("CN=stored.example.org", Cert(ca.submitRequest(TestCa.Csr("stored.example.org"), TestCa.Config, "WebServer", false)).Subject);

            CredentialStore.DeleteCredential("adcs-test");
            // HaveCredential confirms the delete removed the entry.
            Assert.False(CredentialStore.HaveCredential("adcs-test"));
        }
    }
}
