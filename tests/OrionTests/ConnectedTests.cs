using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ArmOrionLib;
using Orion;
using OrionServers;
using Xunit;

namespace OrionTests
{
    /// <summary>
    /// The module against the stand-in servers and serial devices. One class, so that its tests
    /// run one at a time: the ORION links are a static list, and the ORIONPRO server's port is fixed.
    /// </summary>
    public class ConnectedTests
    {
        /// <summary>What a stand-in server prints.</summary>
        class LineLog : TextWriter
        {
            private readonly List<string> lines = new List<string>();
            /// <summary>
            /// TextWriter.Encoding is abstract, so a value is required; lines are only kept as
            /// strings and are never encoded.
            /// </summary>
            public override Encoding Encoding { get { return Encoding.UTF8; } }
            public override void WriteLine(string value) { lock (lines) lines.Add(value); }
            /// <summary>
            /// Gives a snapshot of the lines with that prefix, so a test counts kinds of output
            /// such as "received CLIENT_ACK" without knowing the rest of the line.
            /// </summary>
            public string[] Lines(string start) { lock (lines) return lines.Where(l => l.StartsWith(start)).ToArray(); }
        }

        /// <summary>What a module reports: rows, notification codes and debug texts.</summary>
        class Recorder
        {
            /// <summary>
            /// The three lists share lock(this) with Count, and tests also lock the Recorder itself
            /// to read them consistently.
            /// </summary>
            public readonly List<string> Rows = new List<string>();
            public readonly List<uint> Codes = new List<uint>();
            public readonly List<string> Texts = new List<string>();
            public Recorder(Module module)
            {
                module.C2000MessageReceived += row => { lock (this) Rows.Add(row); };
                // Every module message is taken as a Message: NOTIFICATION_DRV_ORION carries a
                // numeric Code, and any other type is read for its Text, such as "SUBSCRIBE
                // Error".
                module.GetModuleMessageEvent += arg =>
                {
                    Message msg = (Message)arg;
                    lock (this)
                        if (msg.Type == MessageType.NOTIFICATION_DRV_ORION) Codes.Add((uint)msg.Get("Code"));
                        else Texts.Add(msg.Get("Text").ToString());
                };
            }
            /// <summary>
            /// Counts repeats of a code, so a test can require exactly one Disconnected or
            /// COMPortsOpen instead of just one or more.
            /// </summary>
            public int Count(uint code) { lock (this) return Codes.Count(c => c == code); }
        }

        /// <summary>A socat pseudo-terminal pair: the module writes to A, the test reads B.</summary>
        class Pty : IDisposable
        {
            public readonly string A, B;
            private readonly Process socat;
            private readonly List<byte> read = new List<byte>();
            public Pty()
            {
                // A fresh directory per pair, so two Pty objects in one test get different link
                // paths.
                string dir = Path.Combine(Path.GetTempPath(), "orion-pty-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                A = Path.Combine(dir, "A");
                B = Path.Combine(dir, "B");
                // socat links two raw pseudo-terminals with echo off, so bytes the module writes
                // to A reach B unchanged.
                socat = ServiceTests.Start("socat", "pty,raw,echo=0,link=" + A + " pty,raw,echo=0,link=" + B, dir, null);
                // socat creates the links after it starts, so B is opened only once both paths
                // exist.
                WaitFor(() => File.Exists(A) && File.Exists(B), "socat pair");
                FileStream stream = new FileStream(B, FileMode.Open, FileAccess.Read);
                // Drains B for as long as socat runs; the loop ends at end of stream, and a read
                // error after the kill is swallowed.
                new Thread(() =>
                {
                    byte[] buffer = new byte[4096];
                    int n;
                    try
                    {
                        while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                            lock (read) read.AddRange(buffer.Take(n));
                    }
                    catch (Exception) { }
                }) { IsBackground = true }.Start();
            }
            public string Text
            {
                // Decodes the whole buffer on each call; code page 866 is single-byte, so the
                // string length equals the byte count, which the substring at the end of the
                // COM-port test relies on.
                get { lock (read) return Encoding.GetEncoding(866).GetString(read.ToArray()); }
            }
            /// <summary>
            /// Registers A twice: as a C2000 port with the given route, which the ORIONPRO test
            /// matches against ADDRPORT, and as a 9600-baud COM port, which is returned so the
            /// caller can set its KeepAliveTime.
            /// </summary>
            public Module.COMPORT Port(string route, Module module)
            {
                Module.C2000PORT c2000 = new Module.C2000PORT();
                c2000.AddrPort = route;
                c2000.ComPortName = A;
                module.AddC2000Port(c2000);
                Module.COMPORT port = new Module.COMPORT();
                port.ComPort.Name = A;
                port.ComPort.BaudRate = 9600;
                module.AddComPort(port);
                return port;
            }
            public void Dispose()
            {
                socat.Kill();
            }
        }

