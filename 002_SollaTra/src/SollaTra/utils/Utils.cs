/*
 * Stateless helpers for certificate data. They scan bytes to classify file contents, check for
 * base64 and PKCS#7, convert between bytes and hex strings, strip PEM armour from CSRs and
 * certificates, compare certificates, and load one from a file. The two byte scans share
 * getSearchLen, which limits large inputs to their leading bytes.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using CERTCLILib; // Certificate Server interfaces

namespace SollaTra.utils
{
    public class Utils
    {
        /// <summary>
        /// A byte passes if it lies in 0x30–0x39 or equals one of the listed values, and the first
        /// byte that does neither returns false. Only the first getSearchLen bytes are examined, so
        /// an empty array returns true.
        /// </summary>
        public static bool DataIsASCIIHex(byte[] fileData)
        {
            int SearchLen = getSearchLen(fileData.Length);

            for (int n = 0; n < SearchLen; n++)
            {
                if (fileData[n] < 0x30 || fileData[n] > 0x39)
                {
                    if (fileData[n] != 0x41
                        && fileData[n] != 0x42
                        && fileData[n] != 0x43
                        && fileData[n] != 0x44
                        && fileData[n] != 0x45
                        && fileData[n] != 0x46
                        && fileData[n] != 0x61
                        && fileData[n] != 0x62
                        && fileData[n] != 0x63
                        && fileData[n] != 0x64
                        && fileData[n] != 0x65
                        && fileData[n] != 0x66
                        && fileData[n] != 0x0D
                        && fileData[n] != 0x0A
                        && fileData[n] != 0x20
                        && fileData[n] != 0x09)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Same scan as DataIsASCIIHex, but the allowed range is 0x20–0x7E plus four listed values.
        /// </summary>
        public static bool DataIsText(byte[] fileData)
        {
            // If there are any characters which are outside of this ASCII range, the file is deemed to not be clean base64
            int SearchLen = getSearchLen(fileData.Length);

            for (int n = 0; n < SearchLen; n++)
            {
                if (fileData[n] < 0x20 || fileData[n] > 0x7E)
                {
                    if (fileData[n] != 0x0D
                        && fileData[n] != 0x0A
                        && fileData[n] != 0x20
                        && fileData[n] != 0x09)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        public static byte[] ReadFileToByteArray(string filename)
        {
            byte[] buffer = null;
            using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                using (BinaryReader reader = new BinaryReader(fs))
                {
                    buffer = reader.ReadBytes((int)fs.Length);
                    fs.Flush();
                    reader.Close();
                    fs.Close();
                }
            }
            return buffer;
        }

        /// <summary>
        /// Worked example: 5000 bytes gives 5000 / (5000 / 512) = 5000 / 9 = 555. With integer
        /// division, any input above 1024 bytes yields a length between 512 and 767, while 1024
        /// bytes or fewer are scanned whole.
        /// </summary>
        private static int getSearchLen(int dataLen)
        {
            // If the file is very large, we don't need to search it all, just check the start of it
            int SearchLen = dataLen;
            if (dataLen > 1024)
            {
                SearchLen = dataLen / (SearchLen / 512);
            }
            return SearchLen;
        }

        /// <summary>
        /// Decodes the bytes as ASCII and lets Convert.FromBase64String decide. Any exception means
        /// false, and the decoded result is discarded.
        /// </summary>
        public static bool DataIsBase64(byte[] fileData)
        {
            try
            {
                Convert.FromBase64String(System.Text.Encoding.ASCII.GetString(fileData));
            }

            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes two uppercase digits per byte, so {0x0A, 0xFF} becomes "0AFF".
        /// </summary>
        public static String ConvertByteArrayToHexString(Byte[] data)
        {
            String strHex = "";
            foreach (byte b in data)
            {
                strHex += System.String.Format("{0:X2}", b);
            }

            return strHex;
        }

        /// <summary>
        /// Writes lowercase digits, unlike ConvertByteArrayToHexString: {0x0A, 0xFF} gives "0aff".
        /// </summary>
        public static string ByteArrayToASCIIString(byte[] ba)
        {
            System.Text.StringBuilder hex = new System.Text.StringBuilder(ba.Length * 2);

            foreach (byte b in ba)
            {
                hex.AppendFormat("{0:x2}", b);
            }

            return hex.ToString();
        }

        /// <summary>
        /// Accepts either case, so "0aff" and "0AFF" both give {0x0A, 0xFF}. It expects an even
        /// number of digits; with an odd count the last Substring call throws. This is the only
        /// instance member of the class.
        /// </summary>
        public byte[] asciiStringToByteArray(String hex)
        {
            int NumberChars = hex.Length;
            byte[] bytes = new byte[NumberChars / 2];

            for (int i = 0; i < NumberChars; i += 2)
            {
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            }
            return bytes;  
        }

        /// <summary>
        /// Strips both the plain and NEW forms of the CSR armour lines plus every CR and LF,
        /// leaving the bare base64 body.
        /// </summary>
        public static String CleanCsr(String csr)
        {
            return csr.Replace("-----BEGIN CERTIFICATE REQUEST-----", "").
                Replace("-----BEGIN NEW CERTIFICATE REQUEST-----", "").
                Replace("-----END CERTIFICATE REQUEST-----", "").
                Replace("-----END NEW CERTIFICATE REQUEST-----", "").
                Replace("\r", "").Replace("\n", "");
        }

        public static String RemovePemCertHeaders(String b64CertData)
        {
            return b64CertData.Replace("-----BEGIN CERTIFICATE-----", "").
                Replace("-----END CERTIFICATE-----", "").
                Replace("\r", "").Replace("\n", "");
        }

        /// <summary>
        /// Rewrites NEW-style CSR armour to the plain form and leaves the dashes and line breaks in
        /// place.
        /// </summary>
        public static String RemoveNewFromCSRHeaderFooter(String csr)
        {
            return csr.Replace("BEGIN NEW CERTIFICATE REQUEST", "BEGIN CERTIFICATE REQUEST").
                Replace("END NEW CERTIFICATE REQUEST", "END CERTIFICATE REQUEST");
        }

        /// <summary>
        /// Two certificates count as equal when both the serial number strings and the issuer names
        /// compare equal. No other field is compared.
        /// </summary>
        public static bool CertsAreEqual(X509Certificate2 c1, X509Certificate2 c2)
        {
            if (c1.SerialNumber.CompareTo(c2.SerialNumber) == 0 &&
                c1.IssuerName.Name.CompareTo(c2.IssuerName.Name) == 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Expects bare base64 with no PEM armour; DataIsPkcs7 strips headers first, but this
        /// method does not. Decode only parses the CMS structure, and no signature is checked here.
        /// </summary>
        public static System.Collections.ArrayList GetCertsFromP7(string b64Signature)
        {
            byte[] signedData = System.Convert.FromBase64String(b64Signature);
            SignedCms signedCms = new SignedCms();
            signedCms.Decode(signedData);

            System.Collections.ArrayList certs = new System.Collections.ArrayList();

            X509Certificate2Enumerator enumerator = signedCms.Certificates.GetEnumerator();
            while (enumerator.MoveNext())
            {
                X509Certificate2 certificate = enumerator.Current;
                certs.Add(certificate);
            }

            return certs;
        }

        /// <summary>
        /// True when the input, after RemovePemCertHeaders, decodes from base64 and parses as CMS
        /// signed data. Any failure returns false.
        /// </summary>
        public static bool DataIsPkcs7(string b64Data)
        {
            try
            {
                byte[] signedData = System.Convert.FromBase64String(Utils.RemovePemCertHeaders(b64Data));
                SignedCms signedCms = new SignedCms();
                signedCms.Decode(signedData);
                return true;
            }

            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Checks run in order: missing name, then missing file, then parsing. A parse failure is
        /// rethrown with a generic message that leaves out the inner exception.
        /// </summary>
        public static X509Certificate2 LoadCertFromFile(string filename)
        {
            if (filename == null || filename.Length == 0)
            {
                throw new Exception("No filename was specified to load the certificate from");
            }

            if (!File.Exists(filename))
            {
                throw new Exception("The filename provided to load the certificate from does not exist or cannot be accessed. Filename: " + filename);
            }

            try
            {
                return new X509Certificate2(File.ReadAllBytes(filename));
            }

            catch (Exception e)
            {
                throw new Exception("A certificate could not be loaded from " + filename + ". The file may not contain a valid certificate");
            }
        }
    }
}
