/*
 * Bridges driver messages to serial ports on one background thread, which StartModule creates and
 * StopModule ends. The thread waits on four events and handles, in falling priority, exit, one
 * pending Connect or Close command, the inbound ReceiveBuff and the outbound SendBuff; a
 * one-second timeout runs the port self-test. Inbound messages, including the module's own
 * notifications and debug text, are raised to subscribers, turned into C2000 frames by the
 * protocol's IC2000PRN and written to COM ports chosen by the C2000PORT routes. Outbound messages
 * go to CONNECTION under ARMORION, while ARMORIONPRO work is delegated to OrionPRO.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using ArmOrionLib;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Timers;
using Dalvatec.Util;

namespace Orion
{
  [ClassInterface(ClassInterfaceType.AutoDual)]
  [ComSourceInterfaces(typeof(ModuleEvents))]

  public class Module
  {
    public static string Title="ОРИОН коннектор";
    public static string Version="1.5.0";

    public event EventDelegate GetModuleMessageEvent; 
    public event C2000EventDelegate C2000MessageReceived; 

    private Thread _ModuleThread;
    /// <summary>
    /// Chosen through the Protocol setter; with NONE, StartModule refuses to start.
    /// </summary>
    private volatile PROTOCOL _protocol=PROTOCOL.NONE;

    private   volatile int _moduleId=0;
    private   volatile bool _createLog = false;
    private   volatile string _logFileName="OrionConnector.log";
    private   volatile string _C2000logFileName="OrionConnector.prn";
    private   Tracer tracer=null;

    /// <summary>
    /// Signalled means the command slot is busy or the module is stopped. It starts set,
    /// StartModule resets it, Connect and Close set it after filling _cmd, ModuleThread_Commands
    /// resets it when done, and StopModule sets it again, so Connect and Close return false
    /// whenever the module is not running.
    /// </summary>
    private ManualResetEvent _NewCommandEvent = new ManualResetEvent(true);
    /// <summary>
    /// This event and the next are set whenever their buffer gains a message, and reset by the
    /// module thread only after it sees that buffer empty under the same lock.
    /// </summary>
    private ManualResetEvent _SendMessageEvent = new ManualResetEvent(false);
    private ManualResetEvent _MessageReceivedEvent = new ManualResetEvent(false);
    /// <summary>
    /// Set by StopModule; it sits at index 0 of the wait array, so it outranks all other work.
    /// </summary>
    private ManualResetEvent _ModuleThreadExitEvent = new ManualResetEvent(false);

    /// <summary>
    /// Exists only under ARMORIONPRO; the Protocol setter creates and discards it.
    /// </summary>
    private OrionPRO orionPro = null;

    /// <summary>
    /// Converts messages to C2000 text and bytes. StartModule refuses NONE and the setter runs only
    /// with no thread, so a converter exists whenever the thread runs.
    /// </summary>
    private IC2000PRN c2000Prn = null;
    /// <summary>
    /// When true, every frame written to the COM ports from the receive path is also appended as
    /// raw bytes to _C2000logFileName.
    /// </summary>
    public bool C2000CreateLog = false;

    /// <summary>
    /// Per-port lifecycle driven by ModuleThread_SelfTest: INIT tries once to open and reports
    /// failure, CLOSED retries silently, OPEN sends keep-alives, and TERMINATE closes the port and
    /// moves it to TERMINATED, which is left untouched.
    /// </summary>
    public enum PHASE
    {
        INIT,
        CLOSED,
        OPEN,
        TERMINATE,
        TERMINATED
    }

    public enum PROTOCOL
    {
        NONE,
        ARMORION,
        ARMORIONPRO
    }

    private class CMD
    {
        public enum COMMAND
        {
            StartReceive,
            StopReceive,
            Connect,
            Close
        }

        /// <summary>
        /// One slot per module for a single pending command; its fields are written by the caller
        /// and read by the module thread, guarded only by the _NewCommandEvent handshake, not by a
        /// lock.
        /// </summary>
        public volatile COMMAND Command = COMMAND.StartReceive;
        public volatile string Text = "";
        public volatile string Text2 = "";
        public volatile int Int = 0;

        /// <summary>
        /// Each overload overwrites only the fields it takes; the others keep the values of earlier
        /// commands.
        /// </summary>
        public void Set(COMMAND _cmd)
        {
            Command = _cmd;
        }

        public void Set(COMMAND _cmd, string _text)
        {
            Command = _cmd;
            Text = _text;
        }

        public void Set(COMMAND _cmd, string _text, int _int)
        {
            Command = _cmd;
            Text = _text;
            Int = _int;
        }

        public void Set(COMMAND _cmd, string _text, int _int, string _text2)
        {
            Command = _cmd;
            Text = _text;
            Int = _int;
            Text2 = _text2;
        }
    }

    /// <summary>
    /// Routing entry: frames whose ADDRPORT equals AddrPort, or all frames when AddrPort is empty,
    /// are written to the COM port named ComPortName.
    /// </summary>
    public class C2000PORT
    {
        public string AddrPort="";
        public string ComPortName="";
    }

    private List<C2000PORT> C2000Ports = new List<C2000PORT>();
    private CMD _cmd = new CMD();

    /// <summary>
    /// Per-port state. Phase is written by StartModule and StopModule on the caller's thread and
    /// read by the self-test on the module thread, hence volatile.
    /// </summary>
    public class COMPORT
    {
		// Communication port
		public COMPort ComPort = new COMPort();

        // Current state 
        public volatile PHASE Phase = PHASE.INIT;

        /// <summary>
        /// Last state reported by ModuleThread_SetCOMPortConnected, so open and close notifications
        /// are sent only on a change.
        /// </summary>
        public volatile bool COMPortConnected = false;

        /// <summary>
        /// 0 disables keep-alive; any other value is the number of idle seconds after the last
        /// write before a keep-alive frame is sent.
        /// </summary>
        public volatile int KeepAliveTime = 0; // 0...65535, sec
        
        // TimeStamp
        private DateTime _timeStamp = DateTime.Now;
        /// <summary>
        /// Static, so one lock serialises the timestamps of all ports; a lock is used because a
        /// DateTime read or write is not guaranteed atomic across threads.
        /// </summary>
        private static object _mode_obj = new object();
        public DateTime TimeStamp
        {
            get 
            {
                lock (_mode_obj)
                {
                    return _timeStamp;
                }
            }
            set 
            {
                lock (_mode_obj)
                {
                    _timeStamp = value;
                }
            }
        }      
    }

    /// <summary>
    /// Ports are keyed by name; AddComPort ignores a port whose name is already present.
    /// </summary>
    private List<COMPORT> ComPorts = new List<COMPORT>();

    //------------
    // Send Buffer
    //------------
    private List<Message> SendBuff = new List<Message>();
    /// <summary>
    /// The setter ignores zero and negative values. When the buffer is full, SendMessage drops the
    /// oldest entry instead of refusing the new one.
    /// </summary>
    private   volatile int _maxSendMessagesCount=256;
    public int MaxSendMessagesCount
    {
      get {return _maxSendMessagesCount;}
      set
      {
          if(value>0)
          {
              _maxSendMessagesCount= value;
          }
      }
    }
   
    //------------
    // Receive Buffer
    //------------
    private List<Message> ReceiveBuff = new List<Message>();

    /// <summary>
    /// Same bound and oldest-first eviction as the send buffer, applied in ReceiveMessage.
    /// </summary>
    private   volatile int _maxReceiveMessagesCount=256;
    public int MaxReceiveMessagesCount
    {
        get {return _maxReceiveMessagesCount;}
        set
        {
            if(value > 0) _maxReceiveMessagesCount= value;
        }
    }

    //--------
    // Common
    //--------
    public PROTOCOL Protocol
    {
      get { return _protocol; }
      set 
      { 
        // A protocol switch is honoured only while no module thread exists; an assignment made
        // while running is ignored, so the module must be stopped first.
        if(_ModuleThread == null)
        {
          if(c2000Prn != null)
          {
            c2000Prn = null;
          }

          // The previous OrionPRO is stopped before it is dropped.
          if (orionPro != null)
          {
              orionPro.Stop();
              orionPro = null;
          }

          _protocol = value;
          // ARMORION needs only the converter; ARMORIONPRO also needs an OrionPRO bound to this
          // module. NONE leaves both null, which StartModule rejects.
          switch (_protocol)
          {
            case PROTOCOL.NONE:
              break;
            case PROTOCOL.ARMORION:
              c2000Prn = new C2000PRN();
              break;
            case PROTOCOL.ARMORIONPRO:
                c2000Prn = new C2000PRNPRO();
                orionPro = new OrionPRO(this);
              break;
          }
        }
      }
    }

    public volatile string LocalIP="";

    public int ModuleId
    {
      get {return _moduleId;}
      set 
      {
        // This also renames the log. For example, id 3 gives orion3.log, which the tracer uses and
        // to which DEBUG2 text is written in the receive path. The constructor creates the tracer,
        // so the setter is usable at once.
        _moduleId = value;
        _logFileName = "orion"+_moduleId.ToString()+".log";
        tracer.LogFileName = _logFileName;
      }
    }

    public bool CreateLog
    {
      get {return _createLog;}
      set {_createLog = value;}
    }

    public int LogLevel
    {
      get { return (int)tracer.LogLevel; }
      // The integer is cast directly to the tracer's enum.
      set { tracer.LogLevel = (Tracer.eLogLevel)value; }
    }

    /// <summary>
    /// Updated by the module thread from ARM connection notifications; keep-alive frames are sent
    /// only while it is true.
    /// </summary>
    public volatile bool ARMConnected = false;
    /// <summary>
    /// These timing values are read each time an outgoing connection is opened and are passed to
    /// CONNECTION unchanged.
    /// </summary>
    public volatile int AcknowledgeTimeOut=25000;
    public volatile int RestoreConnectionTime=0;
    public volatile int KeepAliveTime=0;        
    public volatile bool SendAck=false;

    //------------
    // Client ARM
    //------------
    public void AddC2000Port(C2000PORT _c2000port)
    {
      // Removes every "COM" substring, so COM3 is stored as 3; the receive path compares this text
      // with each message's ADDRPORT value.
      _c2000port.AddrPort = _c2000port.AddrPort.Replace("COM","");

      C2000Ports.Add(_c2000port);
    }
    //------------
    public void ClearC2000Ports()
    {
      C2000Ports.Clear();
    }
    //------------
    public List<C2000PORT> GetC2000Ports()
    {
      // Returns the list itself, so a caller's changes affect routing directly.
      return C2000Ports;
    }
    //------------
    // COM PORT
    //------------
    public void AddComPort(COMPORT _comPort)
    {
      // The name comparison is case-sensitive, and a duplicate is dropped without notice.
      for(int i=0;i<ComPorts.Count;i++)
        if(_comPort.ComPort.Name == ComPorts[i].ComPort.Name) return;

      ComPorts.Add(_comPort);
    }
        
    public void ClearComPorts()
    {
      ComPorts.Clear();
    }

    public List<COMPORT> GetComPorts()
    {
      return ComPorts;
    }
   //------------
    // Server RK
    //------------
    public string strAddress="";
    public string strLogin="";
    public string strPass="";
    public string strIP_Client="";
    public string strPort_Client="";
    //------------
   
    public Module()
    {
      // The default log name stays in use until ModuleId assigns a per-module one.
      tracer = new Tracer(_logFileName);
    }

    /// <summary>
    /// Callable from any thread and always returns true. Example: with the limit at 256 and 256
    /// messages queued, the oldest is removed first, so the count stays 256 and the new message is
    /// kept.
    /// </summary>
    public bool SendMessage(Message _msg)
    {
      lock(SendBuff)
      {// Контроль переполнения буфера
        if(SendBuff.Count >= _maxSendMessagesCount)
          SendBuff.RemoveAt(0);

        SendBuff.Add(_msg);

        _SendMessageEvent.Set();
        return true;
      }
    }


    /// <summary>
    /// Every inbound message enters here, including the module's own notifications and debug text.
    /// Each is stamped with the current ModuleId before the module thread picks it up.
    /// </summary>
    public void ReceiveMessage(Message _msg)
    {
      lock(ReceiveBuff)
      {// Контроль переполнения буфера
        if(ReceiveBuff.Count >= _maxReceiveMessagesCount)
          ReceiveBuff.RemoveAt(0);

        _msg.ModuleId = ModuleId;
        ReceiveBuff.Add(_msg);

        _MessageReceivedEvent.Set();
      }
    }

    /// <summary>
    /// The zero-timeout wait tests the slot without blocking. If the slot is set (busy or stopped),
    /// the method returns false and stores nothing. Otherwise SStr splits the address at ':', field
    /// 0 becomes the host and field 1, converted to int, becomes the port.
    /// </summary>
    public bool Connect(string _remoteIP)
    {
      if(!_NewCommandEvent.WaitOne(0,true))
      { // Команда передается только когда нет предыдущей команды
        SStr ipport = SStr.GetFields(_remoteIP,':');
        _cmd.Set(CMD.COMMAND.Connect,ipport.GetField(0),SStr.StrToInt(ipport.GetField(1)));

        _NewCommandEvent.Set();
        return true;
      }
      return false;
    }

    /// <summary>
    /// Same as the single-string overload, with host and port already separated.
    /// </summary>
    public bool Connect(string _remoteIP,int _remotePort)
    {
      if(!_NewCommandEvent.WaitOne(0,true))
      { // Команда передается только когда нет предыдущей команды
        _cmd.Set(CMD.COMMAND.Connect,_remoteIP,_remotePort);

        _NewCommandEvent.Set();
        return true;
      }
      return false;
    }

    /// <summary>
    /// Mirrors Connect for Close. Under ARMORIONPRO the host is not used, and the whole OrionPRO
    /// instance is stopped.
    /// </summary>
    public bool Close(string _remoteIP)
    {
      if(!_NewCommandEvent.WaitOne(0,true))
      { // Команда передается только когда нет предыдущей команды
        SStr ipport = SStr.GetFields(_remoteIP,':');
        _cmd.Set(CMD.COMMAND.Close,ipport.GetField(0),SStr.StrToInt(ipport.GetField(1)));

        _NewCommandEvent.Set();
        return true;
      }
      return false;
    }

    public bool Close(string _remoteIP,int _remotePort)
    {
      if(!_NewCommandEvent.WaitOne(0,true))
      { // Команда передается только когда нет предыдущей команды
        _cmd.Set(CMD.COMMAND.Close,_remoteIP,_remotePort);

        _NewCommandEvent.Set();
        return true;
      }
      return false;
    }

    /// <summary>
    /// Returns IDB_HASMODULEALREADY while a thread exists, and IDB_FAILEDSTARTMODULE for NONE or
    /// when the thread fails to start.
    /// </summary>
    public uint StartModule()
    {
      if(_ModuleThread != null) 
      {
        return (uint)eRESULT.IDB_HASMODULEALREADY;
      }

      if(_protocol==PROTOCOL.NONE) 
        return (uint)eRESULT.IDB_FAILEDSTARTMODULE;

      // Ports go back to INIT so the thread's first self-test reopens them, TERMINATED ports from
      // a previous stop included.
      for(int i=0;i<ComPorts.Count;i++)
        ComPorts[i].Phase = PHASE.INIT;

      ARMConnected = false;

      _ModuleThreadExitEvent.Reset();
      // Resetting the command event opens the slot for Connect and Close. Clearing the other
      // events and both buffers keeps anything from a previous run from being replayed.
      _NewCommandEvent.Reset();
      _SendMessageEvent.Reset();
      _MessageReceivedEvent.Reset();

      lock(SendBuff)
      {
        SendBuff.Clear();
      }

      lock (ReceiveBuff)
      {
        ReceiveBuff.Clear();
      }

      switch (_protocol)
      {
        case PROTOCOL.ARMORION:
          {
            break;
          }
        case PROTOCOL.ARMORIONPRO:
          {
            // Server settings are copied into OrionPRO only here, so later changes to these fields
            // take effect on the next start.
            orionPro.BolidAddress = strAddress;
            orionPro.BolidLogin = strLogin;
            orionPro.BolidPassword = strPass;
            orionPro.ServerIP = strIP_Client;
            orionPro.ServerPort = SStr.StrToInt(strPort_Client);
            break;
          }
      }
      try
      {
        _ModuleThread = new Thread(new ThreadStart(this.ModuleThread));
        _ModuleThread.Start();

        // The start banners are queued after the thread starts and travel through the receive
        // buffer like any other message.
        if(GreaterOrEqualLogLevel(Tracer.eLogLevel.FATAL))
        {
          ModuleThread_DebugMessage("---------- Start Module v"+Version+" ----------");
          ModuleThread_DebugMessage("LogLevel: "+((int)tracer.LogLevel).ToString()+" ("+tracer.LogLevel.ToString()+")");
        }
      }
      catch(Exception)
      { // Ошибка создания потока
        // StopModule undoes the partial start and leaves the command slot closed.
        StopModule();
        return (uint)eRESULT.IDB_FAILEDSTARTMODULE;
      }
      return (uint)eRESULT.IDB_OK;
    }

    public void StopModule()
    {
      // TERMINATE makes the thread's final self-test close each port and report it before exiting.
      for(int i=0;i<ComPorts.Count;i++)
        ComPorts[i].Phase = PHASE.TERMINATE;

      // Protocol connections are stopped before the thread is told to exit.
      switch(_protocol)
      {
        case PROTOCOL.ARMORION:
          CONNECTION.StopAllConnections();
          break;

        case PROTOCOL.ARMORIONPRO:  
            orionPro.Stop();
          break;
      }

      if(_ModuleThread != null)
      {
        // Queued before the exit event, so the thread's last pass still delivers it.
        if(GreaterOrEqualLogLevel(Tracer.eLogLevel.FATAL)) ModuleThread_DebugMessage("---------- Stop Module ----------");
        try
        {
          _ModuleThreadExitEvent.Set();

          if(_ModuleThread.IsAlive)
          {
            // Waits up to 5 s for a clean exit, then aborts and waits up to 5 s more; any
            // exception from this sequence is swallowed so shutdown continues.
            if (!_ModuleThread.Join(5 * 1000))
            {
              _ModuleThread.Abort();
              _ModuleThread.Join(5 * 1000);
            }
          }
        }
        catch(Exception)
        {
        }

        _ModuleThread = null;
      }
      // Closes the command slot so Connect and Close return false until the next StartModule.
      _NewCommandEvent.Set();

      // Ports are closed here whether or not the thread's final self-test reached them.
      for(int i=0;i<ComPorts.Count;i++)
		ComPorts[i].ComPort.Close();
    }


    //#############################################################################################
    //###
    //###     MODULE THREAD
    //###
    //#############################################################################################
    private void ModuleThread()
    {
      // The start notification and first self-test run before any wait, so ports open at once
      // rather than after the first one-second timeout.
      ModuleThread_NotificationMessage((uint)eRESULT.IDB_OK,"",0);

      ModuleThread_SelfTest();

      WaitHandle[] handles = new WaitHandle[4];
            handles[0] = _ModuleThreadExitEvent;
            handles[1] = _NewCommandEvent;
            handles[2] = _MessageReceivedEvent;
            handles[3] = _SendMessageEvent;

      // An exception is logged and the loop goes on, so queued messages and later commands are
      // still handled; only an abort or the exit event ends the thread.
      while(true)
      try
      {
        while(true)
        {
          // WaitAny returns the lowest signalled index, so exit wins over commands and commands
          // over traffic; the timeout makes the self-test run at least about once per second.
          switch (WaitHandle.WaitAny(handles,1000,true))
          {
            case 0: // ExitThread
            {
              // This final pass closes the ports that StopModule marked TERMINATE and queues their
              // notifications; the drain below delivers those and the stop notice before the
              // thread returns.
              ModuleThread_SelfTest();

              ModuleThread_NotificationMessage((uint)eRESULT.IDB_STOPPEDMODULE,"",0);

              // Отправка принятых сообщений, оставшихся в буфере
              ModuleThread_ReceiveMessage();

              return;
            }

            case 1:
            {// new command
              ModuleThread_Commands();
              break;
            }

            case 2:
            {// message received
              ModuleThread_ReceiveMessage();
              break;
            }

            case 3:
            {// message to send
              ModuleThread_SendMessage();
              break;
            }

            case WaitHandle.WaitTimeout:
            {// Timeout
              ModuleThread_SelfTest();
              break;
            }
          }
        }
      }
      catch (ThreadAbortException threadabortex)
      {
        // The runtime rethrows ThreadAbortException at the end of this handler, so this log entry
        // is the last work done after StopModule's Abort.
        if(GreaterOrEqualLogLevel(Tracer.eLogLevel.FATAL))
          ModuleThread_DebugMessage("---------- ModuleThreadAbortException ----------"+Environment.NewLine+threadabortex.Message+Environment.NewLine+threadabortex.StackTrace);
      }
      catch (Exception ex)
      {
        if(GreaterOrEqualLogLevel(Tracer.eLogLevel.FATAL))
          ModuleThread_DebugMessage("---------- ModuleThreadException ----------"+Environment.NewLine+ex.Message+Environment.NewLine+ex.StackTrace);
      }
    }

    /// <summary>
    /// StartReceive and StopReceive are accepted but do nothing.
    /// </summary>
    private void ModuleThread_Commands()
    {
      switch(_cmd.Command)
      {
        case CMD.COMMAND.StartReceive:
        {
          break;
        }
        case CMD.COMMAND.StopReceive:
        {
          break;
        }
        case CMD.COMMAND.Connect:
        {// IPADDRESS:Port
          ModuleThread_Connect();
          break;
        }
        case CMD.COMMAND.Close:
        {// IPADDRESS:Port
          ModuleThread_Close();
          break;
        }
      }

      // Reset only after the handler returns, so a new Connect or Close cannot overwrite _cmd
      // while it is still being read.
      _NewCommandEvent.Reset();
    }

    /// <summary>
    /// Drains ReceiveBuff one message at a time, holding the lock only to dequeue, so
    /// ReceiveMessage callers are not blocked while frames are written.
    /// </summary>
    private void ModuleThread_ReceiveMessage()
    {
      Message msg = null;

      do
      {
        msg = null;

        lock(ReceiveBuff)
        {
          if(ReceiveBuff.Count > 0)
          {
            msg = ReceiveBuff[0];
            ReceiveBuff.RemoveAt(0);
          }

          // Reset only when the buffer is seen empty under the lock; a message added afterwards
          // sets the event again, so none is stranded.
          if( ReceiveBuff.Count == 0 ) _MessageReceivedEvent.Reset();
        }

        if(msg != null)
        {

          // Driver messages go to GetModuleMessageEvent subscribers; the notifications among them
          // also track the ARM connection state.
          if(msg.Type == "NOTIFICATION_DRV_ORION" || msg.Type == "DEBUG_DRV_ORION" || msg.Type == "DEBUG2_DRV_ORION")
          {
            if(GetModuleMessageEvent != null)  
              GetModuleMessageEvent(msg);
            
            if (msg.Type == "NOTIFICATION_DRV_ORION")
            {
              // Code is read back as uint, matching how ModuleThread_NotificationMessage stores
              // it.
              switch ((uint)msg.Get("Code"))
              {
                case (uint)eRESULT.IDB_ARMCONNECTIONESTABLISHED:
                  {
                    ARMConnected = true;
                    break;
                  }
                case (uint)eRESULT.IDB_ARMDISCONNECTED:
                  {
                    ARMConnected = false;
                    break;
                  }
              }        
            }


            // DEBUG2 text goes to the per-module log file and DEBUG text to the tracer.
            if (msg.Type == "DEBUG2_DRV_ORION")
              Error.WriteToFile(_logFileName, msg.Get("Text").ToString());

            if(msg.Type == "DEBUG_DRV_ORION") tracer.Write(msg.Get("Text").ToString());
          }

          // Формирование пакета для передачи в порт
          string strC2000Data = c2000Prn.ToC2000PRN(msg);
          // Every message, driver messages included, is offered to the converter; an empty result
          // means nothing is sent to the ports.
          if( strC2000Data != "")
          {// Формирование пакета для передачи в порт
            if(C2000MessageReceived != null)  
              C2000MessageReceived(strC2000Data);

            byte[] aByteData = c2000Prn.ToBytes(strC2000Data);

            string BOLIDROUTE = msg.Get("ADDRPORT").ToString(); // маршрут с блока C4

            // Example: a message routed to 3 matches entries with AddrPort 3 and entries with an
            // empty AddrPort, and each matching entry writes to every COM port with its name, so
            // two entries naming one port write the frame to it twice.
            for(int j=0;j<C2000Ports.Count;j++)
            {
              if(C2000Ports[j].AddrPort == "" || BOLIDROUTE == C2000Ports[j].AddrPort)
              {// Передается блоку только с его маршрутом
                for(int i=0;i<ComPorts.Count;i++)
                {
                  if(C2000Ports[j].ComPortName == ComPorts[i].ComPort.Name)
                  {
                    ComPorts[i].ComPort.WriteData(aByteData);
                    // Each write refreshes the port's timestamp, which postpones its next
                    // keep-alive.
                    ComPorts[i].TimeStamp = DateTime.Now;
                  }
                }
              }
            }
            if(C2000CreateLog) Error.WriteToFile(_C2000logFileName, aByteData);
          }
        }
      } while(msg != null);
    }

    /// <summary>
    /// Only ARMORION forwards queued messages; under any other protocol this method dequeues them
    /// without sending.
    /// </summary>
    private void ModuleThread_SendMessage()
    {
      Message msg = null;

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
          if( SendBuff.Count == 0 ) _SendMessageEvent.Reset();
        }

        if(msg != null)
        {
          switch (_protocol)
          {
            case PROTOCOL.ARMORION:
              {
                // msg.Address - IP:PORT
                SStr ipport = SStr.GetFields(msg.Address,':');
                // Each message's Address is split at ':', and CONNECTION receives the message
                // together with the module's current timing settings.
                CONNECTION.OpenOutgoingConnection(this,msg,ipport.GetField(0), SStr.StrToInt(ipport.GetField(1)),RestoreConnectionTime,KeepAliveTime,AcknowledgeTimeOut);
                break;
              }
          }
        }
      } while(msg != null);
    }

    private void ModuleThread_Connect()
    {
      switch(_protocol)
      {
        // Opens a connection with no message to send, using the host and port from _cmd.
        case PROTOCOL.ARMORION:
        {
          // CMD.Text - IP ADDRESS
          CONNECTION.OpenOutgoingConnection(this,null,_cmd.Text,_cmd.Int,RestoreConnectionTime,KeepAliveTime,AcknowledgeTimeOut);
          break;
        }
        case PROTOCOL.ARMORIONPRO:
        {
          // CMD.Text -  IP PORT 
          orionPro.BolidAddress = _cmd.Text;
          // Under ARMORIONPRO only the host text is used; the port in _cmd.Int is ignored.
          orionPro.Start();
          break;  
        }
      }
    }

    /// <summary>
    /// Runs at start, at exit and on every one-second idle timeout. Port phases change only here
    /// and in StartModule and StopModule.
    /// </summary>
    private void ModuleThread_SelfTest()
    {
      for(int i=0;i<ComPorts.Count;i++)
      {
        switch(ComPorts[i].Phase)
        {
          case PHASE.INIT:
          {
            if(ComPorts[i].ComPort.Open())
            {
              ComPorts[i].Phase = PHASE.OPEN;

              ModuleThread_SetCOMPortConnected(i,true);

              if(GreaterOrEqualLogLevel(Tracer.eLogLevel.STATUS)) ModuleThread_DebugMessage("Open COM port: "+ComPorts[i].ComPort.Name+" "+ComPorts[i].ComPort.BaudRate.ToString());
            }
            else
            {
              // A failure on the first attempt is reported once; later retries in CLOSED happen
              // without further notices.
              ComPorts[i].Phase = PHASE.CLOSED;
              ModuleThread_NotificationMessage((uint)eRESULT.IDB_FAILEDOPENPORT,ComPorts[i].ComPort.Name+" "+ComPorts[i].ComPort.BaudRate.ToString(),0);
              if(GreaterOrEqualLogLevel(Tracer.eLogLevel.ERROR))  ModuleThread_DebugMessage("Can't open COM port: "+ComPorts[i].ComPort.Name+" "+ComPorts[i].ComPort.BaudRate.ToString());
            }
            break;
          }

          case PHASE.CLOSED:
          { // open comm port

            if(ComPorts[i].ComPort.Open())
            {
              ComPorts[i].Phase = PHASE.OPEN;

              ModuleThread_SetCOMPortConnected(i,true);

              if(GreaterOrEqualLogLevel(Tracer.eLogLevel.STATUS)) ModuleThread_DebugMessage("Open COM port: "+ComPorts[i].ComPort.Name+" "+ComPorts[i].ComPort.BaudRate.ToString());
            }

            break;
          }

          case PHASE.OPEN:
          { // keep alive
            // Example: with KeepAliveTime 30 and the last write 31 s ago, a keep-alive frame is
            // written and the timestamp is reset.
            if(ComPorts[i].KeepAliveTime > 0)
            {
              if( DateTime.Now >= ComPorts[i].TimeStamp.AddSeconds(ComPorts[i].KeepAliveTime))
              {
                // Without an ARM connection the timestamp is not refreshed, so a keep-alive goes
                // out on the first pass after ARMConnected turns true.
                if(ARMConnected)
                {// СМОТРИМ ТАК КАК ФОРМИРОВАНИЕ ОДНОГО И ПОСЫЛКА ИМЕЕТ РАЗНОЕ ВРЕМЯ УСТАНОВЛЕНИЯ В СОСТОЯНИЕ ПОДКЛЮЧЕНО
                  Message msg = new Message("KEEP_ALIVE_ORION");
                  string strC2000Data = c2000Prn.ToC2000PRN(msg);
                  if(strC2000Data != "")
                  {
                    byte[] aByteData = c2000Prn.ToBytes(strC2000Data);
                    ComPorts[i].ComPort.WriteData(aByteData);
                    ComPorts[i].TimeStamp = DateTime.Now;
                  }
                }
              }
            }
            break;
          }

          case PHASE.TERMINATE:
          {
            ComPorts[i].ComPort.Close();

            // TERMINATED is final; such a port reopens only when StartModule sets INIT again.
            ComPorts[i].Phase = PHASE.TERMINATED;
            ModuleThread_SetCOMPortConnected(i,false);

            if(GreaterOrEqualLogLevel(Tracer.eLogLevel.STATUS)) ModuleThread_DebugMessage("COM port closed.");
            break;
          }

          case PHASE.TERMINATED:
          {

            break;
          }
        }
      }
    }

    private void ModuleThread_Close()
    {
      switch(_protocol)
      {
        case PROTOCOL.ARMORION:
          {
            CONNECTION.StopConnections(_cmd.Text); // CMD.Text - IP ADDRESS
            break;
          }
        case PROTOCOL.ARMORIONPRO:
          {
            orionPro.Stop();
            break;
          }
      }
    }

    /// <summary>
    /// Acts only on a change of state, and the notification tells partial from complete. With two
    /// ports, the first to open yields IDB_PORTHASOPENED and the second IDB_ALLPORTHASOPENED;
    /// closing mirrors this with PORTHASCLOSED and ALLPORTHASCLOSED.
    /// </summary>
    private void ModuleThread_SetCOMPortConnected(int _id,bool _connected)
    {
      if(ComPorts[_id].COMPortConnected != _connected)
      {
        ComPorts[_id].COMPortConnected = _connected;

        if(_connected == true)
        {
          // Opening starts the keep-alive interval from now.
          ComPorts[_id].TimeStamp = DateTime.Now;

          for(int i=0;i<ComPorts.Count;i++)
          {
            if(ComPorts[i].COMPortConnected == false)
            {
              ModuleThread_NotificationMessage((uint)eRESULT.IDB_PORTHASOPENED,ComPorts[_id].ComPort.Name+" "+ComPorts[_id].ComPort.BaudRate.ToString(),0);
              return;
            }
          }
          ModuleThread_NotificationMessage((uint)eRESULT.IDB_ALLPORTHASOPENED,ComPorts[_id].ComPort.Name+" "+ComPorts[_id].ComPort.BaudRate.ToString(),0);
        }
        else
        {
          for(int i=0;i<ComPorts.Count;i++)
          {
            if(ComPorts[i].COMPortConnected == true)
            {
              ModuleThread_NotificationMessage((uint)eRESULT.IDB_PORTHASCLOSED,ComPorts[_id].ComPort.Name+" "+ComPorts[_id].ComPort.BaudRate.ToString(),0);
              return;
            }
          }
          ModuleThread_NotificationMessage((uint)eRESULT.IDB_ALLPORTHASCLOSED,ComPorts[_id].ComPort.Name+" "+ComPorts[_id].ComPort.BaudRate.ToString(),0);
        }
      }
    }

    public void ModuleThread_NotificationMessage(uint _res,string _text,int _messageid)
    {
      ModuleThread_NotificationMessage(_res,_text,_messageid,"");
    }
    /// <summary>
    /// Notifications are queued through ReceiveMessage rather than raised directly, so subscribers
    /// get them on the module thread in queue order.
    /// </summary>
    public void ModuleThread_NotificationMessage(uint _res,string _text,int _messageid, string _ip)
    {
      Message msgres = new Message("NOTIFICATION_DRV_ORION");
      msgres.ModuleId = _moduleId;
      msgres.Set("Code",_res);
      msgres.Set("Text",_text);

      msgres.TimeStamp = DateTime.Now;
      msgres.Id = _messageid;
      msgres.Address = _ip;
      ReceiveMessage(msgres);
    }

    /// <summary>
    /// Callers check this before building debug text that the tracer's level would not record.
    /// </summary>
    public bool GreaterOrEqualLogLevel(Tracer.eLogLevel logLevel)
    {
      return tracer.GreaterOrEqualLogLevel(logLevel);
    }

    public bool EqualLogLevel(Tracer.eLogLevel logLevel)
    {
      return tracer.EqualLogLevel(logLevel);
    }

    //--------------------------------
    // DEBUG FUNCTIONS
    //--------------------------------
    public void ModuleThread_DebugMessage(string _text)
    {		
      // Always queued; callers apply the log-level check first.
      Message msg = new Message("DEBUG_DRV_ORION");
      msg.ModuleId = _moduleId;
      msg.Set("Text",_text);      
      ReceiveMessage(msg);
    }
		
    public void ModuleThread_Debug2Message(string _text)
    {
      // DEBUG2 text is queued only while CreateLog is on; the module thread then appends it to the
      // per-module log file.
      if(_createLog)
      {
        Message msg = new Message("DEBUG2_DRV_ORION");
        msg.ModuleId = _moduleId;
        msg.Set("Text",_text);
        ReceiveMessage(msg);
      }
    }

  }  
}
