namespace Firmware_Updater
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Threading;

    /// <summary>
    /// The Thunderbolt controller over I2C through the scaler bridge. The first byte of a write is
    /// the command: 0x00 status (read 1 byte: 0 ready, 1 busy, 0x80|code refused), 0x01 version
    /// (read 2 bytes LE), 0x10 erase [length LE32], 0x11 write [offset LE32, n, n bytes, checksum
    /// making the 8-bit sum of the frame 0], 0x12 read [offset LE32, n] then n bytes, 0x13
    /// authenticate [length LE32, CRC-32 LE32]: the controller checks the written NVM and takes
    /// it. Erase, write and authenticate need the NVM update mode of EnterISPMode.
    /// </summary>
    internal class TbtI2C
    {
        private const byte I2C_SLAVE = 0x40;
        private const byte I2C_VERSION_SLAVE = 0x37;
        private const byte CMD_STATUS = 0x00;
        private const byte CMD_VERSION = 0x01;
        private const byte CMD_ERASE = 0x10;
        private const byte CMD_WRITE = 0x11;
        private const byte CMD_READ = 0x12;
        private const byte CMD_AUTH = 0x13;
        private const int BLOCK = 64;
        private const int STATUS_POLLS = 300;

        private HidDevice dev;

        public TbtI2C(ref HidDevice hiddev)
        {
            dev = hiddev;
        }

        public bool Version(ref MonitorInfo Monitor)
        {
            byte[] ver = new byte[2];
            for (int retry = 0; retry < 3; retry++)
            {
                if (retry > 0)
                {
                    Logger.LogLine("Retry get Tbt version");
                    Thread.Sleep(500);
                }
                if (dev.NoStopReadI2C(I2C_SLAVE, CMD_VERSION, null, 0, ver, ver.Length) == 0)
                {
                    Monitor.tbt_version = ver[1].ToString("X2") + ver[0].ToString("X2");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// DDC/CI part set category 0x01 (TBT) item 0x02 (ISP mode) to 1, then reads the item
        /// back until bit 0 is set, like StMcu.EnterISPMode.
        /// </summary>
        public bool EnterISPMode()
        {
            byte[] cmd = { 0x86, 0x03, 0xFE, 0x01, 0x00, 0x02, 0x01, 0x46 };
            byte[] cmd_status = { 0x85, 0x01, 0xFE, 0x01, 0x00, 0x02, 0x46 };
            byte[] arr = new byte[9];
            for (int i = 0; i < 5; i++)
            {
                if (dev.WriteI2C(I2C_VERSION_SLAVE, 0x51, cmd, cmd.Length) != 0)
                {
                    Logger.LogLine("Tbt enterISP write Fail");
                    return false;
                }
                Thread.Sleep(500);
                if (dev.WriteI2C(I2C_VERSION_SLAVE, 0x51, cmd_status, cmd_status.Length) != 0 ||
                    dev.ReadI2C(I2C_VERSION_SLAVE, 0, arr, arr.Length) != 0)
                {
                    Logger.LogLine("Tbt enterISP status Fail");
                    return false;
                }
                if ((arr[7] & 1) != 0)
                    return true;
            }
            Logger.LogLine("Tbt enterISP Fail");
            return false;
        }

        public bool Update(string model, ref BackgroundWorker worker, ref BinaryReader binreader, int binLength, int progress_start, int progress_end)
        {
            Logger.LogLine("TbtI2C Update " + model + ":" + DateTime.Now.ToString("HH:mm:ss tt"));
            byte[] image = binreader.ReadBytes(binLength);
            if (image.Length != binLength || binLength == 0)
            {
                FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_UPDATE;
                return false;
            }
            if (!Command(CMD_ERASE, BitConverter.GetBytes(binLength)))
            {
                Logger.LogLine("Tbt erase fail");
                FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_ERASE;
                return false;
            }
            int s = progress_start + (progress_end - progress_start) / 10;
            int e = progress_start + (progress_end - progress_start) * 9 / 10;
            int last = -1;
            for (int offset = 0; offset < binLength; offset += BLOCK)
            {
                int n = Math.Min(BLOCK, binLength - offset);
                if (!WriteVerify(image, offset, n))
                    return false;
                int progress = s + (int)((long)(e - s) * (offset + n) / binLength);
                if (progress != last)
                    worker.ReportProgress(last = progress, FirmWareUpdateForm.stringRM.GetString("UPDATING"));
            }
            byte[] auth = new byte[8];
            BitConverter.GetBytes(binLength).CopyTo(auth, 0);
            BitConverter.GetBytes(RtkScaler.Crc32(image)).CopyTo(auth, 4);
            if (!Command(CMD_AUTH, auth))
            {
                Logger.LogLine("Tbt authenticate fail");
                FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_VERIFY;
                return false;
            }
            worker.ReportProgress(progress_end, FirmWareUpdateForm.stringRM.GetString("UPDATING"));
            Logger.LogLine("TbtI2C Update End:" + DateTime.Now.ToString("HH:mm:ss tt"));
            return true;
        }

        /// <summary>
        /// Writes one block and reads it back, up to 3 tries.
        /// </summary>
        private bool WriteVerify(byte[] image, int offset, int n)
        {
            byte[] frame = new byte[n + 6];
            BitConverter.GetBytes(offset).CopyTo(frame, 0);
            frame[4] = (byte)n;
            Array.Copy(image, offset, frame, 5, n);
            byte sum = 0;
            for (int i = 0; i < n + 5; i++)
                sum += frame[i];
            frame[n + 5] = (byte)-sum;
            byte[] request = { frame[0], frame[1], frame[2], frame[3], (byte)n };
            byte[] back = new byte[n];
            for (int turn = 0; turn < 3; turn++)
            {
                if (!Command(CMD_WRITE, frame))
                {
                    Logger.LogLine("Tbt write fail at 0x" + offset.ToString("X"));
                    FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_UPDATE;
                    return false;
                }
                if (dev.NoStopReadI2C(I2C_SLAVE, CMD_READ, request, request.Length, back, n) != 0)
                    continue;
                int i = 0;
                while (i < n && back[i] == image[offset + i])
                    i++;
                if (i == n)
                    return true;
                Logger.LogLine("Tbt verify fail at 0x" + (offset + i).ToString("X"));
            }
            FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_VERIFY;
            return false;
        }

        /// <summary>
        /// Sends a command and waits while the status is busy; true when it reads ready.
        /// </summary>
        private bool Command(byte cmd, byte[] data)
        {
            if (dev.WriteI2C(I2C_SLAVE, cmd, data, data.Length) != 0)
                return false;
            byte[] status = new byte[1];
            for (int i = 0; i < STATUS_POLLS; i++)
            {
                if (dev.NoStopReadI2C(I2C_SLAVE, CMD_STATUS, null, 0, status, 1) != 0)
                    return false;
                if (status[0] != 1)
                    break;
                Thread.Sleep(10);
            }
            if (status[0] != 0)
                Logger.LogLine("Tbt command 0x" + cmd.ToString("X2") + " status 0x" + status[0].ToString("X2"));
            return status[0] == 0;
        }
    }
}
