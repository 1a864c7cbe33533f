/*
 * Changes the stored logon password of an installed Windows service through the Service Control
 * Manager and restarts the service around the change. ServicePasswordChange first stops the
 * service. It then opens the local service database and the named service with query and
 * change-config rights, and calls ChangeServiceConfig with every field set to leave-unchanged
 * except the password. Finally it starts the service again. Start and Stop wrap ServiceController,
 * wait up to ten seconds for the target state and report progress on the console. No state is kept
 * between calls, because each call opens its own handles and controllers and closes them.
 */
using System;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace DomainService
{
    public class ServicePasswordHelper
    {

        private const int SC_MANAGER_ALL_ACCESS = 0xF003F;

        /// <summary>
        /// Passed for the service type, start type and error control so ChangeServiceConfig keeps
        /// their current values.
        /// </summary>
        private const uint SERVICE_NO_CHANGE = 0xFFFFFFFF;

        private const uint SERVICE_QUERY_CONFIG = 0x00000001;
        private const uint SERVICE_CHANGE_CONFIG = 0x00000002;
        private const uint SERVICE_QUERY_STATUS = 0x00000004;
        private const uint SERVICE_ENUMERATE_DEPENDENTS = 0x00000008;
        private const uint SERVICE_START = 0x00000010;
        private const uint SERVICE_STOP = 0x00000020;
        private const uint SERVICE_PAUSE_CONTINUE = 0x00000040;
        private const uint SERVICE_INTERROGATE = 0x00000080;
        private const uint SERVICE_USER_DEFINED_CONTROL = 0x00000100;

        private const uint STANDARD_RIGHTS_REQUIRED = 0xF0000;

        private const uint SERVICE_ALL_ACCESS = STANDARD_RIGHTS_REQUIRED | SERVICE_CHANGE_CONFIG |
                                     SERVICE_QUERY_STATUS | SERVICE_ENUMERATE_DEPENDENTS | SERVICE_START | SERVICE_STOP |
                                     SERVICE_PAUSE_CONTINUE | SERVICE_INTERROGATE | SERVICE_USER_DEFINED_CONTROL;

        /// <summary>
        /// Declared Unicode so strings marshal as UTF-16; each null string, and IntPtr.Zero for the
        /// tag, tells the API to keep the existing value.
        /// </summary>
        [DllImport("advapi32", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool ChangeServiceConfig(IntPtr hService, uint nServiceType, uint nStartType, uint nErrorControl, string lpBinaryPathName, string lpLoadOrderGroup, IntPtr lpdwTagId, [In] char[]  lpDependencies, string lpServiceStartName, string lpPassword, string lpDisplayName);

        [DllImport("advapi32", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess);

        [DllImport("advapi32", EntryPoint = "OpenSCManagerW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr OpenSCManager(string machineName, string databaseName, uint dwAccess);

        /// <summary>
        /// Declared without SetLastError, so closing leaves the error of the call before it.
        /// </summary>
        [DllImport("advapi32")]
        private static extern bool CloseServiceHandle(IntPtr hSCObject);

        /// <summary>
        /// The service is stopped before the change and started after it, so it next runs with the
        /// new password. Stop swallows its own errors, so the change goes ahead even if the service
        /// could not be stopped.
        /// </summary>
        public void ServicePasswordChange(string NewPassword, string ServiceName)
        {
            
            Stop(ServiceName);

            // Null machine and database names select the active service database on the local
            // machine.
            IntPtr sc_handle = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);

            if (sc_handle == IntPtr.Zero)
            {
                throw new ExternalException("Open Service Manager Error");
            }

            IntPtr svc_handle = OpenService(sc_handle, ServiceName, SERVICE_QUERY_CONFIG | SERVICE_CHANGE_CONFIG);

            if (svc_handle == IntPtr.Zero)
            {
                CloseServiceHandle(sc_handle);
                throw new ExternalException("Open Service Error");
            }

            bool bResult = ChangeServiceConfig(
                                                    svc_handle,        // handle of service
                                                    SERVICE_NO_CHANGE, // service type: no change
                                                    SERVICE_NO_CHANGE, // service start type
                                                    SERVICE_NO_CHANGE, // error control: no change
                                                    null,              // binary path: no change
                                                    null,              // load order group: no change
                                                    IntPtr.Zero,       // tag ID: no change
                                                    null,              // dependencies: no change
                                                    null,              // account name: no change
                                                    NewPassword,       // password: change
                                                    null               // display name: no change
                                                    );
            CloseServiceHandle(svc_handle);
            CloseServiceHandle(sc_handle);

            // The last Win32 error is turned into its system message; throwing here skips Start,
            // so the service stays stopped.
            if (bResult == false)
            {
                int nError = Marshal.GetLastWin32Error();
                var win32Exception = new Win32Exception(nError);
                throw new ExternalException("Could not change password : " + win32Exception.Message);
            }

            Start(ServiceName);

        }

        /// <summary>
        /// Leaves a running service alone. Every exception from the status check, the start and the
        /// wait, including the timeout WaitForStatus throws after ten seconds, is written to the
        /// console and thrown again, so a password change that leaves the service stopped fails.
        /// </summary>
        public void Start(string ServiceName)
        {
            var service = new ServiceController(ServiceName);

            try
            {
                if (service.Status != ServiceControllerStatus.Running)
                {
                    Console.WriteLine("Starting: " + service.ServiceName);
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                }
                Console.WriteLine("Service status: " + service.Status.ToString());
            }
            catch
            {
                Console.WriteLine("Unable to start service, probably because it is not installed.");
                throw;
            }
            finally
            {
                service.Dispose();
            }
        }

        /// <summary>
        /// Static counterpart of Start: a stopped service is left alone, and an unknown service or
        /// a ten-second wait timeout ends in the same console message.
        /// </summary>
        public static void Stop(string ServiceName)
        {
            var service = new ServiceController(ServiceName);

            try
            {
                if (service.Status != ServiceControllerStatus.Stopped)
                {
                    Console.WriteLine("Stopping: " + service.ServiceName);
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                }
                Console.WriteLine("Service status: " + service.Status.ToString());
            }
            catch
            {
                Console.WriteLine("Unable to stop service, probably because it is not installed.");
            }
            finally
            {
                service.Dispose();
            }
        }
    }
}
