/*
 * Drives a firmware upgrade from one window. The user picks a file, a delay, the log option and a
 * panel address or USB device, and Upgrade reads the file and starts the work. Reports from a
 * Communication upgrade are checked against an upgrade id, so only the latest run can move the bar
 * or change the status. Reports from the .lzsh path come through backgroundWorker1's events. The
 * static Delay and Logger.WriteLog are set by the controls and apply to whichever upgrade runs
 * next.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BelbeZa.Model;
using USBLibrary;

namespace BelbeZa
{
    /// <summary>
    /// The main window. An .lzsh file goes through send_data on backgroundWorker1; any other file
    /// goes through Communication, over TCP when an address is given, else over USB.
    /// </summary>
    public partial class UpdateFirmware : Form
    {
        /// <summary>
        /// Milliseconds to pause before each packet; set from the delay field.
        /// </summary>
        public static int Delay = 0;
        /// <summary>
        /// Holds the Communication of the most recent non-.lzsh upgrade; it is replaced on each
        /// such upgrade, and Cancel acts on it.
        /// </summary>
        Communication communication;
        /// <summary>
        /// Id of the upgrade whose reports are shown; 0 when none runs. Each upgrade gets a new id,
        /// so reports that come after its result is shown are ignored.
        /// </summary>
        int runningThreadId = 0;
        /// <summary>
        /// Last id handed out; it is incremented before use, so ids start at 1 and never equal the
        /// idle value 0.
        /// </summary>
        int lastThreadId = 0;

        public UpdateFirmware()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Refills the list with the paths getDevices(true) returns for the filters given to
        /// USBDevices. It disconnects if enumeration left a connection open, then selects the first
        /// path so cmbDevices.Text holds a device for a USB upgrade.
        /// </summary>
        private void btnRefresh_Click(object sender, EventArgs e)
        {
            cmbDevices.Items.Clear();
            USBDevices devices = new USBDevices("_045b", "_2013#", LogErrorFromLibrary);
            foreach (string path in devices.getDevices(true))
            {
                cmbDevices.Items.Add(path);
            }
            if (devices.Connected)
            {
                devices.Disconnect();
            }
            if (cmbDevices.Items.Count > 0)
            {
                cmbDevices.SelectedIndex = 0;
            }
        }

        void LogErrorFromLibrary(string error)
        {
        }

        private void btnBrowse_Click(object sender, EventArgs e)
        {
            if (openFileDialog1.ShowDialog(this) == DialogResult.OK)
            {
                txtFile.Text = openFileDialog1.FileName;
            }
        }

        private void numDelay_ValueChanged(object sender, EventArgs e)
        {
            // The field allows whole values from 0 to 10000, so the cast loses nothing; the
            // sending code reads the static value before each packet.
            Delay = (int)numDelay.Value;
        }

        private void chkWriteLog_CheckedChanged(object sender, EventArgs e)
        {
            // WriteLog is static, so the box affects every later Logger call; LoggerTests show
            // that only error lines are written while it is off.
            Logger.WriteLog = chkWriteLog.Checked;
        }

        private void btnUpgrade_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(txtFile.Text))
            {
                lblStatus.Text = "Select the firmware file";
                return;
            }
            string hostName = txtAddress.Text.Trim();
            progressBar1.Value = 0;
            // Stays disabled until a completion handler re-enables it:
            // backgroundWorker1_RunWorkerCompleted for .lzsh files, Communication_Completed for
            // the rest.
            btnUpgrade.Enabled = false;
            // The match is case-sensitive, so a file ending in .LZSH takes the Communication path.
            if (txtFile.Text.EndsWith(".lzsh"))
            {
                // DoWork takes a single argument, so the host and path travel in an array; an
                // empty host is passed on unchanged, which the tests use for USB.
                backgroundWorker1.RunWorkerAsync(new string[] { hostName, txtFile.Text });
                return;
            }
            byte[] bytes = File.ReadAllBytes(txtFile.Text);
            // A trimmed, non-empty address selects TCP; otherwise USB is used with the selected
            // device path, or an empty string when the list is empty.
            if (hostName.Length > 0)
            {
                communication = new TCP();
            }
            else
            {
                communication = new USB();
                hostName = cmbDevices.Items.Count > 0 ? cmbDevices.Text : "";
            }
            communication.FirmwareUpgradeProgress = Communication_Progress;
            communication.FirmwareUpgradeCompleted = Communication_Completed;
            // Only the new id's callbacks are honoured. For example, if run 1 is cancelled and run
            // 2 starts, late reports tagged 1 are dropped.
            runningThreadId = ++lastThreadId;
            communication.UpgradeFirmware(hostName, runningThreadId, bytes.ToList());
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // runningThreadId is reset to 0 when a Communication upgrade completes, so a press
            // after that does nothing.
            if (communication != null && runningThreadId != 0)
            {
                communication.CancelOperation();
            }
        }

        /// <summary>
        /// Ignores reports from any upgrade but the current one, and keeps the previous status text
        /// when message is null.
        /// </summary>
        void Communication_Progress(int threadId, int progress, string message)
        {
            if (threadId != runningThreadId)
            {
                return;
            }
            // Clamps to the bar's maximum; for example, 120 with the default maximum of 100 shows
            // 100.
            progressBar1.Value = Math.Min(progress, progressBar1.Maximum);
            if (message != null)
            {
                lblStatus.Text = message;
            }
        }

        void Communication_Completed(int threadId, string message, Communication.MessageTypes msgType)
        {
            // Raised on the worker thread when the upgrade ends, and on this thread by Cancel.
            if (InvokeRequired)
            {
                // Re-posts the call to the UI thread with the same arguments, so the checks below
                // always run there.
                BeginInvoke(new Communication.TaskCompleted(Communication_Completed), threadId, message, msgType);
                return;
            }
            if (threadId != runningThreadId)
            {
                return;
            }
            // Cleared before the UI is updated, so a second completion for the same id, or a
            // Cancel press, is ignored.
            runningThreadId = 0;
            if (msgType == Communication.MessageTypes.Success)
            {
                // Only a success fills the bar; on an error it stays where the last progress
                // report left it.
                progressBar1.Value = progressBar1.Maximum;
            }
            lblStatus.Text = message;
            btnUpgrade.Enabled = true;
        }

        /// <summary>
        /// Runs on the worker thread and reads the file again from args[1]. send_data gets the
        /// window, and SendDataTests see its status texts through
        /// backgroundWorker1.ProgressChanged.
        /// </summary>
        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            string[] args = (string[])e.Argument;
            byte[] bytes = File.ReadAllBytes(args[1]);
            new send_data(this).Run(args[0], ref bytes, args[1]);
        }

        private void backgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            progressBar1.Value = Math.Min(e.ProgressPercentage, progressBar1.Maximum);
            // UserState is cast to string, so send_data's reports must carry a status text or
            // null.
            lblStatus.Text = (string)e.UserState;
        }

        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Only re-enables the button; the final status is whatever the last progress report
            // wrote.
            btnUpgrade.Enabled = true;
        }
    }
}
