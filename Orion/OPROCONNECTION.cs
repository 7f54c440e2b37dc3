/*
 * Runs one TCP connection between the parent module and a remote peer. A dedicated connection
 * thread waits on a set of events, and in priority order it exits, connects or reconnects, sends
 * one queued acknowledgement, or sends one queued message and blocks until that message is
 * acknowledged or times out. Asynchronous receive callbacks append incoming bytes to a shared
 * buffer, cut complete frames out of it, unpack them for the parent and queue an acknowledgement
 * for each frame. Connection state and message results go to the parent as notifications. Start
 * must run before the thread does any work, and Stop tears it down and reports every message still
 * queued as closed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Threading;

namespace Orion
{
    public class OPROCONNECTION
    {
        /// <summary>
        /// Incoming connections wrap a socket handed to the constructor, while outgoing ones build
        /// their own socket from RemoteIP and RemotePort.
        /// </summary>
        public enum DIRECTION { INCOMING = 0, OUTGOING = 1 };
        /// <summary>
        /// Sizes receiveBuffer, so it bounds how many bytes of unparsed frames can be held between
        /// receive callbacks.
        /// </summary>
        public const int MaxBuffSize = 32768;
        /// <summary>
        /// Substituted by Start when RemotePort is 0.
        /// </summary>
        public const int DefaultPort = 30000;

        /// <summary>
        /// Aliases map the connection's events to the ResultCode values reported to the parent: an
        /// unacknowledged message is reported as undelivered, and a send failure or closed socket
        /// as a send error.
        /// </summary>
        private const uint RES_MESSAGE_DELIVERED = ResultCode.Message_Delivered;
        private const uint RES_MESSAGE_SENT = ResultCode.Message_Sent;
        private const uint RES_ACK_TIMEOUT = ResultCode.Message_Undelivered;
        private const uint RES_CONNECTION_CLOSED = ResultCode.Message_SendError;
        private const uint RES_CONNECT_ERROR = ResultCode.Message_ConnectError;
        private const uint RES_CONNECTION_ESTABLISHED = ResultCode.ModuleStatus_Connected;
        private const uint RES_CONNECTION_LOST = ResultCode.ModuleStatus_Disconnected;

        public OrionPRO ParentModule = null;
        public volatile bool Connected = false;
        /// <summary>
        /// Only the first receiveBufferCount bytes are valid; an incomplete frame is kept at the
        /// front until the next receive completes it.
        /// </summary>
        public byte[] receiveBuffer = new byte[MaxBuffSize];
        public int receiveBufferCount = 0;
        public volatile DIRECTION Direction = DIRECTION.OUTGOING;
        private Thread _ConnectionThread = null;

        /// <summary>
        /// Outgoing message queue, always accessed under a lock on itself; once it holds
        /// MaxSendMessagesCount entries, adding one drops the oldest.
        /// </summary>
        private List<Message> SendBuff = new List<Message>();
        public volatile int MaxSendMessagesCount = 256;

        /// <summary>
        /// Acknowledgements have their own queue and event so the connection thread, which checks
        /// this event before the message event, sends them ahead of messages.
        /// </summary>
        private List<Message> SendAckBuff = new List<Message>();
        public volatile int MaxSendAckCount = 256;

        /// <summary>
        /// Timeout for the connection thread's WaitAny; -1 waits forever, and Start sets it from
        /// Direction and KeepAliveTime.
        /// </summary>
        private int _IdleTimeOut = -1;
        /// <summary>
        /// Delay applied before an outgoing connect attempt: 0 on the first attempt, then
        /// RestoreConnectionTime in milliseconds for every reconnect.
        /// </summary>
        private int _ConnectWaitTimeOut = 0;

        /// <summary>
        /// Milliseconds, passed straight to WaitAny while waiting for an acknowledgement.
        /// </summary>
        public volatile int AcknowledgeTimeOut = 25000;
        /// <summary>
        /// RestoreConnectionTime and KeepAliveTime are in seconds (the code multiplies them by
        /// 1000), and 0 disables reconnecting or the idle timeout respectively.
        /// </summary>
        public volatile int RestoreConnectionTime = 0;
        public volatile int KeepAliveTime = 0;

        public Socket Socket = null;

        private DateTime _lastTime = DateTime.Now;
        private Object _time_obj = new Object();

        public volatile string RemoteIP = "";
        public volatile int RemotePort = 0;

        /// <summary>
        /// The two queue events are manual-reset so they stay signalled while their queue is
        /// non-empty; the consumer resets each one under the queue lock when the queue empties.
        /// </summary>
        private ManualResetEvent _SendMessageEvent = new ManualResetEvent(false);
        private ManualResetEvent _SendAckEvent = new ManualResetEvent(false);
        private AutoResetEvent _AckReceivedEvent = new AutoResetEvent(false);
        /// <summary>
        /// Auto-reset, so each Set produces exactly one connect attempt.
        /// </summary>
        private AutoResetEvent _ConnectEvent = new AutoResetEvent(false);
        private ManualResetEvent _ThreadExitEvent = new ManualResetEvent(false);
        /// <summary>
        /// Starts signalled to mean no receive is outstanding; it is reset when BeginReceive is
        /// issued and set again when the receive chain ends, and Stop waits on it.
        /// </summary>
        private ManualResetEvent _ReceiveThreadExitEvent = new ManualResetEvent(true);

        /// <summary>
        /// Only stores settings; no thread, socket activity or event change happens until Start.
        /// </summary>
        public OPROCONNECTION(OrionPRO _parentModule, Socket _socket, DIRECTION _direction, string _remoteIP, int _remotePort, int _restoreConnectionTime, int _keepAliveTime, int _acknowledgeTimeOut)
        {
            ParentModule = _parentModule;
            Socket = _socket;
            Direction = _direction;
            RemoteIP = _remoteIP;
            RemotePort = _remotePort;
            RestoreConnectionTime = _restoreConnectionTime;
            KeepAliveTime = _keepAliveTime;
            AcknowledgeTimeOut = _acknowledgeTimeOut;
        }

        /// <summary>
        /// Both accessors lock _time_obj so a reader on another thread never sees a partly written
        /// DateTime.
        /// </summary>
        public DateTime LastTime
        {
            get
            {
                lock (_time_obj)
                {
                    return _lastTime;
                }
            }
            set
            {
                lock (_time_obj)
                {
                    _lastTime = value;
                }
            }
        }

        /// <summary>
        /// Returns false only for a null message. When the queue is full the oldest entry is
        /// removed without notification, so true does not promise delivery: with
        /// MaxSendMessagesCount 256 and 256 queued, the add drops index 0 and the count stays 256.
        /// Setting the event inside the lock pairs with the consumer's reset under the same lock,
        /// so a new message cannot be left unsignalled.
        /// </summary>
        public bool SendMessage(Message _msg)
        {
            if (_msg != null)
            {
                lock (SendBuff)
                {
                    if (SendBuff.Count >= MaxSendMessagesCount)
                    {
                        SendBuff.RemoveAt(0);
                    }
                    SendBuff.Add(_msg);
                    _SendMessageEvent.Set();
                    return true;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Same bounded queue and signalling as SendMessage, applied to acknowledgements;
        /// ReceiveCallback is the caller shown here.
        /// </summary>
        public bool SendAck(Message _msg)
        {
            if (_msg != null)
            {
                lock (SendAckBuff)
                {
                    if (SendAckBuff.Count >= MaxSendAckCount)
                    {
                        SendAckBuff.RemoveAt(0);
                    }
                    SendAckBuff.Add(_msg);
                    _SendAckEvent.Set();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false if a thread already exists, if no local IPv4 address can be found, or if
        /// the thread fails to start. The events are reset so the first thing the new thread does
        /// is handle the signalled connect event.
        /// </summary>
        public bool Start()
        {
            if (_ConnectionThread != null)
                return false;

            _ThreadExitEvent.Reset();
            _SendMessageEvent.Reset();
            _SendAckEvent.Reset();
            _ConnectEvent.Set();
            _AckReceivedEvent.Reset();
            // No receive is outstanding yet, so Stop must not wait for one.
            _ReceiveThreadExitEvent.Set();
            _ConnectWaitTimeOut = 0;

            // When the parent has no local IP, the first IPv4 address of this host's name is
            // stored on the parent; with none, Start fails before any thread is created.
            if (ParentModule.LocalIP == null || ParentModule.LocalIP == "")
            {
                IPHostEntry iphe = Dns.GetHostEntry(Dns.GetHostName());
                bool found = false;
                for (int i = 0; i < iphe.AddressList.Length; i++)
                {
                    if (iphe.AddressList[i].AddressFamily == AddressFamily.InterNetwork)
                    {
                        ParentModule.LocalIP = iphe.AddressList[i].ToString();
                        found = true;
                        break;
                    }
                }
                if (!found)
                    return false;
            }

            if (RemotePort == 0)
                RemotePort = DefaultPort;

            // Incoming connections never time out. Outgoing ones use KeepAliveTime as the idle
            // timeout, so a value of 30 gives WaitAny a 30000 ms limit, after which the timeout
            // branch of the thread loop runs.
            switch (Direction)
            {
                case DIRECTION.INCOMING:
                    _IdleTimeOut = -1;
                    break;
                case DIRECTION.OUTGOING:
                    if (KeepAliveTime == 0)
                        _IdleTimeOut = -1;
                    else
                        _IdleTimeOut = KeepAliveTime * 1000;
                    break;
            }
            try
            {
                _ConnectionThread = new Thread(ConnectionThread);
                _ConnectionThread.Start();
            }
            catch (Exception)
            {
                // Resets fields and reports queued messages so a failed start leaves no
                // half-started state.
                Stop();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Signals the thread to exit and allows it 5 seconds, then aborts it and waits another 5.
        /// It waits up to 5 seconds for the receive chain to end, closes the socket and reports
        /// every still-queued message with RES_CONNECTION_CLOSED.
        /// </summary>
        public void Stop()
        {
            if (_ConnectionThread != null)
            {
                _ThreadExitEvent.Set();
                if (_ConnectionThread.IsAlive)
                    if (!_ConnectionThread.Join(5000))
                    {
                        _ConnectionThread.Abort();
                        _ConnectionThread.Join(5000);
                    }
                _ReceiveThreadExitEvent.WaitOne(5000, true);
                _ConnectionThread = null;
            }
            if (Socket != null)
                Socket.Close();
            ConnectionThread_DeleteMessages(RES_CONNECTION_CLOSED);
        }

        /// <summary>
        /// Drops the first index bytes by moving the rest to the front. With 100 valid bytes and
        /// index 40, 60 bytes are copied and the count becomes 60. An index of 0 leaves the buffer
        /// unchanged, and an index at or past the count empties it.
        /// </summary>
        private void ShiftLeftReceiveBuffer(int index)
        {
            if (index < receiveBufferCount)
            {
                if (index > 0)
                {
                    int count = receiveBufferCount - index;
                    Array.Copy(receiveBuffer, index, receiveBuffer, 0, count);
                    receiveBufferCount = count;
                }
            }
            else
                receiveBufferCount = 0;
        }

        /// <summary>
        /// Runs on an I/O callback thread, not the connection thread. Each Good frame is unpacked,
        /// handed to the parent and cut from the buffer, and the loop repeats until no whole frame
        /// remains. The next receive is then posted to write after the kept bytes. A zero-byte read
        /// or any exception ends the chain: the socket is closed as RES_CONNECTION_CLOSED and
        /// _ReceiveThreadExitEvent is set.
        /// </summary>
        public void ReceiveCallback(IAsyncResult result)
        {
            try
            {
                int read = Socket.EndReceive(result);
                if (0 != read)
                {
                    receiveBufferCount += read;
                    ORIONPROMessagePacker.FrameInfo frameInfo;
                    do
                    {
                        frameInfo = ORIONPROMessagePacker.GetFrameInfo(receiveBuffer, 0, receiveBufferCount);
                        switch (frameInfo.FrameType)
                        {
                            case ORIONPROMessagePacker.FrameType.Bad:
                                // A Bad frame discards everything buffered, including any
                                // following bytes.
                                receiveBufferCount = 0;
                                break;
                            case ORIONPROMessagePacker.FrameType.Partial:
                                if (EqualLogLevel(Tracer.eLogLevel.DEBUG))
                                    ConnectionThread_DebugMessage("REC PARTIAL: " + Encoding.Default.GetString(receiveBuffer, frameInfo.Offset, frameInfo.Count));
                                // Bytes before the start of the partial frame are dropped, so the
                                // partial frame sits at offset 0 for the next read.
                                ShiftLeftReceiveBuffer(frameInfo.Offset);
                                break;
                            case ORIONPROMessagePacker.FrameType.Good:
                                if (EqualLogLevel(Tracer.eLogLevel.DEBUG))
                                    ConnectionThread_DebugMessage("REC: " + Encoding.Default.GetString(receiveBuffer, frameInfo.Offset, frameInfo.Count));
                                Message msg = new Message("", receiveBuffer, frameInfo.Offset, frameInfo.Count);
                                if (ORIONPROMessagePacker.Unpack(msg, EqualLogLevel(Tracer.eLogLevel.INFO)))
                                {
                                    if (EqualLogLevel(Tracer.eLogLevel.INFO))
                                        ConnectionThread_DebugMessage("RecMsg: " + msg.Get("DEBUG").ToString());
                                    ParentModule.ReceiveMessage(msg);
                                }
                                else
                                {
                                    if (EqualLogLevel(Tracer.eLogLevel.INFO))
                                        ConnectionThread_DebugMessage("RecUndefMsg");
                                }
                                // Removes the frame and anything before it, so the next
                                // GetFrameInfo call starts from offset 0 again.
                                ShiftLeftReceiveBuffer(frameInfo.Offset + frameInfo.Count);
                                // An acknowledgement is queued for every good frame, even one that
                                // failed to unpack.
                                SendAck(new Message("ACKNOWLEDGE_ARM_ORION"));
                                break;
                        }
                    } while (frameInfo.FrameType == ORIONPROMessagePacker.FrameType.Good);
                    // Continues the receive after the bytes still held, using only the space left
                    // in the buffer.
                    Socket.BeginReceive(receiveBuffer, receiveBufferCount, receiveBuffer.Length - receiveBufferCount, SocketFlags.None, new AsyncCallback(ReceiveCallback), null);
                    return;
                }
            }
            catch (Exception)
            {
            }
            if (GreaterOrEqualLogLevel(Tracer.eLogLevel.STATUS))
                ConnectionThread_DebugMessage("Connection was closed (" + RemoteIP +":" + RemotePort + ")");
            ConnectionThread_CloseSocket(RES_CONNECTION_CLOSED);
            _ReceiveThreadExitEvent.Set();
        }

        /// <summary>
        /// WaitAny returns the lowest signalled index, so exit wins over connect, connect over
        /// acknowledgements, and acknowledgements over messages. Because the queue events stay set
        /// while items remain, each pass sends one item and the loop drains the queues. On leaving,
        /// the socket is closed, the parent is asked to remove this connection and leftover
        /// messages are reported.
        /// </summary>
        private void ConnectionThread()
        {
            WaitHandle[] waitHandle =
                {
					_ThreadExitEvent,
					_ConnectEvent,
					_SendAckEvent,
                    _SendMessageEvent,
                };
            try
            {
                bool threadExitFlag = true;
                while (threadExitFlag)
                    switch (WaitHandle.WaitAny(waitHandle, _IdleTimeOut))
                    {
                        case 0:
                            threadExitFlag = false;
                            break;
                        case 1:
                            ConnectionThread_Connect();
                            break;
                        case 2:
                            ConnectionThread_SendAck();
                            break;
                        case 3:
                            ConnectionThread_SendMessage();
                            break;
                        case WaitHandle.WaitTimeout:
                            ConnectionThread_Test();
                            break;
                    }
            }
            catch (ThreadAbortException)
            {
                // Clearing the field makes a later Stop skip the join and lets Start create a new
                // thread.
                _ConnectionThread = null;
            }
            catch (Exception)
            {
                _ConnectionThread = null;
            }
            if (Socket != null)
                Socket.Close();
            ParentModule.RemoveConnection(this);
            ConnectionThread_DeleteMessages(RES_CONNECTION_CLOSED);
        }

        /// <summary>
        /// Takes one acknowledgement off the queue and resets the event under the same lock once
        /// the queue is empty, pairing with the Set in SendAck. The send is synchronous. If Pack
        /// returns false the acknowledgement is dropped without being sent. Otherwise it returns
        /// right after the send, and an exception falls through to closing the socket.
        /// </summary>
        private void ConnectionThread_SendAck()
        {
            Message msg = null;
            try
            {
                lock (SendAckBuff)
                {
                    if (SendAckBuff.Count > 0)
                    {
                        msg = SendAckBuff[0];
                        SendAckBuff.RemoveAt(0);
                    }
                    if (SendAckBuff.Count == 0)
                        _SendAckEvent.Reset();
                }
                if (msg != null)
                {
                    if (ORIONPROMessagePacker.Pack(msg))
                    {
                        if (GreaterOrEqualLogLevel(Tracer.eLogLevel.DEBUG))
                            ConnectionThread_DebugMessage("SEND (" + RemoteIP + ":" + RemotePort + ") " + msg.Text);
                        else if (GreaterOrEqualLogLevel(Tracer.eLogLevel.INFO))
                            ConnectionThread_DebugMessage("SendAck (" + RemoteIP + ":" + RemotePort + ")");
                        Socket.Send(msg.Content);
                    }
                    return;
                }
            }
            catch (Exception)
            {
            }
            ConnectionThread_CloseSocket(RES_CONNECTION_CLOSED);
        }

        /// <summary>
        /// Dequeues one message as SendAck does, sends it, reports it as sent, then blocks the
        /// connection thread until it is acknowledged. An acknowledgement reports delivery and
        /// returns. A timeout reports it undelivered and then closes the socket, which for an
        /// outgoing connection with a restore time leads to a reconnect.
        /// </summary>
        private void ConnectionThread_SendMessage()
        {
            Message msg = null;
            try
            {
                lock (SendBuff)
                {
                    if (SendBuff.Count > 0)
                    {
                        msg = SendBuff[0];
                        SendBuff.RemoveAt(0);
                    }
                    if (SendBuff.Count == 0)
                        _SendMessageEvent.Reset();
                }
                if (msg != null)
                {
                    if (ORIONPROMessagePacker.Pack(msg))
                    {
                        if (GreaterOrEqualLogLevel(Tracer.eLogLevel.DEBUG))
                            ConnectionThread_DebugMessage("SEND (" + RemoteIP + ":" + RemotePort + ") " + msg.Text);
                        else if (GreaterOrEqualLogLevel(Tracer.eLogLevel.INFO))
                            ConnectionThread_DebugMessage("SendMessage (" + RemoteIP + ":" + RemotePort + ")");
                        // Cleared before sending so an earlier signal is not taken as the
                        // acknowledgement of this message.
                        _AckReceivedEvent.Reset();
                        Socket.Send(msg.Content);

                        ConnectionThread_NotificationMessage(RES_MESSAGE_SENT, "", 0, RemoteIP);

                        if (WaitAcknowledge(AcknowledgeTimeOut))
                        {
                            ConnectionThread_NotificationMessage(RES_MESSAGE_DELIVERED, "", 0, RemoteIP);
                            return;
                        }
                        ConnectionThread_NotificationMessage(RES_ACK_TIMEOUT, "", 0, RemoteIP);
                    }
                }
            }
            catch (Exception)
            {
                // A failure after dequeuing is reported for this message; the messages still
                // queued are reported by the close that follows.
                if (msg != null)
                    ConnectionThread_NotificationMessage(RES_CONNECTION_CLOSED, "", 0, RemoteIP);
            }
            ConnectionThread_CloseSocket(RES_CONNECTION_CLOSED);
        }

        /// <summary>
        /// Exit or timeout yields false and an acknowledgement signal yields true. A queued
        /// outgoing acknowledgement means the peer may be waiting for us while we wait for it, so
        /// that case goes to WaitAcknowledgeDeadlock.
        /// </summary>
        private bool WaitAcknowledge(int timeout)
        {
            WaitHandle[] waitHandle =
                {
					_ThreadExitEvent,
					_AckReceivedEvent,
                    _SendAckEvent
				};
            switch (WaitHandle.WaitAny(waitHandle, timeout))
            {
                case 0:
                    break;
                case 1:
                    return true;
                case 2:
                    return WaitAcknowledgeDeadlock(timeout);
                case WaitHandle.WaitTimeout:
                    break;
            }
            return false;
        }

        /// <summary>
        /// Keeps sending queued acknowledgements while still waiting for this message's
        /// acknowledgement, within the original budget. diff is the elapsed time in milliseconds,
        /// since ticks are 100 ns and 10000 ticks make 1 ms. For example, with a timeout of 25000
        /// and 4000 ms elapsed, the next wait is 21000 ms.
        /// </summary>
        private bool WaitAcknowledgeDeadlock(int timeout)
        {
            if (GreaterOrEqualLogLevel(Tracer.eLogLevel.INFO))
                ConnectionThread_DebugMessage("Acknowledge deadlock detected");
            long begin = DateTime.Now.Ticks;
            long diff = 0;
            ConnectionThread_SendAck();
            while (diff < timeout)
            {
                WaitHandle[] waitHandle =
                    {
					    _ThreadExitEvent,
					    _AckReceivedEvent,
                        _SendAckEvent
				    };
                switch (WaitHandle.WaitAny(waitHandle, timeout - (int)diff))
                {
                    case 0:
                        return false;
                    case 1:
                        return true;
                    case 2:
                        // Only one acknowledgement is sent per pass; the event stays set while
                        // more remain, so the next WaitAny returns index 2 again.
                        ConnectionThread_SendAck();
                        break;
                    case WaitHandle.WaitTimeout:
                        return false;
                }
                diff = (DateTime.Now.Ticks - begin) / 10000;
            }
            return false;
        }

        /// <summary>
        /// Outgoing connections with an empty RemoteIP or a host name without an IPv4 address end
        /// the thread. The first attempt logs a connect and sets the delay for later attempts, so a
        /// RestoreConnectionTime of 10 means each reconnect waits 10000 ms on the exit event. On
        /// failure the switch breaks to ConnectionThread_CloseSocket, which sets the connect event
        /// again when a restore time is set, giving the retry loop.
        /// </summary>
        private void ConnectionThread_Connect()
        {
            switch (Direction)
            {
                case DIRECTION.OUTGOING:
                    if (RemoteIP == "")
                    {
                        _ThreadExitEvent.Set();
                        return;
                    }
                    if (_ThreadExitEvent.WaitOne(_ConnectWaitTimeOut, true))
                        return;
                    // Clears any connect request raised during the delay so this attempt covers
                    // it.
                    _ConnectEvent.Reset();
                    if (_ConnectWaitTimeOut == 0)
                    {
                        if (GreaterOrEqualLogLevel(Tracer.eLogLevel.STATUS))
                            ConnectionThread_DebugMessage("Outgoing connection: Connect (" + RemoteIP + ":" + RemotePort + ")");
                        _ConnectWaitTimeOut = RestoreConnectionTime * 1000;
                    }
                    else
                    {
                        if (GreaterOrEqualLogLevel(Tracer.eLogLevel.STATUS))
                            ConnectionThread_DebugMessage("Outgoing connection: Reconnect (" + RemoteIP + ":" + RemotePort + ")");
                    }
                    try
                    {
                        IPEndPoint localAddress = new IPEndPoint(IPAddress.Parse(ParentModule.LocalIP), 0);
                        IPAddress remoteAddress = new IPAddress(0);
                        if (!IPAddress.TryParse(RemoteIP, out remoteAddress))
                        {
                            IPHostEntry iphe = Dns.GetHostEntry(RemoteIP);
                            bool found = false;
                            for (int i = 0; i < iphe.AddressList.Length; i++)
                            {
                                if (iphe.AddressList[i].AddressFamily == AddressFamily.InterNetwork)
                                {
                                    remoteAddress = iphe.AddressList[i];
                                    found = true;
                                    break;
                                }
                            }
                            if (!found)
                            {
                                _ThreadExitEvent.Set();
                                return;
                            }
                        }
                        IPEndPoint remoteEndPoint = new IPEndPoint(remoteAddress, RemotePort);
                        // The local address only chooses the address family; the socket is not
                        // bound to it.
                        Socket = new Socket(localAddress.Address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                        Socket.Connect(remoteEndPoint);
                        Socket.BeginReceive(receiveBuffer, 0, receiveBuffer.Length, SocketFlags.None, new AsyncCallback(ReceiveCallback), null);
                        _ReceiveThreadExitEvent.Reset();
                        ConnectionThread_SetConnected(true);
                    }
                    catch (Exception)
                    {
                        ConnectionThread_NotificationMessage(RES_CONNECT_ERROR, "", 0, RemoteIP);
                        if (GreaterOrEqualLogLevel(Tracer.eLogLevel.STATUS))
                            ConnectionThread_DebugMessage("Outgoing connection: Connect error (" + RemoteIP + ":" + RemotePort + ")");
                        break;
                    }
                    return;
                // An incoming socket is already connected. With no RemoteIP yet, the peer endpoint
                // text is split on ':' so that an endpoint ending in ":51234" gives RemotePort
                // 51234, and the parent closes other incoming connections from that host before
                // this one is marked connected.
                case DIRECTION.INCOMING:
                    try
                    {
                        if (GreaterOrEqualLogLevel(Tracer.eLogLevel.STATUS))
                            ConnectionThread_DebugMessage("Incoming connection: Connect (" + Socket.RemoteEndPoint.ToString() + ")");
                        if (RemoteIP == "")
                        {
                            string EndPoint = Socket.RemoteEndPoint.ToString();
                            string[] parts = EndPoint.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                            int port = 0;
                            if (parts.Length == 2)
                                int.TryParse(parts[1], out port);
                            EndPoint = parts[0];
                            ParentModule.CloseIncomingConnections(EndPoint);
                            RemoteIP = EndPoint;
                            RemotePort = port;
                            ConnectionThread_SetConnected(true);
                        }
                        Socket.BeginReceive(receiveBuffer, 0, receiveBuffer.Length, SocketFlags.None, new AsyncCallback(ReceiveCallback), this);
                        _ReceiveThreadExitEvent.Reset();
                    }
                    catch (Exception)
                    {
                        if (GreaterOrEqualLogLevel(Tracer.eLogLevel.STATUS))
                            ConnectionThread_DebugMessage("Incoming connection: Connect error (close connection)");
                        break;
                    }
                    return;
            }
            // Reached only when a connect step failed in either direction.
            ConnectionThread_CloseSocket(RES_CONNECT_ERROR);
        }
        private void ConnectionThread_Test()
        {
        }

        /// <summary>
        /// Called from both the connection thread and the receive callback. It marks the connection
        /// down (notifying only on change), reports queued messages with _resCode and closes the
        /// socket. Incoming connections then always end the thread; outgoing ones end it unless
        /// RestoreConnectionTime is non-zero, in which case they request a reconnect.
        /// </summary>
        private void ConnectionThread_CloseSocket(uint _resCode)
        {
            ConnectionThread_SetConnected(false);
            ConnectionThread_DeleteMessages(_resCode);
            if (Socket != null)
                Socket.Close();
            switch (Direction)
            {
                case DIRECTION.INCOMING:
                    _ThreadExitEvent.Set();
                    break;
                case DIRECTION.OUTGOING:
                    if (RestoreConnectionTime == 0)
                        _ThreadExitEvent.Set();
                    else
                        _ConnectEvent.Set();
                    break;
            }
        }

        /// <summary>
        /// Drains the message queue one item per locked step and sends one notification per
        /// message, with empty text and id 0. The acknowledgement queue is left untouched.
        /// </summary>
        private void ConnectionThread_DeleteMessages(uint _resCode)
        {
            Message msg = null;
            do
            {
                msg = null;
                lock (SendBuff)
                {
                    if (SendBuff.Count > 0)
                    {
                        msg = SendBuff[0];
                        SendBuff.RemoveAt(0);
                    }
                    if (SendBuff.Count == 0)
                        _SendMessageEvent.Reset();
                }
                if (msg != null)
                    ConnectionThread_NotificationMessage(_resCode, "", 0, RemoteIP);
            } while (msg != null);
        }

        /// <summary>
        /// Notifies only on a real change, so repeated closes yield one disconnect notice, and a
        /// close before any connect yields none.
        /// </summary>
        private void ConnectionThread_SetConnected(bool _connected)
        {
            if (Connected != _connected)
            {
                if (_connected)
                    ConnectionThread_NotificationMessage(RES_CONNECTION_ESTABLISHED, "", 0, RemoteIP);
                else
                    ConnectionThread_NotificationMessage(RES_CONNECTION_LOST, "", 0, RemoteIP);
                Connected = _connected;
            }
        }
        private void ConnectionThread_NotificationMessage(uint _res, string _text, int _messageid, string _ip)
        {
            ParentModule.ModuleThread_NotificationMessage(_res, _text, _messageid, _ip);
        }
        /// <summary>
        /// Log level checks and debug output are delegated to the parent, so every connection
        /// follows the parent's trace setting.
        /// </summary>
        public bool GreaterOrEqualLogLevel(Tracer.eLogLevel logLevel)
        {
            return ParentModule.GreaterOrEqualLogLevel(logLevel);
        }
        public bool EqualLogLevel(Tracer.eLogLevel logLevel)
        {
            return ParentModule.EqualLogLevel(logLevel);
        }
        private void ConnectionThread_DebugMessage(string _text)
        {
            ParentModule.ModuleThread_DebugMessage(_text);
        }
    }
}
