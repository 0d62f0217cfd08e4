using System;
using System.ComponentModel;
using System.IO;

namespace Firmware_Updater
{
    /// <summary>
    /// RTD1295 media processor. It is on USB with a Realtek HID interface of its own and is
    /// flashed with the HID ISP calls RtkHubHid makes; its version is text.
    /// </summary>
    class RtdMcu : Mcu
    {
        public const ushort RTD_VID = 0x0BDA;
        public const ushort RTD_PID = 0x1295;
        private readonly RtkHubHid hid;

        public RtdMcu(string serviceTag)
        {
            hid = new RtkHubHid(RTD_VID, RTD_PID, serviceTag);
        }

        public override bool Version(ref MonitorInfo Monitor, int index)
        {
            string version = hid.TextVersion();
            if (version == null)
                return false;
            Monitor.mcus[index].version = version;
            return true;
        }

        public override bool Update(ref BackgroundWorker worker, ref BinaryReader binreader, BinFileInfo bin, int progress_start, int progress_end)
        {
            Logger.LogLine("RtdMcu Update:" + DateTime.Now.ToString("HH:mm:ss tt"));
            return hid.Flash(ref binreader, bin, ref worker, progress_start, progress_end);
        }
    }
}
