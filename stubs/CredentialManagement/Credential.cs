// Stand-in for the CredentialManagement package: the Windows Credential Manager's generic
// credentials, kept as one file per target under a folder (CREDENTIAL_STORE, else
// LocalApplicationData/CredentialStore), so that a password saved at one start is read at the next.
using System;
using System.IO;

namespace CredentialManagement
{
    public enum CredentialType
    {
        Generic = 1
    }

    public enum PersistanceType
    {
        LocalComputer = 2
    }

    public class Credential : IDisposable
    {
        public string Target { get; set; }
        public string Password { get; set; }
        public CredentialType Type { get; set; }
        public PersistanceType PersistanceType { get; set; }

        private string FileName
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("CREDENTIAL_STORE");
                if (string.IsNullOrEmpty(folder))
                {
                    folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CredentialStore");
                }
                Directory.CreateDirectory(folder);
                return Path.Combine(folder, Uri.EscapeDataString(Target));
            }
        }

        public bool Load()
        {
            if (!File.Exists(FileName))
            {
                return false;
            }
            Password = File.ReadAllText(FileName);
            return true;
        }

        public bool Save()
        {
            File.WriteAllText(FileName, Password ?? "");
            return true;
        }

        public bool Delete()
        {
            if (!File.Exists(FileName))
            {
                return false;
            }
            File.Delete(FileName);
            return true;
        }

        public void Dispose()
        {
        }
    }
}
