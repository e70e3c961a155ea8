/*
 * Routes Updater's events to the progress bar, the log box, the version labels and the Devices
 * menu, and forwards menu clicks back to Updater. On load it starts the update search, passes the
 * current serial port names and then polls them every second, passing them again on any change.
 * Closing stops the poll before calling Updater.cleanup.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;

namespace C4Updater
{
    partial class MainForm : Form
    {
        internal Updater updater;
        List<string> passedPorts;

        public MainForm(string[] args)
        {
            InitializeComponent();
            updater = new Updater(Environment.OSVersion.Platform == PlatformID.Unix ? "sh" : "exe", Application.ProductVersion);
            updater.developmentMode = args.Contains("--dev");
            updater.ProgressSetMax += max => progressBar.Maximum = max;
            // Setting ProgressBar.Value outside Minimum..Maximum throws
            // ArgumentOutOfRangeException, so the maximum must be set before the value. Increment
            // clamps instead of throwing.
            updater.ProgressSetValue += value => progressBar.Value = value;
            updater.ProgressIncValue += () => progressBar.Increment(1);
            updater.print += text => logTextBox.AppendText(text);
            updater.updateItemsOnscreen += updateItemsOnscreen;
            updater.triggerUSBDeviceRecheck += passPorts;
            updater.deviceEvent += deviceEvent;
        }

        void updateItemsOnscreen()
        {
            deviceVersionLabel.Text = updater.getDeviceVersion();
            updateVersionLabel.Text = updater.getUpdateVersion();
            // All three menus are disabled while updateInProgress is set, so none of them can
            // start a second job. They are refreshed whenever Updater raises updateItemsOnscreen.
            searchForUpdatesToolStripMenuItem.Enabled = !updater.updateInProgress;
            localUpdateToolStripMenuItem.Enabled = !updater.updateInProgress;
            devicesToolStripMenuItem.Enabled = !updater.updateInProgress;
        }

        void deviceEvent(Updater.DeviceEvent deviceEvent, C4Device device)
        {
            if (deviceEvent == Updater.DeviceEvent.DeviceAdded)
            {
                // The item is kept on device.menu so that DeviceRemoved can remove the same item.
                // Any other event value changes nothing.
                device.menu = new ToolStripMenuItem(device.name, null, (sender, e) => updater.update(device.name));
                devicesToolStripMenuItem.DropDownItems.Add(device.menu);
            }
            else if (deviceEvent == Updater.DeviceEvent.DeviceRemoved)
                devicesToolStripMenuItem.DropDownItems.Remove(device.menu);
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            updater.beginSearchForUpdates();
            // passedPorts must be set before the first tick, because SequenceEqual throws on a
            // null list.
            passPorts();
            portTimer.Start();
        }

        private void portTimer_Tick(object sender, EventArgs e)
        {
            // The names are compared in order, so a change of order counts as a change, just like
            // an added or removed port.
            if (!SerialPort.GetPortNames().SequenceEqual(passedPorts))
                passPorts();
        }

        void passPorts()
        {
            // The stored list is the same one handed to Updater. Updater also calls this method
            // through triggerUSBDeviceRecheck.
            updater.updateUSBDeviceList(passedPorts = SerialPort.GetPortNames().ToList());
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The timer is stopped first so that no tick passes ports while Updater cleans up.
            portTimer.Stop();
            updater.cleanup();
        }

        private void searchForUpdatesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            updater.performUpdate(Updater.UpdateType.OnSearchForUpdate);
        }

        private void localUpdateToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (openFileDialog.ShowDialog() == DialogResult.OK)
                updater.updateLocal(openFileDialog.FileName);
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