        /// <summary>
        /// Polls every 50 ms for up to 20 seconds, then evaluates the condition once more, so a
        /// timeout fails with "waited for " plus the description.
        /// </summary>
        static void WaitFor(Func<bool> condition, string what)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 20000)
                Thread.Sleep(50);
            Assert.True(condition(), "waited for " + what);
        }

        /// <summary>
        /// Binding port 0 lets the system choose a free port, which is released at once so a server
        /// can bind it.
        /// </summary>
        static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>An ARMORION module started and connected to the ARM stand-in.</summary>
        static Module ConnectOrion(int port, LineLog log, Action<Module> setUp)
        {
            Module module = new Module();
            module.Protocol = Module.PROTOCOL.ARMORION;
            module.SendAck = true;
            module.RestoreConnectionTime = 1;
            // setUp runs before StartModule, so handlers and settings are in place before the
            // module starts.
            setUp(module);
            Assert.Equal((uint)eRESULT.IDB_OK, module.StartModule());
            Assert.True(module.Connect("127.0.0.1:" + port));
            WaitFor(() => module.ARMConnected && log.Lines("connected").Length > 0, "the ARM link");
            return module;
        }

        /// <summary>
        /// A tab-separated event with four fields; the first test expects it as the row "ОБРЫВ ШС |
        /// 0 C0 | 12 | Склад | № ПАРОЛЯ: 5".
        /// </summary>
        const string Break = "Обрыв шлейфа\t12\tСклад\tПароль 5";

        [Fact]
        public void OrionEventsBecomeRowsAndAreAcknowledged()
        {
            int port = FreePort();
            LineLog log = new LineLog();
            ArmServer server = new ArmServer(port, log);
            Recorder rec = null;
            // a listener that throws once does not end the module's work
            bool thrown = false;
            // The Recorder subscribes before the throwing handler, so the first row is recorded
            // before the one throw; KeepAliveTime 1 makes the keep-alive requests come soon enough
            // for the wait below.
            Module module = ConnectOrion(port, log, m => { rec = new Recorder(m); m.KeepAliveTime = 1; m.C2000MessageReceived += row => { if (!thrown) { thrown = true; throw new InvalidOperationException(); } }; });
            try
            {
                server.SendEvent(Break);
                server.SendEvent("Взятие зоны охраны\t85/3\tЗона");
                WaitFor(() => rec.Rows.Count == 2, "two rows");
                // Only the first row is expected to start with the header lines; the second row is
                // checked only for its content.
                Assert.StartsWith(C2000PRN.HeaderLines, rec.Rows[0]);
                Assert.EndsWith("|ОБРЫВ ШС        |  0 C0 |  12|Склад           |№ ПАРОЛЯ: 5     |\r\n", rec.Rows[0]);
                Assert.Contains("|ВЗЯТ ШС         | 85/3  |    |", rec.Rows[1]);
                // SendAck is set, so each of the two events should be acknowledged by exactly one
                // CLIENT_ACK.
                WaitFor(() => log.Lines("received CLIENT_ACK").Length == 2, "two acknowledges");

                // keep-alive: an idle link is checked with SERVER_REQUEST and stays up on the answer
                WaitFor(() => log.Lines("received SERVER_REQUEST").Length >= 2, "keep-alive requests");
                Assert.True(module.ARMConnected);

                // a lost link is reported, and restored after RestoreConnectionTime
                server.Stop();
                WaitFor(() => rec.Count(ResultCode.ModuleStatus_Disconnected) == 1 && !module.ARMConnected, "the lost link");
                LineLog log2 = new LineLog();
                server = new ArmServer(port, log2);
                WaitFor(() => module.ARMConnected && log2.Lines("connected").Length == 1, "the restored link");
            }
            finally
            {
                module.StopModule();
                server.Stop();
            }
        }

