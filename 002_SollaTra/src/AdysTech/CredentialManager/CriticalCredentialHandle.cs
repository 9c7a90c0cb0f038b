/*
 * Owns a native pointer to credential memory and copies what it points at into managed Credential
 * objects. GetCredential reads a single structure at the pointer, while EnumerateCredentials
 * treats the pointer as an array of pointers. When the handle is released, the memory is freed
 * through NativeCode.CredFree, so reads must happen first.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.Win32.SafeHandles;

namespace AdysTech.CredentialManager
{
    sealed class CriticalCredentialHandle : CriticalHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Takes ownership of the pointer. A value of zero or -1 marks the handle invalid, and both
        /// readers then throw.
        /// </summary>
        internal CriticalCredentialHandle(IntPtr preexistingHandle)
        {
            SetHandle(preexistingHandle);
        }

        internal Credential GetCredential()
        {
            if (!IsInvalid)
            {
                // Get the Credential from the mem location
                NativeCode.NativeCredential ncred = (NativeCode.NativeCredential)Marshal.PtrToStructure(handle, typeof(NativeCode.NativeCredential));

                // Create a managed Credential type and fill it with data from the native counterpart.
                Credential cred = new Credential(ncred);
                return cred;
            }
            else
            {
                throw new InvalidOperationException("Invalid CriticalHandle!");
            }
        }
        /// <summary>
        /// The handle points to a packed array of pointers, one per native structure. With size 3
        /// in a 64-bit process, the entries are read at byte offsets 0, 8 and 16. size must not
        /// exceed the number of entries in the array.
        /// </summary>
        internal Credential[] EnumerateCredentials(UInt32 size)
        {
            if (!IsInvalid)
            {
                IntPtr tempHandle;
                Credential[] result = new Credential[size];
                for (int i = 0; i < size; i++)
                {
                    tempHandle = Marshal.ReadIntPtr(handle, i * IntPtr.Size);
                    NativeCode.NativeCredential ncred = (NativeCode.NativeCredential)Marshal.PtrToStructure(tempHandle, typeof(NativeCode.NativeCredential));

                    result[i] = new Credential(ncred);
                }
                return result;
            }
            else
            {
                throw new InvalidOperationException("Invalid CriticalHandle!");
            }
        }


        /// <summary>
        /// Frees the whole native block once and marks the handle invalid. Returns false if the
        /// handle was already invalid.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            if (!IsInvalid)
            {
                NativeCode.CredFree(handle);
                SetHandleAsInvalid();
                return true;
            }

            return false;
        }

    }
}
