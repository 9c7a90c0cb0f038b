// Stand-in for AdysTech.CredentialManager's CredentialManager, which no registry here serves:
// generic credentials kept one file a target under the folder CREDENTIAL_STORE (else
// LocalApplicationData/CredentialStore), as the CredentialManagement stand-in keeps them.
using System;
using System.IO;
using System.Net;

namespace AdysTech.CredentialManager
{
    public static class CredentialManager
    {
        internal static string FileOf(string target)
        {
            string folder = Environment.GetEnvironmentVariable("CREDENTIAL_STORE");
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CredentialStore");
            }
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, Uri.EscapeDataString(target));
        }

        public static ICredential SaveCredentials(string target, NetworkCredential credential, CredentialType type = CredentialType.Generic)
        {
            var saved = new Credential(credential) { TargetName = target, Type = type };
            saved.SaveCredential();
            return saved;
        }

        /// <summary>Null when nothing is stored under the target.</summary>
        public static NetworkCredential GetCredentials(string target, CredentialType type = CredentialType.Generic)
        {
            // The type argument is ignored in this stub, so one target has one file whatever its
            // type, unlike the Windows Credential Manager, which keys each credential by target
            // and type.
            string file = FileOf(target);
            if (!File.Exists(file))
            {
                return null;
            }
            string[] lines = File.ReadAllLines(file);
            return new NetworkCredential(lines[0], lines[2], lines[1]);
        }

        public static bool RemoveCredentials(string target, CredentialType type = CredentialType.Generic)
        {
            string file = FileOf(target);
            if (!File.Exists(file))
            {
                return false;
            }
            File.Delete(file);
            return true;
        }
    }
}
