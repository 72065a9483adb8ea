/*
 * Defines small data holders for firmware info, upload status and upload requests, a WinForms
 * diagnostics window, a table of profile key strings and a handle/status pair. The caller gives
 * the diagnostics form a device host, a binary message stream, or both. Setting the stream renames
 * the window from the device type. Incoming and outgoing text may arrive on any thread; it is
 * re-posted to the UI thread with BeginInvoke and appended to a timestamped list box that
 * auto-scrolls. A typed command goes to each target that is set, and a user's close only hides the
 * form, so the form and its log persist until the application exits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using EVTARA.FIT.Communication;
using EVTARA.FIT.Logging;
using System.Windows.Forms;
using System.Drawing;

namespace EVTARA.FIT.SmartClassFiber
{
    #region Helper Classes

    /// <summary>
    /// Contains info about the tinyFirmware and app layer compatibility
    /// </summary>
    public class TinyInfo
    {
        public bool Pass { get; set; }
        public Version Version { get; set; }
    }

    public class UploadInfo
    {
        /// <summary>
        /// The UploadStatus values the device reports (UPL = status).
        /// </summary>
        public enum UploadStatusType
        {
            /// <summary>
            /// This is the only named value, and UploadStatus is a plain int, so compare against
            /// (int)UploadStatusType.COMPLETED_OK; no other status number has a name here.
            /// </summary>
            COMPLETED_OK = 1
        }

        public int UploadStatus { get; set; }
        public int UploadSize { get; set; }
        public int UploadChecksum { get; set; }
        public int FlashStatus { get; set; }

        public override string ToString()
        {
            // For status 1, size 2048, checksum 77 and flash status 0 this gives "Status = 1 Size
            // = 2048, Checksum = 77, Flash Status = 0", with no comma after the status.
            return string.Format("Status = {0} Size = {1}, Checksum = {2}, Flash Status = {3}", UploadStatus, UploadSize, UploadChecksum, FlashStatus);
        }
    }

    public class UploadRequestInfo
    {
        public int Size { get; set; }
        public int Offset { get; set; }

        /// <summary>
        /// Size comes before offset. Both are int, so swapped arguments still compile and silently
        /// describe a different request.
        /// </summary>
        public UploadRequestInfo(int size, int offset)
        {
            this.Size = size;
            this.Offset = offset;
        }
    }

    #endregion

    #region Diagnostics Form

    /// <summary>
    /// This is a form window where you can send ASCII commnads to the P5000i
    /// and monitor the response... Use for debug and diagnostic tools.
    /// </summary>
    public class SmartFiberDiag : Form
    {
        /// <summary>
        /// Set only at the end of Diagnostics_Load and never cleared here. Because a user's close
        /// just hides the form, it stays true for the life of the instance.
        /// </summary>
        bool _isLoaded = false;
        public bool IsLoaded
        {
            get { return _isLoaded; }
        }

        /// <summary>
        /// Either target may be null. btnSend_Click checks each one separately, so a form with both
        /// set sends every command twice, once through each path.
        /// </summary>
        SCFDeviceHostBase _device;
        ISCFBinaryMsgStream _msgStream;

        private IContainer components = null;
        private ListBox lbOutput;
        private Label label1;
        private Button btnSend;
        private Button btnClear;
        private Label lblLocked;
        private TrackBar trackExposure;
        private Label lblExposure;
        private ComboBox cmbCommand;
        private Button btnSaveLog;
        private Label lblInspectionVer;
        private Label lblFirmwareVersion;
        private CheckBox showOutgoingChkBx;
        private Label label2;
        private Label label3;

        /// <summary>
        /// Starts true to match the checkbox's initial Checked state and afterwards follows the
        /// checkbox through showOutgoingChkBx_CheckedChanged.
        /// </summary>
        bool _showOutgoing = true;

        public ISCFBinaryMsgStream MsgStream
        {
            get{return _msgStream;}
            // UpdateTitle replaces the whole title, while the Device setter appends to it. If
            // Device is set first, its path suffix is lost when MsgStream is set after it; setting
            // MsgStream first keeps both.
            set
            {
                _msgStream = value;
                this.UpdateTitle();
            }
        }

        /// <summary>
        /// Maps the stream's device type to a display name, for example FVAi_2400_L becomes
        /// "FVAi-2400-L". A type with no case here leaves the name empty, so the title then starts
        /// with a space.
        /// </summary>
        internal void UpdateTitle()
        {
            // With no stream the title is left as it is.
            if (_msgStream != null)
            {
                string deviceName = "";
                switch (MsgStream.DeviceType)
                {
                    case SCFDeviceType.Dolphin:
                    case SCFDeviceType.Bufeo:
                    case SCFDeviceType.Boto:
                        deviceName = "P5000i";
                        break;
                    case SCFDeviceType.Chum:
                        deviceName = "P1000i";
                        break;
                    case SCFDeviceType.HD4i:
                    case SCFDeviceType.HD4iP:
                    case SCFDeviceType.OLP_82:
                    case SCFDeviceType.OLP_82P:
                    case SCFDeviceType.FVAi_2400:
                    case SCFDeviceType.FVAi_2400_L:
                    case SCFDeviceType.FVAi_2200:
                    case SCFDeviceType.FVAi_2080:
                    case SCFDeviceType.FVDi_2400:
                    case SCFDeviceType.FVDi_2400_L:
                    case SCFDeviceType.FVDi_2200:
                    case SCFDeviceType.FVDi_2080:
                    case SCFDeviceType.FVAi_2030:
                    case SCFDeviceType.FiberChek:
                        deviceName = MsgStream.DeviceType.ToString().Replace('_', '-');
                        break;
                    case SCFDeviceType.Pacu:
                        deviceName = "FBPP-WiFi";
                        break;
                }
                this.Text = deviceName + " " + this._msgStream.ConnectionString;
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public SmartFiberDiag()
        {
            InitializeComponent();
        }

        public SCFDeviceHostBase Device
        {
            get { return _device; }
            set
            {
                _device = value;
                // Each set appends again, so setting Device twice repeats the suffix, and a null
                // device appends only a space.
                this.Text = this.Text + " " + (_device!=null?_device.ConnectionPathID:string.Empty);
            }
        }

        /// <summary>
        /// BeginInvoke queues the call on the UI thread and returns at once. The value must lie in
        /// the track bar's 0 to 100 range, or assigning Value throws when the queued call runs.
        /// </summary>
        public void SetLED(int val)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action<int>(SetLED), new Object[] { val });
                return;
            }
            trackExposure.Value = val;
        }

        public void SetFirmwareVersion(string ver)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action<string>(SetFirmwareVersion), new Object[] { ver });
                return;
            }
            lblFirmwareVersion.Text = string.Format("p5000i Firmware Version {0}", ver);
        }

        /// <summary>
        /// Called from a non-UI thread when the device receives some input over the com port. To update the UI, we have to 
        /// make sure to do the actual update on the main UI thread, so we use Invoke, so the code in the UI portion
        /// gets called on the correct thread.
        /// </summary>
        /// <param name="output"></param>
        public void WriteOutput(string output)
        {
            try
            {
                //cut out OPMREAD output
                if (!output.StartsWith("OPMREAD"))
                {
                    if (this.InvokeRequired)
                    {
                        // The same call is queued on the UI thread, where the prefix check runs
                        // again and then the else branch appends the line.
                        this.BeginInvoke(new Action<string>(WriteOutput), new Object[] { output });
                    }
                    else
                    {
                        DateTime now = DateTime.Now;
                        // The "G" format gives date and long time, and milliseconds follow
                        // unpadded, so 5 ms shows as ":5", not ":005".
                        lbOutput.Items.Add(String.Format("[{0}:{1}] {2}", now.ToString("G"), now.Millisecond, output));
                        // Scrolls so the newest line is visible. With a client height of 355 and
                        // an item height of 13, 27 rows fit; with 40 items TopIndex = 40 - 27 + 1
                        // = 14. Math.Max keeps it at 0 while fewer items than rows exist.
                        lbOutput.TopIndex = Math.Max(lbOutput.Items.Count - lbOutput.ClientSize.Height / lbOutput.ItemHeight + 1, 0);
                    }
                }
            }
            catch { } //swallow possible exception from text being set during a bad time - could happen when updating UI from an event
        }

        /// <summary>
        /// Displays an outgoing message in the messages window.
        /// </summary>
        /// <param name="output">The string of commands/data that is sent</param>
        public void WriteOutgoingOutput(string output)
        {
          // The flag is read on the calling thread before any marshalling, so hidden outgoing
          // lines are never queued.
          if(!this._showOutgoing)  return;
            
            try
            {
                //cut out OPMREAD output
                if (!output.StartsWith("OPMREAD"))
                {
                    if (this.InvokeRequired)
                    {
                        this.BeginInvoke(new Action<string>(WriteOutgoingOutput), new Object[] { output });
                    }
                    else
                    {
                        DateTime now = DateTime.Now;
                        lbOutput.Items.Add(String.Format("[{0}:{1}] {2}", now.ToString("G"), now.Millisecond, output));
                        lbOutput.TopIndex = Math.Max(lbOutput.Items.Count - lbOutput.ClientSize.Height / lbOutput.ItemHeight + 1, 0);
                    }
                }
            }
            catch { } //swallow possible exception from text being set during a bad time - could happen when updating UI from an event
        }

        /// <summary>
        /// Shows the lock state of the device. May be called from a non-UI thread, so the
        /// update is marshalled to the UI thread when needed.
        /// </summary>
        /// <param name="locked"></param>
        public void SetLocked(bool locked)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action<bool>(SetLocked), new Object[] { locked });
                return;
            }
            lblLocked.Text = locked ? "Locked" : "Unlocked";
        }

        /// <summary>
        /// Send some text to the device
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnSend_Click(object sender, EventArgs e)
        {
            // An empty command box sends nothing to either target.
            if (cmbCommand.Text.Length > 0)
            {
                if (this.Device != null)
                    this.Device.SendCommand(cmbCommand.Text);
                if (this.MsgStream != null)
                    MsgStream.Send(new SCFBinaryMessage(null, Encoding.UTF8.GetBytes('\r' + cmbCommand.Text + '\r')));
            }
        }

        /// <summary>
        /// Catch the form closing event and just hide the window so it
        /// can be shown later... this supports a pattern of closing the
        /// window so it doesn't appear and clutter the workspace, but
        /// clicking elsewhere in the app can still bring it up. We might
        /// as well just always create the form when the device first
        /// gets plugged in and have it ready to go so it doesn't take
        /// any noticeable amount of time to appear when "dissappeared"
        /// after being closed.
        /// 
        /// In this case, that's why we cancel a user's close and hide
        /// the form instead of really closing it.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Diagnostics_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Cancelling then hiding keeps the form and its log alive, so IsLoaded stays true and
            // later Show calls reuse this instance instead of building a new one. Only a user's
            // close is turned into a hide; an application exit or shutdown closes it.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
        }

        /// <summary>
        /// Click the Clear button to remove all the text in the
        /// console window of the Diagnostics form.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnClear_Click(object sender, EventArgs e)
        {
            lbOutput.Items.Clear();
        }

        /// <summary>
        /// Reads a firmware hex file chosen by the user
        /// </summary>
        private void btnFirmwareUpgrade_Click(object sender, EventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "hex files (*.hex)|*.hex|All files (*.*)|*.*";
            if (ofd.ShowDialog() == DialogResult.OK)
            {
                byte[] fileData = null;
                using (BinaryReader br = new BinaryReader(ofd.OpenFile()))
                {
                    int length = (int)br.BaseStream.Length;
                    fileData = new byte[length];
                    br.Read(fileData, 0, length);
                }
            }
        }

        /// <summary>
        /// Changes the LED level
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void trackExposure_Scroll(object sender, EventArgs e)
        {
            // Only a DolphinDeviceHost takes the exposure value; with any other host, or none,
            // moving the slider has no effect.
            if (Device is DolphinDeviceHost)
                ((DolphinDeviceHost)Device).Exposure = trackExposure.Value;
        }

        private void btnSaveLog_Click(object sender, EventArgs e)
        {
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = "Log files (*.log)|*.log|All files (*.*)|*.*";
            if (sfd.ShowDialog() == DialogResult.OK)
            {
                // File.CreateText overwrites an existing file. Each list entry, already
                // timestamped, becomes one line.
                using (TextWriter t = File.CreateText(sfd.FileName))
                {
                    foreach (string s in lbOutput.Items)
                    {
                        t.WriteLine(s);
                    }
                }
            }
        }

        private void Diagnostics_Load(object sender, EventArgs e)
        {
            // The DLL is looked for in the current working directory, which need not be the
            // executable's folder. If it is missing, the label keeps its designer text.
            string iePath = Path.Combine(Environment.CurrentDirectory, "ImageEngine.dll");
            if (File.Exists(iePath))
            {
                FileVersionInfo inspVerInfo = FileVersionInfo.GetVersionInfo(iePath);
                lblInspectionVer.Text = String.Format("Inspection Engine Version: {0}", inspVerInfo.FileVersion);
            }

            if (Device != null)
            {
                Version ver = Device.FirmwareVersion;
                lblFirmwareVersion.Text = "Firmware Version : " + ver.ToString();

                // This text has a "Lock State: " prefix, while SetLocked later writes just
                // "Locked" or "Unlocked".
                lblLocked.Text = "Lock State: " + ((Device.IsUnlocked) ? "Unlocked" : "Locked");
            }

            // Set last, so an exception earlier in the handler leaves IsLoaded false.
            _isLoaded = true;
        }

        private void showOutgoingChkBx_CheckedChanged(object sender, EventArgs e)
        {
            this._showOutgoing = this.showOutgoingChkBx.Checked;
        }

        private void cmbCommand_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                // The Enter key reuses the Send handler. Passing null arguments works because the
                // handler reads only cmbCommand.
                this.btnSend_Click(null,null);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and lays out the controls and wires every event handler used above. The track
        /// bar's Maximum of 100 (minimum 0 by default) is the range SetLED must respect, and the
        /// command list is sorted for display.
        /// </summary>
        private void InitializeComponent()
        {
            this.lbOutput = new ListBox();
            this.label1 = new Label();
            this.btnSend = new Button();
            this.btnClear = new Button();
            this.lblLocked = new Label();
            this.trackExposure = new TrackBar();
            this.lblExposure = new Label();
            this.cmbCommand = new ComboBox();
            this.btnSaveLog = new Button();
            this.lblInspectionVer = new Label();
            this.lblFirmwareVersion = new Label();
            this.showOutgoingChkBx = new CheckBox();
            this.label2 = new Label();
            this.label3 = new Label();
            ((ISupportInitialize)(this.trackExposure)).BeginInit();
            this.SuspendLayout();
            // 
            // lbOutput
            // 
            this.lbOutput.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.lbOutput.FormattingEnabled = true;
            this.lbOutput.Location = new Point(286, 0);
            this.lbOutput.Name = "lbOutput";
            this.lbOutput.Size = new Size(323, 355);
            this.lbOutput.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(15, 43);
            this.label1.Name = "label1";
            this.label1.Size = new Size(54, 13);
            this.label1.TabIndex = 2;
            this.label1.Text = "Command";
            // 
            // btnSend
            // 
            this.btnSend.Location = new Point(218, 38);
            this.btnSend.Name = "btnSend";
            this.btnSend.Size = new Size(62, 23);
            this.btnSend.TabIndex = 3;
            this.btnSend.Text = "Send";
            this.btnSend.UseVisualStyleBackColor = true;
            this.btnSend.Click += new EventHandler(this.btnSend_Click);
            // 
            // btnClear
            // 
            this.btnClear.Location = new Point(12, 220);
            this.btnClear.Name = "btnClear";
            this.btnClear.Size = new Size(124, 23);
            this.btnClear.TabIndex = 5;
            this.btnClear.Text = "Clear List";
            this.btnClear.UseVisualStyleBackColor = true;
            this.btnClear.Click += new EventHandler(this.btnClear_Click);
            // 
            // lblLocked
            // 
            this.lblLocked.AutoSize = true;
            this.lblLocked.Location = new Point(15, 184);
            this.lblLocked.Name = "lblLocked";
            this.lblLocked.Size = new Size(43, 13);
            this.lblLocked.TabIndex = 8;
            this.lblLocked.Text = "Locked";
            // 
            // trackExposure
            // 
            this.trackExposure.Location = new Point(76, 82);
            this.trackExposure.Maximum = 100;
            this.trackExposure.Name = "trackExposure";
            this.trackExposure.Size = new Size(160, 45);
            this.trackExposure.TabIndex = 9;
            this.trackExposure.Scroll += new EventHandler(this.trackExposure_Scroll);
            // 
            // lblExposure
            // 
            this.lblExposure.AutoSize = true;
            this.lblExposure.Location = new Point(15, 98);
            this.lblExposure.Name = "lblExposure";
            this.lblExposure.Size = new Size(51, 13);
            this.lblExposure.TabIndex = 10;
            this.lblExposure.Text = "Exposure";
            // 
            // cmbCommand
            // 
            this.cmbCommand.FormattingEnabled = true;
            this.cmbCommand.Items.AddRange(new object[] {
                "Active",
                "CAL",
                "CaptureButtonMode",
                "CladdingChipSensitivity",
                "CladdingDiam",
                "CladdingDirtSensitivity",
                "CoreDiam",
                "ECH",
                "ERR",
                "EXP",
                "FerruleDirtSensitivity",
                "FiberKind",
                "FiberTracking",
                "FindDarkScratches",
                "FindScratches",
                "ForceUsbFS",
                "HighMagExpLive",
                "HighMagExpStill",
                "ID",
                "LowMagExpLive",
                "LowMagExpStill",
                "MAG",
                "MaxChipArea",
                "MaxChipDiam",
                "MaxChipExtent",
                "MaxDirtArea",
                "MaxDirtDiam",
                "MaximumScratches",
                "MaxNumChip",
                "MaxNumDirt",
                "MaxNumScratch",
                "MaxScratchWidth",
                "MaxSumChipArea",
                "MaxSumChipDiam",
                "MaxSumChipExtent",
                "MaxSumDirtArea",
                "MaxSumDirtDiam",
                "MinChipArea",
                "MinChipDiam",
                "MinChipExtent",
                "MinDirtArea",
                "MinDirtDiam",
                "MinScratchWidth",
                "MOD",
                "Name",
                "Name",
                "PNX",
                "PNY",
                "ScratchSensitivity",
                "SendFocus",
                "SHU",
                "SNO",
                "STA",
                "StillImageMag",
                "TST",
                "ULK",
                "UMPerPixel",
                "UsbVideoSize",
                "USP",
                "VER",
                "VID",
                "ZON"});
            this.cmbCommand.Location = new Point(76, 39);
            this.cmbCommand.Name = "cmbCommand";
            this.cmbCommand.Size = new Size(136, 21);
            this.cmbCommand.Sorted = true;
            this.cmbCommand.TabIndex = 11;
            this.cmbCommand.KeyDown += new KeyEventHandler(this.cmbCommand_KeyDown);
            // 
            // btnSaveLog
            // 
            this.btnSaveLog.Location = new Point(12, 259);
            this.btnSaveLog.Name = "btnSaveLog";
            this.btnSaveLog.Size = new Size(124, 23);
            this.btnSaveLog.TabIndex = 12;
            this.btnSaveLog.Text = "Save Log";
            this.btnSaveLog.UseVisualStyleBackColor = true;
            this.btnSaveLog.Click += new EventHandler(this.btnSaveLog_Click);
            // 
            // lblInspectionVer
            // 
            this.lblInspectionVer.AutoSize = true;
            this.lblInspectionVer.Location = new Point(15, 132);
            this.lblInspectionVer.Name = "lblInspectionVer";
            this.lblInspectionVer.Size = new Size(130, 13);
            this.lblInspectionVer.TabIndex = 13;
            this.lblInspectionVer.Text = "Inspection Engine Version";
            // 
            // lblFirmwareVersion
            // 
            this.lblFirmwareVersion.AutoSize = true;
            this.lblFirmwareVersion.Location = new Point(15, 158);
            this.lblFirmwareVersion.Name = "lblFirmwareVersion";
            this.lblFirmwareVersion.Size = new Size(87, 13);
            this.lblFirmwareVersion.TabIndex = 14;
            this.lblFirmwareVersion.Text = "Firmware Version";
            // 
            // showOutgoingChkBx
            // 
            this.showOutgoingChkBx.AutoSize = true;
            this.showOutgoingChkBx.Checked = true;
            this.showOutgoingChkBx.CheckState = CheckState.Checked;
            this.showOutgoingChkBx.Location = new Point(157, 220);
            this.showOutgoingChkBx.Name = "showOutgoingChkBx";
            this.showOutgoingChkBx.Size = new Size(15, 14);
            this.showOutgoingChkBx.TabIndex = 16;
            this.showOutgoingChkBx.UseVisualStyleBackColor = true;
            this.showOutgoingChkBx.CheckedChanged += new EventHandler(this.showOutgoingChkBx_CheckedChanged);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(178, 220);
            this.label2.Name = "label2";
            this.label2.Size = new Size(80, 13);
            this.label2.TabIndex = 17;
            this.label2.Text = "Show Outgoing";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(178, 233);
            this.label3.Name = "label3";
            this.label3.Size = new Size(55, 13);
            this.label3.TabIndex = 18;
            this.label3.Text = "Messages";
            // 
            // SmartFiberDiag
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(609, 362);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.showOutgoingChkBx);
            this.Controls.Add(this.lblFirmwareVersion);
            this.Controls.Add(this.lblInspectionVer);
            this.Controls.Add(this.btnSaveLog);
            this.Controls.Add(this.cmbCommand);
            this.Controls.Add(this.lblExposure);
            this.Controls.Add(this.trackExposure);
            this.Controls.Add(this.lblLocked);
            this.Controls.Add(this.btnClear);
            this.Controls.Add(this.btnSend);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.lbOutput);
            this.MinimumSize = new Size(400, 400);
            this.Name = "SmartFiberDiag";
            this.FormClosing += new FormClosingEventHandler(this.Diagnostics_FormClosing);
            this.Load += new EventHandler(this.Diagnostics_Load);
            ((ISupportInitialize)(this.trackExposure)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }

    #endregion

    /// <summary>
    /// Profile field names as string constants. Every value equals its field name except stop,
    /// which carries a leading '#', and maxcoresaturationpercent, whose value drops "percent".
    /// Being const, these values are compiled into every caller.
    /// </summary>
    public class ProfileKeys
    {
        public const string schema = "schema";
        public const string profilename = "profilename";
        public const string profilekind = "profilekind";
        public const string finddarkscratches = "finddarkscratches";
        public const string findscratches = "findscratches";
        public const string fiberkind = "fiberkind";
        public const string corediam = "corediam";
        public const string claddingdirtsensitivity = "claddingdirtsensitivity";
        public const string claddingchipsensitivity = "claddingchipsensitivity";
        public const string ferruledirtsensitivity = "ferruledirtsensitivity";
        public const string scratchsensitivity = "scratchsensitivity";
        public const string maximumscratches = "maximumscratches";
        public const string claddingdiam = "claddingdiam";
        public const string ferrulediam = "ferrulediam";
        public const string zon = "zon";
        public const string zones = "zones";
        public const string name = "name";
        public const string active = "active";
        public const string id = "id";
        public const string od = "od";
        public const string maxdirtdiam = "maxdirtdiam";
        public const string maxdirtarea = "maxdirtarea";
        public const string mindirtdiam = "mindirtdiam";
        public const string mindirtarea = "mindirtarea";
        public const string maxsumdirtdiam = "maxsumdirtdiam";
        public const string maxsumdirtarea = "maxsumdirtarea";
        public const string maxnumdirt = "maxnumdirt";
        public const string maxchipextent = "maxchipextent";
        public const string maxchipdiam = "maxchipdiam";
        public const string maxchiparea = "maxchiparea";
        public const string minchiparea = "minchiparea";
        public const string minchipdiam = "minchipdiam";
        public const string minchipextent = "minchipextent";
        public const string maxsumchipextent = "maxsumchipextent";
        public const string maxsumchiparea = "maxsumchiparea";
        public const string maxsumchipdiam = "maxsumchipdiam";
        public const string maxnumchip = "maxnumchip";
        public const string maxdefectdiam = "maxdefectdiam";
        public const string mindefectdiam = "mindefectdiam";
        public const string maxsumdefectarea = "maxsumdefectarea";
        public const string maxnumdefect = "maxnumdefect";
        public const string minscratchwidth = "minscratchwidth";
        public const string maxnumscratch = "maxnumscratch";
        public const string maxscratchwidth = "maxscratchwidth";
        public const string fcprometadata = "fcprometadata";
        public const string stop = "#stop";
        public const string color = "color";
        public const string maxcoresaturationpercent = "maxcoresaturation";
        public const string hasexclusionzone = "hasexclusionzone";
        public const string exclusionid = "exclusionid";
        public const string exclusionod = "exclusionod";
        public const string profilesort = "profilesort";
        public const string endfacedetection = "endfacedetection";
    }

    /// <summary>
    /// Pairs a handle string with the file status reported for it; neither value is checked here.
    /// </summary>
    public class StoreFileStatus
    {
        public string Handle { get; set; }
        public SmartFiberFileStatus Status { get; set; }
    }
}
