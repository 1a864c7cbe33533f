/*
 * Reads the local machine's server information through netapi32's NetServerGetInfo. It picks the
 * information level from the struct type's name and copies the returned buffer into that struct
 * before freeing it.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace DomainService
{
    static class NetServerGetInfoPinvoke
    {
        /// <summary>
        /// Type can carry other bits as well, so test each of these with a bitwise AND.
        /// </summary>
        [Flags]
        public enum ServerType : uint
        {
            SV_TYPE_DOMAIN_CTRL = 0x8,
            SV_TYPE_DOMAIN_BAKCTRL = 0x10
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SERVER_INFO_101
        {
            public int PlatformId;
            [MarshalAs(UnmanagedType.LPWStr)] public string Name;
            public int VersionMajor;
            public int VersionMinor;
            public ServerType Type;
            [MarshalAs(UnmanagedType.LPWStr)] public string Comment;
        }

        [DllImport("netapi32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int NetServerGetInfo(string serverName, int level, out IntPtr bufPtr);

        [DllImport("netapi32", SetLastError = true)]
        private static extern int NetApiBufferFree(IntPtr buffer);

        /// <summary>
        /// NetServerGetInfo for the local machine at the struct's level (SERVER_INFO_101: 101).
        /// </summary>
        public static T NetServerGetInfo<T>() where T : struct
        {
            // This takes the digits after the last underscore of the type name, so SERVER_INFO_101
            // gives 101. A struct name without a numeric suffix makes int.Parse throw.
            int level = int.Parse(typeof(T).Name.Substring(typeof(T).Name.LastIndexOf('_') + 1));
            // A null server name means the local computer, and a nonzero result is the error code
            // passed to Win32Exception.
            int result = NetServerGetInfo(null, level, out IntPtr buffer);
            if (result != 0)
                throw new Win32Exception(result);
            try
            {
                return (T)Marshal.PtrToStructure(buffer, typeof(T));
            }
            finally
            {
                // PtrToStructure has already copied the strings into managed ones, so the buffer
                // is freed even when marshalling throws.
                NetApiBufferFree(buffer);
            }
        }
    }
}
