/*
 * Holds the agent's process-wide static key material. It has an RSA key pair kept in a named CSP
 * key container and an AES key that arrives RSA-encrypted. Calls must run in order: LoadKeyPair
 * fills PublicKey and PrivateKey, DecryptEncryptionKeyWithPrivateKey stores the AES key in
 * EncryptionKey, and only then can DecryptData read credential passwords. The RSA helpers use
 * PKCS#1 v1.5 padding and ASCII text.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Security.Principal;
using System.Security.AccessControl;
using SollaTra.log;
namespace SollaTra.crypto
{
    public class AgentCrypto
    {
        public static string ContainerName = "CertManKeyContainer";
        public static int KeySize = 2048;
        public static RSAParameters PublicKey;
        public static RSAParameters PrivateKey;
        public static string EncryptionKey = null;
        private static bool Loaded = false;
        private static int LEN_IV = 16;
        /// <summary>
        /// Opens the named container, creating a 2048-bit key there if none exists, and exports
        /// both halves; on failure it logs the container name and throws, and Loaded stays false.
        /// </summary>
        public static void LoadKeyPair()
        {
            try
            {
                CspParameters cspParams = new CspParameters
                {
                    KeyContainerName = ContainerName
                };
                var rsa = new RSACryptoServiceProvider(KeySize, cspParams);
                PublicKey = rsa.ExportParameters(false);
                PrivateKey = rsa.ExportParameters(true);
                Loaded = true;
            }
            catch (Exception ex)
            {
                FileLogger.Write("Unable to load key pair from container: " + ContainerName + ". Possible permissions issue. Details: " + ex.Message);
                throw new Exception("Unable to load key pair. Possible permissions issue");
            }
        }
        /// <summary>
        /// Only these two getters check Loaded; the encrypt and decrypt helpers use whatever
        /// parameters are currently set.
        /// </summary>
        public static string GetPublicModulus()
        {
            if (!Loaded)
            {
                throw new Exception("Public key is not available. Key has not been loaded or failed to load");
            }
            return Convert.ToBase64String(PublicKey.Modulus);
        }
        public static string GetPublicExponent()
        {
            if (!Loaded)
            {
                throw new Exception("Public key is not available. Key has not been loaded or failed to load");
            }
            return Convert.ToBase64String(PublicKey.Exponent);
        }
        /// <summary>
        /// ASCII-encodes the text and RSA-encrypts it with the public key (false selects PKCS#1
        /// v1.5, not OAEP), returning base64; input longer than the key allows makes Encrypt throw.
        /// </summary>
        public static string EncryptDataWithPublicKey(string clearDataString)
        {
            string strResult;
            byte[] rgbOutput;
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                byte[] rgbInput = Encoding.ASCII.GetBytes(clearDataString);
                rsa.ImportParameters(PublicKey);
                rgbOutput = rsa.Encrypt(rgbInput, false);
            }
            strResult = Convert.ToBase64String(rgbOutput);
            return strResult;
        }
        public static string DecryptDataWithPrivateKey(string encryptedDataB64)
        {
            string strResult;
            byte[] rgbOutput;
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                byte[] rgbInput = Convert.FromBase64String(encryptedDataB64);
                rsa.ImportParameters(PrivateKey);
                rgbOutput = rsa.Decrypt(rgbInput, false);
            }
            strResult = Encoding.ASCII.GetString(rgbOutput);
            return strResult;
        }
        /// <summary>
        /// Stores the decrypted raw key bytes as base64 in the static EncryptionKey, which
        /// DecryptData decodes again; its length decides AES-128, 192 or 256.
        /// </summary>
        public static void DecryptEncryptionKeyWithPrivateKey(string encryptedData)
        {
            byte[] rgbOutput;
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                byte[] rgbInput = Convert.FromBase64String(encryptedData);
                rsa.ImportParameters(PrivateKey);
                rgbOutput = rsa.Decrypt(rgbInput, false);
            }
            EncryptionKey = Convert.ToBase64String(rgbOutput);
        }
        /// <summary>
        /// Input layout is a 16-byte IV followed by AES ciphertext in the AesManaged defaults (CBC,
        /// PKCS7); a 48-byte input gives 16 IV bytes and 32 ciphertext bytes, and the plaintext is
        /// read back as text by StreamReader.
        /// </summary>
        public static string DecryptData(string dataB64)
        {
            byte[] rgbInput = Convert.FromBase64String(dataB64);
            byte[] IV = ExtractIV(rgbInput);
            byte[] buffer = new byte[rgbInput.Length - LEN_IV];
            Array.Copy(rgbInput, LEN_IV, buffer, 0, buffer.Length);
            byte[] keyBytes = Convert.FromBase64String(EncryptionKey);
            SymmetricAlgorithm symmetricAlgorithm = new AesManaged();
            ICryptoTransform decryptor = symmetricAlgorithm.CreateDecryptor(keyBytes, IV);
            using (MemoryStream stream = new MemoryStream(buffer))
            {
                using (CryptoStream cryptoStream = new CryptoStream(stream, decryptor, CryptoStreamMode.Read))
                {
                    using (StreamReader reader = new StreamReader(cryptoStream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
        }
        /// <summary>
        /// Copies the first LEN_IV bytes; input shorter than 16 bytes throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static byte[] ExtractIV(byte[] originalData)
        {
            byte[] IV = new byte[LEN_IV];
            for (int i = 0; i < LEN_IV; i++)
            {
                IV[i] = originalData[i];
            }
            return IV;
        }
    }
}
