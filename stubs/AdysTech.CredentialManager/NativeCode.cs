// Stand-in for AdysTech.CredentialManager's NativeCode: the CREDENTIAL structure of the Windows
// credential API, and CredFree, which here frees a block from the process heap.
using System;
using System.Runtime.InteropServices;

namespace AdysTech.CredentialManager
{
    internal static class NativeCode
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct NativeCredential
        {
            public UInt32 Type;
            public string TargetName;
            public string Comment;
            public string CredentialBlob;
            public UInt32 Persist;
            public string UserName;
        }

        internal static void CredFree(IntPtr buffer)
        {
            Marshal.FreeHGlobal(buffer);
        }
    }
}
