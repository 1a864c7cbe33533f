/*
 * Extends the service installer so that, once the base class has registered the service, it writes
 * a failure-actions configuration through the service control manager. The configuration is a
 * reset period in seconds plus the FailureAction list, marshalled into unmanaged memory as
 * consecutive type and delay pairs. Memory and handles are released whether or not the change
 * succeeds, and errors surface as Win32Exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace Lormedex.ServiceUtils
{
    /// <summary>
    /// A ServiceInstaller that, once the service is installed, gives it failure actions through
    /// ChangeServiceConfig2. DelayedAutoStart is the base class's.
    /// </summary>
    public class ServiceInstallerEx : ServiceInstaller
    {
        /// <summary>Seconds without failure after which the failure count is reset.</summary>
        public int FailCountResetTime = 0;
        /// <summary>
        /// The entries apply to successive failures in list order.
        /// </summary>
        public List<FailureAction> FailureActions = new List<FailureAction>();

        private const int SC_MANAGER_ALL_ACCESS = 0xF003F;
        private const int SERVICE_ALL_ACCESS = 0xF01FF;
        private const int SERVICE_CONFIG_FAILURE_ACTIONS = 2;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SERVICE_FAILURE_ACTIONS
        {
            public int dwResetPeriod;
            public string lpRebootMsg;
            public string lpCommand;
            public int cActions;
            public IntPtr lpsaActions;
        }

        [DllImport("advapi32", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenSCManager(string machineName, string databaseName, int access);

        [DllImport("advapi32", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenService(IntPtr scManager, string serviceName, int access);

        [DllImport("advapi32", EntryPoint = "ChangeServiceConfig2W", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ChangeServiceConfig2(IntPtr service, int infoLevel, ref SERVICE_FAILURE_ACTIONS info);

        [DllImport("advapi32", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr handle);

        public override void Install(IDictionary stateSaver)
        {
            // This must run first, because the service has to exist before OpenService can find
            // it.
            base.Install(stateSaver);

            IntPtr scManager = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            IntPtr service = OpenService(scManager, ServiceName, SERVICE_ALL_ACCESS);
            // Each SC_ACTION is two 32-bit ints, type then delay, which is 8 bytes per entry. With
            // two actions the block is 16 bytes, and the second entry's delay sits at offset 12.
            IntPtr actions = Marshal.AllocHGlobal(FailureActions.Count * 8);
            try
            {
                // This is checked inside the try so that the allocated block and the manager
                // handle are still released.
                if (service == IntPtr.Zero)
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                for (int i = 0; i < FailureActions.Count; i++)
                {
                    Marshal.WriteInt32(actions, i * 8, (int)FailureActions[i].Type);
                    Marshal.WriteInt32(actions, i * 8 + 4, FailureActions[i].Delay);
                }
                // The reboot message and command stay null; only the reset period and the action
                // array are passed.
                var sfa = new SERVICE_FAILURE_ACTIONS()
                {
                    dwResetPeriod = FailCountResetTime,
                    cActions = FailureActions.Count,
                    lpsaActions = actions
                };
                if (!ChangeServiceConfig2(service, SERVICE_CONFIG_FAILURE_ACTIONS, ref sfa))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            finally
            {
                Marshal.FreeHGlobal(actions);
                CloseServiceHandle(service);
                CloseServiceHandle(scManager);
            }
        }
    }
}
