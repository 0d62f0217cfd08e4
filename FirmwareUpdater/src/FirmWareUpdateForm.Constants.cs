/*
 * Shared constants and lookup tables for the update form. They cover the error flags that combine
 * into one run result, the warning results, the exit and report message codes, and static run
 * options. They also hold the chip name lists and the byte-to-name maps for models, PD chips and
 * bridges, plus the layout of the Win32 device interface broadcast header.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Firmware_Updater
{
    public partial class FirmWareUpdateForm : Form
    {
        // flags OR-ed into runWorkerResult
        public const int SUCCESS = 0x0000;
        /// <summary>
        /// Each error is a single bit from 0x0001 to 0x0400, so several can be OR-ed into one
        /// result; for example ERR_CHECKSUM | ERR_UPDATE gives 0x0082, and masking with either
        /// constant recovers it.
        /// </summary>
        public const int ERR_NOTFOUND = 0x0001;
        public const int ERR_CHECKSUM = 0x0002;
        public const int ERR_MODELDIFF = 0x0004;
        public const int ERR_REQUIREADMIN = 0x0008;
        public const int ERR_NOTDETECTED = 0x0010;
        public const int ERR_SI = 0x0020;
        public const int ERR_EXTRACT = 0x0040;
        public const int ERR_UPDATE = 0x0080;
        public const int ERR_VERIFY = 0x0100;
        public const int ERR_ERASE = 0x0200;
        public const int ERR_WRITEPROTECT = 0x0400;

        // results of compareVersion and checkTBTConnection
        public const int WARN_VERSIONEQUAL = 0x1001;
        /// <summary>
        /// These are consecutive values, not single bits. 0x1001 and 0x1003 both contain the 0x0001
        /// bit of ERR_NOTFOUND, so only an equality test tells a warning from an error flag.
        /// </summary>
        public const int WARN_VERSIONOLD = 0x1002;
        public const int WARN_TBTCONNECTION = 0x1003;

        // exit codes, also the values -e forces
        public const int USER_SUCCESS = 0;
        /// <summary>
        /// The exit codes run from 1 to 9, then jump to 11 for USER_ERR_REBOOT; no constant here
        /// has the value 10.
        /// </summary>
        public const int USER_ERR_NOTFOUND = 1;
        public const int USER_ERR_MODELDIFF = 2;
        public const int USER_ERR_CORRUPT = 3;
        public const int USER_ERR_NOTDETECTED = 4;
        public const int USER_ERR_VERSIONOLD = 5;
        public const int USER_ERR_UPDATE = 6;
        public const int USER_ERR_WRITEPROTECT = 7;
        public const int USER_ERR_ERASE = 8;
        public const int USER_ERR_VERIFY = 9;
        public const int USER_ERR_REBOOT = 11;
        // message codes of the ISP report
        public const int USER_INFO_UPDATETIME = 100;
        public const int USER_WARN_VERSIONEQUAL = 101;

        /// <summary>
        /// Starts at -1, a value no USER_ code has, so a negative value means no exit code is
        /// forced.
        /// </summary>
        public static int force_error_code = -1;
        public static bool logDetail = false;
        /// <summary>
        /// These flags are static, so every instance of the form in the process shares them.
        /// </summary>
        private static bool restart_check = false;
        private static bool USBEventRegistered = false;

        /// <summary>
        /// Maps a model byte to a model name: 30 entries, 0x01 through 0x1E, with no entry for
        /// 0x00.
        /// </summary>
        private static readonly Dictionary<byte, string> MODEL_MAPPING = new Dictionary<byte, string>
        {
            { 0x01, "U3818DW" }, { 0x02, "U3219Q" }, { 0x03, "U3419W" }, { 0x04, "P2419HC" },
            { 0x05, "P2219HC" }, { 0x06, "U4919DW" }, { 0x07, "UP2720Q" }, { 0x08, "AW5520QF" },
            { 0x09, "AW2720HF" }, { 0x0A, "AW2720HFA" }, { 0x0B, "AW2521HF" }, { 0x0C, "AW2521HFL" },
            { 0x0D, "AW2521HFA" }, { 0x0E, "AW2521HFLA" }, { 0x0F, "U2520D" }, { 0x10, "U2520DR" },
            { 0x11, "UP3221Q" }, { 0x12, "U3421WE" }, { 0x13, "U3821DW" }, { 0x14, "P3421W" },
            { 0x15, "U2422H" }, { 0x16, "U2422HX" }, { 0x17, "U2422HE" }, { 0x18, "S2522HG" },
            { 0x19, "P2422HE" }, { 0x1A, "S2722DC" }, { 0x1B, "S2722QC" }, { 0x1C, "C2423H" },
            { 0x1D, "C2723H" }, { 0x1E, "P2223HC" }
        };

        /// <summary>
        /// Scaler chip part numbers, kept as exact strings.
        /// </summary>
        private static readonly string[] SCALER_LIST =
        {
            "RTD2535RM-VDL-CG", "RTD2775TZ-VDL-CG", "RTD2797KP-VDL-CG", "RTD2797P-VDL-CG", "RTD2775YT-VDL-CG",
            "RTD2717KDL-VDL-CG", "RTD2176-VDL-CG", "RTD2788AR-VDL-CG", "RTD2798KP-VDL-CG",
            "TSUMOP38GUS-L", "TSUMOP48GMS-3", "MST9U31N", "MST9U13V4-3", "MST9U14V5", "MT9800USTTMC",
            "MST9U03RN-3", "MST9U03D-3"
        };
        /// <summary>
        /// Part numbers of the other kinds of parts; CODEC_LIST, CAMERA_LIST and TBT_LIST each hold
        /// a single name.
        /// </summary>
        private static readonly string[] MCU_LIST = { "STM32F401VDT6", "MSP430FR5994", "RTD1295PB-VB0-CG", "M841LGCAE" };
        private static readonly string[] HUB_LIST = { "RTS5409S", "RTS5488", "RTS5409E" };
        private static readonly string[] CODEC_LIST = { "CX20889" };
        private static readonly string[] CAMERA_LIST = { "0BF502M3" };
        private static readonly string[] TBT_LIST = { "JHL7540" };

        /// <summary>
        /// PD byte of a scaler image to the PD chip the monitor reports; 0x00 is a monitor without PD.
        /// </summary>
        public static readonly Dictionary<byte, string> PD_MAPPING = new Dictionary<byte, string>
        {
            { 0x00, "" }, { 0x01, "TI TPS65987D" }, { 0x02, "TI TPS65982" }, { 0x03, "TI TPS65987DDJ" }
        };

        /// <summary>
        /// Hub byte of an image to the bridge it is flashed through.
        /// </summary>
        private static readonly Dictionary<byte, string> HUB_MAPPING = new Dictionary<byte, string>
        {
            { 0x01, "TI TUSB8044" }, { 0x02, "TI TUSB8044A" }, { 0x03, "MICROCHIP USB5734" },
            { 0x04, "MICROCHIP USB7206" }, { 0x05, "MICROCHIP USB5906C" }, { 0x06, "MICROCHIP USB5806C" },
            { 0x07, "RTS5409S" }, { 0x08, "RTS5483" }
        };

        /// <summary>
        /// The interface class GUID Windows defines for USB hubs (GUID_DEVINTERFACE_USB_HUB).
        /// </summary>
        private static readonly Guid GUID_DEVINTERFACE_USB_HUB = new Guid("F18A0E88-C30C-11D0-8815-00A0C906BED8");
        /// <summary>
        /// The RegisterDeviceNotification flag value saying the recipient handle is a window
        /// handle.
        /// </summary>
        private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;

        /// <summary>
        /// Sequential layout keeps the fields in declared order for marshalling, matching the Win32
        /// DEV_BROADCAST_DEVICEINTERFACE header; Win32 expects dbcc_size to hold the structure's
        /// size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DevBroadcastDeviceinterface
        {
            internal int dbcc_size;
            internal int dbcc_devicetype;
            internal int dbcc_reserved;
            internal Guid dbcc_classguid;
        }

        private delegate void TimeoutDelegate();
    }
}
