namespace Firmware_Updater
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// Hub flashed over its own HID interface through RtHIDlib: the image goes to the spare bank,
    /// the hub checks it and a reset boots it. CxAudio reaches its codec the same way.
    /// </summary>
    internal class RtkHubHid : Hub
    {
        private const int PACKET_LENGTH = 256;
        private const int OPEN_RETRY = 3;
        private const int WRITE_RETRY = 3;
        private ushort vid;
        private ushort pid;

        public RtkHubHid(ushort vid, ushort pid, string serviceTag)
        {
            this.vid = vid;
            this.pid = pid;
        }

        /// <summary>
        /// The version is the hex of the two version bytes, e.g. 0x01, 0x23 gives "0123".
        /// </summary>
        public override bool Version(ref MonitorInfo Monitor, int index)
        {
            byte[] ver = new byte[16];
            byte[] sub = new byte[16];
            if (!ReadVersion(ver, sub))
                return false;
            Logger.LogLine("RtkHubHid sub version:" + sub[0].ToString("X2") + sub[1].ToString("X2"));
            Monitor.hubs[index].version = ver[0].ToString("X2") + ver[1].ToString("X2");
            return true;
        }

        internal bool ReadVersion(byte[] ver, byte[] sub)
        {
            if (!Open())
                return false;
            int result = RtkIspApi.HID_gethubversion(ver, sub);
            RtkIspApi.Close_HID();
            if (result != 0)
                Logger.LogLine("RtkHid getVersion fail:" + result);
            return result == 0;
        }

        /// <summary>
        /// The version as text up to the first zero, as the codec and the RTD1295 report it; null
        /// when it can't be read.
        /// </summary>
        internal string TextVersion()
        {
            byte[] ver = new byte[16];
            return ReadVersion(ver, new byte[16]) ? Encoding.ASCII.GetString(ver).Split('\0')[0] : null;
        }

        /// <summary>
        /// Reads bin's image from the package and flashes it at its flash start address.
        /// </summary>
        internal bool Flash(ref BinaryReader binreader, BinFileInfo bin, ref BackgroundWorker worker, int progress_start, int progress_end)
        {
            byte[] data = binreader.ReadBytes(bin.Imagelength);
            if (data.Length != bin.Imagelength)
            {
                FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_UPDATE;
                return false;
            }
            return Flash((uint)bin.flashStartAddr, data, ref worker, progress_start, progress_end);
        }

        public override bool Update(ref BackgroundWorker worker, ref BinaryReader binreader, int binLength, int progress_start, int progress_end)
        {
            Logger.LogLine("RtkHubHid Update:" + DateTime.Now.ToString("HH:mm:ss tt"));
            if (!getImage(ref binreader, binLength) || image.Length != binLength)
            {
                FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_UPDATE;
                return false;
            }
            bool ret = Flash(0, image, ref worker, progress_start, progress_end);
            Logger.LogLine("RtkHubHid Update End:" + DateTime.Now.ToString("HH:mm:ss tt"));
            return ret;
        }

        /// <summary>
        /// Opens the first HID device with this VID/PID, retrying while it enumerates.
        /// </summary>
        internal bool Open()
        {
            for (int i = 0; i < OPEN_RETRY; i++)
            {
                if (i > 0)
                    Thread.Sleep(1000);
                if (RtkIspApi.Open_HID(vid, pid) == 0)
                    return true;
            }
            Logger.LogLine("RtkHid open fail VID:0x" + vid.ToString("X4") + " PID:0x" + pid.ToString("X4"));
            return false;
        }

        /// <summary>
        /// Erase the spare area, write the image from addr in packets, let the device verify it
        /// (byte 0 of the answer is 0 and bytes 1-4 hold the 32-bit sum of what it holds, which must
        /// equal the image's), then reset the device to the new firmware. Progress goes 10, 20,
        /// up to 80 across the packets, 90, end.
        /// </summary>
        internal bool Flash(uint addr, byte[] data, ref BackgroundWorker worker, int progress_start, int progress_end)
        {
            if (!Open())
            {
                FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_UPDATE;
                return false;
            }
            try
            {
                int span = progress_end - progress_start;
                worker.ReportProgress(progress_start + span / 10, FirmWareUpdateForm.stringRM.GetString("UPDATING"));
                int result = RtkIspApi.HID_erasesparebank();
                if (result != 0)
                {
                    Logger.LogLine("RtkHid erase fail:" + result);
                    FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_ERASE;
                    return false;
                }
                worker.ReportProgress(progress_start + span * 2 / 10, FirmWareUpdateForm.stringRM.GetString("UPDATING"));
                uint sum = 0;
                for (int index = 0; index < data.Length; index += PACKET_LENGTH)
                {
                    byte[] packet = new byte[Math.Min(PACKET_LENGTH, data.Length - index)];
                    Array.Copy(data, index, packet, 0, packet.Length);
                    foreach (byte b in packet)
                        sum += b;
                    for (int i = 0; (result = RtkIspApi.HID_writeflash(addr + (uint)index, packet, (ushort)packet.Length)) != 0; i++)
                    {
                        Logger.LogLine("RtkHid write fail:" + result + " addr:0x" + (addr + index).ToString("X"));
                        if (i == WRITE_RETRY - 1)
                        {
                            FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_UPDATE;
                            return false;
                        }
                    }
                    worker.ReportProgress(progress_start + span * 2 / 10 + span * 6 / 10 * (index + packet.Length) / data.Length, FirmWareUpdateForm.stringRM.GetString("UPDATING"));
                }
                worker.ReportProgress(progress_start + span * 9 / 10, FirmWareUpdateForm.stringRM.GetString("UPDATING"));
                byte[] auth = new byte[8];
                result = RtkIspApi.HID_verifyupdatefw(auth);
                if (result != 0 || auth[0] != 0 || BitConverter.ToUInt32(auth, 1) != sum)
                {
                    Logger.LogLine("RtkHid verify fail:" + result + " sum:" + sum.ToString("X8"));
                    Logger.LogArray("auth:", auth);
                    FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_VERIFY;
                    return false;
                }
                result = RtkIspApi.HID_reset2flash();
                if (result != 0)
                {
                    Logger.LogLine("RtkHid reset fail:" + result);
                    FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_UPDATE;
                    return false;
                }
                worker.ReportProgress(progress_end, FirmWareUpdateForm.stringRM.GetString("UPDATING"));
                return true;
            }
            finally
            {
                RtkIspApi.Close_HID();
            }
        }
    }
}