        static byte[] EventPacket(string text)
        {
            Message msg = new Message(MessageType.MESSAGE_ARM_ORION);
            msg.Set("OrionType", ORIONMessage.TYPE.EVENT);
            msg.Set("Counter", 0u);
            msg.Set("IPAddress", 0u);
            msg.Set("EventText", text);
            Assert.True(MessagePacker.Pack(msg));
            return msg.Content;
        }

        [Fact]
        public void OrionPacketsSplitOrJoinedInReadsAreAllParsed()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Module module = new Module();
            module.Protocol = Module.PROTOCOL.ARMORION;
            Recorder rec = new Recorder(module);
            try
            {
                module.StartModule();
                module.Connect("127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
                using (Socket server = listener.AcceptSocket())
                {
                    // Two packets in one send must yield two rows.
                    server.Send(EventPacket(Break).Concat(EventPacket("Взятие зоны охраны\t85/3\tЗона")).ToArray());
                    byte[] split = EventPacket(Break);
                    // The third packet is split at byte 50 with a pause between the halves, so
                    // they normally arrive in separate reads and the module has to join them.
                    server.Send(split, 0, 50, SocketFlags.None);
                    Thread.Sleep(300);
                    server.Send(split, 50, split.Length - 50, SocketFlags.None);
                    WaitFor(() => rec.Rows.Count == 3, "three rows");
                    // Rows[1] is the second packet of the joined pair, so a wrong split point
                    // would garble it.
                    Assert.Contains("|ВЗЯТ ШС         | 85/3  |    |", rec.Rows[1]);
                }
            }
            finally
            {
                module.StopModule();
                listener.Stop();
            }
        }

        [Fact]
        public void TwoModulesConnectEachToItsOwnServer()
        {
            // Different loopback addresses keep the two modules' connections apart.
            TcpListener one = new TcpListener(IPAddress.Loopback, 0), two = new TcpListener(IPAddress.Parse("127.0.0.2"), 0);
            one.Start();
            two.Start();
            Module first = new Module(), second = new Module();
            first.Protocol = second.Protocol = Module.PROTOCOL.ARMORION;
            // the first module's thread is busy when both commands are given
            ManualResetEvent busy = new ManualResetEvent(false);
            // Only the first message sets busy and sleeps 500 ms in the handler, which blocks the
            // first module's thread without slowing later messages.
            first.GetModuleMessageEvent += arg => { if (!busy.WaitOne(0)) { busy.Set(); Thread.Sleep(500); } };
            try
            {
                first.StartModule();
                second.StartModule();
                // The Connect calls are issued only after the first module has entered that sleep.
                Assert.True(busy.WaitOne(5000));
                first.Connect("127.0.0.1:" + ((IPEndPoint)one.LocalEndpoint).Port);
                second.Connect("127.0.0.2:" + ((IPEndPoint)two.LocalEndpoint).Port);
                // AcceptSocketAsync().Wait returns false after 20 seconds with no connection,
                // which fails the test.
                Assert.True(one.AcceptSocketAsync().Wait(20000), "the first module's server");
                Assert.True(two.AcceptSocketAsync().Wait(20000), "the second module's server");
            }
            finally
            {
                first.StopModule();
                second.StopModule();
                one.Stop();
                two.Stop();
            }
        }

