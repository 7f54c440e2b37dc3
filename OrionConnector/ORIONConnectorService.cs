/*
 * Runs as a Windows service that reads an XML config file at start and copies its settings and
 * serial port list onto one Orion.Module instance. When auto-connect is on, it then starts that
 * module and connects it to the address for the chosen protocol. The constructor creates the
 * module once. OnStart fills the private fields through LoadConfig and then pushes them onto the
 * module, so the fields only carry values from the file to the module. OnStop and OnShutdown both
 * stop that same module.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Xml;
using Dalvatec.Util;

namespace OrionConnector
{
    public partial class ORIONConnectorService : ServiceBase
    {
        /// <summary>
        /// Only a file name; OnStart joins it to the program's base directory.
        /// </summary>
        public static string ConfigFileName = "OrionConnector.config";
        /// <summary>
        /// These defaults hold only until LoadConfig runs, which assigns every field from the file;
        /// a failed load makes OnStart throw, so the defaults are never passed to the module.
        /// </summary>
        private bool ARMAutoConnect = false;
        /// <summary>
        /// Read from the file as an integer and cast; only ARMORION and ARMORIONPRO lead to a
        /// Connect call in OnStart, and any other value starts the module without connecting it.
        /// </summary>
        private Orion.Module.PROTOCOL ARMProtocol = default(Orion.Module.PROTOCOL);
        private bool ARMCreateLog = false;
        private int ARMLogLevel = 0;

        private string ARMOrionIP = "";
        private int ARMOrionAcknowledgeTimeOut = 25000;
        private int ARMOrionRestoreConnectionTime = 25;
        private int ARMOrionKeepAliveTime = 0;
        private bool ARMSendAcknowledge = false;

        private string ARMOrionPROAddress = "";
        private string ARMOrionPROLogin = "";
        private string ARMOrionPROPass = "";
        private string ARMOrionPROIP_Client = "";
        private string ARMOrionPROPort_Client = "";

        private bool C2000CreateLog = false;

        /// <summary>
        /// Created once in the constructor and shared by OnStart, OnStop, OnShutdown and
        /// LoadConfig, which also fills its port lists.
        /// </summary>
        private Orion.Module _module = null;

        public ORIONConnectorService()
        {
            InitializeComponent();
            // The suffix comes from the ServiceName environment variable; when that is unset, the
            // name is just "ORIONConnector$".
            ServiceName = string.Format("ORIONConnector${0}", Environment.GetEnvironmentVariable("ServiceName"));
            _module = new Orion.Module();
        }

        protected override void OnStart(string[] args)
        {
            // The config file is resolved next to the program, not the working directory, because
            // a service starts with the system directory as its current directory (and under Mono
            // the process's main module is the mono binary, not the program).
            string cfg_filename = AppDomain.CurrentDomain.BaseDirectory;
            cfg_filename = Path.Combine(cfg_filename, ORIONConnectorService.ConfigFileName);
            if (LoadConfig(cfg_filename))
            { 
                // With AutoConnect false the config is still loaded and the port lists are stored
                // on the module, but StartModule is never called.
                if (ARMAutoConnect)
                {
                    // Every setting is copied onto the module before StartModule, so the module
                    // starts with the values from the file.
                    _module.AcknowledgeTimeOut = ARMOrionAcknowledgeTimeOut;
                    _module.RestoreConnectionTime = ARMOrionRestoreConnectionTime;
                    _module.KeepAliveTime = ARMOrionKeepAliveTime;
                    _module.SendAck = ARMSendAcknowledge;
                    _module.CreateLog = ARMCreateLog;
                    _module.LogLevel = ARMLogLevel;
                    _module.C2000CreateLog = C2000CreateLog;
                    _module.strAddress = ARMOrionPROAddress;
                    _module.strLogin = ARMOrionPROLogin;
                    _module.strPass = ARMOrionPROPass;
                    _module.strIP_Client = ARMOrionPROIP_Client;
                    _module.strPort_Client = ARMOrionPROPort_Client;

                    _module.Protocol = ARMProtocol;
                    uint r = _module.StartModule();
                    // Only IDB_OK leads to Connect; any other code leaves the module started
                    // but unconnected, and OnStart still returns normally.
                    if (r == (uint)ArmOrionLib.eRESULT.IDB_OK)                        // Если сервер запускается
                    {
                        switch (ARMProtocol)
                        {
                            case Orion.Module.PROTOCOL.ARMORION:
                                // The classic protocol connects to Orion/IP, while the PRO
                                // protocol connects to the OrionPRO Address that was also passed
                                // as strAddress.
                                _module.Connect(ARMOrionIP);
                                break;
                            case Orion.Module.PROTOCOL.ARMORIONPRO:
                                _module.Connect(ARMOrionPROAddress);
                                break;
                        }
                    }
                }
            }
            // A config that cannot be read fails the start, so the service manager reports it.
            else throw new InvalidOperationException("Cannot read " + cfg_filename);
        }

        protected override void OnStop()
        {
            // Called unconditionally, even when AutoConnect was off and StartModule never ran.
            _module.StopModule();
        }

        protected override void OnShutdown()
        {
            _module.StopModule();
        }

        /// <summary>
        /// Returns false on any exception, such as a missing or malformed file or an absent bool
        /// element, since GetValue then returns "" and bool.Parse rejects an empty string. Fields
        /// are assigned one by one, so a failure partway leaves the earlier fields already changed.
        /// </summary>
        private bool LoadConfig(string _filename)
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, DTDs and external entities that the file references are not
                // fetched while loading.
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(_filename);

                ARMAutoConnect = bool.Parse(XML.GetValue(xmlDoc, "/config/ARM/AutoConnect"));
                ARMProtocol = (Orion.Module.PROTOCOL)SStr.StrToInt(XML.GetValue(xmlDoc, "/config/ARM/Protocol"));
                ARMCreateLog = bool.Parse(XML.GetValue(xmlDoc, "/config/ARM/CreateLog"));
                ARMLogLevel = SStr.StrToInt(XML.GetValue(xmlDoc, "/config/ARM/LogLevel"));
                ARMOrionIP = XML.GetValue(xmlDoc, "/config/ARM/Orion/IP");
                ARMOrionAcknowledgeTimeOut = SStr.StrToInt(XML.GetValue(xmlDoc, "/config/ARM/Orion/AcknowledgeTimeOut"));
                ARMOrionRestoreConnectionTime = SStr.StrToInt(XML.GetValue(xmlDoc, "/config/ARM/Orion/RestoreConnectionTime"));
                ARMOrionKeepAliveTime = SStr.StrToInt(XML.GetValue(xmlDoc, "/config/ARM/Orion/KeepAliveTime"));
                ARMSendAcknowledge = bool.Parse(XML.GetValue(xmlDoc, "/config/ARM/Orion/SendAcknowledge"));

                ARMOrionPROAddress = XML.GetValue(xmlDoc, "/config/ARM/OrionPRO/Address");
                ARMOrionPROLogin = XML.GetValue(xmlDoc, "/config/ARM/OrionPRO/Login");
                ARMOrionPROPass = XML.GetValue(xmlDoc, "/config/ARM/OrionPRO/Password");
                ARMOrionPROIP_Client = XML.GetValue(xmlDoc, "/config/ARM/OrionPRO/ClientIP");
                ARMOrionPROPort_Client = XML.GetValue(xmlDoc, "/config/ARM/OrionPRO/ClientPort");

                C2000CreateLog = bool.Parse(XML.GetValue(xmlDoc, "/config/C2000PRN/CreateLog"));

                // Both port lists are emptied first, so a repeated load replaces their entries
                // instead of appending to them.
                _module.ClearC2000Ports();
                _module.ClearComPorts();
                // At most 256 PORT entries are read. The loop stops at the first entry whose
                // ComPort text is empty or missing, which includes running past the last PORT
                // element, so entries after a gap are ignored.
                for (int i = 0; i < 256; i++)
                {
                    string COM_Port_Name = XML.GetValue(xmlDoc, "/config/C2000PRN/PORT", i, "/ComPort");
                    if (COM_Port_Name == "") break;
                    // Each entry feeds two lists on the module: a C2000PORT that pairs the Orion
                    // port address with the COM port name, and a COMPORT that holds the serial
                    // settings, so both lists grow in step and in the same order.
                    Orion.Module.C2000PORT C2000_Port = new Orion.Module.C2000PORT();
                    C2000_Port.AddrPort = XML.GetValue(xmlDoc, "/config/C2000PRN/PORT", i, "/OrionPort");
                    C2000_Port.ComPortName = COM_Port_Name;
                    _module.AddC2000Port(C2000_Port);
                    Orion.Module.COMPORT COM_Port = new Orion.Module.COMPORT();
                    COM_Port.ComPort.Name = COM_Port_Name;
                    COM_Port.ComPort.BaudRate = SStr.StrToInt(XML.GetValue(xmlDoc, "/config/C2000PRN/PORT", i, "/BaudRate"));
                    COM_Port.KeepAliveTime = SStr.StrToInt(XML.GetValue(xmlDoc, "/config/C2000PRN/PORT", i, "/KeepAliveTime"));
                    _module.AddComPort(COM_Port);
                }
                return true;
            }
            catch 
            {
                return false; 
            }
        }
    }
}
