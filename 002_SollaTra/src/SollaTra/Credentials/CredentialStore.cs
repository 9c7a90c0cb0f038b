/*
 * Saves, removes and reads generic-type entries in the Windows Credential Manager through the
 * AdysTech library, keyed by credential name; each getter fetches the entry again and returns one
 * field.
 */
using System.Net;
using AdysTech.CredentialManager;
using System;
using SollaTra.log;
namespace SollaTra.Credentials
{
    public class CredentialStore
    {
        public static void AddCredential(string credentialName, string username, string password, string domain)
        {
            CredentialManager.SaveCredentials(credentialName, new NetworkCredential(username, password, domain), CredentialType.Generic);
        }
        public static void DeleteCredential(string credentialName)
        {
            CredentialManager.RemoveCredentials(credentialName, CredentialType.Generic);
        }
        public static bool HaveCredential(string credentialName)
        {
            // Null or empty names return false without touching the store.
            if(credentialName == null || credentialName.Length == 0)
            {
                return false;
            }
            try
            {
                return CredentialManager.GetCredentials(credentialName, CredentialType.Generic) != null;
            }
            catch (Exception)
            {
                // Any lookup failure also counts as absent, so this check does not throw.
                return false;
            }
        }
        public static string GetUsername(string credentialName)
        {
            // There is no null check here, so call HaveCredential first; if the lookup returns
            // null, reading UserName throws.
            var cred = CredentialManager.GetCredentials(credentialName, CredentialType.Generic);
            return cred.UserName;
        }
        public static string GetPassword(string credentialName)
        {
            var cred = CredentialManager.GetCredentials(credentialName, CredentialType.Generic);
            return cred.Password;
        }
        public static string GetDomain(string credentialName)
        {
            var cred = CredentialManager.GetCredentials(credentialName, CredentialType.Generic);
            return cred.Domain;
        }
    }
}
