namespace OrionConnector
{
    partial class Form1
    {
        /// <summary>
        /// Требуется переменная конструктора.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Освободить все используемые ресурсы.
        /// </summary>
        /// <param name="disposing">истинно, если управляемый ресурс должен быть удален; иначе ложно.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Код, автоматически созданный конструктором форм Windows

        /// <summary>
        /// Обязательный метод для поддержки конструктора - не изменяйте
        /// содержимое данного метода при помощи редактора кода.
        /// </summary>
        private void InitializeComponent()
        {
            this.checkBoxAutoConnect = new System.Windows.Forms.CheckBox();
            this.comboBoxProtocol = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.checkBoxCreateLog = new System.Windows.Forms.CheckBox();
            this.numericUpDownLogLevel = new System.Windows.Forms.NumericUpDown();
            this.label2 = new System.Windows.Forms.Label();
            this.textBoxOrionIP = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.textBoxAcknowledgeTimeOut = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.textBoxRestoreConnectionTime = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.textBoxKeepAliveTime = new System.Windows.Forms.TextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.checkBoxSendAcknowledge = new System.Windows.Forms.CheckBox();
            this.textBoxOrionPROAddress = new System.Windows.Forms.TextBox();
            this.label7 = new System.Windows.Forms.Label();
            this.textBoxOrionPROLogin = new System.Windows.Forms.TextBox();
            this.label8 = new System.Windows.Forms.Label();
            this.textBoxOrionPROPassword = new System.Windows.Forms.TextBox();
            this.label9 = new System.Windows.Forms.Label();
            this.textBoxOrionPROClientIP = new System.Windows.Forms.TextBox();
            this.label10 = new System.Windows.Forms.Label();
            this.textBoxOrionPROClientPort = new System.Windows.Forms.TextBox();
            this.label11 = new System.Windows.Forms.Label();
            this.checkBoxC2000CreateLog = new System.Windows.Forms.CheckBox();
            this.columnComPort = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.columnOrionPort = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.columnBaudRate = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.columnKeepAliveTime = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.labelPorts = new System.Windows.Forms.Label();
            this.dataGridViewPorts = new System.Windows.Forms.DataGridView();
            this.buttonSave = new System.Windows.Forms.Button();
            this.buttonStart = new System.Windows.Forms.Button();
            this.buttonStop = new System.Windows.Forms.Button();
            this.listBoxLog = new System.Windows.Forms.ListBox();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownLogLevel)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewPorts)).BeginInit();
            this.SuspendLayout();
            // checkBoxAutoConnect
            this.checkBoxAutoConnect.Name = "checkBoxAutoConnect";
            this.checkBoxAutoConnect.Location = new System.Drawing.Point(12, 12);
            this.checkBoxAutoConnect.Size = new System.Drawing.Size(330, 20);
            this.checkBoxAutoConnect.Text = "ARM/AutoConnect";
            // label1
            this.label1.Location = new System.Drawing.Point(12, 41);
            this.label1.Size = new System.Drawing.Size(200, 20);
            this.label1.Text = "ARM/Protocol";
            // comboBoxProtocol
            this.comboBoxProtocol.Name = "comboBoxProtocol";
            this.comboBoxProtocol.Location = new System.Drawing.Point(212, 38);
            this.comboBoxProtocol.Size = new System.Drawing.Size(130, 20);
            this.comboBoxProtocol.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxProtocol.Items.AddRange(new object[] { "NONE", "ARMORION", "ARMORIONPRO" });
            // checkBoxCreateLog
            this.checkBoxCreateLog.Name = "checkBoxCreateLog";
            this.checkBoxCreateLog.Location = new System.Drawing.Point(12, 64);
            this.checkBoxCreateLog.Size = new System.Drawing.Size(330, 20);
            this.checkBoxCreateLog.Text = "ARM/CreateLog";
            // label2
            this.label2.Location = new System.Drawing.Point(12, 93);
            this.label2.Size = new System.Drawing.Size(200, 20);
            this.label2.Text = "ARM/LogLevel";
            // numericUpDownLogLevel
            this.numericUpDownLogLevel.Name = "numericUpDownLogLevel";
            this.numericUpDownLogLevel.Location = new System.Drawing.Point(212, 90);
            this.numericUpDownLogLevel.Size = new System.Drawing.Size(130, 20);
            this.numericUpDownLogLevel.Maximum = new decimal(new int[] { 6, 0, 0, 0 });
            // label3
            this.label3.Location = new System.Drawing.Point(12, 119);
            this.label3.Size = new System.Drawing.Size(200, 20);
            this.label3.Text = "ARM/Orion/IP";
            // textBoxOrionIP
            this.textBoxOrionIP.Name = "textBoxOrionIP";
            this.textBoxOrionIP.Location = new System.Drawing.Point(212, 116);
            this.textBoxOrionIP.Size = new System.Drawing.Size(130, 20);
            // label4
            this.label4.Location = new System.Drawing.Point(12, 145);
            this.label4.Size = new System.Drawing.Size(200, 20);
            this.label4.Text = "ARM/Orion/AcknowledgeTimeOut";
            // textBoxAcknowledgeTimeOut
            this.textBoxAcknowledgeTimeOut.Name = "textBoxAcknowledgeTimeOut";
            this.textBoxAcknowledgeTimeOut.Location = new System.Drawing.Point(212, 142);
            this.textBoxAcknowledgeTimeOut.Size = new System.Drawing.Size(130, 20);
            this.textBoxAcknowledgeTimeOut.Text = "25000";
            // label5
            this.label5.Location = new System.Drawing.Point(12, 171);
            this.label5.Size = new System.Drawing.Size(200, 20);
            this.label5.Text = "ARM/Orion/RestoreConnectionTime";
            // textBoxRestoreConnectionTime
            this.textBoxRestoreConnectionTime.Name = "textBoxRestoreConnectionTime";
            this.textBoxRestoreConnectionTime.Location = new System.Drawing.Point(212, 168);
            this.textBoxRestoreConnectionTime.Size = new System.Drawing.Size(130, 20);
            this.textBoxRestoreConnectionTime.Text = "25";
            // label6
            this.label6.Location = new System.Drawing.Point(12, 197);
            this.label6.Size = new System.Drawing.Size(200, 20);
            this.label6.Text = "ARM/Orion/KeepAliveTime";
            // textBoxKeepAliveTime
            this.textBoxKeepAliveTime.Name = "textBoxKeepAliveTime";
            this.textBoxKeepAliveTime.Location = new System.Drawing.Point(212, 194);
            this.textBoxKeepAliveTime.Size = new System.Drawing.Size(130, 20);
            this.textBoxKeepAliveTime.Text = "0";
            // checkBoxSendAcknowledge
            this.checkBoxSendAcknowledge.Name = "checkBoxSendAcknowledge";
            this.checkBoxSendAcknowledge.Location = new System.Drawing.Point(12, 220);
            this.checkBoxSendAcknowledge.Size = new System.Drawing.Size(330, 20);
            this.checkBoxSendAcknowledge.Text = "ARM/Orion/SendAcknowledge";
            // label7
            this.label7.Location = new System.Drawing.Point(12, 249);
            this.label7.Size = new System.Drawing.Size(200, 20);
            this.label7.Text = "ARM/OrionPRO/Address";
            // textBoxOrionPROAddress
            this.textBoxOrionPROAddress.Name = "textBoxOrionPROAddress";
            this.textBoxOrionPROAddress.Location = new System.Drawing.Point(212, 246);
            this.textBoxOrionPROAddress.Size = new System.Drawing.Size(130, 20);
            // label8
            this.label8.Location = new System.Drawing.Point(12, 275);
            this.label8.Size = new System.Drawing.Size(200, 20);
            this.label8.Text = "ARM/OrionPRO/Login";
            // textBoxOrionPROLogin
            this.textBoxOrionPROLogin.Name = "textBoxOrionPROLogin";
            this.textBoxOrionPROLogin.Location = new System.Drawing.Point(212, 272);
            this.textBoxOrionPROLogin.Size = new System.Drawing.Size(130, 20);
            // label9
            this.label9.Location = new System.Drawing.Point(12, 301);
            this.label9.Size = new System.Drawing.Size(200, 20);
            this.label9.Text = "ARM/OrionPRO/Password";
            // textBoxOrionPROPassword
            this.textBoxOrionPROPassword.Name = "textBoxOrionPROPassword";
            this.textBoxOrionPROPassword.Location = new System.Drawing.Point(212, 298);
            this.textBoxOrionPROPassword.Size = new System.Drawing.Size(130, 20);
            this.textBoxOrionPROPassword.PasswordChar = '*';
            // label10
            this.label10.Location = new System.Drawing.Point(12, 327);
            this.label10.Size = new System.Drawing.Size(200, 20);
            this.label10.Text = "ARM/OrionPRO/ClientIP";
            // textBoxOrionPROClientIP
            this.textBoxOrionPROClientIP.Name = "textBoxOrionPROClientIP";
            this.textBoxOrionPROClientIP.Location = new System.Drawing.Point(212, 324);
            this.textBoxOrionPROClientIP.Size = new System.Drawing.Size(130, 20);
            // label11
            this.label11.Location = new System.Drawing.Point(12, 353);
            this.label11.Size = new System.Drawing.Size(200, 20);
            this.label11.Text = "ARM/OrionPRO/ClientPort";
            // textBoxOrionPROClientPort
            this.textBoxOrionPROClientPort.Name = "textBoxOrionPROClientPort";
            this.textBoxOrionPROClientPort.Location = new System.Drawing.Point(212, 350);
            this.textBoxOrionPROClientPort.Size = new System.Drawing.Size(130, 20);
            // checkBoxC2000CreateLog
            this.checkBoxC2000CreateLog.Name = "checkBoxC2000CreateLog";
            this.checkBoxC2000CreateLog.Location = new System.Drawing.Point(12, 376);
            this.checkBoxC2000CreateLog.Size = new System.Drawing.Size(330, 20);
            this.checkBoxC2000CreateLog.Text = "C2000PRN/CreateLog";
            // columnComPort
            this.columnComPort.HeaderText = "ComPort";
            this.columnComPort.Name = "ComPort";
            // columnOrionPort
            this.columnOrionPort.HeaderText = "OrionPort";
            this.columnOrionPort.Name = "OrionPort";
            // columnBaudRate
            this.columnBaudRate.HeaderText = "BaudRate";
            this.columnBaudRate.Name = "BaudRate";
            // columnKeepAliveTime
            this.columnKeepAliveTime.HeaderText = "KeepAliveTime";
            this.columnKeepAliveTime.Name = "KeepAliveTime";
            // labelPorts
            this.labelPorts.Location = new System.Drawing.Point(360, 15);
            this.labelPorts.Size = new System.Drawing.Size(200, 20);
            this.labelPorts.Text = "C2000PRN/PORT";
            // dataGridViewPorts
            this.dataGridViewPorts.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.columnComPort,
            this.columnOrionPort,
            this.columnBaudRate,
            this.columnKeepAliveTime});
            this.dataGridViewPorts.Location = new System.Drawing.Point(360, 38);
            this.dataGridViewPorts.Name = "dataGridViewPorts";
            this.dataGridViewPorts.Size = new System.Drawing.Size(520, 150);
            // buttonSave
            this.buttonSave.Location = new System.Drawing.Point(360, 200);
            this.buttonSave.Name = "buttonSave";
            this.buttonSave.Size = new System.Drawing.Size(80, 26);
            this.buttonSave.Text = "Save";
            this.buttonSave.Click += new System.EventHandler(this.buttonSave_Click);
            // buttonStart
            this.buttonStart.Location = new System.Drawing.Point(450, 200);
            this.buttonStart.Name = "buttonStart";
            this.buttonStart.Size = new System.Drawing.Size(80, 26);
            this.buttonStart.Text = "Start";
            this.buttonStart.Click += new System.EventHandler(this.buttonStart_Click);
            // buttonStop
            this.buttonStop.Location = new System.Drawing.Point(540, 200);
            this.buttonStop.Name = "buttonStop";
            this.buttonStop.Size = new System.Drawing.Size(80, 26);
            this.buttonStop.Text = "Stop";
            this.buttonStop.Click += new System.EventHandler(this.buttonStop_Click);
            this.buttonStop.Enabled = false;
            // listBoxLog
            this.listBoxLog.HorizontalScrollbar = true;
            this.listBoxLog.Location = new System.Drawing.Point(360, 236);
            this.listBoxLog.Name = "listBoxLog";
            this.listBoxLog.Size = new System.Drawing.Size(520, 160);
            // Form1
            this.ClientSize = new System.Drawing.Size(892, 408);
            this.Controls.Add(this.checkBoxAutoConnect);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.comboBoxProtocol);
            this.Controls.Add(this.checkBoxCreateLog);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.numericUpDownLogLevel);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.textBoxOrionIP);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.textBoxAcknowledgeTimeOut);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.textBoxRestoreConnectionTime);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.textBoxKeepAliveTime);
            this.Controls.Add(this.checkBoxSendAcknowledge);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.textBoxOrionPROAddress);
            this.Controls.Add(this.label8);
            this.Controls.Add(this.textBoxOrionPROLogin);
            this.Controls.Add(this.label9);
            this.Controls.Add(this.textBoxOrionPROPassword);
            this.Controls.Add(this.label10);
            this.Controls.Add(this.textBoxOrionPROClientIP);
            this.Controls.Add(this.label11);
            this.Controls.Add(this.textBoxOrionPROClientPort);
            this.Controls.Add(this.checkBoxC2000CreateLog);
            this.Controls.Add(this.labelPorts);
            this.Controls.Add(this.dataGridViewPorts);
            this.Controls.Add(this.buttonSave);
            this.Controls.Add(this.buttonStart);
            this.Controls.Add(this.buttonStop);
            this.Controls.Add(this.listBoxLog);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "Form1";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownLogLevel)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewPorts)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.CheckBox checkBoxAutoConnect;
        private System.Windows.Forms.ComboBox comboBoxProtocol;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.CheckBox checkBoxCreateLog;
        private System.Windows.Forms.NumericUpDown numericUpDownLogLevel;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox textBoxOrionIP;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox textBoxAcknowledgeTimeOut;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox textBoxRestoreConnectionTime;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.TextBox textBoxKeepAliveTime;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.CheckBox checkBoxSendAcknowledge;
        private System.Windows.Forms.TextBox textBoxOrionPROAddress;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.TextBox textBoxOrionPROLogin;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.TextBox textBoxOrionPROPassword;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.TextBox textBoxOrionPROClientIP;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.TextBox textBoxOrionPROClientPort;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.CheckBox checkBoxC2000CreateLog;
        private System.Windows.Forms.DataGridViewTextBoxColumn columnComPort;
        private System.Windows.Forms.DataGridViewTextBoxColumn columnOrionPort;
        private System.Windows.Forms.DataGridViewTextBoxColumn columnBaudRate;
        private System.Windows.Forms.DataGridViewTextBoxColumn columnKeepAliveTime;
        private System.Windows.Forms.Label labelPorts;
        private System.Windows.Forms.DataGridView dataGridViewPorts;
        private System.Windows.Forms.Button buttonSave;
        private System.Windows.Forms.Button buttonStart;
        private System.Windows.Forms.Button buttonStop;
        private System.Windows.Forms.ListBox listBoxLog;
    }
}