        [Fact]
        public void CommandIsSentAndDelivered()
        {
            int port = FreePort();
            LineLog log = new LineLog();
            ArmServer server = new ArmServer(port, log);
            Recorder rec = null;
            Module module = ConnectOrion(port, log, m => rec = new Recorder(m));
            try
            {
                Message command = new Message(MessageType.MESSAGE_ARM_ORION);
                command.Set("OrionType", ORIONMessage.TYPE.PART_CONTROL);
                command.Set("Part", 3u);
                command.Set("Command", ORIONMessage.PARTCONTROL.ARM);
                command.Address = "127.0.0.1:" + port;
                Assert.True(module.SendMessage(command));
                WaitFor(() => rec.Count(ResultCode.Message_Delivered) == 1, "delivery");
                // Message_Sent must come before Message_Delivered among the recorded codes.
                lock (rec) Assert.True(rec.Codes.IndexOf(ResultCode.Message_Sent) < rec.Codes.IndexOf(ResultCode.Message_Delivered));
                string received = log.Lines("received PART_CONTROL").Single();
                Assert.Contains(" Part: 3", received);
                // DebugMessage prints the command as a number, and this assertion expects 1029 for
                // PARTCONTROL.ARM.
                Assert.Contains(" Command: 1029", received);

                // Connection info is static, so exactly one entry means the links of earlier tests
                // are gone; KeepAliveTime 0 because this test does not set it.
                Message info = CONNECTION.GetConnectionsInfo();
                Assert.Equal(1, info.Get("Count"));
                Assert.Equal("1 OUTGOING (RemoteIP: 127.0.0.1:" + port + ", RestoreConnectionTime: 1, KeepAliveTime: 0, Connected: 1)", info.Get("Connect0"));
            }
            finally
            {
                module.StopModule();
                server.Stop();
            }
        }

        [Fact]
        public void LogsGoBesideTheProgram()
        {
            int port = FreePort();
            LineLog log = new LineLog();
            ArmServer server = new ArmServer(port, log);
            // The module is stopped before the log is read, so its start and connection lines have
            // been written.
            Module module = ConnectOrion(port, log, m => { m.CreateLog = true; m.LogLevel = (int)Tracer.eLogLevel.STATUS; });
            module.StopModule();
            server.Stop();
            string text = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OrionConnector.log"));
            Assert.Contains(" ---------- Start Module v" + Module.Version + " ----------", text);
            Assert.Contains(" Outgoing connection: Connect (127.0.0.1:" + port + ")", text);
        }

        static Module StartPro(string password, int clientPort)
        {
            Module module = new Module();
            module.Protocol = Module.PROTOCOL.ARMORIONPRO;
            module.LogLevel = (int)Tracer.eLogLevel.STATUS;
            module.strAddress = "127.0.0.1";
            module.strLogin = "ADMINISTRATOR";
            module.strPass = password;
            module.strIP_Client = "127.0.0.1";
            module.strPort_Client = clientPort.ToString();
            return module;
        }

