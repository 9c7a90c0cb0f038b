/*
 * Extension method that wraps a NetworkCredential in a Credential and returns it as ICredential,
 * passing null through unchanged.
 */
using System.Net;
using System.Security;

namespace AdysTech.CredentialManager
{
    public static class CredentialExtensions
    {
        public static ICredential ToICredential(this NetworkCredential cred)
        {
            if (cred == null) return null;
            var converted = new Credential(cred);
            return converted;
        }

    }
}
