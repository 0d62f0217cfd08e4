namespace Firmware_Updater
{
    using System;
    using System.ComponentModel;
    using System.IO;

    /// <summary>
    /// CX20889 USB audio codec. Its firmware EEPROM is written through the codec's HID interface
    /// with the Realtek HID ISP calls RtkHubHid uses. Without a VID/PID from the monitor the codec
    /// answers on its factory IDs.
    /// </summary>
    internal class CxAudio : AudioCodec
    {
        private const ushort FACTORY_VID = 0x0572;
        private const ushort FACTORY_PID = 0x1410;
        private RtkHubHid hid;

        public CxAudio(string serviceTag)
        {
            hid = new RtkHubHid(FACTORY_VID, FACTORY_PID, serviceTag);
        }

        public CxAudio(ushort vid, ushort pid)
        {
            hid = new RtkHubHid(vid, pid, null);
        }

        /// <summary>
        /// The version bytes are ASCII, up to the first zero.
        /// </summary>
        public bool Version(ref MonitorInfo Monitor, int index)
        {
            string version = hid.TextVersion();
            if (version == null)
                return false;
            Monitor.codecs[index].version = version;
            return true;
        }

        public override bool Update(ref BackgroundWorker worker, ref BinaryReader binreader, BinFileInfo bin, int progress_start, int progress_end)
        {
            Logger.LogLine("CxAudio Update:" + DateTime.Now.ToString("HH:mm:ss tt"));
            bool ret = hid.Flash(ref binreader, bin, ref worker, progress_start, progress_end);
            Logger.LogLine("CxAudio Update End:" + DateTime.Now.ToString("HH:mm:ss tt"));
            return ret;
        }
    }
}
