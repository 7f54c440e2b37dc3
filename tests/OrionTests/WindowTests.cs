/*
 * Drives the main window in-process. It deletes the config, shows Form1 (which writes a fresh
 * config file), edits controls found by name, and clicks Save. It then loads that file through the
 * service's private LoadConfig and reads it with the XML helpers. Finally it reopens the window on
 * the saved file, checks the loaded values, and deletes a grid row to see its PORT element
 * removed. Both windows and the service share the one config file beside the test assembly.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using OrionConnector;
using Xunit;

namespace OrionTests
{
    /// <summary>The main window, Form1 (needs a display: run under Xvfb).</summary>
    public class WindowTests
    {
        /// <summary>
        /// Searches child controls at every depth and takes the first match; a missing name throws
        /// an index error.
        /// </summary>
        static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true)[0];
        }

        [Fact]
        public void SaveWritesWhatTheServiceReadsAndStartShowsFailures()
        {
            string cfg = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ORIONConnectorService.ConfigFileName);
            // Deleted first so the assertion after Show proves the window creates the file.
            File.Delete(cfg);
            using (Form1 form = new Form1())
            {
                form.Show();
                Assert.True(File.Exists(cfg));
                Assert.Equal("ОРИОН коннектор 1.5.0", form.Text);
                Find<ComboBox>(form, "comboBoxProtocol").SelectedIndex = 2;
                Find<NumericUpDown>(form, "numericUpDownLogLevel").Value = 5;
                Find<CheckBox>(form, "checkBoxSendAcknowledge").Checked = true;
                Find<TextBox>(form, "textBoxOrionIP").Text = "127.0.0.1:4000";
                Find<TextBox>(form, "textBoxOrionPROClientPort").Text = "30001";
                DataGridView grid = Find<DataGridView>(form, "dataGridViewPorts");
                // Three grid rows: one full, one with only the second column, one with only a port
                // name; all three are saved as PORT elements.
                grid.Rows.Add("/dev/ttyA", "COM2", "9600", "30");
                grid.Rows.Add("", "3", "", "");
                grid.Rows.Add("/dev/ttyB", "", "", "");
                Find<Button>(form, "buttonSave").PerformClick();

                // Start with protocol NONE: the module refuses, and the window says so
                Find<ComboBox>(form, "comboBoxProtocol").SelectedIndex = 0;
                Find<Button>(form, "buttonStart").PerformClick();
                Assert.Contains(Orion.ResultCode.GetCodeText(Orion.ResultCode.Module_StartError), Find<ListBox>(form, "listBoxLog").Items.Cast<string>());
            }

            // the service reads the saved file
            ORIONConnectorService service = new ORIONConnectorService();
            // LoadConfig and _module are private, so reflection is used to read the file exactly
            // as the service does.
            Assert.True((bool)typeof(ORIONConnectorService).GetMethod("LoadConfig", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { cfg }));
            Orion.Module module = (Orion.Module)typeof(ORIONConnectorService).GetField("_module", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
            // Of the three saved rows, the module keeps one COM port.
            Assert.Single(module.GetComPorts());
            Assert.Equal("2", module.GetC2000Ports()[0].AddrPort);
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(cfg);
            Assert.Equal("2", XML.GetValue(xmlDoc, "/config/ARM/Protocol"));
            Assert.Equal("5", XML.GetValue(xmlDoc, "/config/ARM/LogLevel"));
            // AutoConnect and AcknowledgeTimeOut were not edited; these values are what Save
            // writes when the fields are left as they are.
            Assert.Equal("False", XML.GetValue(xmlDoc, "/config/ARM/AutoConnect"));
            Assert.Equal("True", XML.GetValue(xmlDoc, "/config/ARM/Orion/SendAcknowledge"));
            Assert.Equal("127.0.0.1:4000", XML.GetValue(xmlDoc, "/config/ARM/Orion/IP"));
            Assert.Equal("25000", XML.GetValue(xmlDoc, "/config/ARM/Orion/AcknowledgeTimeOut"));
            Assert.Equal("30001", XML.GetValue(xmlDoc, "/config/ARM/OrionPRO/ClientPort"));
            // The indexed overload picks the PORT element by its zero-based index and then reads
            // the sub-path under it.
            Assert.Equal("9600", XML.GetValue(xmlDoc, "/config/C2000PRN/PORT", 0, "/BaudRate"));
            Assert.Equal("/dev/ttyB", XML.GetValue(xmlDoc, "/config/C2000PRN/PORT", 2, "/ComPort"));
            // a missing sub-path of two levels is made under the indexed element
            Assert.True(XML.SetValue(xmlDoc, "/config/C2000PRN/PORT", 1, "/Line/Speed", "4800"));
            Assert.Equal("4800", XML.GetValue(xmlDoc, "/config/C2000PRN/PORT", 1, "/Line/Speed"));

            // a window opened on that file shows it; a row deleted there is removed from the file
            using (Form1 form = new Form1())
            {
                form.Show();
                Assert.Equal("127.0.0.1:4000", Find<TextBox>(form, "textBoxOrionIP").Text);
                Assert.Equal(2, Find<ComboBox>(form, "comboBoxProtocol").SelectedIndex);
                DataGridView grid = Find<DataGridView>(form, "dataGridViewPorts");
                Assert.Equal("/dev/ttyB", grid.Rows[2].Cells["ComPort"].Value);
                // Removing the third row and saving leaves two PORT elements, so rows deleted in
                // the grid are deleted from the file too.
                grid.Rows.RemoveAt(2);
                Find<Button>(form, "buttonSave").PerformClick();
            }
            xmlDoc.Load(cfg);
            Assert.Equal(2, xmlDoc.SelectNodes("/config/C2000PRN/PORT").Count);
        }
    }
}
