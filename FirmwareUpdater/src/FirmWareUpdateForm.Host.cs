using System;
using System.Windows.Forms;

namespace Firmware_Updater
{
    public partial class FirmWareUpdateForm : Form
    {
        private const string COMPLIANT_HOST = "Windows";
        private static readonly Version COMPLIANT_HOST_VERSION = new Version(10, 0);

        /// <summary>
        /// A monitor of this model still at this firmware may only be updated from a host running
        /// Windows 10 or later; any other monitor or firmware needs nothing of the host. A refusal
        /// shows HOST_ERROR, ends the update with USER_ERR_UPDATE and, in silent runs, the run.
        /// </summary>
        private bool HostValid(string model, string version)
        {
            if (Monitor.model != model || Monitor.master_scaler_version != version)
                return true;
            OperatingSystem os = Environment.OSVersion;
            if (os.Platform == PlatformID.Win32NT && os.Version >= COMPLIANT_HOST_VERSION)
                return true;
            Host = os.VersionString;
            HostAlias = COMPLIANT_HOST;
            complientVesrion = COMPLIANT_HOST_VERSION.ToString();
            Logger.LogLine("Host not valid: " + Host);
            lock (UILock)
            {
                setBtnupdateDisabled();
                AddToUpdateInfoTable("ic_statusCritical_normal_16", "HOST_ERROR");
            }
            Environment.ExitCode = USER_ERR_UPDATE;
            if (mode != Modes.UI)
                closetimer.Start();
            return false;
        }

        /// <summary>
        /// Gives the form its window and raises Load without showing it (the hidden run).
        /// </summary>
        public void LoadHidden()
        {
            CreateHandle();
            OnLoad(EventArgs.Empty);
        }

        /// <summary>
        /// A monitor that powers the computer over its USB-C cable (plug_info set) stops doing so
        /// while it updates: say so in the info table, which never blocks a silent run.
        /// </summary>
        private void PromptToCharging()
        {
            if (!String.IsNullOrEmpty(Monitor.plug_info))
                AddToUpdateInfoTable("ic_info_alt2_normal_16", "CHARGING_INFO");
        }
    }
}
