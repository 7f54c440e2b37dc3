/*
 * Loads the config once at construction and shows it: entry i of Paths fills control i of
 * PathControls, and the PORT entries fill the port grid. Save reloads the file, writes the
 * controls and the grid rows back, and drops surplus PORT entries. Start copies the same values
 * into the single module, starts it and connects according to the chosen protocol. Stop and
 * closing the window stop the module. Module events arrive on another thread and reach the log
 * list through BeginInvoke.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using ArmOrionLib;
using Dalvatec.Util;

namespace OrionConnector
{
    /// <summary>
    /// The desktop face of the connector: shows and saves the settings that the service reads from
    /// OrionConnector.config, runs one module with them and lists what the module reports.
    /// </summary>
    public partial class Form1 : Form
    {
        /// <summary>
        /// These are the grid column names and also the child element names of each PORT entry.
        /// Reading and saving both index cells by these strings, so the columns must keep exactly
        /// these Names.
        /// </summary>
        private static string[] PortFields = new string[] { "ComPort", "OrionPort", "BaudRate", "KeepAliveTime" };
        /// <summary>
        /// Paths[i] pairs with PathControls[i]. Both arrays must keep the same length and order,
        /// because the load and save loops index PathControls with the positions of Paths.
        /// </summary>
        private string[] Paths = new string[] {
            "/config/ARM/AutoConnect", "/config/ARM/Protocol", "/config/ARM/CreateLog", "/config/ARM/LogLevel",
            "/config/ARM/Orion/IP", "/config/ARM/Orion/AcknowledgeTimeOut", "/config/ARM/Orion/RestoreConnectionTime",
            "/config/ARM/Orion/KeepAliveTime", "/config/ARM/Orion/SendAcknowledge",
            "/config/ARM/OrionPRO/Address", "/config/ARM/OrionPRO/Login", "/config/ARM/OrionPRO/Password",
            "/config/ARM/OrionPRO/ClientIP", "/config/ARM/OrionPRO/ClientPort", "/config/C2000PRN/CreateLog" };
        /// <summary>
        /// Built in the constructor after InitializeComponent, because the control fields are still
        /// null before that.
        /// </summary>
        private Control[] PathControls;
        private string cfg_filename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ORIONConnectorService.ConfigFileName);
        /// <summary>
        /// One module for the life of the window, reused by every Start and Stop.
        /// </summary>
        private Orion.Module _module = new Orion.Module();

        public Form1()
        {
            InitializeComponent();
            Text = Orion.Module.Title + " " + Orion.Module.Version;
            PathControls = new Control[] {
                checkBoxAutoConnect, comboBoxProtocol, checkBoxCreateLog, numericUpDownLogLevel,
                textBoxOrionIP, textBoxAcknowledgeTimeOut, textBoxRestoreConnectionTime,
                textBoxKeepAliveTime, checkBoxSendAcknowledge,
                textBoxOrionPROAddress, textBoxOrionPROLogin, textBoxOrionPROPassword,
                textBoxOrionPROClientIP, textBoxOrionPROClientPort, checkBoxC2000CreateLog };
            // Index 0 ("NONE") is set before loading, so an empty Protocol value leaves it
            // selected.
            comboBoxProtocol.SelectedIndex = 0;
            // The handlers are attached once here; attaching them in buttonStart_Click would add
            // another pair on every start.
            _module.GetModuleMessageEvent += new Orion.EventDelegate(Module_GetModuleMessageEvent);
            _module.C2000MessageReceived += new Orion.C2000EventDelegate(Module_C2000MessageReceived);

            XmlDocument xmlDoc = LoadDocument();
            for (int i = 0; i < Paths.Length; i++)
                SetControlValue(PathControls[i], XML.GetValue(xmlDoc, Paths[i]));
            // One grid row is added for each PORT node, and its four cells are filled from that
            // node's fields by position i.
            for (int i = 0; i < xmlDoc.SelectNodes("/config/C2000PRN/PORT").Count; i++)
            {
                int row = dataGridViewPorts.Rows.Add();
                foreach (string field in PortFields)
                    dataGridViewPorts.Rows[row].Cells[field].Value = XML.GetValue(xmlDoc, "/config/C2000PRN/PORT", i, "/" + field);
            }
        }

        /// <summary>
        /// The config beside the program, created empty when it is missing.
        /// </summary>
        private XmlDocument LoadDocument()
        {
            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, Load does not fetch external DTDs or entities.
            xmlDoc.XmlResolver = null;
            try
            {
                // A missing file is created first. Any failure to create or load it is logged, and
                // an in-memory document with a config root is used instead.
                if (!File.Exists(cfg_filename)) XML.CreateXMLFile(cfg_filename, "config");
                xmlDoc.Load(cfg_filename);
            }
            catch (Exception ex)
            {
                Log(ex.Message);
                xmlDoc = XML.CreateXMLDocument("config");
            }
            return xmlDoc;
        }

        /// <summary>
        /// A control's value as the service parses it: booleans for bool.Parse, numbers for
        /// SStr.StrToInt (the protocol by its PROTOCOL number).
        /// </summary>
        private static string GetControlValue(Control c)
        {
            // A ticked box gives "True", which SetControlValue reads back with bool.TryParse; the
            // combo gives its index, so "ARMORIONPRO" saves as "2".
            if (c is CheckBox) return ((CheckBox)c).Checked.ToString();
            if (c is ComboBox) return ((ComboBox)c).SelectedIndex.ToString();
            if (c is NumericUpDown) return ((NumericUpDown)c).Value.ToString();
            return c.Text;
        }

        /// <summary>
        /// An empty value keeps the control's default.
        /// </summary>
        private static void SetControlValue(Control c, string value)
        {
            bool b;
            if (value == "") return;
            // Text that bool.TryParse rejects leaves a checkbox unchanged. Numbers are clamped:
            // "5" selects index min(5, 2) = 2, and "9" sets the log level to its Maximum of 6.
            // Non-digit text gives 0 through StrToInt, so "abc" selects NONE.
            if (c is CheckBox) { if (bool.TryParse(value, out b)) ((CheckBox)c).Checked = b; }
            else if (c is ComboBox) ((ComboBox)c).SelectedIndex = Math.Min(SStr.StrToInt(value), ((ComboBox)c).Items.Count - 1);
            else if (c is NumericUpDown) ((NumericUpDown)c).Value = Math.Min(SStr.StrToInt(value), ((NumericUpDown)c).Maximum);
            else c.Text = value;
        }

        private static string PortValue(DataGridViewRow row, string field)
        {
            // Convert.ToString turns a never-edited (null) cell into "".
            return Convert.ToString(row.Cells[field].Value);
        }

        private void buttonSave_Click(object sender, EventArgs e)
        {
            // The file is reloaded, so elements outside Paths and PORT are written back with it.
            XmlDocument xmlDoc = LoadDocument();
            for (int i = 0; i < Paths.Length; i++)
                XML.SetValue(xmlDoc, Paths[i], GetControlValue(PathControls[i]));
            // index counts only real rows; the grid's trailing new row is skipped, so three filled
            // rows write PORT 0 to 2.
            int index = 0;
            foreach (DataGridViewRow row in dataGridViewPorts.Rows)
            {
                if (row.IsNewRow) continue;
                foreach (string field in PortFields)
                    XML.SetValue(xmlDoc, "/config/C2000PRN/PORT", index, "/" + field, PortValue(row, field));
                index++;
            }
            // RemoveValue is called again at the first unused index for as long as it returns
            // true, so PORT entries beyond the saved rows are dropped.
            while (XML.RemoveValue(xmlDoc, "/config/C2000PRN/PORT", index, "")) { }
            try
            {
                // A failed save is only logged; the controls keep their values.
                xmlDoc.Save(cfg_filename);
                Log("Saved " + cfg_filename);
            }
            catch (Exception ex)
            {
                Log(ex.Message);
            }
        }

        private void buttonStart_Click(object sender, EventArgs e)
        {
            // The window's values go to the module the way ORIONConnectorService.OnStart gives the
            // config's.
            _module.AcknowledgeTimeOut = SStr.StrToInt(textBoxAcknowledgeTimeOut.Text);
            _module.RestoreConnectionTime = SStr.StrToInt(textBoxRestoreConnectionTime.Text);
            // StrToInt accepts digits only, so empty text or "25 " with a space gives 0.
            _module.KeepAliveTime = SStr.StrToInt(textBoxKeepAliveTime.Text);
            _module.SendAck = checkBoxSendAcknowledge.Checked;
            _module.CreateLog = checkBoxCreateLog.Checked;
            _module.LogLevel = (int)numericUpDownLogLevel.Value;
            _module.C2000CreateLog = checkBoxC2000CreateLog.Checked;
            _module.strAddress = textBoxOrionPROAddress.Text;
            _module.strLogin = textBoxOrionPROLogin.Text;
            _module.strPass = textBoxOrionPROPassword.Text;
            _module.strIP_Client = textBoxOrionPROClientIP.Text;
            _module.strPort_Client = textBoxOrionPROClientPort.Text;
            // Both lists are cleared before the rows are added again; otherwise a second Start
            // would duplicate the ports.
            _module.ClearC2000Ports();
            _module.ClearComPorts();
            // As in LoadConfig, a row without a ComPort ends the list.
            foreach (DataGridViewRow row in dataGridViewPorts.Rows)
            {
                string COM_Port_Name = PortValue(row, "ComPort");
                if (row.IsNewRow || COM_Port_Name == "") break;
                // Each row yields two entries that share the ComPort name: a C2000PORT with the
                // Orion port and a COMPORT with baud rate and keep-alive time.
                Orion.Module.C2000PORT C2000_Port = new Orion.Module.C2000PORT();
                C2000_Port.AddrPort = PortValue(row, "OrionPort");
                C2000_Port.ComPortName = COM_Port_Name;
                _module.AddC2000Port(C2000_Port);
                Orion.Module.COMPORT COM_Port = new Orion.Module.COMPORT();
                COM_Port.ComPort.Name = COM_Port_Name;
                COM_Port.ComPort.BaudRate = SStr.StrToInt(PortValue(row, "BaudRate"));
                COM_Port.KeepAliveTime = SStr.StrToInt(PortValue(row, "KeepAliveTime"));
                _module.AddComPort(COM_Port);
            }

            // The cast relies on the combo's item order matching the PROTOCOL values.
            _module.Protocol = (Orion.Module.PROTOCOL)comboBoxProtocol.SelectedIndex;
            uint r = _module.StartModule();
            // On failure the code's text is logged and the buttons stay unchanged, so Start can be
            // pressed again.
            if (r != (uint)eRESULT.IDB_OK)
            {
                Log(Orion.ResultCode.GetCodeText(r));
                return;
            }
            buttonStart.Enabled = false;
            buttonStop.Enabled = true;
            // NONE makes no Connect call; ARMORION connects to the Orion IP, ARMORIONPRO to the
            // OrionPRO address.
            switch (_module.Protocol)
            {
                case Orion.Module.PROTOCOL.ARMORION:
                    _module.Connect(textBoxOrionIP.Text);
                    break;
                case Orion.Module.PROTOCOL.ARMORIONPRO:
                    _module.Connect(textBoxOrionPROAddress.Text);
                    break;
            }
        }

        private void buttonStop_Click(object sender, EventArgs e)
        {
            _module.StopModule();
            buttonStart.Enabled = true;
            buttonStop.Enabled = false;
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            // AutoConnect was filled from the config in the constructor, so a ticked box starts
            // the module as soon as the window loads.
            if (checkBoxAutoConnect.Checked) buttonStart_Click(sender, e);
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            _module.StopModule();
        }

        /// <summary>
        /// Called on the module thread: a notification as the text of its code with its text and
        /// address, a debug message as its text.
        /// </summary>
        private void Module_GetModuleMessageEvent(object arg)
        {
            Orion.Message msg = (Orion.Message)arg;
            // The (uint) cast unboxes, so the Code value must be stored as a uint.
            if (msg.Type == Orion.MessageType.NOTIFICATION_DRV_ORION)
                LogLater(Orion.ResultCode.GetCodeText((uint)msg.Get("Code")) + " " + msg.Get("Text") + " " + msg.Address);
            else
                LogLater(msg.Get("Text").ToString());
        }

        private void Module_C2000MessageReceived(string text)
        {
            LogLater(text);
        }

        private void LogLater(string text)
        {
            // BeginInvoke queues Log on the UI thread. Before the handle exists, or after it is
            // gone, the text is dropped.
            if (IsHandleCreated) BeginInvoke(new Action<string>(Log), text);
        }

        private void Log(string text)
        {
            // Each line becomes its own item and empty lines are skipped: "a\r\n\r\nb" adds two
            // items.
            foreach (string line in text.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                listBoxLog.Items.Add(line);
            // Scrolls to the newest item; Max keeps TopIndex at 0 when the list is empty.
            listBoxLog.TopIndex = Math.Max(0, listBoxLog.Items.Count - 1);
        }
    }
}
