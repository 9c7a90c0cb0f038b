/*
 * Switches the current thread to another Windows account through LogonUser and DuplicateToken,
 * then switches it back. _wic holds the context captured before the switch, and UndoImpersonation
 * or Dispose restores it. Each Impersonate call first undoes any earlier one, so one instance
 * holds at most one active impersonation.
 */
using System;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ComponentModel;
namespace SollaTra.Credentials
{
    public class Impersonator : IDisposable
    {
        private WindowsImpersonationContext _wic;
        public Impersonator(String userName, String domainName, String password, LogonType logonType, LogonProvider logonProvider)
        {
            Impersonate(userName, domainName, password, logonType, logonProvider);
        }
        public Impersonator(String userName, String domainName, String password)
        {
            // The three-argument forms default to an interactive logon, while Adcs passes a
            // service logon explicitly.
            Impersonate(userName, domainName, password, LogonType.LOGON32_LOGON_INTERACTIVE, LogonProvider.LOGON32_PROVIDER_DEFAULT);
        }
        public Impersonator() { }
        public void Dispose()
        {
            UndoImpersonation();
        }
        public void Impersonate(string userName, string domainName, string password)
        {
            Impersonate(userName, domainName, password, LogonType.LOGON32_LOGON_INTERACTIVE, LogonProvider.LOGON32_PROVIDER_DEFAULT);
        }
        /// <summary>
        /// Throws Win32Exception with the last Win32 error if either the logon or the token
        /// duplication fails; both native handles are closed in finally on every path.
        /// </summary>
        public void Impersonate(string userName, string domainName, string password, LogonType logonType, LogonProvider logonProvider)
        {
            UndoImpersonation();
            IntPtr logonToken = IntPtr.Zero;
            IntPtr logonTokenDuplicate = IntPtr.Zero;
            try
            {
                // Impersonate(IntPtr.Zero) reverts the thread to the process identity before the
                // logon; undoing _wic later returns to the identity that was active before this
                // call.
                _wic = WindowsIdentity.Impersonate(IntPtr.Zero);
                // LogonUser and DuplicateToken report success with a nonzero return value, as
                // Win32 BOOL functions do.
                if (Win32NativeMethods.LogonUser(userName, domainName, password, (int)logonType, (int)logonProvider, ref logonToken) != 0)
                {
                    int retVal = Win32NativeMethods.DuplicateToken(logonToken, (int)ImpersonationLevel.SecurityImpersonation, ref logonTokenDuplicate);
                    if (retVal != 0)
                    {
                        WindowsIdentity windowsIdentity = new WindowsIdentity(logonTokenDuplicate);
                        windowsIdentity.Impersonate();
                    }
                    else
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                }
                else
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                if (logonToken != IntPtr.Zero)
                {
                    Win32NativeMethods.CloseHandle(logonToken);
                }
                if (logonTokenDuplicate != IntPtr.Zero)
                {
                    Win32NativeMethods.CloseHandle(logonTokenDuplicate);
                }
            }
        }
        /// <summary>
        /// Safe to call repeatedly: after the first Undo, _wic is null and further calls do
        /// nothing.
        /// </summary>
        public void UndoImpersonation()
        {
            if (_wic != null)
            {
                _wic.Undo();
            }
            _wic = null;
        }
    }
}
