// Stand-in for AdysTech.CredentialManager's Credential, which no registry here serves: a generic
// credential of the Windows Credential Manager, kept across restarts as a file (see CredentialManager.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace AdysTech.CredentialManager
{
    public class Credential : ICredential
    {
        public CredentialType Type { get; set; } = CredentialType.Generic;
        public string TargetName { get; set; }
        public string Comment { get; set; }
        public DateTime LastWritten { get; set; }
        public string CredentialBlob { get; set; }
        public Persistance Persistance { get; set; } = Persistance.LocalMachine;
        public IDictionary<string, object> Attributes { get; set; }
        public string UserName { get; set; }
        private string domain;

        public Credential(NetworkCredential credential)
        {
            UserName = credential.UserName;
            CredentialBlob = credential.Password;
            domain = credential.Domain;
        }

        internal Credential(NativeCode.NativeCredential credential)
        {
            Type = (CredentialType)credential.Type;
            TargetName = credential.TargetName;
            Comment = credential.Comment;
            CredentialBlob = credential.CredentialBlob;
            Persistance = (Persistance)credential.Persist;
            UserName = credential.UserName;
        }

        public NetworkCredential ToNetworkCredential()
        {
            return new NetworkCredential(UserName, CredentialBlob, domain);
        }

        /// <summary>Writes the target's file: user name, domain and password, one a line.</summary>
        public bool SaveCredential()
        {
            File.WriteAllLines(CredentialManager.FileOf(TargetName), new[] { UserName ?? "", domain ?? "", CredentialBlob ?? "" });
            LastWritten = DateTime.UtcNow;
            return true;
        }
    }
}
