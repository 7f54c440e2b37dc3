/*
 * Manages TCP links that carry framed ORION messages between this module and remote peers, one
 * CONNECTION per link, plus a static registry that caps how many links exist. Each instance runs a
 * worker thread that waits on a set of events to connect, send queued messages and probe idle
 * links. An asynchronous receive callback splits incoming bytes into frames and hands them to the
 * parent Module. Callers only queue messages; the worker stamps each with the local IPv4 address
 * and a counter, sends it and, for ordinary messages, waits for an answer frame that the receive
 * callback signals. Results and link state changes flow back to the Module as notification codes.
 */
using System;
using System.Net;
using System.Threading;
using System.Net.Sockets;
using System.Collections.Generic;

namespace Orion
{
public class CONNECTION
{
// Const       
public const int MaxBuffSize = 4096;
/// <summary>
/// Used by Start when RemotePort is 0.
/// </summary>
public const int DefaultPort = 21338;
// Wait results
const int stEXIT = 0;
/// <summary>
/// Indices into the WaitAny arrays of the worker loop and the acknowledge waits; stCONNECT and
/// stACKNOWLEDGE share the value 1 because each names slot 1 of a different array.
/// </summary>
const int stCONNECT = 1;
const int stACKNOWLEDGE = 1;
const int stSEND_PRIORITY_MESSAGE = 2;
const int stSEND_MESSAGE = 3;
// Notification codes
const uint STATUS_GV_NOT_READY = ResultCode.Message_SendError;
/// <summary>
/// Local aliases mapping the driver's status names onto the ResultCode values passed in
/// notifications to the Module.
/// </summary>
const uint STATUS_GV_NOT_SERIAL_CONNECTIONS_AVAIL = ResultCode.Message_ConnectError;
const uint ORION_MESSAGE_SENT = ResultCode.Message_Sent;
const uint ORION_MESSAGE_ACK = ResultCode.Message_Delivered;
const uint ORION_MESSAGE_NOT_RECEIVED = ResultCode.Message_Undelivered;
const uint STATUS_END_DRV_OPENCHAN = ResultCode.ModuleStatus_Connected;
const uint STATUS_END_DRV_CONNOPENLOST = ResultCode.ModuleStatus_Disconnected;
// Private properties
Thread _ConnectionThread = null;
// Public properties
public Module ParentModule = null;
public volatile Boolean Connected = false;
public enum DIRECTION { INCOMING, OUTGOING };
public volatile DIRECTION Direction = DIRECTION.OUTGOING;
List<Message> SendBuff = new List<Message>();
public volatile int MaxSendMessagesCount = 256;
List<Message> SendPriorityBuff = new List<Message>();
public volatile int MaxSendPriorityMessagesCount = 256;
Message ResponseMessage = null;
Object _responseMessage_obj = new Object();
/// <summary>
/// Wait limit of the worker's event loop in milliseconds; -1 waits forever, so idle probing only
/// happens for outgoing links with KeepAliveTime set.
/// </summary>
int _IdleTimeOut = -1;
/// <summary>
/// Delay before a connect attempt: 0 on the first attempt, then RestoreConnectionTime seconds
/// converted to milliseconds for every reconnect.
/// </summary>
int _ConnectWaitTimeOut = 0;
/// <summary>
/// Milliseconds to wait for an answer frame after sending an ordinary message or a probe.
/// </summary>
public volatile int AcknowledgeTimeOut = 25000;
/// <summary>
/// Seconds; 0 means an outgoing link is not restored after it drops and the worker exits instead.
/// </summary>
public volatile int RestoreConnectionTime = 0;
public volatile int KeepAliveTime = 0;
public Socket Socket = null;

// Private and automation properties
public byte[] Buffer = new byte[MaxBuffSize];  // Current incoming buffer
/// <summary>
/// Count of received bytes currently held in Buffer from index 0; it is also where the next
/// BeginReceive writes.
/// </summary>
public int offset = 0;                         // Buffer pointer
/// <summary>
/// Time of the last successfully unpacked incoming frame; the static registry uses it to pick which
/// link to reuse or evict.
/// </summary>
DateTime _lastTime = DateTime.Now;
Object _time_obj = new Object();
public volatile string RemoteIP = "";
public volatile int RemotePort = 0;
public volatile UInt32 OutCounter = 0;         // Numeric identifier of outgoing message
// Events
ManualResetEvent _SendMessageEvent = new ManualResetEvent(false);
/// <summary>
/// Both send events are manual-reset: they stay signalled while their queue is non-empty and are
/// reset only under the queue lock when a removal leaves it empty, so a message added concurrently
/// always re-signals.
/// </summary>
ManualResetEvent _SendPriorityMessageEvent = new ManualResetEvent(false);
AutoResetEvent _AckReceivedEvent= new AutoResetEvent(false);
AutoResetEvent _ConnectEvent = new AutoResetEvent(false);
ManualResetEvent _ThreadExitEvent = new ManualResetEvent(false);
/// <summary>
/// Signalled while no asynchronous receive is pending; reset after the BeginReceive that starts a
/// link and set again when the receive callback ends, so Stop can wait for the receive side to
/// finish.
/// </summary>
ManualResetEvent _ReceiveThreadExitEvent = new ManualResetEvent(true);

/// <summary>
/// Only stores settings; nothing runs until Start.
/// </summary>
public CONNECTION(Module _parentModule, Socket _socket, DIRECTION _direction, string _remoteIP, int _remotePort, int _restoreConnectionTime, int _keepAliveTime, int _acknowledgeTimeOut)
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

public DateTime LastTime
{
	// DateTime is written by the receive callback and read by other threads, so reads and writes
	// go through a lock.
	get { lock(_time_obj) return _lastTime; }
	set { lock(_time_obj) _lastTime = value; }
}

// ! Access method !
public bool SendMessage(Message _msg)
{
	// Queues the message for the worker thread; when the queue already holds MaxSendMessagesCount
	// entries the oldest is dropped, so with the default 256 the 257th message evicts the first.
	// Returns false only for a null message.
	if(_msg != null)
	{
		lock(SendBuff)
		{
			if(SendBuff.Count >= MaxSendMessagesCount)
				SendBuff.RemoveAt(0);
			
			SendBuff.Add(_msg);
			
			_SendMessageEvent.Set();
	
			return true;
		}
	}
	else
		return false;
}

// ! Access method !
public bool SendPriorityMessage(Message _msg)
{
	// Same bounded-queue rule as SendMessage; priority messages are sent without waiting for an
	// answer.
	if(_msg != null)
	{
		lock(SendPriorityBuff)
		{
			if(SendPriorityBuff.Count >= MaxSendPriorityMessagesCount)
				SendPriorityBuff.RemoveAt(0);
		
			SendPriorityBuff.Add(_msg);
			
			_SendPriorityMessageEvent.Set();
	
			return true;
		}
	}
	else
		return false;
}

// ! Access method !
public Boolean Start()
{
	// A running worker makes this a no-op returning false.
	if(_ConnectionThread != null)
		return false;
	
	_ThreadExitEvent.Reset();
	_SendMessageEvent.Reset();
	_SendPriorityMessageEvent.Reset();
	// Set so the worker's first wait returns stCONNECT and it connects (outgoing) or starts
	// receiving (incoming) at once.
	_ConnectEvent.Set();
	_AckReceivedEvent.Reset();
	// No receive is pending yet, so Stop must not wait on one.
	_ReceiveThreadExitEvent.Set();
	_ConnectWaitTimeOut = 0;
	OutCounter = 0;
	
	// Without a configured local address, the first IPv4 address of this host is taken; with none,
	// Start fails before any thread exists.
	if(ParentModule.LocalIP == null || ParentModule.LocalIP == "")
	{
		IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
		Boolean find = false;
		
		for(int i=0; i<host.AddressList.Length; i++)
		{
			if(host.AddressList[i].AddressFamily == AddressFamily.InterNetwork)
			{
				ParentModule.LocalIP = host.AddressList[i].ToString();
				find = true;
				break;
			}
		}
		
		if(!find)
			return false;
	}
	
	if(RemotePort == 0)
		RemotePort = DefaultPort;
		
	// Keep-alive seconds become the loop's wait limit in milliseconds: KeepAliveTime 30 gives
	// 30000, so 30 s without any event triggers a probe.
	switch(Direction)
	{
	case DIRECTION.INCOMING:
		_IdleTimeOut = -1;
		break;
	case DIRECTION.OUTGOING:
		if(KeepAliveTime == 0)
			_IdleTimeOut = -1;
		else
			_IdleTimeOut = KeepAliveTime*1000;
		break;
	}

	try
	{
		_ConnectionThread = new Thread(ConnectionThread);
		_ConnectionThread.Start();
	}
	catch (Exception)
	{
		Stop();
		return false;
	}
	return true;
}

// ! Access method !
public void Stop()
{
	// Signals exit, gives the worker 5 s to end, then aborts it; then waits up to 5 s for the
	// receive callback to finish before closing the socket and reporting every queued ordinary
	// message with STATUS_GV_NOT_READY.
	if(_ConnectionThread != null)
	{
		_ThreadExitEvent.Set();
		if(_ConnectionThread.IsAlive)
			if(!_ConnectionThread.Join(5000))
			{
				_ConnectionThread.Abort();
				_ConnectionThread.Join(5000);
			}
		
		_ReceiveThreadExitEvent.WaitOne(5000, true);
		
		_ConnectionThread = null;
	}
	
	if(Socket != null)
		Socket.Close();
		
	// For Module
	ConnectionThread_DeleteMessages(STATUS_GV_NOT_READY);
}

// It is used from the receive thread
int MoveBufferToLeft(byte[] buffer, int offset, int size)
{
	// Moves the bytes from offset up to size to the buffer's start and returns how many remain;
	// with 100 bytes held and a 60-byte frame, bytes 60..99 move to 0..39 and 40 is returned.
	if(offset > 0)
	{
		int src = offset;
		int dst = 0;
		
		while(src < size)
			buffer[dst++] = buffer[src++];
	
		return dst;
	}
	else
		return 0;
}

// Receive callback
public void ReceiveCallback(IAsyncResult result)
{
	int bytesRead;

	try
	{
		// Zero bytes means the peer closed the link; that and any exception fall through to
		// closing the socket below.
		bytesRead = Socket.EndReceive(result);
		
		if(0 != bytesRead)
		{
			// offset counts the bytes kept in Buffer; each complete frame at its start (the
			// header's Len gives the frame's size) is parsed and shifted out, and the bytes of a
			// frame not yet complete stay for the next read.
			offset += bytesRead;
			
			int len;
			// A frame is handled only once the whole header is present and the length read from
			// byte 8 of it fits in the held bytes; a partial frame ends the loop and waits for
			// more data.
			while(offset >= ORIONMessage.HEADER.Length && (len = (int)ORIONMessage.SYS.UintFromBytes(Buffer, 8)) <= offset)
			{
			Message msg = new Message("", Buffer, 0, len);
			
			// A frame that fails to unpack is still shifted out below, so it cannot block later
			// frames.
			if(MessagePacker.Unpack(msg))
			{
				// Check Ack
				switch((ORIONMessage.TYPE)msg.Get("OrionType"))
				{
				// State frames from the peer are answered with a CLIENT_ACK through the priority
				// queue when the Module asks for acks, so the reply is sent by the worker thread
				// rather than from this callback.
				case ORIONMessage.TYPE.ALARM:
				case ORIONMessage.TYPE.EVENT:
				case ORIONMessage.TYPE.PARTS_LIST:
				case ORIONMessage.TYPE.ZONES_LIST:					
				case ORIONMessage.TYPE.PART_STATE:
				case ORIONMessage.TYPE.PART_P_STATE:
				case ORIONMessage.TYPE.ZONE_STATE:
				case ORIONMessage.TYPE.ELEMENT_STATE:	// State messages
					
					ConnectionThread_DebugMessage("ReceiveMessage (" + RemoteIP + ":" + RemotePort + "): " + MessagePacker.DebugMessage(msg));
					
					// Acknowledge
					if(ParentModule.SendAck)
					{
						// Send Acknowledge
						Message response = new Message("MESSAGE_ARM_ORION");
						response.Set("OrionType", ORIONMessage.TYPE.CLIENT_ACK);
						
						SendPriorityMessage(response);
					}
					
					break;
				// Answer frames complete whatever the worker is waiting for in WaitAcknowledge: an
				// ordinary message or a SERVER_REQUEST probe.
				case ORIONMessage.TYPE.KEY_ANSWER:
				case ORIONMessage.TYPE.SERVER_ANSWER:
				case ORIONMessage.TYPE.TIME_ANSWER:
					
					ConnectionThread_DebugMessage("ReceiveResponse (" + RemoteIP + ":" + RemotePort + "): " + MessagePacker.DebugMessage(msg));
		
					lock(_responseMessage_obj)
					{
						ResponseMessage = msg;
					}
	
					_AckReceivedEvent.Set();
					
					break;
				// Requests
				case ORIONMessage.TYPE.CLIENT_ACK:
					break;
				case ORIONMessage.TYPE.PARTS_REQUEST:
					break;
				case ORIONMessage.TYPE.PART_CONTROL:
					break;
				case ORIONMessage.TYPE.ZONE_CONTROL:
					break;
				case ORIONMessage.TYPE.TIME_REQUEST:
					break;
				case ORIONMessage.TYPE.SECURITY_KEY:
					break;
				case ORIONMessage.TYPE.SERVER_REQUEST:
					break;
				case ORIONMessage.TYPE.GUARDIAN_INFO:
					break;
				}
			
				// Every unpacked frame, whatever its type, is passed on to the Module.
				ParentModule.ReceiveMessage(msg);
				
				// Fix last time
				LastTime = DateTime.Now;
			}
			
			// Shift the frame out of the buffer
			offset = MoveBufferToLeft(Buffer, len, offset);
			}
			
			// Keeps the bytes of a partial frame and receives into the room left after them.
			Socket.BeginReceive(Buffer, offset, Buffer.Length-offset, SocketFlags.None, new AsyncCallback(ReceiveCallback), null); 
			
			return;
		}
	}
	catch (Exception) {}

	ConnectionThread_DebugMessage("Connection was closed (" + RemoteIP + ":" + RemotePort + ")");
	// Receive call returned n<=0 or error
	ConnectionThread_CloseSocket(STATUS_GV_NOT_READY);
		
	// Marks the receive side as finished for Stop.
	_ReceiveThreadExitEvent.Set();
}

// ConnectionThread
void ConnectionThread()
{
	// WaitAny reports the lowest signalled index, so this order puts exit before connecting and
	// priority messages before ordinary ones; each pass handles one message, and a queue of
	// several takes several passes because its event stays set.
	WaitHandle[] arrayEvent = {
		_ThreadExitEvent,
		_ConnectEvent,
		_SendPriorityMessageEvent,
		_SendMessageEvent
		};
	
	try
	{
		Boolean repeat = true;
	
		while(repeat)
		{
			switch(WaitHandle.WaitAny(arrayEvent, _IdleTimeOut, true))
			{
			case stEXIT:
				repeat = false;
				break;
			case stCONNECT:	// Connect
				ConnectionThread_Connect();
				break;
			case stSEND_PRIORITY_MESSAGE:	// Priority message
				ConnectionThread_SendPriorityMessage();
				break;
			case stSEND_MESSAGE:	// Message
				ConnectionThread_SendMessage();
				break;
			// Only reached when _IdleTimeOut is not -1 and no event fired within it.
			case WaitHandle.WaitTimeout:     // Timeout
				ConnectionThread_Test();
				break;
			}
		}
	}
	catch (ThreadAbortException)
	{
		_ConnectionThread = null;
	}
	catch (Exception)
	{
		_ConnectionThread = null;
	}

	// On leaving the loop the link unregisters itself and reports the ordinary messages still
	// queued.
	if(Socket != null)
		Socket.Close();

	RemoveConnection(this);

    // For Module
    ConnectionThread_DeleteMessages(STATUS_GV_NOT_READY);
}

// Send priority message    
void ConnectionThread_SendPriorityMessage()
{
	// Send message
	Message msg = null;
		
	// Takes one message from the priority queue, stamps it with the local IPv4 address as a uint
	// and the next OutCounter value, packs it and writes it to the socket; a send exception closes
	// the socket.
	try
	{
		// Get message
		lock(SendPriorityBuff)
		{
			if(SendPriorityBuff.Count > 0)
			{
				msg = SendPriorityBuff[0];
				SendPriorityBuff.RemoveAt(0);
			}
			if(SendPriorityBuff.Count == 0)
				_SendPriorityMessageEvent.Reset();
		}
		
		if(msg != null)
		{
			// Add to message IP address
			IPAddress address = new IPAddress(0);
			// An unparseable LocalIP leaves the message without an IPAddress field.
			if(IPAddress.TryParse(ParentModule.LocalIP, out address))
			{
				byte[] bytes = address.GetAddressBytes();
				msg.Set("IPAddress", ORIONMessage.SYS.UintFromBytes(bytes, 0));
			}
			
			// Add to message Counter
			msg.Set("Counter", OutCounter);
			// OutCounter numbers outgoing messages across both queues; it restarts at 0 on Start
			// and on every successful outgoing connect.
			OutCounter += 1;
		
			if(MessagePacker.Pack(msg))
			{
				ConnectionThread_DebugMessage("SendResponse (" + RemoteIP + ":" + RemotePort + "): " + MessagePacker.DebugMessage(msg));

				Socket.Send(msg.Content);
			}
		
			return;
		}
	}
	catch (Exception) {}
	
	// Send call error
	ConnectionThread_CloseSocket(STATUS_GV_NOT_READY);
}

// Send message    
void ConnectionThread_SendMessage()
{
	// Send message
	Message msg = null;
		
	// Sends one ordinary message and blocks the worker until an answer frame arrives or
	// AcknowledgeTimeOut passes; the Module gets ORION_MESSAGE_SENT, then ORION_MESSAGE_ACK or
	// ORION_MESSAGE_NOT_RECEIVED. Only the ACK path returns early; after NOT_RECEIVED or an
	// exception the socket is closed.
	try
	{
		// Get message
		lock(SendBuff)
		{
			if(SendBuff.Count > 0)
			{
				msg = SendBuff[0];
				SendBuff.RemoveAt(0);
			}
			if(SendBuff.Count == 0)
				_SendMessageEvent.Reset();
		}
		
		if(msg != null)
		{
			// Add to message IP address
			IPAddress address = new IPAddress(0);
			if(IPAddress.TryParse(ParentModule.LocalIP, out address))
			{
				byte[] bytes = address.GetAddressBytes();
				msg.Set("IPAddress", ORIONMessage.SYS.UintFromBytes(bytes, 0));
			}
			
			// Add to message Counter
			msg.Set("Counter", OutCounter);
			OutCounter += 1;
			
			if(MessagePacker.Pack(msg))
			{
				ConnectionThread_DebugMessage("SendMessage (" + RemoteIP + ":" + RemotePort + "): " + MessagePacker.DebugMessage(msg));

				Message ack = null;
				// Cleared before sending so a signal left from an earlier answer cannot count as
				// this message's answer.
				_AckReceivedEvent.Reset();
			
				Socket.Send(msg.Content);
				
				ConnectionThread_NotificationMessage(ORION_MESSAGE_SENT, "", 0, RemoteIP);

				if(WaitAcknowledge(AcknowledgeTimeOut))
				{
					// The stored answer is read under the same lock the receive callback writes it
					// with.
					lock(_responseMessage_obj)
					{
						ack = ResponseMessage;
					}
				
					if(ack != null)
					{
						ConnectionThread_NotificationMessage(ORION_MESSAGE_ACK, "", 0, RemoteIP);
						return;
					}
				}
				
				ConnectionThread_NotificationMessage(ORION_MESSAGE_NOT_RECEIVED, "", 0, RemoteIP);
			}
		}
	}
	catch (Exception)
	{
		if(msg != null)
			ConnectionThread_NotificationMessage(STATUS_GV_NOT_READY, "", 0, RemoteIP);
	}

	// Send call error
	ConnectionThread_CloseSocket(STATUS_GV_NOT_READY);
}

/// <summary>
/// Returns true only when an answer frame is signalled within timeout; exit or timeout give false.
/// A priority message queued meanwhile hands over to WaitAcknowledgeDeadlock so it is still sent
/// during the wait, since priority messages go out only from this worker thread.
/// </summary>
Boolean WaitAcknowledge(int timeout)
{
	WaitHandle[] arrayEvent = {
		_ThreadExitEvent,
		_AckReceivedEvent,
		_SendPriorityMessageEvent
		};

	// Wait acknowledge
	switch(WaitHandle.WaitAny(arrayEvent, timeout, true))
	{
	case stEXIT:		// Close
		break;
	case stACKNOWLEDGE:	// Acknowledge received
		return true;
	case stSEND_PRIORITY_MESSAGE:	// Send priority message
		return WaitAcknowledgeDeadlock(timeout);
	case WaitHandle.WaitTimeout:
		break;
	}
	
	return false;
}

/// <summary>
/// Sends priority messages as they arrive while still waiting for the answer, within the overall
/// timeout: elapsed ticks divided by 10000 give milliseconds, so with a 25000 ms timeout and 3000
/// ms elapsed the next wait is 22000 ms.
/// </summary>
Boolean WaitAcknowledgeDeadlock(int timeout)
{
	ConnectionThread_DebugMessage("Acknowledge deadlock detected");

	Int64 timecount = DateTime.Now.Ticks;
	Int64 currcount = 0;
	
	ConnectionThread_SendPriorityMessage();
	
	while(currcount < timeout)
	{
		WaitHandle[] arrayEvent = {
			_ThreadExitEvent,
			_AckReceivedEvent,
			_SendPriorityMessageEvent
			};
	
		// Wait acknowledge
		switch(WaitHandle.WaitAny(arrayEvent, (int)(timeout - currcount), true))
		{
		case stEXIT:		// Close
			return false;
		case stACKNOWLEDGE:	// Acknowledge received
			return true;
		case stSEND_PRIORITY_MESSAGE:	// Send priority message
			ConnectionThread_SendPriorityMessage();
			break;
		case WaitHandle.WaitTimeout:
			return false;
		}
	
		currcount = (DateTime.Now.Ticks - timecount)/10000;
	}
	
	return false;
}

// Connect
void ConnectionThread_Connect()
{
	// Outgoing links wait out the reconnect delay, resolve the remote host, connect and start
	// receiving. Incoming links already have an accepted socket, so this records the peer's
	// address and starts receiving. Any failure ends in ConnectionThread_CloseSocket, which either
	// ends the worker or schedules another attempt.
	switch(Direction)
	{
	case DIRECTION.OUTGOING:
		// No remote address means nothing to connect to, so the worker is told to exit.
		if(RemoteIP == "")
		{
			_ThreadExitEvent.Set();
			return;
		}
		
		// Timeout before new connection
		if(_ThreadExitEvent.WaitOne(_ConnectWaitTimeOut, true))
			return;
			
		// Fix reconnect events

		_ConnectEvent.Reset();
		
		// The first attempt runs without delay and arms the reconnect delay; later attempts first
		// waited RestoreConnectionTime seconds on the exit event above, which also lets Stop
		// cancel that wait.
		if(_ConnectWaitTimeOut == 0)
		{
			ConnectionThread_DebugMessage("Outgoing connection: Connect (" + RemoteIP + ":" + RemotePort + ")");

			_ConnectWaitTimeOut = RestoreConnectionTime*1000;
		}
		else
			ConnectionThread_DebugMessage("Outgoing connection: Reconnect (" + RemoteIP + ":" + RemotePort + ")");

		try
		{
			// LocalIP supplies only the address family of the new socket; an unparseable LocalIP
			// throws and is reported as a connect error.
			IPEndPoint localEP = new IPEndPoint(IPAddress.Parse(ParentModule.LocalIP), 0);

			// Allocate the remote endpoint object
			IPAddress address = new IPAddress(0);
			// A host name rather than an address literal is resolved and its first IPv4 address
			// used; a name with none ends the worker.
			if(!IPAddress.TryParse(RemoteIP, out address))
			{
				IPHostEntry host = Dns.GetHostEntry(RemoteIP);
				Boolean find = false;
				int i;
		
				for(i=0; i<host.AddressList.Length; i++)
				{
					if(host.AddressList[i].AddressFamily == AddressFamily.InterNetwork)
					{
						address = host.AddressList[i];
						find = true;
						break;
					}
				}
		
				if(!find)
				{
					_ThreadExitEvent.Set();
					return;
				}
			}
			
			IPEndPoint remoteEP = new IPEndPoint(address, RemotePort);

			// create the Socket
			Socket = new Socket(localEP.Address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

			// connect to the remote endpoint
			Socket.Connect(remoteEP);

			// Receive first
			Socket.BeginReceive(Buffer, 0, Buffer.Length, SocketFlags.None, new AsyncCallback(ReceiveCallback), null);
			
			// From here a receive is pending, so Stop waits for its callback.
			_ReceiveThreadExitEvent.Reset();

			// Reset output counter
			OutCounter = 0;
			
			ConnectionThread_SetConnected(true);
			
			return;
		}
		catch (Exception)
		{
			ConnectionThread_NotificationMessage(STATUS_GV_NOT_SERIAL_CONNECTIONS_AVAIL, "", 0, RemoteIP);
			ConnectionThread_DebugMessage("Outgoing connection: Connect error (" + RemoteIP + ":" + RemotePort + ")");
		}
		
		break;

	case DIRECTION.INCOMING:
		try
		{
			// RemoteEndPoint text has the form address:port; splitting on ':' yields both parts,
			// and the port stays 0 unless the split gives exactly two.
			ConnectionThread_DebugMessage("Incoming connection: Connect (" + Socket.RemoteEndPoint.ToString() + ")");

			// Fix incoming IP and Port
			if(RemoteIP == "")
			{
				string ep = Socket.RemoteEndPoint.ToString();
				
				string [] ep_arr = ep.Split(new char[]{':'}, StringSplitOptions.RemoveEmptyEntries);
				int port = 0;
				if(ep_arr.Length == 2)
					int.TryParse(ep_arr[1], out port);
				
				ep = ep_arr[0];
				
				// Other incoming links from the same address are told to exit so this newest one
				// replaces them; this link's RemoteIP is still empty here, so it is not matched
				// itself.
				CloseIncomingConnections(ep);
	
				RemoteIP = ep;
				RemotePort = port;
					
				ConnectionThread_SetConnected(true);
			}
		
			Socket.BeginReceive(Buffer, 0, Buffer.Length, SocketFlags.None, new AsyncCallback(ReceiveCallback), this);
			
			_ReceiveThreadExitEvent.Reset();
		
			return;
		}
		catch (Exception)
		{
			ConnectionThread_DebugMessage("Incoming connection: Connect error (close connection)");
		}
		break;
	}	
	
	// Connect call error
	ConnectionThread_CloseSocket(STATUS_GV_NOT_SERIAL_CONNECTIONS_AVAIL);
}

// Test connection
void ConnectionThread_Test()
{
	// Keep-alive probe: sends a SERVER_REQUEST frame and treats any answer frame within
	// AcknowledgeTimeOut as proof the link is alive; no answer or a send error closes the socket.
	// A frame that fails to pack sends nothing and closes nothing.
	ORIONMessage PacketFrame = new ORIONMessage(ORIONMessage.TYPE.SERVER_REQUEST);
	
	if(PacketFrame.Pack())
	{
		try
		{
			ConnectionThread_DebugMessage("SendMessage: " + PacketFrame.Type + " (" + Socket.RemoteEndPoint.ToString() + ") externalIP: " + RemoteIP);

			// Fix
			_AckReceivedEvent.Reset();

			Socket.Send(PacketFrame.Content);
			
			if(WaitAcknowledge(AcknowledgeTimeOut))
				return;
		}
		catch (Exception) {}

		// Send call error
		ConnectionThread_CloseSocket(STATUS_GV_NOT_READY);
	}
}

// Close socket
void ConnectionThread_CloseSocket(uint _resCode)
{
	// Reports the loss, reports queued ordinary messages with _resCode, closes the socket, then
	// either ends the worker (incoming links, or outgoing with RestoreConnectionTime 0) or signals
	// _ConnectEvent so the next loop pass reconnects.
	ConnectionThread_SetConnected(false);

	// For Module
	ConnectionThread_DeleteMessages(_resCode);

	if(Socket != null)
		Socket.Close();
	
	switch(Direction)
	{
	case DIRECTION.INCOMING:
		_ThreadExitEvent.Set();
		break;
	case DIRECTION.OUTGOING:
		if(RestoreConnectionTime == 0)
			_ThreadExitEvent.Set();
		else
			_ConnectEvent.Set();
		break;
	}
}

// Clear all buffers
void ConnectionThread_DeleteMessages(uint _resCode)
{
	// Drains the ordinary queue one message at a time with one notification per dropped message;
	// each removal is locked separately so SendMessage is not blocked while notifications run.
	Message msg = null;

	// SendBuff
	do
	{
		msg = null;
	
		lock(SendBuff)
		{
			if(SendBuff.Count > 0)
			{
				msg = SendBuff[0];
				SendBuff.RemoveAt(0);
			}
			if(SendBuff.Count == 0)
				_SendMessageEvent.Reset();
		}
		
		if(msg != null)
			ConnectionThread_NotificationMessage(_resCode, "", 0, RemoteIP);
	}
	while(msg != null);
}

// Set connection flag
void ConnectionThread_SetConnected(Boolean _connected)
{
	// Notifies only on a real change, so repeated close paths report a loss once.
	if(Connected != _connected)
	{
		// Send openchan
		if(_connected)
			ConnectionThread_NotificationMessage(STATUS_END_DRV_OPENCHAN, "", 0, RemoteIP);
		else
			ConnectionThread_NotificationMessage(STATUS_END_DRV_CONNOPENLOST, "", 0, RemoteIP);
			
		Connected = _connected;
	}
}

// Notification message
void ConnectionThread_NotificationMessage(uint _res, string _text, int _messageid)
{
	ConnectionThread_NotificationMessage(_res, _text, _messageid, "");
}

// Notification message
void ConnectionThread_NotificationMessage(uint _res, string _text, int _messageid, string _ip)
{
	ParentModule.ModuleThread_NotificationMessage(_res, _text, _messageid, _ip);
}
		
// Debug messages
void ConnectionThread_DebugMessage(string _text)
{
	ParentModule.ModuleThread_Debug2Message(_text);
}
		
// === STATIC ===

public static volatile int maxConnections = 10;

/// <summary>
/// Registry of live links shared by all instances; every access takes its lock.
/// </summary>
static List<CONNECTION> Connections = new List<CONNECTION>();
	
/// <summary>
/// Reuses the link to _remoteIP with the latest LastTime and queues _msg on it. Otherwise a new
/// outgoing link is started; when the registry is already at maxConnections one existing link is
/// chosen for eviction, preferring links whose RemoteIP is empty and, among them, the least
/// recently active, else the least recently active of all.
/// </summary>
public static Boolean OpenOutgoingConnection(Module _parent, Message _msg, string _remoteIP, int _outPort, int _restoreConnectionTime, int _keepAliveTime, int _acknowledgeTimeOut)
{
	// The chosen link is stopped only after the lock is released: Stop waits for its worker, whose
	// exit path calls RemoveConnection, which takes the same lock.
	CONNECTION cn_forclear = null;
	
	Boolean ret = false;
	
	lock(Connections)
	{
		// Search
		CONNECTION currcn = null;
		DateTime tm = DateTime.MinValue;
		
		foreach(CONNECTION cn in Connections)
		{
			if(cn.RemoteIP == _remoteIP)
			{
				if(cn.LastTime > tm)
				{
					tm = cn.LastTime;
					currcn = cn;
				}
			}
		}

		if(currcn == null)
		{
			currcn = new CONNECTION(_parent, null, DIRECTION.OUTGOING, _remoteIP, _outPort, _restoreConnectionTime, _keepAliveTime, _acknowledgeTimeOut);

            if(currcn.Start())
			{
				ret = currcn.SendMessage(_msg);

                // Fix count of connections
                if (Connections.Count >= maxConnections)
				{
					DateTime tmc = DateTime.MaxValue;

					foreach(CONNECTION cm in Connections)
					{
						if(cm.RemoteIP == "")
						{
							if(cm.LastTime < tmc)
							{
								tmc = cm.LastTime;
								cn_forclear = cm;
							}
						}
					}
					
					if(cn_forclear == null)
					{
						tmc = DateTime.MaxValue;
					
						foreach(CONNECTION cm in Connections)
						{
							if(cm.LastTime < tmc)
							{
								tmc = cm.LastTime;
								cn_forclear = cm;
							}
						}
					}
				}
	
                Connections.Add(currcn);
            }
			else
			{
	            // A failed start reports STATUS_GV_NOT_READY for the message that could not be
	            // queued.
	            if(_msg != null)
					_parent.ModuleThread_NotificationMessage(STATUS_GV_NOT_READY, "", 0);
			}
		}
		else
		{
			ret = currcn.SendMessage(_msg);
		}
	}
	
	// For clear
	if(cn_forclear != null)
		cn_forclear.Stop();
	
	return ret;
}

/// <summary>
/// Registers an accepted socket as an incoming link under the same eviction rule as outgoing links;
/// the peer's address is filled in later by the worker's connect step.
/// </summary>
public static Boolean OpenIncomingConnection(Module _parent, Socket _socket, int _acknowledgeTimeOut)
{
	CONNECTION cn_forclear = null;
	
	Boolean ret = false;
	
	lock(Connections)
	{
	CONNECTION cn = new CONNECTION(_parent, _socket, DIRECTION.INCOMING, "", 0, 0, 0, _acknowledgeTimeOut);
	
	if(cn.Start())
	{
		// Fix count of connections
		if(Connections.Count >= maxConnections)
		{
			DateTime tm = DateTime.MaxValue;

			foreach(CONNECTION cm in Connections)
			{
				if(cm.RemoteIP == "")
				{
					if(cm.LastTime < tm)
					{
						tm = cm.LastTime;
						cn_forclear = cm;
					}
				}
			}
			
			if(cn_forclear == null)
			{
				tm = DateTime.MaxValue;
			
				foreach(CONNECTION cm in Connections)
				{
					if(cm.LastTime < tm)
					{
						tm = cm.LastTime;
						cn_forclear = cm;
					}
				}
			}
		}
	
		Connections.Add(cn);
		ret = true;
	}
	
	}
	
	// For clear
	if(cn_forclear != null)
		cn_forclear.Stop();
	
	return ret;
}

/// <summary>
/// Only signals the exit event; the links finish and unregister on their own worker threads.
/// </summary>
public static void CloseIncomingConnections(string _remoteIP)
{
	lock(Connections)
	{
		foreach(CONNECTION cn in Connections)
		{
			if(cn.Direction == DIRECTION.INCOMING)
					if(cn.RemoteIP == _remoteIP)
						cn._ThreadExitEvent.Set();
		}
	}
}

/// <summary>
/// Returns false if the link was already gone.
/// </summary>
public static Boolean RemoveConnection(CONNECTION cn)
{
	lock(Connections)
	{
		return Connections.Remove(cn);
	}
}

public static Message GetConnectionsInfo()
{
	// Builds a stats message holding Count, MaxCount and one text entry per link under the keys
	// Connect0, Connect1 and so on, while the text itself numbers links from 1.
	Message ret = new Message("STATS_DRV_ORION");
	ret.TimeStamp = System.DateTime.Now;

	lock(Connections)
	{
		ret.Set("Count", Connections.Count);
		ret.Set("MaxCount", maxConnections);
		
		for(int i=0; i<Connections.Count; i++)
		{
			string info = (i+1).ToString() + " ";
	
			info += Connections[i].Direction.ToString();
			
			info += " (RemoteIP: " + Connections[i].RemoteIP + ":" + Connections[i].RemotePort.ToString();
			
			info += ", RestoreConnectionTime: " + Connections[i].RestoreConnectionTime.ToString();
			
			info += ", KeepAliveTime: " + Connections[i].KeepAliveTime.ToString();
			
			info += ", Connected: " + (Connections[i].Connected?"1":"0");
			
			info += ")";
			
			ret.Set("Connect" + i, info);
		}
	}
	
	return ret;
}

public static void StopConnections(string _remoteIP)
{
	// Links are collected under the lock and stopped outside it, for the same reason as in
	// OpenOutgoingConnection.
	List<CONNECTION> cn_list = new List<CONNECTION>();

	lock(Connections)
	{
		foreach(CONNECTION cn in Connections)
		{
			if(cn.RemoteIP == _remoteIP)
				cn_list.Add(cn);
		}
	}
	
	// For clear
	foreach(CONNECTION cn in cn_list)
	{
		cn.Stop();
	}
}

public static void StopAllConnections()
{
	CONNECTION[] cn_list = null;

	lock(Connections)
	{
		// A snapshot copy lets each Stop run without the lock while the links remove themselves
		// from the registry.
		cn_list = new CONNECTION[Connections.Count];
		Connections.CopyTo(cn_list);
	}
	
	// For clear
	foreach(CONNECTION cn in cn_list)
	{
		cn.Stop();
	}
}
};
}
