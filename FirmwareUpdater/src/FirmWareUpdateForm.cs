/*
 * Runs the firmware update window for a display. It loads and verifies the .UPG package, finds the
 * attached HID devices and reads the version of each component, then decides whether an update may
 * start. The check runs on backgroundWorker_init and is steered by bit flags passed as its
 * argument. WndProc restarts the check when a device is plugged in or removed. The worker and the
 * UI share the static runWorkerResult error bits, done_Index and the restart_check flag, which is
 * guarded by RestartLOCK. When the check completes, the result is shown in the window and the
 * update is enabled or started at once, or, in the silent modes, the close timer is started.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using System.Resources;
using System.ServiceProcess;
using System.Management;
using System.IO.Ports;
using System.Text;

namespace Firmware_Updater
{
    public partial class FirmWareUpdateForm : Form
    {
        /// <summary>
        /// Image type codes that are compared against BinFileInfo.type. In this file only
        /// TYPE_MASTER_SCALER_RTK is tested, in ProcessBinInfo.
        /// </summary>
        private const byte TYPE_SLAVE_SCALER_RTK = 0xF3;
        private const byte TYPE_MASTER_SCALER_MTK = 0xE2;
        private const byte TYPE_MASTER_SCALER_RTK = 0xE3;
        private const byte TYPE_PD_TI = 0xD0;
        private const byte TYPE_HUB_RTK = 0xC0;
        private const byte TYPE_MCU_ST = 0xB0;
        private const byte TYPE_MCU_TI = 0xB1;
        private const byte TYPE_MCU_RTK = 0xB2;
        private const byte TYPE_MCU_NUVOTON = 0xB3;
        private const byte TYPE_TBT_INTEL = 0xA0;
        private const byte TYPE_CAMERA_SUNPLUS = 0x90;
        private const byte TYPE_CODEC_SYNAPTICS = 0x80;

        /// <summary>
        /// Bit flags that are OR-ed into the argument of backgroundWorker_init. Load passes
        /// CHECK_UPG|CHECK_MONITOR|INITIALIZE (0x07), a device arrival passes
        /// CHECK_MONITOR|CHECK_DELAY (0x0A) and a removal passes CHECK_MONITOR (0x02).
        /// </summary>
        private const int CHECK_UPG = 0x01;
        private const int CHECK_MONITOR = 0x02;
        private const int INITIALIZE = 0x04;
        private const int CHECK_DELAY = 0x08;

        /// <summary>
        /// wParam values of WM_DEVICECHANGE that WndProc reacts to. All other device-change events
        /// are ignored.
        /// </summary>
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVTYP_DEVICEINTERFACE = 0x00000005;


        /// <summary>
        /// Device list filled by getHIDDevices and indexed by done_Index. It is enumerated again
        /// only while done_Index is -1.
        /// </summary>
        private List<HidDevice.DeviceInfo> devs;
        /// <summary>
        /// Device handle opened and closed around each I2C exchange, for example in
        /// turnOffBurnInAndleaveFactory.
        /// </summary>
        private HidDevice dev;
        private Scaler master_scaler;

        [DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
        private static extern bool ReleaseCapture();
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern bool SendMessage(IntPtr hwnd, int wMsg, int wParam, int IParam);
        [DllImport("user32.dll", EntryPoint = "RegisterDeviceNotification", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, int flags);
        [DllImport("user32.dll", EntryPoint = "UnregisterDeviceNotification", SetLastError = true)]
        private static extern bool UnregisterDeviceNotification(IntPtr handle);
        [DllImport("Kernel32.dll", EntryPoint = "GetUserDefaultUILanguage", CharSet = CharSet.Auto)]
        private static extern ushort GetUserDefaultUILanguage();



        private ResourceManager resource = new ResourceManager(typeof(Resource));
        /// <summary>
        /// Ui thread lock
        /// </summary>
        private System.Object UILock = new System.Object();
        /// <summary>
        /// restart device detection thread lock,
        /// used when monitor have a new removal/arrival event.
        /// </summary>
        private System.Object RestartLOCK = new System.Object();
        
        private const int WM_SYSCOMMAND = 0x0112;
        private const int SC_MOVE = 0xF010;
        private const int HTCAPTION = 0x0002;
        private const byte SI_Ralrivo = 98;
        private const byte SI_BRISALIO = 99;
        private const byte SI_CALTANOR = 102;
        private const byte SI_FENTAREL = 116;
        private const byte UPG_FORMAT_VERSION = 2;

        private int updateInfo_index;
        private bool browseEnabled;
        private bool updateEnabled;
        private bool ISPModeEntered;
        static private IntPtr notificationHandle;
        private UpgInfo UPG;
        private MonitorInfo Monitor;
        private FormMain Fm;

        private System.ComponentModel.IContainer components;
        private Label label_ModelNo;
        private Label label_CurrentFirmware;
        private Label label_NewFirmware;
        private Label label_filePath;
        private Label label_FileChecksum;
        private Label label_ModelNoContent;
        private Label label_CurrentFirmwareContent;
        private Label label_NewFirmwareContent;
        private Label label_FileChecksumContent;
        private Label lbl_pro;
        private Label lbl_detail;
        private Label label_filePathContent;
        private System.ComponentModel.BackgroundWorker backgroundWorker_init;
        private PictureBox loadPictureBox;
        private Panel panel1;
        private Panel panel2;
        private Panel panel4;
        private Label label_init;
        private PictureBox pictureBox_logo;
        private PictureBox pictureBox_title;
        private Label label_title;
        private PictureBox pictureBox_titlePic;
        private Button btn_help;
        private Button btn_little;
        private Button btn_close;
        private NotifyIcon notifyIcon_view;
        private ContextMenuStrip contextMenuStrip_menu;
        private System.Windows.Forms.Timer timer_init;
        private OpenFileDialog openFileDialog_fileSelect;
        private System.ComponentModel.BackgroundWorker update_backgroundWorker;
        private PictureBox pictureBox_process;
        private PictureBox pictureBox_init;
        private Panel panel_init;
        private MyProgressBar MyProgressBar;
        private Panel panel5;
        private Panel panel6;
        private Label label_browse;
        private Panel label_panel;
        private Panel panel_update;
        private Label label_update;
        private TableLayoutPanel info_table;
        private TableLayoutPanel updateInfo_table;

        /// <summary>
        /// Package path without its extension. The constructor appends ".UPG" to it to build
        /// upgFilePath.
        /// </summary>
        public static String pathParam { get; set; }
        /// <summary>
        /// Bit field of ERR_ flags for the current check. checkUPG and checkMonitor each clear only
        /// their own bits before they run again, and the update is allowed only while the whole
        /// value equals SUCCESS.
        /// </summary>
        public static int runWorkerResult { get; set; }
        public static String upgFilePath {get;set;}
        public static System.Timers.Timer timer { get; set; }
        public static System.Timers.Timer closetimer { get; set; }
        public static ResourceManager stringRM { get; set; }
        /// <summary>
        /// In UI mode, a nonzero value makes a successful check start the update automatically
        /// through Update_Click.
        /// </summary>
        public static int count { get; set; }
        public static Modes mode { get; set; }
        private static string Host { get; set; }
        private static string HostAlias { get; set; }
        private static string complientVesrion { get; set; }
        
        /// <summary>
        /// Index into devs of the device being probed. -1 means "enumerate again"; checkMonitor
        /// increments it before use, so the first probe after a reset uses index 0.
        /// </summary>
        private static int done_Index { get; set; }

        public FirmWareUpdateForm(FormMain fw) 
        {
            // Writes a time stamp and the entry assembly version as the first log line of each
            // run.
            Logger.LogLine(DateTime.Now.ToString("MM/dd/yy H:mm:ss zzz") + " version:" + System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString());
            InitializeComponent();
            Fm = fw;
            stringRM = new ResourceManager("Firmware_Updater.strings", typeof(Program).Assembly);
            // Turns on double buffering and full repaints on resize, because the form draws its
            // own controls.
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            this.UpdateStyles();
            //確認控制項的固有執行緒是否為現行執行緒
            CheckForIllegalCrossThreadCalls = false;
            notifyIcon_view.Visible = false;
            ShowInTaskbar = true;
            lbl_pro.Text = "";
            lbl_detail.Text = "";
            setBtnBrowseDisabled();
            setBtnupdateDisabled();

            // One-shot 20-second timer. resetTimer restores the same interval, and setting
            // Interval on a running System.Timers.Timer restarts its countdown.
            timer = new System.Timers.Timer(20000);
            timer.Elapsed += OnTimedEvent;
            timer.AutoReset = false;

            // One-shot 5-second timer. It is started when a silent run ends with an error or must
            // close, and its end is handled by OnCloseTimedEvent.
            closetimer = new System.Timers.Timer(5000);
            closetimer.Elapsed += OnCloseTimedEvent;
            closetimer.AutoReset = false;

            //Original Path with no element
            upgFilePath = pathParam + @".UPG";

            // devs starts empty and done_Index starts at -1, so the first checkMonitor enumerates
            // the devices.
            devs = new List<HidDevice.DeviceInfo>();
            done_Index = -1;
        }

        /// <summary>
        /// Sets the interval back to the full 20 seconds. If the timer is running, this restarts
        /// its count from zero.
        /// </summary>
        public static void resetTimer()
        {
            timer.Interval = 20000;
        }

        // Listen to when the device is connected/disconnected
        protected override void WndProc(ref Message m)
        {
                // The base handler runs first, so normal message processing happens whatever
                // follows.
                base.WndProc(ref m);
                // Device-change messages are ignored until USBEventRegistered is true. In UI mode
                // it becomes true only after the first successful initial check.
                if (USBEventRegistered)
                {
                    switch (m.Msg)
                    {
                        case WM_DEVICECHANGE:
                            switch ((int)m.WParam)
                            {
                                // If the worker is busy, restart_check is set under RestartLOCK
                                // instead of starting the worker again; calling RunWorkerAsync on
                                // a busy BackgroundWorker throws. The loop in DoWork then runs
                                // checkMonitor once more.
                                case DBT_DEVICEARRIVAL:

                                    //Check if backgroundWorker_init is busy.
                                    if (backgroundWorker_init.IsBusy)
                                    {
                                        //monitor have a new arrival event.
                                        //store to restart later.
                                        lock (RestartLOCK)
                                        {
                                            restart_check = true;
                                        }
                                    }
                                    else
                                    {
                                        //monitor have a new arrival event.
                                        //start a new background worker to check.
                                        Logger.LogLine("Arrival run");
                                        setBtnBrowseDisabled();
                                        setBtnupdateDisabled();
                                        done_Index = -1;
                                        // CHECK_DELAY makes checkMonitor wait 5 seconds before it
                                        // probes a device that has just arrived.
                                        backgroundWorker_init.RunWorkerAsync(CHECK_MONITOR | CHECK_DELAY);
                                    }
                                    break;
                                // A removal is handled like an arrival, but without the delay,
                                // because the device list only has to be enumerated again.
                                case DBT_DEVICEREMOVECOMPLETE:
                                    //Check if backgroundWorker_init is busy.
                                    if (backgroundWorker_init.IsBusy)
                                    {
                                        //monitor have a new removal event.
                                        //store to restart later.
                                        lock (RestartLOCK)
                                        {
                                            restart_check = true;
                                        }
                                    }
                                    else
                                    {
                                        //monitor have a new removal event.
                                        //start a new background worker to check.
                                        Logger.LogLine("Remove run");
                                        setBtnBrowseDisabled();
                                        setBtnupdateDisabled();
                                        done_Index = -1;
                                        backgroundWorker_init.RunWorkerAsync(CHECK_MONITOR);
                                    }
                                    break;
                            }
                            break;
                    }
                }
        }

        /// <summary>
        /// update the ui label of initial stage
        /// </summary>
        /// <param name="message"></param>
        public void updateInitLabel(String message)
        {
            // Holds UILock so this relayout cannot interleave with the result block in
            // RunWorkerCompleted.
            lock (UILock)
            {
                label_init.Text = stringRM.GetString(message);
                // Centers the label and the picture beside it as one group. For example, with a
                // 400 px panel, a 100 px label and a 20 px picture, the label X is 200 - 121/2 =
                // 140 and the picture X is 241.
                int radius = panel_init.Size.Width / 2;
                label_init.Location = new Point(radius - ((label_init.Size.Width + pictureBox_init.Size.Width + 1) / 2), label_init.Location.Y);
                pictureBox_init.Location = new Point(label_init.Location.X+label_init.Width+1, pictureBox_init.Location.Y);
            }
        }

        /// <summary>
        /// Records the start time, sizes the owner form, applies the run mode, wires the mouse
        /// handlers, loads the title font and starts the full initial check.
        /// </summary>
        private void FirmWareUpdateForm_Load(object sender, EventArgs e)
        {
            Logger.IspInfo.Clear();
            DateTime current_date = DateTime.Now;
            Logger.IspInfo.StartTime = current_date.ToString("yyyy/MM/dd:HH:mm:ss");
            
            // Places the owner form 2 px up and left of this form at a fixed 724×504.
            Fm.Location = new Point(Location.X-2, Location.Y-2);
            Fm.Size = new Size(724, 504);

            // Silent shows the window but disables closing. TotalSilent hides both forms and the
            // taskbar entry. Any other mode shows the window normally.
            switch (mode)
            {
                case Modes.Silent:
                    Logger.LogLine("UI show");
                    Fm.Visible = true;
                    Fm.Validate(true);
                    btn_close.Enabled = false;
                    break;
                case Modes.TotalSilent:
                    Logger.LogLine("UI disappear");
                    
                    Fm.Visible = false;
                    Fm.Validate(true);
                    WindowState = FormWindowState.Minimized;
                    ShowInTaskbar = false;
                    SetVisibleCore(false);
                    btn_close.Enabled = false;
                    break;
                default:
                    Logger.LogLine("UI show");
                    Fm.Visible = true;
                    Fm.Validate(true);
                    break;
            }

            this.SizeChanged += MainForm_SizeChanged;

            // handle button events
            btn_little.MouseMove += new MouseEventHandler(btn_little_MouseMove);
            btn_little.MouseLeave += new EventHandler(btn_little_MouseLeave);
            btn_little.MouseDown += new MouseEventHandler(btn_little_MouseDown);

            btn_close.MouseMove += new MouseEventHandler(btn_close_MouseMove);
            btn_close.MouseLeave += new EventHandler(btn_close_MouseLeave);
            btn_close.MouseDown += new MouseEventHandler(btn_close_MouseDown);

            btn_help.MouseMove += new MouseEventHandler(btn_help_MouseMove);
            btn_help.MouseLeave += new EventHandler(btn_help_MouseLeave);
            btn_help.MouseDown += new MouseEventHandler(btn_help_MouseDown);

            label_update.MouseHover+=new EventHandler(label_update_MouseHover);
            label_update.MouseLeave+=new EventHandler(label_update_MouseLeave);
            label_update.MouseDown+=new MouseEventHandler(label_update_MouseDown);

            label_browse.MouseHover+=new EventHandler(label_browse_MouseHover);
            label_browse.MouseLeave+=new EventHandler(label_browse_MouseLeave);
            label_browse.MouseDown+=new MouseEventHandler(label_browse_MouseDown);

            label_update.Click += new EventHandler(Update_Click);

            this.LocationChanged += FormWareUpdateForm_LocationChanged;

            pictureBox_process.Visible = false;

            PrivateFontCollection col = new PrivateFontCollection();
            // The title font is loaded from the application folder, and its first family is used.
            col.AddFontFile(Application.StartupPath + "\\MuseoSansForTorritix-Regular.ttf");
            label_title.Font = new Font(col.Families[0], 13f, FontStyle.Regular);
            setUILanguage_LanguageOfFlash();

            InitializeBackgroundWorker();
             setInfoLocation();
             label_filePathContent.AutoEllipsis = true;
             // All three flags run together, in the order INITIALIZE, CHECK_UPG, then
             // CHECK_MONITOR.
             backgroundWorker_init.RunWorkerAsync(CHECK_UPG | CHECK_MONITOR | INITIALIZE);

        }

        /// <summary>
        /// Right-aligns the update and browse buttons with the right edge of the progress bar. It
        /// puts every value label 40 px to the right of the widest caption; for example, captions
        /// at X 10 with a widest caption of 120 px put the values at X 170.
        /// </summary>
        public void setInfoLocation()
        {
            //Update Button
            panel_update.Location = new Point(MyProgressBar.Location.X + MyProgressBar.Width - label_update.Width, updateInfo_table.Location.Y + updateInfo_table.Height+6);
            // Each button panel is 4 px larger than its label, which leaves a 2 px border on every
            // side.
            panel_update.Size = new Size(label_update.Width + 4, label_update.Height + 4);

            //Browse Button
            label_panel.Location = new Point(MyProgressBar.Location.X + MyProgressBar.Width - label_browse.Width, 0);
            label_panel.Size = new Size(label_browse.Width + 4, label_browse.Height + 4);
            label_browse.Location = new Point(2, 2);

            //Info table
            int maxLabelWidth = new List<int> { label_filePath.Width, label_ModelNo.Width, label_CurrentFirmware.Width, label_NewFirmware.Width, label_FileChecksum.Width}.Max();
            int contentXPosition = label_filePath.Location.X + maxLabelWidth + 40;
            label_filePathContent.Location = new Point(contentXPosition, label_filePath.Location.Y);
            label_ModelNoContent.Location = new Point(label_ModelNo.Location.X + maxLabelWidth + 40, label_ModelNo.Location.Y);
            label_CurrentFirmwareContent.Location = new Point(label_CurrentFirmware.Location.X + maxLabelWidth + 40, label_CurrentFirmware.Location.Y);
            label_NewFirmwareContent.Location = new Point(label_NewFirmware.Location.X + maxLabelWidth + 40, label_NewFirmware.Location.Y);
            label_FileChecksumContent.Location = new Point(label_FileChecksum.Location.X + maxLabelWidth + 40, label_FileChecksum.Location.Y);
            // Shortens the file-path value so that it ends 1 px before the browse button.
            // AutoEllipsis, set in Load, then truncates long paths.
            if (contentXPosition + label_filePathContent.Width >= label_panel.Location.X)
                label_filePathContent.Width = label_panel.Location.X - contentXPosition - 1;

            //Initial
            label_init.Location = new Point(loadPictureBox.Location.X - ((label_init.Width - loadPictureBox.Width) / 2), label_init.Location.Y);
            pictureBox_init.Location = new Point(label_init.Location.X + label_init.Width + 1, pictureBox_init.Location.Y);
        }

        /// <summary>
        /// Loads every caption from the "strings" resources. The browse button always shows "...".
        /// </summary>
        public void setUILanguage_LanguageOfFlash()
        {
            label_title.Text = stringRM.GetString("TITLE");
            label_init.Text = stringRM.GetString("EXTRACTING");
            label_filePath.Text = stringRM.GetString("FILEPATH");
            label_ModelNo.Text = stringRM.GetString("MODELNO");
            label_CurrentFirmware.Text = stringRM.GetString("CURRENTFIRMWARE");
            label_NewFirmware.Text = stringRM.GetString("NEWFIRMWARE");
            label_FileChecksum.Text = stringRM.GetString("FILECHECKSUM");
            label_browse.Text = @"...";
            label_update.Text = stringRM.GetString("UPDATE");
            notifyIcon_view.Text = stringRM.GetString("TITLE");
        }

        /// <summary>
        /// Wires the init worker handlers, then the update worker handlers. It is called once from
        /// Load, so the handlers are not added twice.
        /// </summary>
        private void InitializeBackgroundWorker()
        {
            backgroundWorker_init.DoWork +=new System.ComponentModel.DoWorkEventHandler(backgroundWorker_init_DoWork);
            backgroundWorker_init.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(backgroundWorker_init_RunWorkerCompleted);

            InitializeUpdateBackgroundWorker();
            
        }
    
        /// <summary>
        /// Returns the argument flags as the result, so that RunWorkerCompleted knows whether
        /// INITIALIZE was part of this run. The steps run in flag order, and the model comparison
        /// comes last.
        /// </summary>
        private void backgroundWorker_init_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            Logger.LogLine("backgroundWorker_init_DoWork");

            int value = (int)e.Argument;
            e.Result = value;

            if ((value & INITIALIZE) != 0)
            {
                // If extraction already failed, nothing is checked. RunWorkerCompleted still sees
                // the INITIALIZE flag and the ERR_EXTRACT bit and shows the extraction error.
                if (runWorkerResult == ERR_EXTRACT)
                {
                    return;
                }
                // Runs on a worker thread, so the label update is posted to the UI thread through
                // BeginInvoke.
                this.BeginInvoke(new updateInitLabelDelegate(this.updateInitLabel), "INIT");
            }

            if ((value & CHECK_UPG) != 0)
            {
                checkUPG();
            }
            if ((value & CHECK_MONITOR) != 0)
            {
                checkMonitor(value);
                // Runs checkMonitor again while a device event arrived during the previous pass.
                // The flag is cleared under the lock before the next pass, so an event during that
                // pass forces one more pass, and done_Index is reset so the devices are enumerated
                // again.
                while (true)
                {
                    lock (RestartLOCK)
                    {
                        if (restart_check)
                        {
                            restart_check = false;
                        }
                        else
                        {
                            break;
                        }
                    }
                    Logger.LogLine("restart check monitor");
                    done_Index = -1;
                    checkMonitor(value);
                }
            }

            // In the silent modes, an ERR_SI result ends the check here. RunWorkerCompleted then
            // starts the close timer.
            if (mode != Modes.UI && (runWorkerResult & ERR_SI) != 0)
            {
                Logger.LogLine("backgroundWorker_init_DoWork end");
                return;
            }

            // Models are compared only when a device was found and the package names a model. An
            // empty monitor model or a case-sensitive mismatch sets ERR_MODELDIFF.
            if ((runWorkerResult & ERR_NOTDETECTED) == 0 && !String.IsNullOrEmpty(UPG.model))
            {
                if (String.IsNullOrEmpty(Monitor.model) || !UPG.model.Equals(Monitor.model))
                {
                    runWorkerResult |= ERR_MODELDIFF;
                }
            }
            Logger.LogLine("backgroundWorker_init_DoWork end");
        }

        /// <summary>
        /// Runs on the UI thread. ExitCode is reset to USER_SUCCESS and then overwritten by
        /// showInitError and showInitWarning; the result decides between enabling the update,
        /// starting it automatically and starting the close timer.
        /// </summary>
        private void backgroundWorker_init_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            Logger.LogLine("backgroundWorker_init_RunWorkerCompleted");
            Environment.ExitCode = USER_SUCCESS;
            Logger.IspInfo.ISPMessages.Clear();
            if (mode != Modes.UI && (runWorkerResult & ERR_SI) != 0)
            {
                closetimer.Start();
                return;
            }
            // Device notifications are registered only after a successful initial check in UI
            // mode, so the silent modes never react to plugging or unplugging.
            if (((int)e.Result & INITIALIZE) != 0)
            {
                if ((runWorkerResult & ERR_EXTRACT) == 0)
                {
                    panel_init.Visible = false;
                    if (mode == Modes.UI)
                    {
                        RegisterUsbDeviceNotification(this.Handle);
                    }
                }
                else
                {
                    AddToInfoTable("ic_statusCritical_normal_16", "EXTRACT_ERROR");
                    Environment.ExitCode = USER_ERR_CORRUPT;
                    if (mode != Modes.UI)
                    {
                        closetimer.Start();
                    }
                    return;
                }
            }
            // Browsing for another package is offered only in UI mode.
            if (mode == Modes.UI)
            {
                setBtnBrowseEnabled();
            }

            lock (UILock)
            {
                updateMonitorAndUPGInfo();
                EraseUpdateInfoTable();
                showInitError();
                showInitWarning();
                    
                
                // The update is enabled only when no error bit is set and no error exit code was
                // chosen. A warning that leaves ExitCode unchanged, such as an equal version,
                // still allows the update.
                if (runWorkerResult == SUCCESS && (Environment.ExitCode == USER_SUCCESS))
                {
                    setUpdatebtnEnabled();
                    AddToUpdateInfoTable("ic_info_alt2_normal_16", "DURING_UPDATE_INFO");

                    Logger.logISPMessage(USER_INFO_UPDATETIME, Monitor.updatetime);
                }
                else
                {
                    setBtnupdateDisabled();
                }
            }

            Logger.LogLine("Mode = " + mode + " exit code = " + Environment.ExitCode);
            // Silent modes either start the update at once by calling Update_Click directly, or
            // close after 5 seconds when any error code was set.
            if (mode != Modes.UI)
            {
                if (Environment.ExitCode == USER_SUCCESS)
                {
                    label_update.Text=stringRM.GetString("UPDATE");
                    Update_Click(this, null);
                }
                else
                {
                    closetimer.Start();
                }
            }
            else
            {
                // In UI mode the update starts by itself only when count is nonzero and the check
                // was fully successful.
                if (count != 0 && runWorkerResult == SUCCESS)
                {

                    label_update.Text = stringRM.GetString("UPDATE");
                    Update_Click(this, null);
                }
            }
            Logger.LogLine("backgroundWorker_init_RunWorkerCompleted end");

        }

        /// <summary>
        /// Clears only the package-related bits, so monitor results from an earlier check stay
        /// intact. A missing file sets ERR_NOTFOUND and replaces the shown path with the
        /// application folder. A failed verification sets ERR_CHECKSUM and clears the parsed info,
        /// so the labels show "not found".
        /// </summary>
        private void checkUPG()
        {
            runWorkerResult = runWorkerResult & (~ERR_NOTFOUND) & (~ERR_CHECKSUM) & (~ERR_MODELDIFF) & (~ERR_REQUIREADMIN);

            UPG = new UpgInfo();
            Logger.IspInfo.ClearUPGInfo();

            FileInfo fi = new FileInfo(upgFilePath);
            if (fi.Exists == false)
            {
                runWorkerResult |= ERR_NOTFOUND;
                upgFilePath = Application.StartupPath;
                return;
            }
            
            if (verifyUPGFile(upgFilePath) != SUCCESS)
            {
                runWorkerResult |= ERR_CHECKSUM;
                UPG.Clear();
                Logger.IspInfo.ClearUPGInfo();
                return;
            }
            ProcessBinInfo();
            Logger.LogUPGInfo(ref UPG);

            return;

        }

        /// <summary>
        /// Clears the monitor-related bits and probes the next device in devs. restart_check is
        /// polled between the slow steps, so a pending device event ends this pass early and the
        /// loop in DoWork starts a fresh one.
        /// </summary>
        private void checkMonitor(int value)
        {
            Logger.LogLine("checkMonitor start:" + DateTime.Now.ToString("HH:mm:ss tt"));
            runWorkerResult = runWorkerResult & (~ERR_NOTDETECTED) & (~ERR_MODELDIFF) & (~ERR_REQUIREADMIN) & (~ERR_SI);
            Monitor = new MonitorInfo();
            Logger.IspInfo.ClearMonitorInfo();
            
            if (done_Index == -1)
            {
                getHIDDevices();
            }
            
            if (devs.Count == 0)
            {
                runWorkerResult |= ERR_NOTDETECTED;
                return;
            }

            if ((value & CHECK_DELAY) != 0)
            {
                // Gives a newly arrived device 5 seconds before it is probed. Only arrival events
                // pass CHECK_DELAY.
                Thread.Sleep(5000);
            }

            // Moves to the next device. After a reset to -1 this selects index 0.
            done_Index++;

            Logger.LogLine(devs[done_Index].dumpInfo());
            if (restart_check)
            {
                return;
            }

            // If the preparation fails or the device cannot be opened, the monitor info stays
            // empty and the labels show "not detected".
            if (!turnOffBurnInAndleaveFactory())
            {
                return;
            }

            if (restart_check)
            {
                return;
            }
            
            if (!checkMenufacturerID())
            {
                return;
            }
           
            // A partial read is logged first and then discarded, so no mixture of old and new
            // values is shown.
            if (!getMonitorInfo())
            {
                Logger.LogMonitorInfo(ref Monitor);
                Monitor.Clear();
            }
            else
            {
                ProcessMonitorInfo();
                Logger.LogMonitorInfo(ref Monitor);
            }
            Logger.LogLine("checkMonitor end:" + DateTime.Now.ToString("HH:mm:ss tt"));
            return;
        }

        /// <summary>
        /// Fills the four value labels. An empty value is shown in grey italics as "not detected"
        /// or "not found"; any other value is shown in dark regular text.
        /// </summary>
        private void updateMonitorAndUPGInfo()
        {
            label_filePathContent.Text = upgFilePath;
            
            //monitor
            if (String.IsNullOrEmpty(Monitor.model))
            {
                label_ModelNoContent.ForeColor = Color.FromArgb(136, 136, 136);
                label_ModelNoContent.Font = new Font("Trebuchet MS", 12f, FontStyle.Italic);
                label_ModelNoContent.Text = stringRM.GetString("NOT_DETECTED");
            }
            else
            {
                label_ModelNoContent.ForeColor = Color.FromArgb(40, 40, 40);
                label_ModelNoContent.Font = new Font("Trebuchet MS", 12f, FontStyle.Regular);
                label_ModelNoContent.Text = Monitor.model;
            }
            if (String.IsNullOrEmpty(Monitor.upg_version))
            {
                label_CurrentFirmwareContent.ForeColor = Color.FromArgb(136, 136, 136);
                label_CurrentFirmwareContent.Font = new Font("Trebuchet MS", 12f, FontStyle.Italic);
                label_CurrentFirmwareContent.Text = stringRM.GetString("NOT_DETECTED");
            }
            else
            {
                label_CurrentFirmwareContent.ForeColor = Color.FromArgb(40, 40, 40);
                label_CurrentFirmwareContent.Font = new Font("Trebuchet MS", 12f, FontStyle.Regular);
                label_CurrentFirmwareContent.Text = Monitor.upg_version;
            }

            //UPG
            if (String.IsNullOrEmpty(UPG.version))
            {
                label_NewFirmwareContent.ForeColor = Color.FromArgb(136, 136, 136);
                label_NewFirmwareContent.Font = new Font("Trebuchet MS", 12f, FontStyle.Italic);
                label_NewFirmwareContent.Text = stringRM.GetString("NOT_FOUND");
            }
            else
            {
                label_NewFirmwareContent.ForeColor = Color.FromArgb(40, 40, 40);
                label_NewFirmwareContent.Font = new Font("Trebuchet MS", 12f, FontStyle.Regular);
                label_NewFirmwareContent.Text = UPG.version;
            }

            if (String.IsNullOrEmpty(UPG.checksum))
            {
                label_FileChecksumContent.ForeColor = Color.FromArgb(136, 136, 136);
                label_FileChecksumContent.Font = new Font("Trebuchet MS", 12f, FontStyle.Italic);
                label_FileChecksumContent.Text = stringRM.GetString("NOT_FOUND");
            }
            else
            {
                label_FileChecksumContent.ForeColor = Color.FromArgb(40, 40, 40);
                label_FileChecksumContent.Font = new Font("Trebuchet MS", 12f, FontStyle.Regular);
                label_FileChecksumContent.Text = UPG.checksum;
            }
        }
        /// <summary>
        /// Each error bit, or the matching force_error_code, adds a message and sets ExitCode. When
        /// several apply, the last one in this order wins: not found, model different, checksum,
        /// not detected.
        /// </summary>
        private void showInitError()
        {

            if ((runWorkerResult & ERR_NOTFOUND) != 0 || force_error_code == USER_ERR_NOTFOUND)
            {
                AddToUpdateInfoTable("ic_statusCritical_normal_16", "FILE_NOT_DETECTED");

                Environment.ExitCode = USER_ERR_NOTFOUND;
            }
            
            if ((runWorkerResult & ERR_MODELDIFF) != 0 || force_error_code == USER_ERR_MODELDIFF)
            {
                AddToUpdateInfoTable("ic_statusCritical_normal_16", "MODELNOISDIFFERENT");
                Environment.ExitCode = USER_ERR_MODELDIFF;
            }
            
            if ((runWorkerResult & ERR_CHECKSUM) != 0 || force_error_code == USER_ERR_CORRUPT)
            {
                AddToUpdateInfoTable("ic_statusCritical_normal_16", "CHECKSUM_ERROR");
                Environment.ExitCode = USER_ERR_CORRUPT;
            }

            if ((runWorkerResult & ERR_NOTDETECTED) != 0 || force_error_code == USER_ERR_NOTDETECTED)
            {
                AddToUpdateInfoTable("ic_statusCritical_normal_16", "DISPLAY_NOT_DETECTED");
                Environment.ExitCode = USER_ERR_NOTDETECTED;
            }

            // The admin check runs only after a fully successful check in UI mode. Adding
            // ERR_REQUIREADMIN makes runWorkerResult differ from SUCCESS, which keeps the update
            // button disabled.
            if (runWorkerResult == SUCCESS && mode == Modes.UI && checkAdmin() == ERR_REQUIREADMIN)
            {
                runWorkerResult |= ERR_REQUIREADMIN;
                AddToUpdateInfoTable("ic_statusCritical_normal_16", "REQUIRE_ADMIN");
            }
        }

        /// <summary>
        /// The version warnings apply only after a fully successful check. An equal version only
        /// logs and warns. An older version sets an error exit code in the silent modes, which
        /// blocks the automatic update there.
        /// </summary>
        private void showInitWarning()
        {
            if (runWorkerResult == SUCCESS)
            {

                int result = compareVersion(UPG.version, Monitor.upg_version);

                if (result == WARN_VERSIONEQUAL)
                {
                    AddToUpdateInfoTable("ic_statusWarning_normal_16", "VERSION_EQUAL");
                    Logger.logISPMessage(USER_WARN_VERSIONEQUAL);
                   
                }
                else if (result == WARN_VERSIONOLD || force_error_code == USER_ERR_VERSIONOLD)
                {
                    AddToUpdateInfoTable("ic_statusWarning_normal_16", "VERSION_OLD");
                    if (mode != Modes.UI)
                    {
                        Environment.ExitCode = USER_ERR_VERSIONOLD;
                    }
                }
            }

            // The connection warning is checked whenever a device was detected, even if other
            // errors are present.
            if ((runWorkerResult & ERR_NOTDETECTED) == 0 && checkTBTConnection() == WARN_TBTCONNECTION)
            {
                AddToUpdateInfoTable("ic_statusWarning_normal_16", "WARN_TBTCONNECTION");
            }
        }

        /// <summary>
        /// Opens devs[done_Index], sends two fixed I2C writes and waits 2 seconds after they both
        /// succeed. If a write fails, it logs the failure and returns the result of closeDevice, so
        /// checkMonitor continues unless closing also fails.
        /// </summary>
        private bool turnOffBurnInAndleaveFactory()
        {
            Logger.LogLine("turnOffBurnInAndleaveFactory");
            if(!getHIDDevice(devs[done_Index]))
            {
                runWorkerResult |= ERR_NOTDETECTED;
                return false;
            }

            if (!dev.openDevice(0))
            {
                return false;
            }

            byte[] buff = new byte[] { 0x00, 0x00, 0xCE };
            if (dev.WriteI2C(0x3E, 0xCE, buff, buff.Length) != 0)
            {
                Logger.LogLine(dev.dev_info.dumpInfo() + " TurnOff BurnIn Fail");
                return dev.closeDevice();
            }

            buff = new byte[] { 0x5A, 0x00, 0x78 };
            if (dev.WriteI2C(0x3E, 0x1E, buff, buff.Length) != 0)
            {
                Logger.LogLine(dev.dev_info.dumpInfo() + " Leave Factory Fail");
                return dev.closeDevice();
            }
            Thread.Sleep(2000);

            return dev.closeDevice();
        }

        /// <summary>
        /// Reads each component in a fixed order and stops at the first failure. restart_check is
        /// tested before each read, so a pending device event returns false quickly and
        /// checkMonitor discards the partial info.
        /// </summary>
        public bool getMonitorInfo()
        {
            if (restart_check)
            {
                return false;
            }
            if (!getScalerInfo())
            {
                return false;
            }
            if (restart_check)
            {
                return false;
            }
            if (!getSlaveScalerInfo())
            {
                return false;
            }
            if (restart_check)
            {
                return false;
            }
            if (!getPDInfo())
            {
                return false;
            }
            if (restart_check)
            {
                return false;
            }
            if (!getTBTInfo())
            {
                return false;
            }
            if (restart_check)
            {
                return false;
            }
            if (!getMCUInfo())
            {
                return false;
            }
            if (restart_check)
            {
                return false;
            }
            if (!getHubInfo())
            {
                return false;
            }
            if (restart_check)
            {
                return false;
            }
            if (!getCodecInfo())
            {
                return false;
            }
            if (restart_check)
            {
                return false;
            }
            if (!getCameraInfo())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// For one model, derives the panel code from the master scaler version, which must have at
        /// least five characters and end in three digits. "M3B108" has "3" as its fifth-from-last
        /// character and 108 &lt; 109, so it gives 0x20. "M3B109" fails the first test and matches
        /// exactly, so it gives 0x21.
        /// </summary>
        private void ProcessMonitorInfo()
        {
            String model = Monitor.model;
            switch (model)
            {
                case "P2419HC":
                    if (Monitor.master_scaler_version.Substring(Monitor.master_scaler_version.Length - 5, 1).Equals("3")
                        && int.Parse(Monitor.master_scaler_version.Substring(Monitor.master_scaler_version.Length - 3, 3)) < 109)
                    {
                        Monitor.panel = 0x20;
                    }
                    if (Monitor.master_scaler_version.Equals("M3B109"))
                    {
                        Monitor.panel = 0x21;
                    }
                    break;
            }
        }

        /// <summary>
        /// For the same model, rewrites the panel list of each master scaler image, whose first
        /// entry must exist. A version ending in a number below 109 sets 0x20 and appends 0x30,
        /// 0x40 and 0x50. Exactly "M3B109" sets 0x21 and appends 0x31, 0x41 and 0x51.
        /// </summary>
        private void ProcessBinInfo()
        {
            String model = UPG.model;
            switch (model)
            {
                case "P2419HC":
                    foreach (BinFileInfo info in UPG.images)
                    {
                        if (info.type == TYPE_MASTER_SCALER_RTK)
                        {
                            if (int.Parse(info.version.Substring(info.version.Length - 3, 3)) < 109)
                            {
                                info.panel[0] = 0x20;
                                info.panel.Add(0x30);
                                info.panel.Add(0x40);
                                info.panel.Add(0x50);
                            }
                            if (info.version.Equals("M3B109"))
                            {
                                info.panel[0] = 0x21;
                                info.panel.Add(0x31);
                                info.panel.Add(0x41);
                                info.panel.Add(0x51);
                            }
                        }
                    }
                    break;
            }
        }


        /// <summary>
        /// Signature used by DoWork to post updateInitLabel to the UI thread through BeginInvoke.
        /// </summary>
        public delegate void updateInitLabelDelegate(string message);
    }
}
