/*
 * Reads and writes a named LSA private data secret on the local machine through P/Invoke calls
 * into advapi32. PrivateDataName selects the secret; reading PrivateDataValue calls GetSecretPwd
 * and assigning it calls SetSecretPwd. Each call opens its own policy handle with full access,
 * performs one retrieve or store, and closes the handle in a finally block. A failed native call
 * raises a Win32Exception.
 */
using System;
using System.Runtime.InteropServices;

namespace Telreria
{
    public class PrivateDataHelper
    {
        public string PrivateDataName { get; set; }

        /// <summary>
        /// Any failure while reading, such as a missing secret or insufficient rights to open the
        /// policy, yields null instead of an exception; assignment failures still throw.
        /// </summary>
        public string? PrivateDataValue
        {
            get
            {
                try
                {
                    return GetSecretPwd();
                }
                catch (Exception ex)
                {
                    return null;
                }
            }
            set { SetSecretPwd(value); }
        }

        /// <summary>
        /// Mirrors the native counted Unicode string: Length and MaximumLength are byte counts and
        /// Buffer need not end in a null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct LSA_UNICODE_STRING
        {
            public UInt16 Length;
            public UInt16 MaximumLength;
            public IntPtr Buffer;
        }

        /// <summary>
        /// Passed to LsaOpenPolicy zeroed except for Length, which is set to the structure size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct LSA_OBJECT_ATTRIBUTES
        {
            public int Length;
            public IntPtr RootDirectory;
            public IntPtr ObjectName;
            public uint Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }
        const Int32 POLICY_ALL_ACCESS = 0x000F0FFF;

        /// <summary>
        /// LSA functions return NTSTATUS codes, where zero means success.
        /// </summary>
        private const uint STATUS_SUCCESS = 0;

        [DllImport("advapi32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint LsaOpenPolicy(
            ref LSA_UNICODE_STRING SystemName,
            ref LSA_OBJECT_ATTRIBUTES ObjectAttributes,
            Int32 DesiredAccess,
            out IntPtr PolicyHandle
        );

        [DllImport("advapi32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint LsaClose(IntPtr PolicyHandle);

        [DllImport("advapi32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint LsaRetrievePrivateData(
            IntPtr PolicyHandle,
            ref LSA_UNICODE_STRING KeyName,
            out IntPtr PrivateData
        );

        [DllImport("advapi32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint LsaStorePrivateData(
            IntPtr policyHandle,
            ref LSA_UNICODE_STRING KeyName,
            ref LSA_UNICODE_STRING PrivateData
        );

        [DllImport("advapi32", SetLastError = true)]
        private static extern uint LsaFreeMemory(IntPtr Buffer);

        private string GetSecretPwd()
        {
            var policyHandle = IntPtr.Zero;
            var ObjectAttributes = new LSA_OBJECT_ATTRIBUTES();
            ObjectAttributes.Length = Marshal.SizeOf(typeof(LSA_OBJECT_ATTRIBUTES));
            // An empty system name makes LsaOpenPolicy target the local computer.
            var localSystem = new LSA_UNICODE_STRING();

            if (LsaOpenPolicy(ref localSystem, ref ObjectAttributes, POLICY_ALL_ACCESS, out policyHandle) != STATUS_SUCCESS)
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            string ret = "";
            try
            {
                LSA_UNICODE_STRING key = new LSA_UNICODE_STRING();

                key.Buffer = Marshal.StringToHGlobalUni(PrivateDataName);
                // Length counts the name's bytes without a terminator; MaximumLength adds room for
                // one more character.
                key.Length = (ushort)(Marshal.SizeOf(typeof(char)) * PrivateDataName.Length * 2);
                key.MaximumLength = (ushort)(Marshal.SizeOf(typeof(char)) * (PrivateDataName.Length + 1) * 2);

                var strPtr = IntPtr.Zero;

                if (LsaRetrievePrivateData(policyHandle, ref key, out strPtr) != STATUS_SUCCESS)
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                // LSA allocates the returned structure; its Length is in bytes, so halving it
                // gives the character count for PtrToStringUni.
                var privData = (LSA_UNICODE_STRING)Marshal.PtrToStructure(strPtr, typeof(LSA_UNICODE_STRING));

                ret = Marshal.PtrToStringUni(privData.Buffer, privData.Length / 2);
            }
            finally
            {
                LsaClose(policyHandle);
            }
            return ret;
        }

        /// <summary>
        /// Stores secretPwd under PrivateDataName, replacing any existing value, and returns the
        /// same string.
        /// </summary>
        private string SetSecretPwd(string secretPwd)
        {
            var policyHandle = IntPtr.Zero;
            var ObjectAttributes = new LSA_OBJECT_ATTRIBUTES();
            ObjectAttributes.Length = Marshal.SizeOf(typeof(LSA_OBJECT_ATTRIBUTES));
            var localSystem = new LSA_UNICODE_STRING();

            if (LsaOpenPolicy(ref localSystem, ref ObjectAttributes, POLICY_ALL_ACCESS, out policyHandle) != STATUS_SUCCESS)
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());

            try
            {
                LSA_UNICODE_STRING key = new LSA_UNICODE_STRING();
                key.Buffer = Marshal.StringToHGlobalUni(PrivateDataName);
                key.Length = (ushort)(Marshal.SizeOf(typeof(char)) * PrivateDataName.Length * 2);
                key.MaximumLength = (ushort)(Marshal.SizeOf(typeof(char)) * (PrivateDataName.Length + 1) * 2);

                var privData = new LSA_UNICODE_STRING();
                privData.Buffer = Marshal.StringToHGlobalUni(secretPwd);
                privData.Length = (ushort)(Marshal.SizeOf(typeof(char)) * secretPwd.Length * 2);
                privData.MaximumLength = (ushort)(Marshal.SizeOf(typeof(char)) * (secretPwd.Length + 1) * 2);

                if (LsaStorePrivateData(policyHandle, ref key, ref privData) != STATUS_SUCCESS)
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
            finally
            {
                LsaClose(policyHandle);
            }
            return secretPwd;
        }

    }
}
