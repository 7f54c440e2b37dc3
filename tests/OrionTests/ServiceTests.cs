/*
 * Runs OrionConnector.exe as a child process under mono. The registration test sets ORION_SCM_DIR
 * to a temporary folder, where each registered service appears as a file holding its command line
 * and display name. The service test runs the program under mono-service with a loopback TCP
 * listener standing in for the ORION server. It then stops the service through the process id that
 * mono-service writes to its lock file. Each test works in a fresh GUID-named folder so that runs
 * do not see each other's files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace OrionTests
{
    /// <summary>OrionConnector.exe as a service under mono-service, and /register, /unregister.</summary>
    public class ServiceTests
    {
        /// <summary>
        /// The program under test is expected beside the test assembly.
        /// </summary>
        static string Program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OrionConnector.exe");

        /// <summary>
        /// Both output streams are redirected so callers can read them. A null scmDir leaves the
        /// child's environment unchanged.
        /// </summary>
        internal static Process Start(string file, string args, string dir, string scmDir)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, args);
            info.UseShellExecute = false;
            info.RedirectStandardError = true;
            info.RedirectStandardOutput = true;
            info.WorkingDirectory = dir;
            if (scmDir != null) info.EnvironmentVariables["ORION_SCM_DIR"] = scmDir;
            return Process.Start(info);
        }

        static int Run(string args, string scmDir, out string output)
        {
            using (Process p = Start("mono", "\"" + Program + "\" " + args, AppDomain.CurrentDomain.BaseDirectory, scmDir))
            {
                // The whole error output comes first, then the standard output; both are read
                // before WaitForExit.
                output = p.StandardError.ReadToEnd() + p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        [Fact]
        public void RegisterAndUnregisterInTheServiceManager()
        {
            string scm = Path.Combine(Path.GetTempPath(), "orion-scm-" + Guid.NewGuid().ToString("N"));
            // The service file's name is made from the value given by /name.
            string service = Path.Combine(scm, "ORIONConnector$Test");
            string output;
            Assert.Equal(0, Run("/register /name:Test", scm, out output));
            // The registered command line runs the same program with /service and keeps the
            // instance name.
            Assert.Contains("BinaryPath=\"" + Program + "\" /service /name:Test", File.ReadAllText(service));
            Assert.Contains("DisplayName=ORIONConnector(Test)", File.ReadAllText(service));
            // Registering the same name a second time exits non-zero and reports a Win32Exception.
            Assert.NotEqual(0, Run("/register /name:Test", scm, out output));
            Assert.Contains("Win32Exception", output);
            // Switches are also accepted with a leading '-' and in their short forms (/u, /n).
            Assert.Equal(0, Run("-unregister -name:Test", scm, out output));
            Assert.False(File.Exists(service));
            // Unregistering a name that is no longer there fails in the same way.
            Assert.NotEqual(0, Run("/u /n:Test", scm, out output));
            Assert.Contains("Win32Exception", output);
            Directory.Delete(scm, true);
        }

        [Fact]
        public void ServiceConnectsByTheConfigBesideTheProgramAndStops()
        {
            string dir = Path.Combine(Path.GetTempPath(), "orion-service-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The program and its library are copied into the fresh folder, so the only config
            // beside them is the one the test writes.
            foreach (string file in new string[] { "OrionConnector.exe", "Orion.dll" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(dir, file));
            // Port 0 lets the system pick a free port, which is then written into the service's
            // config.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            string lockFile = Path.Combine(dir, "lock");
            // a config without its booleans fails the start
            File.WriteAllText(Path.Combine(dir, "OrionConnector.config"), "<config><ARM><Protocol>1</Protocol></ARM></config>");
            // --debug keeps mono-service in the foreground, so its exit code can be read when the
            // start fails. After 20 s a hung process is killed and still counts as a failure.
            using (Process failed = Start("mono-service", "--debug -l:" + lockFile + " -d:" + dir + " OrionConnector.exe /service", dir, null))
            {
                if (!failed.WaitForExit(20000)) failed.Kill();
                Assert.True(failed.HasExited && failed.ExitCode != 0, "the service started without its config");
            }
            // A complete config: AutoConnect is on and the ORION address is the listener's
            // loopback port.
            File.WriteAllText(Path.Combine(dir, "OrionConnector.config"), "<config><ARM><AutoConnect>True</AutoConnect><Protocol>1</Protocol>"
                + "<CreateLog>False</CreateLog><LogLevel>0</LogLevel><Orion><IP>127.0.0.1:" + port + "</IP><AcknowledgeTimeOut>25000</AcknowledgeTimeOut>"
                + "<RestoreConnectionTime>25</RestoreConnectionTime><KeepAliveTime>0</KeepAliveTime><SendAcknowledge>True</SendAcknowledge></Orion>"
                + "</ARM><C2000PRN><CreateLog>False</CreateLog></C2000PRN></config>");
            // started from another folder: the config is found beside the program
            Start("mono-service", "-l:" + lockFile + " -d:" + dir + " OrionConnector.exe /service /name:Test", Path.GetTempPath(), null).WaitForExit();

            try
            {
                var accept = listener.AcceptTcpClientAsync();
                Assert.True(accept.Wait(20000), "the service did not connect");
                NetworkStream stream = accept.Result.GetStream();
                // A 15 s timeout makes the Read below throw, rather than hang, if the service
                // never closes the socket.
                stream.ReadTimeout = 15000;
                // A plain kill sends the termination signal; the service must then close its
                // connection, which Read reports by returning 0.
                Start("kill", File.ReadAllText(lockFile).Trim(), dir, null).WaitForExit();
                Assert.Equal(0, stream.Read(new byte[64], 0, 64));
            }
            finally
            {
                listener.Stop();
                // If the lock file is still there, the process is force-killed so no service
                // outlives the test.
                if (File.Exists(lockFile)) Start("kill", "-9 " + File.ReadAllText(lockFile).Trim(), dir, null).WaitForExit();
            }
        }
    }
}
