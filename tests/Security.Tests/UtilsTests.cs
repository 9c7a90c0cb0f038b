/*
 * Checks the byte sniffers and the hex and PEM text helpers in Utils, then certificate loading and
 * comparison against the test CA, then how AdcsTemplates reads periods, key usages and policies
 * from a template attribute dictionary. The certificate test must call TestCa.Use first, so that
 * CERTSRV_HOME points at the temporary CA folder before any CA call. The template test builds its
 * attributes by hand with the Period helper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using SollaTra.CAs;
using SollaTra.utils;
using Xunit;

namespace Security.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void DataSniffers()
        {
            // Hex digits of either case pass with CR, LF, space and tab mixed in, while a single
            // 'g' makes the check fail.
            Assert.True(Utils.DataIsASCIIHex(Encoding.ASCII.GetBytes("0a1B\r\n ff\t")));
            Assert.False(Utils.DataIsASCIIHex(Encoding.ASCII.GetBytes("0a1g")));
            Assert.True(Utils.DataIsText(Encoding.ASCII.GetBytes("Plain text ~\r\n")));
            Assert.False(Utils.DataIsText(new byte[] { 0x41, 0x00 }));
            // Past 1024 bytes only a sample of the start is looked at.
            byte[] large = Enumerable.Repeat((byte)0x41, 3000).Concat(new byte[] { 0 }).ToArray();
            Assert.True(Utils.DataIsText(large));
            Assert.True(Utils.DataIsBase64(Encoding.ASCII.GetBytes("QUJD")));
            Assert.False(Utils.DataIsBase64(Encoding.ASCII.GetBytes("-----BEGIN CERTIFICATE-----")));
        }

        [Fact]
        public void HexConversions()
        {
            byte[] data = { 0x00, 0xAB, 0x7F };
            // The same bytes come back upper case from one converter and lower case from the
            // other, and the parser accepts mixed case.
            Assert.Equal("00AB7F", Utils.ConvertByteArrayToHexString(data));
            Assert.Equal("00ab7f", Utils.ByteArrayToASCIIString(data));
            Assert.Equal(data, new Utils().asciiStringToByteArray("00ab7F"));
        }

        [Fact]
        public void CsrAndPemHeaders()
        {
            // CleanCsr strips both the NEW and the plain request headers and every line break,
            // even one that splits the body.
            Assert.Equal("QUJD", Utils.CleanCsr("-----BEGIN NEW CERTIFICATE REQUEST-----\r\nQU\nJD\r\n-----END NEW CERTIFICATE REQUEST-----"));
            Assert.Equal("QUJD", Utils.CleanCsr("-----BEGIN CERTIFICATE REQUEST-----\nQUJD\n-----END CERTIFICATE REQUEST-----"));
            Assert.Equal("QUJD", Utils.RemovePemCertHeaders("-----BEGIN CERTIFICATE-----\r\nQUJD\r\n-----END CERTIFICATE-----"));
            // Here only the word NEW is taken out of header and footer, and the line breaks stay.
            Assert.Equal("-----BEGIN CERTIFICATE REQUEST-----\nQUJD\n-----END CERTIFICATE REQUEST-----",
                Utils.RemoveNewFromCSRHeaderFooter("-----BEGIN NEW CERTIFICATE REQUEST-----\nQUJD\n-----END NEW CERTIFICATE REQUEST-----"));
        }

        [Fact]
        public void Pkcs7AndCertificateFiles()
        {
            TestCa.Use();
            string p7 = (string)new CERTADMINLib.CCertAdmin().GetCAProperty(TestCa.Config, 13, 0, 3, 1);
            X509Certificate2 caCert = (X509Certificate2)Utils.GetCertsFromP7(p7)[0];
            Assert.True(Utils.DataIsPkcs7("-----BEGIN CERTIFICATE-----\r\n" + p7 + "\r\n-----END CERTIFICATE-----"));
            // The bare base64 of a single certificate is not taken for PKCS#7.
            Assert.False(Utils.DataIsPkcs7(Convert.ToBase64String(caCert.RawData)));

            string file = Path.Combine(TestCa.Home, "ca-copy.cer");
            File.WriteAllBytes(file, caCert.RawData);
            X509Certificate2 loaded = Utils.LoadCertFromFile(file);
            Assert.True(Utils.CertsAreEqual(caCert, loaded));
            // WebServer issues at once on the test CA, so the call returns a second certificate in
            // base64 that differs from the CA's own.
            X509Certificate2 other = new X509Certificate2(Convert.FromBase64String(new Adcs().submitRequest(TestCa.Csr("other"), TestCa.Config, "WebServer", false)));
            Assert.False(Utils.CertsAreEqual(caCert, other));

            Assert.StartsWith("No filename was specified", Assert.Throws<Exception>(() => Utils.LoadCertFromFile("")).Message);
            Assert.StartsWith("The filename provided to load the certificate from does not exist", Assert.Throws<Exception>(() => Utils.LoadCertFromFile(file + ".missing")).Message);
            // The same file is overwritten with text, so the third failure is a parse error rather
            // than a missing file.
            File.WriteAllText(file, "not a certificate");
            Assert.StartsWith("A certificate could not be loaded from", Assert.Throws<Exception>(() => Utils.LoadCertFromFile(file)).Message);
        }

        /// <summary>
        /// Encodes seconds as a negative count of 100-nanosecond ticks in machine byte order, then
        /// as base64; for example, one second becomes -10,000,000.
        /// </summary>
        private static string Period(long seconds)
        {
            return Convert.ToBase64String(BitConverter.GetBytes(-seconds * 10000000));
        }

        [Fact]
        public void TemplateDetails()
        {
            var details = new AdcsTemplateDetails(new Dictionary<string, List<string>>
            {
                { "pkiexpirationperiod", new List<string> { Period(2 * 31536000L) } },
                { "pkioverlapperiod", new List<string> { Period(6 * 7 * 86400L) } },
                { "pkikeyusage", new List<string> { Convert.ToBase64String(new byte[] { 0xA0, 0x00 }) } },
                { "pkiextendedkeyusage", new List<string> { AdcsTemplates.EKU.SERVER_AUTH, AdcsTemplates.EKU.CLIENT_AUTH } },
                { "mspki-certificate-application-policy", new List<string> { AdcsTemplates.AppPolicy.SERVER_AUTH } }
            });
            var templates = new AdcsTemplates();

            // Two 365-day years, 63,072,000 seconds, read back as 2. Six weeks, 3,628,800 seconds,
            // read back as 1008 hours.
            Assert.Equal(2, templates.getValidityPeriod(details, AdcsTemplates.TemplatePeriod.YEARS));
            Assert.Equal(1008, templates.getRenewalPeriod(details, AdcsTemplates.TemplatePeriod.HOURS));
            // A template with no overlap attribute gives a renewal period of 0.
            Assert.Equal(0, templates.getRenewalPeriod(new AdcsTemplateDetails(new Dictionary<string, List<string>>()), AdcsTemplates.TemplatePeriod.HOURS));

            // The first key-usage byte, 0xA0, has bits 0x80 and 0x20 set, so 0x80 matches and 0x40
            // does not.
            Assert.True(templates.templateHasKU(0x80, details));
            Assert.False(templates.templateHasKU(0x40, details));

            Assert.True(templates.templateHasEKU(AdcsTemplates.EKU.CLIENT_AUTH, details));
            Assert.False(templates.templateHasEKU(AdcsTemplates.EKU.CODE_SIGNING, details));
            Assert.True(templates.templateHasAppPolicy(AdcsTemplates.AppPolicy.SERVER_AUTH, details));
        }
    }
}
