/*
 * Runs a background thread that keeps an HTTP subscription to a remote server alive, while a local
 * TCP listener on the endpoint named in that subscription accepts connections. ModuleThread wakes
 * about once a second and drives a phase machine. INIT starts the listener, SUBSCRIBE posts an
 * XML-RPC style SETSUBSCRIBE request, SUBSCRIBED waits for an EVENT_OPEN notification to set
 * Connected, and OPEN drops back to SUBSCRIBE when that flag clears. Incoming and outgoing
 * connections share one locked list capped by maxConnections, and the oldest entry is evicted when
 * the cap is reached. Stop sends CLOSESCRIBE, tears down the sockets and connections, then ends
 * the thread.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using System.Collections.Generic;

namespace Orion
{
    /// <summary>
    /// Received messages, notifications and logging calls are all passed through to ParentModule.
    /// The class only adds connection bookkeeping and the subscription state machine on top.
    /// </summary>
    public class OrionPRO
    {
        //поток модуля
        private Thread _ModuleThread;
        //предоставленная сервером Болида сессия для соединения http
        public string BolidAuth = null;
        /// <summary>
        /// This is used without a null check by ReceiveMessage, notifications and every log call,
        /// so it must be set before Start or before any connection reports back.
        /// </summary>
        public Module ParentModule = null;
        //признак активной сессии с сервером Болида, который можно использовать для принятия решения о передаче сообщений
        public volatile bool Connected = false;
        //признак передачи данных на сервер Болида
        public volatile bool Subscribed = false;
        /// <summary>
        /// ServerIP and ServerPort are used both to bind the listener and as IPSERVER and
        /// PORTSERVER in the subscription request, so the remote side is told the same endpoint the
        /// listener uses.
        /// </summary>
        public string ServerIP = "127.0.0.1";
        public int ServerPort = 30000;
        /// <summary>
        /// Host for both HTTP POST requests, which always go to port 8080 on this address.
        /// </summary>
        public string BolidAddress = "127.0.0.1";
        /// <summary>
        /// Login and password are passed through SecurityElement.Escape before going into the
        /// request XML, so characters such as &lt; or &amp; do not break the document.
        /// </summary>
        public string BolidLogin = "ADMINISTRATOR";
        public string BolidPassword = "ORION";
        public string LocalIP = "0.0.0.0";
        /// <summary>
        /// Both values are milliseconds. AcknowledgeTimeOut is handed to every incoming connection.
        /// RestoreConnectionTime is how long SUBSCRIBED waits for Connected before subscribing
        /// again.
        /// </summary>
        public volatile int AcknowledgeTimeOut = 25000;
        public volatile int RestoreConnectionTime = 10000;

        /// <summary>
        /// Phases of the state machine run by ModuleThread_SelfTest: INIT goes to SUBSCRIBE, then
        /// SUBSCRIBED, then OPEN. SUBSCRIBED and OPEN can fall back to SUBSCRIBE, while CLOSED and
        /// TERMINATE are left alone by the self-test.
        /// </summary>
        public enum PHASE
        {
            INIT,//инициализация при загрузке модуля
            SUBSCRIBE,//хочу подписаться
            SUBSCRIBED,//подписка выполнена, ожидаем соединение
            OPEN,//соединение с сессией
            /// <summary>
            /// Set by the module thread after an unsubscribe request is handled. Nothing moves out
            /// of it until Start resets the phase to INIT.
            /// </summary>
            CLOSED,//подписка закрыта
            /// <summary>
            /// Set only by Stop, after the thread has been signalled to end.
            /// </summary>
            TERMINATE//модуль остановлен
        }

        //сигнал завершения потока модуля
        private ManualResetEvent _ThreadExitEvent = new ManualResetEvent(false);
        //сигнал отправки запроса на закрытие сессии
        private AutoResetEvent _UnsubscribeEvent = new AutoResetEvent(false);
        //сигнал окончания работы серверного сокета
        private ManualResetEvent _ServerSocketExitEvent = new ManualResetEvent(true);
        //текущее состояние
        public volatile PHASE Phase = PHASE.INIT;
        //время изменения состояния плагина
        private DateTime _timeStamp = DateTime.Now;
        /// <summary>
        /// Written from the accept callback, the module thread and Start. The lock keeps a reader
        /// from seeing a half-written DateTime.
        /// </summary>
        public DateTime TimeStamp
        {
            get { lock (_mode_obj) { return _timeStamp; } }
            set { lock (_mode_obj) { _timeStamp = value; } }
        }
        /// <summary>
        /// Lock object used only by TimeStamp. It is separate from the Connections lock, so
        /// updating the timestamp never waits on list work.
        /// </summary>
        private Object _mode_obj = new Object();
        //список всех соединений
        private List<OPROCONNECTION> Connections = new List<OPROCONNECTION>();
        //максимальное количество соединений
        public volatile int maxConnections = 10;
        //сокет сервера для приема входящих соединений
        private Socket _serverSocket;

        /// <summary>
        /// Only stores the parent. No thread, socket or request exists until Start is called.
        /// </summary>
        public OrionPRO(Module parent)
        {
            ParentModule = parent;
        }

        //прием входящего соединения
        public void AcceptCallback(IAsyncResult result)
        {
            // The state object is the listener that was passed to BeginAccept, so the same socket
            // is re-armed below.
            Socket listener = (Socket)result.AsyncState;
            // An ObjectDisposedException from EndAccept means CloseServerSocket closed the
            // listener. It is ignored here, and the BeginAccept below then fails the same way and
            // signals the exit event.
            try
            {
                Socket handler = listener.EndAccept(result);
                OpenIncomingConnection(handler, AcknowledgeTimeOut);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception ex)
            {
                if (GreaterOrEqualLogLevel(Tracer.eLogLevel.FATAL)) ModuleThread_DebugMessage("--- Server EndAccept error: " + ex.GetType().ToString() + " ---");
            }
            // The accept loop is re-armed after every callback, including a failed accept, so one
            // bad connection does not stop the listener. The loop ends only when BeginAccept
            // itself throws.
            try
            {
                listener.BeginAccept(new AsyncCallback(AcceptCallback), listener);
                TimeStamp = DateTime.Now;
            }
            catch (ObjectDisposedException)
            {
                if (GreaterOrEqualLogLevel(Tracer.eLogLevel.FATAL)) ModuleThread_DebugMessage("--- Close Server socket ---");
                // Stop waits on this event for up to 5 s, so it must be set on every path that
                // ends the accept loop.
                _ServerSocketExitEvent.Set();
            }
            catch (Exception exc)
            {
                if (GreaterOrEqualLogLevel(Tracer.eLogLevel.FATAL)) ModuleThread_DebugMessage("--- Server socket error:" + exc.GetType().ToString() + " ---");
                listener.Close();
                _ServerSocketExitEvent.Set();
            }
        }

        /// <summary>
        /// Returns false when a listener already exists, so repeated INIT passes cannot bind twice.
        /// The backlog of int.MaxValue asks the OS for its largest queue.
        /// </summary>
        public bool StartServerSocket(string _localIP, int _port)
        {
            if (_serverSocket != null) return false;
            try
            {
                IPEndPoint _iPEndPoint = new IPEndPoint(IPAddress.Parse(_localIP), _port);
                _serverSocket = new Socket(_iPEndPoint.Address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                _serverSocket.Bind(_iPEndPoint);
                _serverSocket.Listen(int.MaxValue);
                _serverSocket.BeginAccept(new AsyncCallback(AcceptCallback), _serverSocket);
                if (GreaterOrEqualLogLevel(Tracer.eLogLevel.FATAL)) ModuleThread_DebugMessage("--- Start Server socket (LocalIP:" + _localIP + " InPort:" + _port.ToString() + ") ---");
                // The event starts set, so Stop does not block when no listener was ever started.
                // It is reset only once the accept loop is running.
                _ServerSocketExitEvent.Reset();
                TimeStamp = DateTime.Now;
                return true;
            }
            catch (Exception) { }//если ошибка то мы сохраняем последнее время TimeStamp, чтоб корректно рестартануть порт
            // The half-built socket is dropped so the guard at the top lets the next INIT pass,
            // about a second later, try binding again.
            if (_serverSocket != null)
            {
                _serverSocket.Close();
                _serverSocket = null;
            }
            if (GreaterOrEqualLogLevel(Tracer.eLogLevel.FATAL)) ModuleThread_DebugMessage("--- Start Server socket error (LocalIP:" + _localIP + " InPort:" + _port.ToString() + ") ---");
            return false;
        }

        /// <summary>
        /// Closing the socket makes the pending accept callback run. Its EndAccept and BeginAccept
        /// then throw ObjectDisposedException, which sets _ServerSocketExitEvent.
        /// </summary>
        public void CloseServerSocket()
        {
            if (_serverSocket != null)
            {
                _serverSocket.Close();
                _serverSocket = null;
            }
        }

        //прнимаем сообщение от подключений в соединении. 
        public void ReceiveMessage(Message _msg)
        {
            // Called by connections and passed straight to the owning module.
            ParentModule.ReceiveMessage(_msg);
        }
        //тело плагина
        private void ModuleThread()
        {
            // The first self-test runs before the first wait, so INIT starts the listener at once
            // rather than after one second.
            ModuleThread_SelfTest();
            WaitHandle[] handles = new WaitHandle[] { _ThreadExitEvent, _UnsubscribeEvent };
            try
            {
                while (true)
                {
                    // Index 0 is the exit event, so if both events are set together, exit wins,
                    // but an unsubscribe still pending is sent before the thread ends.
                    // The 1000 ms timeout makes the self-test run about once a second.
                    switch (WaitHandle.WaitAny(handles, 1000, true))
                    {
                        case 0:
                            if (_UnsubscribeEvent.WaitOne(0)) ModuleThread_Close();
                            return;
                        // The phase becomes CLOSED whether or not the CLOSESCRIBE request
                        // succeeded, and the self-test leaves CLOSED alone, so no resubscribe
                        // happens afterwards.
                        case 1:
                            ModuleThread_Close();
                            Phase = PHASE.CLOSED;
                            break;
                        case WaitHandle.WaitTimeout:
                            ModuleThread_SelfTest();
                            break;
                    }
                }
            }
            catch (ThreadAbortException tex)
            {
                // Stop aborts the thread if it has not ended within 5 s of the exit signal. This
                // logs the abort, and the runtime rethrows it when the catch block ends.
                if (GreaterOrEqualLogLevel(Tracer.eLogLevel.FATAL)) ModuleThread_DebugMessage("---------- ModuleThreadAbortException ----------" + Environment.NewLine + tex.Message + Environment.NewLine + tex.StackTrace);
            }
            catch (Exception ex)
            {
                if (GreaterOrEqualLogLevel(Tracer.eLogLevel.FATAL)) ModuleThread_DebugMessage("---------- ModuleThreadException ----------" + Environment.NewLine + ex.Message + Environment.NewLine + ex.StackTrace);
            }
        }

        //попытка соединиться
        private bool ModuleThread_Connect()
        {
            try
            {
                // Sends the subscription as a single POST and reads the whole response before
                // parsing it.
                WebRequest webRequest = WebRequest.Create("http://" + BolidAddress + ":8080");
                webRequest.Method = "POST";
                webRequest.ContentType = "application/x-www-form-urlencoded";
                // Builds a SETSUBSCRIBE call with the escaped credentials, a fixed SCRIBE value,
                // the listener endpoint, and six port entries numbered 1 to 6, each set to
                // SCRIBEALLDEVICES.
                string _command = "<?xml version=\"1.0\" encoding=\"Windows-1251\" ?><methodCall><methodName>SETSUBSCRIBE</methodName><params><param><value><struct>";
                _command += "<member><name>LOGIN</name><value><string>";
                _command += SecurityElement.Escape(BolidLogin);
                _command += "</string></value></member><member><name>PASSWORD</name><value><string>";
                _command += SecurityElement.Escape(BolidPassword);
                _command += "</string></value></member><member><name>SCRIBE</name><value><int>65535</int></value></member><member><name>IPSERVER</name><value><string>";
                _command += ServerIP;
                _command += "</string></value></member>";
                _command += "<member><name>PORTSERVER</name><value><int>";
                _command += ServerPort.ToString();
                _command += "</int></value></member>";
                _command += "<member><name>PORTS</name><value><array><data>";
                //сообщить о всех выходных портах Болиду
                _command += "<value><struct><member><name>NUMBERPORT</name><value><struct><member><name>ADDRPORT</name><value><int>1</int></value></member></struct></value></member>";
                _command += "<member><name>SCRIBEDEVICES</name><value><string>SCRIBEALLDEVICES</string></value></member></struct></value>";
                _command += "<value><struct><member><name>NUMBERPORT</name><value><struct><member><name>ADDRPORT</name><value><int>2</int></value></member></struct></value></member>";
                _command += "<member><name>SCRIBEDEVICES</name><value><string>SCRIBEALLDEVICES</string></value></member></struct></value>";
                _command += "<value><struct><member><name>NUMBERPORT</name><value><struct><member><name>ADDRPORT</name><value><int>3</int></value></member></struct></value></member>";
                _command += "<member><name>SCRIBEDEVICES</name><value><string>SCRIBEALLDEVICES</string></value></member></struct></value>";
                _command += "<value><struct><member><name>NUMBERPORT</name><value><struct><member><name>ADDRPORT</name><value><int>4</int></value></member></struct></value></member>";
                _command += "<member><name>SCRIBEDEVICES</name><value><string>SCRIBEALLDEVICES</string></value></member></struct></value>";
                _command += "<value><struct><member><name>NUMBERPORT</name><value><struct><member><name>ADDRPORT</name><value><int>5</int></value></member></struct></value></member>";
                _command += "<member><name>SCRIBEDEVICES</name><value><string>SCRIBEALLDEVICES</string></value></member></struct></value>";
                _command += "<value><struct><member><name>NUMBERPORT</name><value><struct><member><name>ADDRPORT</name><value><int>6</int></value></member></struct></value></member>";
                _command += "<member><name>SCRIBEDEVICES</name><value><string>SCRIBEALLDEVICES</string></value></member></struct></value>";
                _command += "</data></array></value></member>";
                _command += "</struct></value></param></params></methodCall>";
                // ContentLength is taken from the encoded byte array and set before
                // GetRequestStream, because the length must be known before the body is written.
                byte[] _commandBytes = Encoding.Default.GetBytes(_command);
                webRequest.ContentLength = _commandBytes.Length;
                string _respond;
                Stream _stream = webRequest.GetRequestStream();
                _stream.Write(_commandBytes, 0, _commandBytes.Length);
                _stream.Close();
                WebResponse webResponse = webRequest.GetResponse();
                _stream = webResponse.GetResponseStream();
                StreamReader _streamReader = new StreamReader(_stream);
                _respond = _streamReader.ReadToEnd();
                _streamReader.Close();
                _stream.Close();
                webResponse.Close();
                XmlDocument _xmlDocument = new XmlDocument();
                // A null resolver stops the parser from fetching any external entity or DTD named
                // in the response.
                _xmlDocument.XmlResolver = null;
                _xmlDocument.LoadXml(_respond);
                // Each member is read as a name child followed by a value child. A RESULT other
                // than "METHOD IS EXECUTE" fails the call, and a GUID is kept as the session for
                // CLOSESCRIBE. A response with no RESULT member counts as success.
                XmlNodeList _memberList = _xmlDocument.GetElementsByTagName("member");
                foreach (XmlNode x_node in _memberList)
                {
                    if (x_node.ChildNodes[0].InnerText == "RESULT")
                    {
                        if (x_node.ChildNodes[1].InnerText != "METHOD IS EXECUTE")
                        {
                            //error
                            if (GreaterOrEqualLogLevel(Tracer.eLogLevel.ERROR)) ModuleThread_DebugMessage("SUBSCRIBE Error");
                            ModuleThread_SetSubscribed(false);
                            return false;
                        }
                    }
                    if (x_node.ChildNodes[0].InnerText == "GUID")
                    {//сессия
                        BolidAuth = x_node.ChildNodes[1].InnerText;
                    }
                }
            }
            catch (Exception) 
            {//error
                if (GreaterOrEqualLogLevel(Tracer.eLogLevel.ERROR)) ModuleThread_DebugMessage("SUBSCRIBE Error");
                ModuleThread_SetSubscribed(false);
                return false;
            }
            if (GreaterOrEqualLogLevel(Tracer.eLogLevel.STATUS)) ModuleThread_DebugMessage("SUBSCRIBED");
            // The subscribed event is raised only if the flag actually changes, so repeated
            // successful subscriptions notify the module once.
            ModuleThread_SetSubscribed(true);
            return true;
        }
        //попытка закрыть соединение
        private bool ModuleThread_Close()
        {
            try
            {
                WebRequest webRequest = WebRequest.Create("http://" + BolidAddress + ":8080");
                webRequest.Method = "POST";
                webRequest.ContentType = "application/x-www-form-urlencoded";

                // CLOSESCRIBE carries the credentials and the GUID from the last successful
                // subscription. The response is read but not examined, so any HTTP success counts
                // as unsubscribed.
                string _command = "<?xml version=\"1.0\" encoding=\"Windows-1251\" ?><methodCall><methodName>CLOSESCRIBE</methodName><params><param><value><struct>";
                _command += "<member><name>LOGIN</name><value><string>";
                _command += SecurityElement.Escape(BolidLogin);
                _command += "</string></value></member><member><name>PASSWORD</name><value><string>";
                _command += SecurityElement.Escape(BolidPassword);
                _command += "</string></value></member><member><name>GUID</name><value><string>";
                _command += BolidAuth;
                _command += "</string></value></member></struct></value></param></params></methodCall>";
                byte[] _commandBytes = Encoding.Default.GetBytes(_command);
                webRequest.ContentLength = _commandBytes.Length;
                string _respond;
                Stream _stream = webRequest.GetRequestStream();
                _stream.Write(_commandBytes, 0, _commandBytes.Length);
                _stream.Close();
                WebResponse webResponse = webRequest.GetResponse();
                _stream = webResponse.GetResponseStream();
                StreamReader _streamReader = new StreamReader(_stream);
                _respond = _streamReader.ReadToEnd();
                _streamReader.Close();
                _stream.Close();
                webResponse.Close();
            }
            catch (Exception)
            {//error
                if (GreaterOrEqualLogLevel(Tracer.eLogLevel.ERROR)) ModuleThread_DebugMessage("UNSUBSCRIBE Error");
                // Subscribed is left unchanged on failure, so no EVENT_UNSUB is raised.
                return false;
            }
            if (GreaterOrEqualLogLevel(Tracer.eLogLevel.STATUS)) ModuleThread_DebugMessage("UNSUBSCRIBED");
            ModuleThread_SetSubscribed(false);
            return true;
        }

        //состотяния плагина
        private void ModuleThread_SelfTest()
        {
            // Runs once at thread start and then on each one-second timeout, so every phase check
            // repeats at most about once a second.
            switch (Phase)
            {
                //если это первое запуск - подписаться
                case PHASE.INIT:
                    // If the bind fails, the phase stays INIT and the listener is retried on the
                    // next tick.
                    if (StartServerSocket(ServerIP, ServerPort)) Phase = PHASE.SUBSCRIBE;
                    break;
                //что мы хотим подписаться
                case PHASE.SUBSCRIBE:
                    if (ModuleThread_Connect())
                    {//попытка подписки и если удачная
                        Phase = PHASE.SUBSCRIBED;//ждем связи со сервером
                        // Marks the start of the wait for Connected, which the SUBSCRIBED branch
                        // measures against RestoreConnectionTime.
                        TimeStamp = DateTime.Now;
                    }
                    break;
                case PHASE.SUBSCRIBED:
                    //если соединили со сервером то просто меняем статус
                    if (Connected)
                    {
                        Phase = PHASE.OPEN;
                        TimeStamp = DateTime.Now;
                    }
                    else if (DateTime.Now >= TimeStamp.AddMilliseconds(RestoreConnectionTime))//соединений нет а время вышло - подписаться заново
                    {
                        Phase = PHASE.SUBSCRIBE;
                    }
                    break;
                case PHASE.OPEN:
                    //если отпала связь с сервером Болида - то переподписаться, а не закрывать
                    if (!Connected) Phase = PHASE.SUBSCRIBE;
                    break;
                case PHASE.CLOSED:
                    break;
                case PHASE.TERMINATE:
                    break;
            }
        }

        //запускаем плагин
        public bool Start()
        {
            // Only one module thread may exist. Stop clears the field, which lets Start run again.
            if (_ModuleThread != null) return false;
            Phase = PHASE.INIT;
            TimeStamp = DateTime.Now;
            Connected = false;
            // Clearing both events keeps a signal left over from an earlier Stop from closing or
            // ending the new thread at once.
            _UnsubscribeEvent.Reset();
            _ThreadExitEvent.Reset();
            try
            {
                _ModuleThread = new Thread(ModuleThread);
                _ModuleThread.Start();
            }
            catch (Exception)
            {
                // If the thread cannot be created or started, Stop undoes any partial state and
                // the phase ends at TERMINATE.
                Stop();
                return false;
            }
            return true;
        }

        //останавливаем плагин
        public void Stop()
        {
            // Raised before the exit event, so the module thread sends CLOSESCRIBE either through
            // its unsubscribe case or through the pending-unsubscribe check in the exit case.
            _UnsubscribeEvent.Set();//скинуть запрос на закрытие
            //отключить прием входящих соединений
            CloseServerSocket();
            //закрыть все соединения
            StopAllConnections();
            // Returns at once when no listener was running, because the event is still set.
            // Otherwise it waits up to 5 s for the accept callback to confirm the listener has
            // closed.
            _ServerSocketExitEvent.WaitOne(5000, true);//дождаться сигнала отключения
            if (_ModuleThread != null)
            {
                // The thread gets 5 s to exit after the signal, then it is aborted and given
                // another 5 s.
                _ThreadExitEvent.Set();
                //дождаться завершения потока
                if (_ModuleThread.IsAlive) if (!_ModuleThread.Join(5000))
                    {
                        _ModuleThread.Abort();
                        _ModuleThread.Join(5000);
                    }
                _ServerSocketExitEvent.WaitOne(5000, true);
                _ModuleThread = null;
            }
            // Connected is cleared here because connection close notifications may not have
            // arrived by this point.
            Connected = false;
            Phase = PHASE.TERMINATE;
        }

        /// <summary>
        /// Reuses the connection to _remoteIP with the latest LastTime, or opens a new outgoing
        /// one. Returns the SendMessage result, or false when a new connection fails to start.
        /// </summary>
        public bool OpenOutgoingConnection(Message _msg, string _remoteIP, int _outPort, int _restoreConnectionTime, 
            int _keepAliveTime, int _acknowledgeTimeOut)
        {
            OPROCONNECTION oldestCn = null;
            bool _success = false;
            lock (Connections)
            {
                //поиск соединения с этим адресом, берем самое последнее по времени
                OPROCONNECTION _connection = null;
                DateTime lastTime = DateTime.MinValue;
                foreach (OPROCONNECTION cn in Connections)
                {
                    // The match is on RemoteIP alone, so any existing entry with that address is
                    // reused whatever its direction.
                    if (cn.RemoteIP == _remoteIP) if (cn.LastTime > lastTime)
                        {
                            lastTime = cn.LastTime;
                            _connection = cn;
                        }
                }

                //если подключение не нашлось то делаем новое
                if (_connection == null)
                {
                    _connection = new OPROCONNECTION(this, null, OPROCONNECTION.DIRECTION.OUTGOING, _remoteIP, _outPort,
                        _restoreConnectionTime, _keepAliveTime, _acknowledgeTimeOut);
                    // The message is sent on the new connection before it joins the list. A send
                    // failure still keeps the connection.
                    if (_connection.Start())//если соединение удалось открыть
                    {
                        _success = _connection.SendMessage(_msg);
                        // The count is taken before the new entry is added. With maxConnections 10
                        // and 10 entries present, one oldest entry is chosen and the new one is
                        // still added.
                        if (Connections.Count >= maxConnections) //достигнуто максимальное количество подключений
                        {
                            //ищем самое старое соединение для закрытия
                            DateTime _time = DateTime.MaxValue;
                            foreach (OPROCONNECTION _cn in Connections)
                            {//сначала ищем среди входящих (без адреса)
                                // Entries with an empty RemoteIP are evicted first. For example,
                                // an empty-address entry last active 1 minute ago is picked over
                                // an addressed one idle for 5 minutes.
                                if (_cn.RemoteIP == "") if (_cn.LastTime < _time)
                                    {
                                        _time = _cn.LastTime;
                                        oldestCn = _cn;
                                    }
                            }
                            if (oldestCn == null)//если входящих нет, ищем любое самое старое
                            {
                                _time = DateTime.MaxValue;
                                foreach (OPROCONNECTION _cn in Connections)
                                {
                                    if (_cn.LastTime < _time)
                                    {
                                        _time = _cn.LastTime;
                                        oldestCn = _cn;
                                    }
                                }
                            }
                        }
                        Connections.Add(_connection);//добавляемся в список
                    }
                    else
                    {
                        // A failed start with a message raises EVENT_SYSTEM_ERROR carrying the
                        // message address, and nothing is added to the list.
                        if (_msg != null) ModuleThread_NotificationMessage(
                           (uint)OPROPLUGIN_EventCode.EVENT_SYSTEM_ERROR, "", 0, _msg.Address);//оповещаем систему об ошибке
                    }
                }
                else
                {
                    _success = _connection.SendMessage(_msg); //отправляем в найденное соединение
                }

            }
            // The evicted connection is stopped after the list lock is released, so its shutdown
            // work does not hold up other list users.
            if (oldestCn != null) oldestCn.Stop();//закрываем самое старое соединение, если число подключений достигло максимального
            return _success;
        }

        //добавление нового соединения
        public bool OpenIncomingConnection(Socket _socket, int _acknowledgeTimeOut)
        {
            OPROCONNECTION oldestCn = null;
            bool _success = false;
            lock (Connections)
            {
                // Incoming entries get an empty RemoteIP and zero port and timing values, which is
                // what the eviction search keys on.
                OPROCONNECTION _connection = new OPROCONNECTION(this, _socket, OPROCONNECTION.DIRECTION.INCOMING, "",
                    0, 0, 0, _acknowledgeTimeOut);
                // If the connection fails to start, it is not added and the method returns false.
                if (_connection.Start())//если соединение запустилось
                {
                    // This uses the same eviction rule as the outgoing path: the oldest
                    // empty-address entry first, otherwise the oldest entry of any kind.
                    if (Connections.Count >= maxConnections) //достигнуто максимальное количество подключений
                    {
                        //ищем самое старое соединение для закрытия
                        DateTime _time = DateTime.MaxValue;
                        foreach (OPROCONNECTION _cn in Connections)
                        {
                            if (_cn.RemoteIP == "") if (_cn.LastTime < _time)
                                {
                                    _time = _cn.LastTime;
                                    oldestCn = _cn;
                                }
                        }
                        if (oldestCn == null)//если входящих нет, ищем любое самое старое
                        {
                            _time = DateTime.MaxValue;
                            foreach (OPROCONNECTION _cn in Connections)
                            {
                                if (_cn.LastTime < _time)
                                {
                                    _time = _cn.LastTime;
                                    oldestCn = _cn;
                                }
                            }
                        }
                    }
                    Connections.Add(_connection);
                    _success = true;
                }
            }
            if (oldestCn != null) oldestCn.Stop();
            return _success;
        }

        //закрытие входящих соединений с адресом
        public void CloseIncomingConnections(string _remoteIP)
        {
            // Matching entries are gathered under the lock and stopped afterwards. If a Stop call
            // removes its entry through RemoveConnection, the foreach is never enumerating the
            // list at that moment.
            List<OPROCONNECTION> _list = new List<OPROCONNECTION>();
            lock (Connections)
            {
                foreach (OPROCONNECTION _cn in Connections)
                {
                    if (_cn.Direction == OPROCONNECTION.DIRECTION.INCOMING) if (_cn.RemoteIP == _remoteIP)
                            _list.Add(_cn);
                }
            }
            foreach (OPROCONNECTION _cn in _list)
            {
                _cn.Stop();
            }
        }
        /// <summary>
        /// Returns false when the entry is no longer in the list, so removing the same connection
        /// twice is harmless.
        /// </summary>
        public bool RemoveConnection(OPROCONNECTION cn)
        {
            lock (Connections)
            {
                return Connections.Remove(cn);
            }
        }

        //закрываем соединения с адресом
        public void StopConnections(string _remoteIP)
        {
            // Matches on address only, in both directions. Passing an empty string selects the
            // incoming connections that still carry no address.
            List<OPROCONNECTION> _list = new List<OPROCONNECTION>();
            lock (Connections)
            {
                foreach (OPROCONNECTION _cn in Connections)
                {
                    if (_cn.RemoteIP == _remoteIP) _list.Add(_cn);//добавляем в временный список
                }
            }
            foreach (OPROCONNECTION _cn in _list)//закрываем соединения в временном списке
            {
                _cn.Stop();
            }
        }
        //закрыть все соединения в одном потоке выполнения
        public void StopAllConnections()
        {
            // A snapshot array is stopped outside the lock, so stopping connections never happens
            // while the list lock is held.
            OPROCONNECTION[] _list = null;
            lock (Connections)//копируем список во временную переменную
            {
                _list = new OPROCONNECTION[Connections.Count];
                Connections.CopyTo(_list);
            }
            //закрытие соединение не в lock
            for (int i = 0; i < _list.Length; i++)
            {
                _list[i].Stop();
            }
        }
        /// <summary>
        /// Notifies the module only on a real change. The flag is updated after the notification,
        /// so a handler still reads the old value of Subscribed.
        /// </summary>
        private void ModuleThread_SetSubscribed(bool _subscribed)
        {
            if (Subscribed == _subscribed) return;
            if (_subscribed) ModuleThread_NotificationMessage((uint)OPROPLUGIN_EventCode.EVENT_SUB,"",0,"");
            else ModuleThread_NotificationMessage((uint)OPROPLUGIN_EventCode.EVENT_UNSUB,"",0,"");
            Subscribed = _subscribed;
        }

        //обработка уведомлений о состоянии соединения
        public void ModuleThread_NotificationMessage(uint _res, string _text, int _messageid, string _ip)
        {
            // Only EVENT_OPEN and EVENT_CLOSE change Connected, which the self-test reads. Every
            // code, including those two, is then passed on to the module.
            switch (_res)
            {
                case (uint)OPROPLUGIN_EventCode.EVENT_OPEN:
                    Connected = true;
                    break;
                case (uint)OPROPLUGIN_EventCode.EVENT_CLOSE:
                    Connected = false;
                    break;
            }
            //пересылка уведомления в модуль
            ParentModule.ModuleThread_NotificationMessage(_res,_text,_messageid,_ip);
        }

        /// <summary>
        /// These three members only pass log-level checks and debug text to ParentModule, which
        /// decides what is written.
        /// </summary>
        public bool GreaterOrEqualLogLevel(Tracer.eLogLevel logLevel)
        {
            return ParentModule.GreaterOrEqualLogLevel(logLevel);
        }
        public bool EqualLogLevel(Tracer.eLogLevel logLevel)
        {
            return ParentModule.EqualLogLevel(logLevel);
        }        
        public void ModuleThread_DebugMessage(string _text)
        {
            ParentModule.ModuleThread_DebugMessage(_text);
        }

    }
}
