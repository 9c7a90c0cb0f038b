// Stand-in for a Microsoft CA (Certificate Services), the server behind Windows' CERTCLILib and
// CERTADMINLib COM interop. Each CA is a folder under CERTSRV_HOME (else CommonApplicationData/CertSrv)
// named after the CA. It holds templates.txt (one template a line: name, OID and optionally the
// word approval), the CA's own key and self-signed certificate, made on first use, and every
// request (N.csr, N.txt), certificate (N.cer) and revocation (N.revoked). BouncyCastle does the crypto.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;

namespace CertSrv
{
    internal class Request
    {
        public int Id;
        public int Disposition;
        public int Status;
        public string Template = "";
        public string Serial = "";
        public string Message = "";
        public byte[] Certificate;
    }

    internal class CertificationAuthority
    {
        internal const int Denied = 2, Issued = 3, UnderSubmission = 5, Revoked = 6;
        private const int CR_PROP_CASIGCERTCOUNT = 11, CR_PROP_CASIGCERTCHAIN = 13, CR_PROP_TEMPLATES = 29;
        private static readonly object sync = new object();
        private static readonly SecureRandom random = new SecureRandom();
        private readonly string name;
        private readonly string folder;
        private AsymmetricKeyParameter key;
        private X509Certificate certificate;

        private CertificationAuthority(string name, string folder)
        {
            this.name = name;
            this.folder = folder;
        }

        private static string Home
        {
            get
            {
                string home = Environment.GetEnvironmentVariable("CERTSRV_HOME");
                return string.IsNullOrEmpty(home) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CertSrv") : home;
            }
        }

        /// <summary>Opens the CA that a config string "host\CA name" names.</summary>
        internal static CertificationAuthority Open(string config)
        {
            string name = config == null ? "" : config.Substring(config.LastIndexOf('\\') + 1);
            string folder = Path.Combine(Home, name);
            if (name.Length == 0 || !Directory.Exists(folder))
            {
                throw new COMException("The certification authority '" + config + "' could not be found.", unchecked((int)0x80070002));
            }
            return new CertificationAuthority(name, folder);
        }

        internal static string FirstConfig()
        {
            string first = Directory.Exists(Home) ? Directory.GetDirectories(Home).OrderBy(d => d, StringComparer.Ordinal).FirstOrDefault() : null;
            if (first == null)
            {
                throw new COMException("No certification authority is configured.", unchecked((int)0x80070002));
            }
            return Environment.MachineName + "\\" + Path.GetFileName(first);
        }

        private string File(int id, string extension)
        {
            return Path.Combine(folder, id + extension);
        }

        private List<string[]> Templates()
        {
            string path = Path.Combine(folder, "templates.txt");
            if (!System.IO.File.Exists(path))
            {
                return new List<string[]>();
            }
            return System.IO.File.ReadAllLines(path).Select(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).Where(t => t.Length >= 2).ToList();
        }

        private void LoadKey()
        {
            string keyFile = Path.Combine(folder, "ca.key"), certFile = Path.Combine(folder, "ca.cer");
            if (!System.IO.File.Exists(keyFile))
            {
                var generator = new RsaKeyPairGenerator();
                generator.Init(new KeyGenerationParameters(random, 2048));
                AsymmetricCipherKeyPair pair = generator.GenerateKeyPair();
                var subject = new X509Name("CN=" + name);
                var builder = new X509V3CertificateGenerator();
                builder.SetSerialNumber(new BigInteger(64, random).Add(BigInteger.One));
                builder.SetIssuerDN(subject);
                builder.SetSubjectDN(subject);
                builder.SetNotBefore(DateTime.UtcNow.AddMinutes(-5));
                builder.SetNotAfter(DateTime.UtcNow.AddYears(10));
                builder.SetPublicKey(pair.Public);
                builder.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
                System.IO.File.WriteAllBytes(certFile, builder.Generate(new Asn1SignatureFactory("SHA256WITHRSA", pair.Private)).GetEncoded());
                using (var writer = new StreamWriter(keyFile))
                {
                    new PemWriter(writer).WriteObject(pair.Private);
                }
            }
            using (var reader = new StreamReader(keyFile))
            {
                key = ((AsymmetricCipherKeyPair)new PemReader(reader).ReadObject()).Private;
            }
            certificate = new X509Certificate(System.IO.File.ReadAllBytes(certFile));
        }

        internal Request Submit(string base64Request, string template)
        {
            lock (sync)
            {
                Pkcs10CertificationRequest csr;
                bool signatureValid;
                try
                {
                    csr = new Pkcs10CertificationRequest(Convert.FromBase64String(base64Request));
                    signatureValid = csr.Verify();
                }
                catch (Exception e)
                {
                    throw new COMException("The request could not be decoded. " + e.Message, unchecked((int)0x80093102));
                }
                int id = Directory.GetFiles(folder, "*.csr").Length + 1;
                System.IO.File.WriteAllText(File(id, ".csr"), base64Request);
                var request = new Request { Id = id, Template = template };
                string[] found = Templates().FirstOrDefault(t => string.Equals(t[0], template, StringComparison.OrdinalIgnoreCase));
                if (!signatureValid)
                {
                    Deny(request, "The signature of the request is not valid.", unchecked((int)0x80090006));
                }
                else if (found == null)
                {
                    Deny(request, "Denied by Policy Module. The request was for the certificate template '" + template + "', which this CA does not issue.", unchecked((int)0x80094800));
                }
                else if (found.Length > 2 && found[2].Equals("approval", StringComparison.OrdinalIgnoreCase))
                {
                    request.Disposition = UnderSubmission;
                    request.Message = "Taken Under Submission";
                }
                else
                {
                    Issue(request, csr);
                }
                Save(request);
                return request;
            }
        }

