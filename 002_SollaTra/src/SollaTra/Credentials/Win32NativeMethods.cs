/*
 * Declares P/Invoke entry points in advapi32 and kernel32 for logging a user on to obtain a token,
 * duplicating a token at an impersonation level, reverting impersonation and closing handles.
 */
using System.Runtime.InteropServices;
namespace SollaTra.Credentials
{
    internal class Win32NativeMethods
    {
        /// <summary>
        /// SetLastError keeps the Win32 error code readable through Marshal.GetLastWin32Error when
        /// the call returns zero.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "LogonUser", SetLastError = true)]
        public static extern int LogonUser(
            string lpszUserName,
            string lpszDomain,
            string lpszPassword,
            int dwLogonType,
            int dwLogonProvider,
            ref System.IntPtr phToken);
        [DllImport("advapi32.dll", EntryPoint = "DuplicateToken", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int DuplicateToken(
            System.IntPtr hToken,
            int impersonationLevel,
            ref System.IntPtr hNewToken);
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool RevertToSelf();
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern bool CloseHandle(System.IntPtr handle);
    }

}
