/*
 * Keeps the master password as a generic Windows Credential Manager entry under one fixed target
 * name, using the CredentialManagement library. Any failure is rethrown as a plain Exception that
 * keeps only the inner message, with guidance text added in front.
 */
using System;

namespace certman_service
{
    public class CmCredentialStore
    {
        public static string CRED_NAME = "CertmanMasterPassword";

        /// <summary>
        /// Loads the credential stored under CRED_NAME and returns its password; the caller,
        /// manageMasterPassword, treats a null or empty result as unset.
        /// </summary>
        public static String GetMasterPassword()
        {
            try 
            { 
                using (var cred = new CredentialManagement.Credential())
                {
                    cred.Target = CRED_NAME;
                    cred.Load();
                    return cred.Password;
                }
            }
            catch (Exception e) 
            { 
                throw new Exception("There was an error retrieving the master password. If this has not been set use the set master password script or pass the master password to the service as a parameter. The service will then securely store this password for future use. Details: " + e.Message);
            }
        }

        public static void SetMasterPassword(String password)
        {
            try
            {
                using (var cred = new CredentialManagement.Credential())
                {
                    cred.Password = password;
                    cred.Target = CRED_NAME;
                    cred.Type = CredentialManagement.CredentialType.Generic;
                    // LocalComputer persistence keeps the entry for this machine's account across
                    // logon sessions, so later service starts can read it without arguments.
                    cred.PersistanceType = CredentialManagement.PersistanceType.LocalComputer;
                    cred.Save();
                }
            }
            catch (Exception e)
            { 
                throw new Exception("There was an error storing the master password. " + e.Message);
            }
        }


        /// <summary>
        /// Deletes whatever target it is given, not just CRED_NAME, and returns the library's
        /// Delete result.
        /// </summary>
        public static bool RemoveCredentials(String target)
        {
            var c = new CredentialManagement.Credential
            {
                Target = target
            };

            return c.Delete();
        }
    }
}
