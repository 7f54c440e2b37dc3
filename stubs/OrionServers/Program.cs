// Stand-in for the two alarm servers that these machines lack, on loopback only:
//   OrionServers arm PORT                 - the ORION (ARMORION) server on 127.0.0.1:PORT
//   OrionServers pro [LOGIN PASSWORD]     - the ORIONPRO server, HTTP on 127.0.0.1:8080
// Each line of standard input is one event to send; every packet or request received is printed.
// It builds and reads packets with the project's own packers (MessagePacker, ORIONMessage).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using Orion;

namespace OrionServers
{
    /// <summary>
    /// The ORION server: sends each event as an EVENT packet to the connected clients and answers
    /// their requests.
    /// </summary>
    public class ArmServer
    {
        private readonly TcpListener listener;
        private readonly TextWriter log;
        private readonly List<Socket> clients = new List<Socket>();
        private int counter = 0;

        public ArmServer(int port, TextWriter _log)
        {
            log = _log;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        private void AcceptLoop()
        {
            while (true)
            {
                Socket client = listener.AcceptSocket();
                client.NoDelay = true;
                lock (clients) clients.Add(client);
                log.WriteLine("connected " + client.RemoteEndPoint);
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Reads whole packets (the header's Len gives each one's size) and answers the requests.
        /// </summary>
        private void Serve(Socket client)
        {
            byte[] buffer = new byte[4096];
            int count = 0;
            try
            {
                int read;
                while ((read = client.Receive(buffer, count, buffer.Length - count, SocketFlags.None)) > 0)
                {
                    count += read;
                    int len;
                    while (count >= ORIONMessage.HEADER.Length && count >= (len = (int)ORIONMessage.SYS.UintFromBytes(buffer, 8)) && len >= ORIONMessage.HEADER.Length)
                    {
                        Message msg = new Message("", buffer, 0, len);
                        Array.Copy(buffer, len, buffer, 0, count - len);
                        count -= len;
                        if (!MessagePacker.Unpack(msg))
                        {
                            log.WriteLine("received a bad packet");
                            continue;
                        }
                        ORIONMessage.TYPE type = (ORIONMessage.TYPE)msg.Get("OrionType");
                        log.WriteLine("received " + type + ": " + MessagePacker.DebugMessage(msg));
                        switch (type)
                        {
                            case ORIONMessage.TYPE.SERVER_REQUEST:
                            case ORIONMessage.TYPE.PARTS_REQUEST:
                            case ORIONMessage.TYPE.PART_CONTROL:
                            case ORIONMessage.TYPE.ZONE_CONTROL:
                                Send(client, NewMessage(ORIONMessage.TYPE.SERVER_ANSWER));
                                break;
                            case ORIONMessage.TYPE.TIME_REQUEST:
                                Message time = NewMessage(ORIONMessage.TYPE.TIME_ANSWER);
                                time.Set("Time1", UnixTime());
                                Send(client, time);
                                break;
                            case ORIONMessage.TYPE.SECURITY_KEY:
                                Send(client, NewMessage(ORIONMessage.TYPE.KEY_ANSWER));
                                break;
                        }
                    }
                    if (count == buffer.Length) count = 0;
                }
            }
            catch (Exception ex)
            {
                log.WriteLine("connection error: " + ex.Message);
            }
            lock (clients) clients.Remove(client);
            client.Close();
            log.WriteLine("disconnected");
        }

        private static uint UnixTime()
        {
            return (uint)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        }

        private Message NewMessage(ORIONMessage.TYPE type)
        {
            Message msg = new Message(MessageType.MESSAGE_ARM_ORION);
            msg.Set("OrionType", type);
            msg.Set("Counter", (uint)(Interlocked.Increment(ref counter) - 1));
            msg.Set("IPAddress", 0x0100007Fu);
            return msg;
        }

        private void Send(Socket client, Message msg)
        {
            if (!MessagePacker.Pack(msg)) return;
            lock (client) client.Send(msg.Content);
            log.WriteLine("sent " + MessagePacker.DebugMessage(msg));
        }

        /// <summary>
        /// An event text whose fields are separated by tabs, sent to every connected client.
        /// </summary>
        public void SendEvent(string line)
        {
            Socket[] list;
            lock (clients) list = clients.ToArray();
            if (list.Length == 0) log.WriteLine("no client connected");
            foreach (Socket client in list)
            {
                Message msg = NewMessage(ORIONMessage.TYPE.EVENT);
                msg.Set("EventText", line);
                msg.Set("Time1", UnixTime());
                msg.Set("Time2", 0u);
                msg.Set("Color", 0u);
                try
                {
                    Send(client, msg);
                }
                catch (Exception ex)
                {
                    log.WriteLine("send error: " + ex.Message);
                }
            }
        }

        public void Stop()
        {
            listener.Stop();
            lock (clients) foreach (Socket client in clients) client.Close();
        }
    }

    /// <summary>
    /// The ORIONPRO server: takes SETSUBSCRIBE and CLOSESCRIBE on 127.0.0.1:8080 and posts each
    /// event to the subscriber as an ONRSEVENT methodCall.
    /// </summary>
    public class ProServer
    {
        public const string Executed = "METHOD IS EXECUTE";
        private readonly HttpListener listener = new HttpListener();
        private readonly string login, password;
        private readonly TextWriter log;
        private volatile string subscriber = null;

        public ProServer(string _login, string _password, TextWriter _log)
        {
            login = _login;
            password = _password;
            log = _log;
            // the subscriber answers at once, without "100 Continue"
            ServicePointManager.Expect100Continue = false;
            listener.Prefixes.Add("http://127.0.0.1:8080/");
            listener.Start();
            new Thread(ServeLoop) { IsBackground = true }.Start();
        }

        private static Dictionary<string, string> Members(XmlDocument doc)
        {
            Dictionary<string, string> members = new Dictionary<string, string>();
            foreach (XmlNode member in doc.GetElementsByTagName("member"))
                members[member["name"].InnerText] = member["value"].InnerText;
            return members;
        }

        private void ServeLoop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string result = "UNKNOWN METHOD";
                string guid = "";
                try
                {
                    string body = new StreamReader(context.Request.InputStream, Encoding.Default).ReadToEnd();
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.LoadXml(body);
                    string method = doc.GetElementsByTagName("methodName")[0].InnerText;
                    Dictionary<string, string> members = Members(doc);
                    log.WriteLine("received " + method + " " + string.Join(", ", members));
                    string user, pass;
                    members.TryGetValue("LOGIN", out user);
                    members.TryGetValue("PASSWORD", out pass);
                    if (login != null && (user != login || pass != password))
                        result = "WRONG LOGIN OR PASSWORD";
                    else if (method == "SETSUBSCRIBE")
                    {
                        subscriber = members["IPSERVER"] + ":" + members["PORTSERVER"];
                        guid = Guid.NewGuid().ToString();
                        result = Executed;
                    }
                    else if (method == "CLOSESCRIBE")
                    {
                        subscriber = null;
                        result = Executed;
                    }
                }
                catch (Exception ex)
                {
                    result = "BAD REQUEST " + ex.Message;
                }
                string answer = "<?xml version=\"1.0\" encoding=\"utf-8\" ?><methodResponse><params><param><value><struct>"
                    + "<member><name>RESULT</name><value><string>" + SecurityElement.Escape(result) + "</string></value></member>"
                    + "<member><name>GUID</name><value><string>" + guid + "</string></value></member>"
                    + "</struct></value></param></params></methodResponse>";
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "text/xml";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
                log.WriteLine("answered " + result);
            }
        }

        /// <summary>
        /// "EVENT ADDRPORT ADDRDEVICE ADDRELEMENT INDEXOBJECT [IDPERSON]", posted to the subscriber
        /// (which closes each connection after its answer); the HTTP answer is printed.
        /// </summary>
        public void SendEvent(string line)
        {
            string to = subscriber;
            if (to == null)
            {
                log.WriteLine("no subscriber");
                return;
            }
            string[] names = new string[] { "EVENT", "ADDRPORT", "ADDRDEVICE", "ADDRELEMENT", "INDEXOBJECT", "IDPERSON" };
            string[] values = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            string call = "<?xml version=\"1.0\" encoding=\"Windows-1251\" ?><methodCall><methodName>ONRSEVENT</methodName><params><param><value><struct>";
            for (int i = 0; i < names.Length && i < values.Length; i++)
                call += "<member><name>" + names[i] + "</name><value><int>" + SecurityElement.Escape(values[i]) + "</int></value></member>";
            call += "</struct></value></param></params></methodCall>";
            byte[] body = Encoding.Default.GetBytes(call);
            try
            {
                WebRequest request = WebRequest.Create("http://" + to + "/");
                request.Method = "POST";
                request.ContentType = "text/xml";
                request.ContentLength = body.Length;
                using (Stream stream = request.GetRequestStream())
                    stream.Write(body, 0, body.Length);
                log.WriteLine("posted ONRSEVENT " + line);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.Default))
                    log.WriteLine("answer: HTTP/" + response.ProtocolVersion + " " + (int)response.StatusCode + " " + response.StatusDescription + " " + reader.ReadToEnd());
            }
            catch (Exception ex)
            {
                log.WriteLine("post error: " + ex.Message);
            }
        }

        public void Stop()
        {
            listener.Close();
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            Action<string> send;
            if (args.Length == 2 && args[0] == "arm")
                send = new ArmServer(int.Parse(args[1]), Console.Out).SendEvent;
            else if ((args.Length == 1 || args.Length == 3) && args[0] == "pro")
                send = new ProServer(args.Length == 3 ? args[1] : null, args.Length == 3 ? args[2] : null, Console.Out).SendEvent;
            else
            {
                Console.Error.WriteLine("usage: OrionServers arm PORT | OrionServers pro [LOGIN PASSWORD]");
                return 2;
            }
            Console.WriteLine("serving; type one event a line");
            string line;
            while ((line = Console.ReadLine()) != null)
                if (line != "") send(line);
            // keeps serving until it is stopped
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
