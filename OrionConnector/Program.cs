/*
 * Selects one of four modes from the command line: install the program as a Windows service,
 * remove that service, run as the service, or open the desktop form. Main turns the arguments into
 * flags and stores the optional instance name in the process environment variable ServiceName.
 * RegisterService and UnregisterService read that variable back to build the service's key name.
 * Both helpers call the service control manager through Advapi32 P/Invoke and turn failed calls
 * into Win32Exception.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Reflection;
using System.Runtime.InteropServices;

namespace OrionConnector
{
    static class Program
    {
        /// <summary>
        /// With both names null this opens the manager on the local machine. It returns IntPtr.Zero
        /// on failure, and because SetLastError is set, the cause can be read through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("Advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern IntPtr OpenSCManager(string machineName, string dbName, uint desiredAccess);

        [DllImport("Advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern IntPtr CreateService(IntPtr manager, string serviceName, string displayName, uint desiredAccess, uint serviceType, uint startType, uint errorControl, string binaryPathName, string loadOrderGroup, string tagId, string dependencies, string serviceStartName, string password);

        [DllImport("Advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool CloseServiceHandle(IntPtr handler);

        [DllImport("Advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern IntPtr OpenService(IntPtr manager, string serviceName, uint desiredAccess);

        [DllImport("Advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool DeleteService(IntPtr service);

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Default instance name, so a run without /name still yields a service key such as
            // ORIONConnector$Default.
            Environment.SetEnvironmentVariable("ServiceName", "Default");
            string[] args = Environment.GetCommandLineArgs();
            bool service = false;
            bool register = false;
            bool unregister = false;
            foreach (string a in args)
            {
                // Strips leading and trailing slashes, dashes and spaces, so /service, -service
                // and --s all match the same flag.
                string arg = a.Trim(new char[] { '/', '-', ' ' });
                if (arg.ToLower() == "service" || arg.ToLower() == "s")
                    service = true;
                // An argument like /name:Alpha splits into name and Alpha. Only the text between
                // the first and second colon is used, so name:a:b gives a. A later name argument
                // overwrites an earlier one.
                if (arg.Contains(":"))
                {
                    string[] t = arg.Split(new char[] { ':' });
                    if (t.Length > 1 && (t[0].ToLower() == "name" || t[0].ToLower() == "n"))
                    {
                        Environment.SetEnvironmentVariable("ServiceName", t[1].Trim(new char[] { '\"', ' ' }));
                    }
                }
                if (arg.ToLower() == "register" || arg.ToLower() == "r")
                    register = true;
                if (arg.ToLower() == "unregister" || arg.ToLower() == "u")
                    unregister = true;
            }

            // Flags are checked in priority order: register, then unregister, then service.
            // Passing both /register and /service installs the service without running it.
            if (register) // Register as a service
            {
                RegisterService(Environment.GetEnvironmentVariable("ServiceName"));
            }
            else if (unregister) // Unregister service
            {
                UnregisterService(Environment.GetEnvironmentVariable("ServiceName"));
            }
            else if (service) // Run as a service
            {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[]
				{
					new ORIONConnectorService()
				};
                // Blocks until the service control manager stops the service.
                ServiceBase.Run(ServicesToRun);
            }
            else // Run as usually
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new Form1());
            }
        }

        private static void RegisterService(string name)
        {
            IntPtr manager = OpenSCManager(null, null, 2);
            if (manager == IntPtr.Zero) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());

            // Instance Alpha gives the key name ORIONConnector$Alpha and the display name
            // ORIONConnector(Alpha). UnregisterService builds the same key name so it can find the
            // service again.
            string serviceName = String.Format("ORIONConnector${0}", Environment.GetEnvironmentVariable("ServiceName"));
            string serviceDisplayName = String.Format("ORIONConnector({0})", Environment.GetEnvironmentVariable("ServiceName"));
            // The installed command line repeats /service and /name so that the service process
            // resolves the same ServiceName when the service control manager starts it; the program
            // path is quoted, so a folder with spaces is not split.
            string binPath = String.Format("\"{0}\" /service /name:{1}", System.Reflection.Assembly.GetExecutingAssembly().Location, Environment.GetEnvironmentVariable("ServiceName"));
            // The service is created to run as LocalSystem with an empty password. If creation
            // fails, the manager handle is freed before throwing, so it is not left open.
            IntPtr service = CreateService(manager, serviceName, serviceDisplayName, 0xf01ff, 0x10, 2, 1, binPath, null, null, null, "LocalSystem", "");
            if (service == IntPtr.Zero)
            {
                CloseServiceHandle(manager);
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }

            CloseServiceHandle(service);
            CloseServiceHandle(manager);

            // The Description value is written straight into the new service's registry key. If
            // that key cannot be opened, the description is skipped without any error.
            Microsoft.Win32.RegistryKey ServiceKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + serviceName, true);
            if (ServiceKey != null)
            {
                ServiceKey.SetValue("Description", "Provides sending ARM ORION messages to OKO2.");
                ServiceKey.Close();
            }
        }

        private static void UnregisterService(string name)
        {
            IntPtr manager = OpenSCManager(null, null, 2);
            if (manager == IntPtr.Zero) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());

            string serviceName = String.Format("ORIONConnector${0}", Environment.GetEnvironmentVariable("ServiceName"));
            IntPtr service = OpenService(manager, serviceName, 0xf01ff);
            if (service == IntPtr.Zero)
            {
                CloseServiceHandle(manager);
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }

            bool result = DeleteService(service);
            // The error code is captured right after DeleteService, before CloseServiceHandle can
            // overwrite the thread's last error. It is thrown only after both handles are closed.
            int error = 0;
            if (!result) error = Marshal.GetLastWin32Error();

            CloseServiceHandle(service);
            CloseServiceHandle(manager);

            if (!result) throw new System.ComponentModel.Win32Exception(error);
        }

    }
}