        private static void Deny(Request request, string message, int status)
        {
            request.Disposition = Denied;
            request.Message = message;
            request.Status = status;
        }

        private void Issue(Request request, Pkcs10CertificationRequest csr)
        {
            LoadKey();
            var builder = new X509V3CertificateGenerator();
            BigInteger serial = new BigInteger(128, random).Add(BigInteger.One);
            builder.SetSerialNumber(serial);
            builder.SetIssuerDN(certificate.SubjectDN);
            builder.SetSubjectDN(csr.GetCertificationRequestInfo().Subject);
            builder.SetNotBefore(DateTime.UtcNow.AddMinutes(-5));
            builder.SetNotAfter(DateTime.UtcNow.AddYears(1));
            builder.SetPublicKey(csr.GetPublicKey());
            request.Certificate = builder.Generate(new Asn1SignatureFactory("SHA256WITHRSA", key)).GetEncoded();
            System.IO.File.WriteAllBytes(File(request.Id, ".cer"), request.Certificate);
            request.Serial = serial.ToString(16).ToUpperInvariant();
            request.Disposition = Issued;
            request.Message = "Issued";
            request.Status = 0;
        }

        private void Save(Request request)
        {
            System.IO.File.WriteAllLines(File(request.Id, ".txt"), new[] { request.Disposition.ToString(), request.Status.ToString(), request.Template, request.Serial, request.Message });
        }

        internal Request Load(int id)
        {
            if (!System.IO.File.Exists(File(id, ".txt")))
            {
                throw new COMException("The request " + id + " could not be found.", unchecked((int)0x80070002));
            }
            string[] lines = System.IO.File.ReadAllLines(File(id, ".txt"));
            return new Request
            {
                Id = id,
                Disposition = int.Parse(lines[0]),
                Status = int.Parse(lines[1]),
                Template = lines[2],
                Serial = lines[3],
                Message = lines[4],
                Certificate = System.IO.File.Exists(File(id, ".cer")) ? System.IO.File.ReadAllBytes(File(id, ".cer")) : null
            };
        }

        internal int Resubmit(int id)
        {
            lock (sync)
            {
                Request request = Load(id);
                if (request.Disposition == UnderSubmission)
                {
                    Issue(request, new Pkcs10CertificationRequest(Convert.FromBase64String(System.IO.File.ReadAllText(File(id, ".csr")))));
                    Save(request);
                }
                return request.Disposition;
            }
        }

        internal void Revoke(string serialNumber, int reason, DateTime date)
        {
            lock (sync)
            {
                BigInteger serial;
                try
                {
                    serial = new BigInteger(serialNumber.Replace(" ", ""), 16);
                }
                catch (Exception)
                {
                    throw new ArgumentException("The serial number '" + serialNumber + "' is not valid.");
                }
                foreach (string file in Directory.GetFiles(folder, "*.txt").Where(f => Path.GetFileName(f) != "templates.txt"))
                {
                    Request request = Load(int.Parse(Path.GetFileNameWithoutExtension(file)));
                    if (request.Disposition == Issued && new BigInteger(request.Serial, 16).Equals(serial))
                    {
                        request.Disposition = Revoked;
                        request.Message = "Revoked";
                        Save(request);
                        System.IO.File.WriteAllLines(File(request.Id, ".revoked"), new[] { reason.ToString(), date.ToUniversalTime().ToString("o") });
                        return;
                    }
                }
                throw new ArgumentException("The CA did not issue a certificate with the serial number '" + serialNumber + "'.");
            }
        }

        /// <summary>The base64 PKCS#7 that holds the certificate (when given) and the CA certificate.</summary>
        internal string Chain(byte[] issued)
        {
            lock (sync)
            {
                LoadKey();
            }
            var certificates = new List<X509Certificate>();
            if (issued != null)
            {
                certificates.Add(new X509Certificate(issued));
            }
            certificates.Add(certificate);
            var generator = new CmsSignedDataGenerator();
            generator.AddCertificates(CollectionUtilities.CreateStore(certificates));
            return Convert.ToBase64String(generator.Generate(new CmsProcessableByteArray(new byte[0])).GetEncoded());
        }

        internal object GetProperty(int propertyId)
        {
            switch (propertyId)
            {
                case CR_PROP_TEMPLATES:
                    return string.Concat(Templates().Select(t => t[0] + "\n" + t[1] + "\n"));
                case CR_PROP_CASIGCERTCOUNT:
                    return 1;
                case CR_PROP_CASIGCERTCHAIN:
                    return Chain(null);
                default:
                    throw new COMException("The CA property " + propertyId + " is not supported.", unchecked((int)0x80070057));
            }
        }
    }
}