        [Fact]
        public void OrionProEventsAreRoutedByPortAndAcknowledged()
        {
            LineLog log = new LineLog();
            ProServer server = new ProServer("ADMINISTRATOR", "ORION", log);
            try
            {
                // a wrong password: the subscription fails, and no event reaches the module
                Module refused = StartPro("WRONG", FreePort());
                Recorder rec = new Recorder(refused);
                Assert.Equal((uint)eRESULT.IDB_OK, refused.StartModule());
                Assert.True(refused.Connect("127.0.0.1"));
                WaitFor(() => { lock (rec) return rec.Texts.Contains("SUBSCRIBE Error"); }, "the subscribe error");
                server.SendEvent("24 1 12 3 45 7");
                refused.StopModule();
                Assert.Empty(rec.Rows);
                Assert.Equal(0, rec.Count(ResultCode.ModuleStatus_Subscribed));
                // The subscriber was never set, so the event is dropped and exactly one "no
                // subscriber" line is logged.
                Assert.Single(log.Lines("no subscriber"));

                using (Pty one = new Pty())
                using (Pty two = new Pty())
                {
                    Module module = StartPro("ORION", FreePort());
                    rec = new Recorder(module);
                    // Route "1" takes events with ADDRPORT 1, and "COM2" takes ADDRPORT 2.
                    one.Port("1", module);
                    two.Port("COM2", module);
                    Assert.Equal((uint)eRESULT.IDB_OK, module.StartModule());
                    Assert.True(module.Connect("127.0.0.1"));
                    WaitFor(() => rec.Count(ResultCode.ModuleStatus_Subscribed) == 1, "the subscription");
                    // The fields are EVENT 24, ADDRPORT 2, ADDRDEVICE 12, ADDRELEMENT 3,
                    // INDEXOBJECT 45 and IDPERSON 7, giving the row on port two checked below.
                    server.SendEvent("24 2 12 3 45 7");
                    // With only five fields no IDPERSON member is sent, and the row goes to port
                    // one.
                    server.SendEvent("3 1 8 1 2");
                    WaitFor(() => rec.Rows.Count == 2, "two rows");
                    // Each of the two posts got an HTTP/1.1 200 OK answer.
                    Assert.Equal(2, log.Lines("answer: HTTP/1.1 200 OK").Length);
                    WaitFor(() => two.Text.Contains("|ВЗЯТ ШС         | 12 3  |  45|                |№ ПАРОЛЯ: 7     |"), "the row of port 2");
                    WaitFor(() => one.Text.Contains("|ТРЕВОГА         |  8 1  |   2|"), "the row of port 1");
                    // Each row must reach only its own port.
                    Assert.DoesNotContain("ТРЕВОГА", two.Text);
                    Assert.DoesNotContain("ВЗЯТ", one.Text);
                    module.StopModule();
                    // Members are logged as "[key, value]" pairs, so the filter picks out the
                    // CLOSESCRIBE that carries the right password.
                    Assert.Single(log.Lines("received CLOSESCRIBE").Where(l => l.Contains("[PASSWORD, ORION]")));
                }
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void ComPortGetsRowsAndKeepAliveRowsIn866()
        {
            int port = FreePort();
            LineLog log = new LineLog();
            ArmServer server = new ArmServer(port, log);
            using (Pty pty = new Pty())
            {
                Recorder rec = null;
                // An empty route is used, and the COM port's own KeepAliveTime is set to 1 so
                // keep-alive rows come soon.
                Module module = ConnectOrion(port, log, m => { rec = new Recorder(m); pty.Port("", m).KeepAliveTime = 1; });
                try
                {
                    // The port is expected to be open by the time the link is connected.
                    Assert.Equal(1, rec.Count(ResultCode.ModuleStatus_COMPortsOpen));
                    server.SendEvent(Break);
                    WaitFor(() => pty.Text.Contains(C2000PRN.HeaderLines + "|"), "the row");
                    Assert.Contains("|ОБРЫВ ШС        |  0 C0 |  12|Склад           |№ ПАРОЛЯ: 5     |\r\n", pty.Text);
                    string after = pty.Text;
                    // Searches only the text that arrived after the event row, so the template row
                    // found there is a keep-alive row.
                    WaitFor(() => pty.Text.Substring(after.Length).Contains(C2000PRN.TemplateLine), "a keep-alive row");
                }
                finally
                {
                    module.StopModule();
                    server.Stop();
                }
                // Checked after StopModule has closed the port.
                Assert.Equal(1, rec.Count(ResultCode.ModuleStatus_COMPortsClosed));
            }
        }
    }
}
