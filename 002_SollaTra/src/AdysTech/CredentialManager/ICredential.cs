/*
 * Defines a stored-credential contract (kind, target name, comment, last write time, secret blob
 * as a string, persistence scope, attributes and user name), plus conversion to a
 * NetworkCredential and saving.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace AdysTech.CredentialManager
{
    public enum CredentialType
    {
        /// <summary>
        /// Enum values start at 1, so a default (zero) CredentialType matches no named member.
        /// </summary>
        Generic = 1,
        Windows = 2,
        Certificate = 3
    }

    public interface ICredential
    {
        CredentialType Type { get; set; }

        string TargetName { get; set; }

        string Comment { get; set; }

        DateTime LastWritten { get; set; }

        string CredentialBlob { get; set; }

        Persistance Persistance { get; set; }

        IDictionary<string, object> Attributes { get; set; }

        string UserName { get; set; }

        NetworkCredential ToNetworkCredential();

        bool SaveCredential();
    }

    /// <summary>
    /// Persistence scopes are also numbered from 1, so zero names no member.
    /// </summary>
    public enum Persistance
    {
        Session = 1,
        LocalMachine = 2,
        Enterprise = 3
    }
}
