/*
 * Appends free text to Log.txt and builds the ISP report from the static IspInfo fields. Callers
 * fill IspInfo through LogMonitorInfo, LogUPGInfo, logISPMessage and the time and result strings,
 * and dumpISPInfo then turns it into one report section. Each file operation creates the folder
 * first and swallows any exception, so an I/O failure is lost silently instead of thrown. The lock
 * guards file access only; IspInfo is read and written without it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Firmware_Updater
{
    /// <summary>
    /// The running log (Log.txt) and the ISP report (ISPReport.txt) in the log folder: -f's, else
    /// the exe's folder. Workers log too, so every file access holds one lock.
    /// </summary>
    internal static class Logger
    {
        public const string LOG_FILE = "Log.txt";
        public const string REPORT_FILE = "ISPReport.txt";

        private static readonly object sync = new object();
        /// <summary>
        /// Null or empty means the exe's base directory; setting "" restores that default.
        /// </summary>
        private static string folder;
        /// <summary>
        /// Becomes true only after a report write succeeds. If the first write fails, the next
        /// section replaces the file again.
        /// </summary>
        private static bool reportStarted;

        public static string Folder
        {
            get { return String.IsNullOrEmpty(folder) ? AppDomain.CurrentDomain.BaseDirectory : folder; }
            set { folder = value; }
        }

        private static string LogPath { get { return Path.Combine(Folder, LOG_FILE); } }

        /// <summary>
        /// What one run records for its report. A silent run may update several monitors; each gets
        /// its own section in the report.
        /// </summary>
        public static class IspInfo
        {
            public static string StartTime = "";
            public static string EndTime = "";
            public static string UpdateResult = "";
            public static string ScalerRebootResult = "";
            public static List<string> ISPMessages = new List<string>();
            public static string UPGFile = "";
            /// <summary>
            /// -1 means no package location is known. The report prints this value plus one as a
            /// byte count, so 1023 shows as "1024 bytes".
            /// </summary>
            public static int UPGFileLastOffset = -1;
            public static string MonitorText = "";
            public static string UPGText = "";

            public static void Clear()
            {
                // Clear resets the whole record, including the package and monitor text.
                // ClearUPGInfo and ClearMonitorInfo reset one part and leave the rest.
                StartTime = EndTime = UpdateResult = ScalerRebootResult = "";
                ISPMessages.Clear();
                ClearUPGInfo();
                ClearMonitorInfo();
            }

            public static void ClearUPGInfo()
            {
                UPGFile = UPGText = "";
                UPGFileLastOffset = -1;
            }

            public static void ClearMonitorInfo()
            {
                MonitorText = "";
            }

            public static void SetUPGFileLocation(string path, int lastOffset)
            {
                UPGFile = path;
                UPGFileLastOffset = lastOffset;
            }
        }

        /// <summary>
        /// Each call reopens the log to append; no newline is added here, which is what LogLine is
        /// for.
        /// </summary>
        public static void Log(string text)
        {
            lock (sync)
            {
                try
                {
                    Directory.CreateDirectory(Folder);
                    File.AppendAllText(LogPath, text);
                }
                catch { }
            }
        }

        public static void LogLine(string text)
        {
            Log(text + Environment.NewLine);
        }

        public static void LogArray(string title, byte[] data)
        {
            LogArray(title, data, 0, data.Length);
        }

        public static void LogArray(string title, byte[] data, int offset, int length)
        {
            // Writes the title, a colon, then each byte as a space and two uppercase hex digits;
            // for example, "read" with {0x6E, 0x05} gives "read: 6E 05". The range is not checked,
            // so an offset or length past the array's end throws here before anything is logged.
            StringBuilder sb = new StringBuilder(title).Append(':');
            for (int i = offset; i < offset + length; i++)
                sb.Append(' ').Append(data[i].ToString("X2"));
            LogLine(sb.ToString());
        }

        /// <summary>
        /// Nothing is written to a file here; the text is stored in IspInfo.MonitorText for
        /// dumpMonitorInfo or a detailed report. The PD and TBT lines appear only when their
        /// progress share is 0 or more.
        /// </summary>
        public static void LogMonitorInfo(ref MonitorInfo m)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Monitor: " + m.model + " firmware " + m.upg_version);
            sb.AppendLine("Scaler: " + m.master_scaler_chip + " " + m.master_scaler_version + " panel " + m.panel.ToString("X2"));
            sb.AppendLine("Service tag: " + m.service_tag);
            if (m.pd_progress >= 0)
                sb.AppendLine("PD: " + m.pd_chip + " " + m.pd_version);
            if (m.tbt_progress >= 0)
                sb.AppendLine("TBT: " + m.tbt_chip + " " + m.tbt_version);
            AppendParts(sb, "MCU", m.mcus);
            AppendParts(sb, "Hub", m.hubs);
            AppendParts(sb, "Codec", m.codecs);
            AppendParts(sb, "Camera", m.cameras);
            AppendParts(sb, "Slave scaler", m.slave_scalers);
            IspInfo.MonitorText = sb.ToString();
        }

        /// <summary>
        /// Adds one line per part with its index, such as "Hub 0: &lt;chip&gt; &lt;version&gt;"; an
        /// empty list adds nothing.
        /// </summary>
        private static void AppendParts(StringBuilder sb, string name, List<ComponentInfo> parts)
        {
            for (int i = 0; i < parts.Count; i++)
                sb.AppendLine(name + " " + i + ": " + parts[i].chip + " " + parts[i].version);
        }

        /// <summary>
        /// Each image line shows its type as two hex digits, its start address in hex after "0x",
        /// and its length in decimal.
        /// </summary>
        public static void LogUPGInfo(ref UpgInfo upg)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Package: " + upg.model + " " + upg.version + " format " + upg.format_version + " checksum " + upg.checksum);
            foreach (BinFileInfo bin in upg.images)
                sb.AppendLine("Image " + bin.type.ToString("X2") + " " + bin.chipName + " " + bin.version
                    + " at 0x" + bin.startAddr.ToString("X") + " length " + bin.Imagelength + " checksum " + bin.checksum);
            IspInfo.UPGText = sb.ToString();
        }

        /// <summary>
        /// Writes the stored text to Log.txt as it stands, which is empty until LogMonitorInfo has
        /// run.
        /// </summary>
        public static void dumpMonitorInfo()
        {
            Log(IspInfo.MonitorText);
        }

        public static void dumpUPGInfo()
        {
            Log(IspInfo.UPGText);
        }

        /// <summary>
        /// Stores the code followed by its text; the two-argument overload adds a value, so 100
        /// with 12 gives "100 Update time (minutes) 12".
        /// </summary>
        public static void logISPMessage(int code)
        {
            IspInfo.ISPMessages.Add(code + " " + MessageText(code));
        }

        public static void logISPMessage(int code, int value)
        {
            IspInfo.ISPMessages.Add(code + " " + MessageText(code) + " " + value);
        }

        /// <summary>
        /// Any code without a case here gets the generic text "Message".
        /// </summary>
        private static string MessageText(int code)
        {
            switch (code)
            {
                case FirmWareUpdateForm.USER_SUCCESS: return "Update successful";
                case FirmWareUpdateForm.USER_ERR_NOTFOUND: return "Package not found";
                case FirmWareUpdateForm.USER_ERR_MODELDIFF: return "Package is for another model";
                case FirmWareUpdateForm.USER_ERR_CORRUPT: return "Package corrupt";
                case FirmWareUpdateForm.USER_ERR_NOTDETECTED: return "Display not detected";
                case FirmWareUpdateForm.USER_ERR_VERSIONOLD: return "Package older than the firmware";
                case FirmWareUpdateForm.USER_ERR_UPDATE: return "Update failed";
                case FirmWareUpdateForm.USER_ERR_WRITEPROTECT: return "Write protection error";
                case FirmWareUpdateForm.USER_ERR_ERASE: return "Erase error";
                case FirmWareUpdateForm.USER_ERR_VERIFY: return "Verify error";
                case FirmWareUpdateForm.USER_ERR_REBOOT: return "Monitor not back after reboot";
                case FirmWareUpdateForm.USER_INFO_UPDATETIME: return "Update time (minutes)";
                case FirmWareUpdateForm.USER_WARN_VERSIONEQUAL: return "Package equals the firmware";
            }
            return "Message";
        }

        /// <summary>
        /// Writes one report section; the first section of a run replaces the previous run's report.
        /// </summary>
        public static void dumpISPInfo(bool detail)
        {
            // A section lists the times, the results and every message. With detail set it adds
            // the package line (only when UPGFile is set) and the monitor and package text. A
            // blank line ends the section.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("StartTime: " + IspInfo.StartTime);
            sb.AppendLine("EndTime: " + IspInfo.EndTime);
            sb.AppendLine("UpdateResult: " + IspInfo.UpdateResult);
            sb.AppendLine("ScalerRebootResult: " + IspInfo.ScalerRebootResult);
            foreach (string message in IspInfo.ISPMessages)
                sb.AppendLine("Message: " + message);
            if (detail)
            {
                if (IspInfo.UPGFile.Length > 0)
                    sb.AppendLine("UPGFile: " + IspInfo.UPGFile + " (" + (IspInfo.UPGFileLastOffset + 1) + " bytes)");
                sb.Append(IspInfo.MonitorText).Append(IspInfo.UPGText);
            }
            sb.AppendLine();
            lock (sync)
            {
                try
                {
                    Directory.CreateDirectory(Folder);
                    string path = Path.Combine(Folder, REPORT_FILE);
                    // reportStarted is static, so only the first section written by this process
                    // replaces the file; every later section is appended.
                    if (reportStarted)
                        File.AppendAllText(path, sb.ToString());
                    else
                        File.WriteAllText(path, sb.ToString());
                    reportStarted = true;
                }
                catch { }
            }
        }

        /// <summary>
        /// Keeps a UI run's log under a timestamped name, so the next run starts a new Log.txt.
        /// </summary>
        public static void RenameISPLog()
        {
            // The new name is timestamped to the second. If a file of that name already exists,
            // Move throws, the exception is swallowed, and Log.txt stays where it is.
            lock (sync)
            {
                try
                {
                    if (File.Exists(LogPath))
                        File.Move(LogPath, Path.Combine(Folder, "Log_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt"));
                }
                catch { }
            }
        }

        public static void Delete()
        {
            lock (sync)
            {
                try
                {
                    // File.Delete does nothing when the file does not exist; any other failure is
                    // swallowed.
                    File.Delete(LogPath);
                }
                catch { }
            }
        }
    }
}
