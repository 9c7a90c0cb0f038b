using System;
using System.IO;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace Security.Tests
{
    /// <summary>
    /// One stand-in CA for the whole run, in a folder of its own under CERTSRV_HOME, with a template
    /// that issues at once and one that needs approval; and CSRs made as a client makes them.
    /// </summary>
    internal static class TestCa
    {
        public const string Name = "Test CA";
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "certsrv-" + Guid.NewGuid().ToString("N"));
        public static readonly string Folder = Path.Combine(Home, Name);
        public static string Config { get { return Environment.MachineName + "\\" + Name; } }
        private static readonly AsymmetricCipherKeyPair keys;

        static TestCa()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, "templates.txt"), "WebServer 1.3.6.1.4.1.311.21.8.1.1\nManual 1.3.6.1.4.1.311.21.8.1.2 approval\n");
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
            keys = generator.GenerateKeyPair();
        }

        public static void Use()
        {
            Environment.SetEnvironmentVariable("CERTSRV_HOME", Home);
        }

        public static string Csr(string commonName)
        {
            var request = new Pkcs10CertificationRequest("SHA256WITHRSA", new X509Name("CN=" + commonName), keys.Public, null, keys.Private);
            return "-----BEGIN NEW CERTIFICATE REQUEST-----\r\n" + Convert.ToBase64String(request.GetEncoded(), Base64FormattingOptions.InsertLineBreaks) + "\r\n-----END NEW CERTIFICATE REQUEST-----";
        }

        /// <summary>The password as the API service stores it: base64 of the IV, then the AES ciphertext.</summary>
        public static string Encrypt(string text, string base64Key)
        {
            using (var aes = new AesManaged())
            {
                aes.Key = Convert.FromBase64String(base64Key);
                aes.GenerateIV();
                byte[] plain = System.Text.Encoding.UTF8.GetBytes(text);
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                byte[] all = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(all, 0);
                cipher.CopyTo(all, aes.IV.Length);
                return Convert.ToBase64String(all);
            }
        }
    }
}
