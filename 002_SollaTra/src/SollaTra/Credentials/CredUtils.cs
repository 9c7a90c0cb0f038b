using System;
using System.Runtime;
using System.Security.Principal;
using System.Security.Cryptography;
using SollaTra.log;
namespace SollaTra.Credentials
{
    public class CredUtils
    {
        /// <summary>
        /// With no credential or an empty username, it logs the fact and returns ca unchanged, so
        /// later calls run as the current identity; otherwise it calls setUserDetails and returns
        /// the same instance.
        /// </summary>
        public static SollaTra.CAs.Adcs SetCreds(SollaTra.CAs.Adcs ca, SollaTra.model.CaCredential cred)
        {
            if (cred != null && cred.username != null && cred.username.Length > 0)
            {
                FileLogger.Write("Credentials passed in. Parsing...");
                string username = "";
                string domain = "";
                string password = "";
                int atIndex = cred.username.LastIndexOf('@');
                try
                {
                    if (atIndex == -1)
                    {
                        int lastBackSlashIndex = cred.username.LastIndexOf('\\');
                        if (lastBackSlashIndex == -1)
                        {
                            throw new Exception("A credential was provided but the format was not correct. It must be either domain\\username or username@domain");
                        }
                        username = cred.username.Substring(lastBackSlashIndex + 1);
                        domain = cred.username.Substring(0, lastBackSlashIndex);
                        FileLogger.Write("Using credential: " + domain + "\\" + username);
                        // The password is never parsed; it must be the IV-prefixed base64
                        // ciphertext that AgentCrypto.DecryptData expects.
                        password = crypto.AgentCrypto.DecryptData(cred.password);
                        FileLogger.Write("Decrypted credential OK");
                    }
                    else
                    {
                        domain = cred.username.Substring(atIndex + 1);
                        username = cred.username.Substring(0, atIndex);
                        FileLogger.Write("Using credential: " + username + "@" + domain);
                        password = crypto.AgentCrypto.DecryptData(cred.password);
                        FileLogger.Write("Decrypted credential OK");
                    }

                }
                catch (Exception ex)
                {
                    FileLogger.Write("Either failed to parse the credential format (username@domain or domain\\username) or failed to decrypt the password. Exception: " + ex.Message);
                    throw new Exception("There was a problem with the credential provided. Check the credential is in the correct format and that the correct agent has been set for the Certificate Issuer. (" + ex.Message + ")");
                }
                ca.setUserDetails(username, domain, password);

            }
            else
            {
                FileLogger.Write("Credentials were not passed in. Using the current logged in credentials...");
            }
            return ca;
        }
        /// <summary>
        /// Same split as SetCreds but returns only the user part; cred and cred.username must be
        /// non-null or a NullReferenceException is thrown.
        /// </summary>
        public static string GetUsername(SollaTra.model.CaCredential cred)
        {
            int atIndex = cred.username.LastIndexOf('@');
            if (atIndex == -1)
            {
                int lastBackSlashIndex = cred.username.LastIndexOf('\\');
                if (lastBackSlashIndex == -1)
                {
                    throw new Exception("A credential was provided but the format was not correct. It must be either domain\\username or username@domain");
                }
                return cred.username.Substring(lastBackSlashIndex + 1);
            }
            else
            {
                return cred.username.Substring(0, atIndex);
            }
        }
        public static string GetDomain(SollaTra.model.CaCredential cred)
        {
            int atIndex = cred.username.LastIndexOf('@');
            if (atIndex == -1)
            {
                int lastBackSlashIndex = cred.username.LastIndexOf('\\');
                if (lastBackSlashIndex == -1)
                {
                    throw new Exception("A credential was provided but the format was not correct. It must be either domain\\username or username@domain");
                }
                return cred.username.Substring(0, lastBackSlashIndex);
            }
            else
            {
                return cred.username.Substring(atIndex + 1);
            }
        }
    }
}
