namespace Firmware_Updater
{
    using System;
    using System.ComponentModel;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// TI PD controller over its I2C host interface at slaveAddr (7-bit). A register write is the
    /// register, a byte count and the data; a read of a register returns its byte count first.
    /// Flash commands are 4CC commands in CMD1 with their input in DATA1; CMD1 reads 0 once done
    /// ("!CMD" when unknown), and DATA1 then starts with the result (0 = success).
    /// reset: send GAID after flashing. It is false for the models whose scaler is in ISP mode
    /// while the PD is flashed: the monitor's restart at ISP exit boots the new PD firmware.
    /// </summary>
    internal class TiPd : PD
    {
        private const byte REG_MODE = 0x03;
        private const byte REG_CMD1 = 0x08;
        private const byte REG_DATA1 = 0x09;
        private const byte REG_VERSION = 0x0F;
        private const int SECTOR = 0x1000;
        private const int BLOCK = 64;
        private const int FLASH_SIZE = 0x100000;
        // Default image slot of region 0 and 1 when a region pointer is blank or unusable.
        private static readonly uint[] REGION_SLOT = { 0x2000, 0x80000 };
        private const int SLOT_SIZE = 0x7E000;
        private const int CMD_POLLS = 500;

        private byte slaveAddr;
        private bool reset;

        public TiPd(ref HidDevice hiddev, bool devOpened, bool reset, byte slaveAddr)
        {
            this.dev = hiddev;
            this.devOpened = devOpened;
            this.reset = reset;
            this.slaveAddr = slaveAddr;
        }

        public bool Version(ref MonitorInfo Monitor)
        {
            if (!Open())
                return false;
            byte[] mode = new byte[5], ver = new byte[5];
            bool ok = false;
            for (int retry = 0; retry < 5 && !ok; retry++)
            {
                if (retry > 0)
                {
                    Logger.LogLine("Retry get TiPd version");
                    Thread.Sleep(500);
                }
                ok = ReadReg(REG_MODE, mode) && ReadReg(REG_VERSION, ver);
            }
            Close();
            if (!ok)
                return false;
            Logger.LogLine("TiPd mode:" + Encoding.ASCII.GetString(mode, 1, 4));
            Monitor.pd_version = ver[4].ToString("X2") + ver[3].ToString("X2") + ver[2].ToString("X2") + ver[1].ToString("X2");
            return true;
        }

        /// <summary>
        /// Writes the image to region 1, then region 0, so one region holds a whole image at any
        /// time: each region pointer is erased, the image written and verified (FLvy with its
        /// CRC-32), then the pointer written again.
        /// </summary>
        protected override bool Flash(ref BackgroundWorker worker, int progress_start, int progress_end)
        {
            byte[] mode = new byte[5];
            if (!ReadReg(REG_MODE, mode) || Encoding.ASCII.GetString(mode, 1, 4) != "APP ")
            {
                Logger.LogLine("TiPd not in APP mode");
                FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_UPDATE;
                return false;
            }
            if (image.Length > SLOT_SIZE)
            {
                Logger.LogLine("TiPd image too large:" + image.Length);
                FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_UPDATE;
                return false;
            }
            int span = (progress_end - progress_start) * 4 / 10;
            for (int region = 1; region >= 0; region--)
            {
                int s = progress_start + (progress_end - progress_start) / 10 + (1 - region) * span;
                if (!FlashRegion((byte)region, ref worker, s, s + span))
                    return false;
            }
            if (reset)
            {
                Logger.LogLine("TiPd reset");
                if (!Cmd("GAID", null, null, FirmWareUpdateForm.ERR_UPDATE))
                    return false;
                Thread.Sleep(1000);
            }
            return true;
        }

        private bool FlashRegion(byte region, ref BackgroundWorker worker, int progress_start, int progress_end)
        {
            byte[] ptr = new byte[4];
            if (!Cmd("FLrr", new byte[] { region }, ptr, FirmWareUpdateForm.ERR_UPDATE))
                return false;
            uint addr = BitConverter.ToUInt32(ptr, 0);
            if (addr % SECTOR != 0 || addr < 2 * SECTOR || addr > FLASH_SIZE - image.Length)
                addr = REGION_SLOT[region];
            Logger.LogLine("TiPd region " + region + " at 0x" + addr.ToString("X"));
            byte[] a = BitConverter.GetBytes(addr);
            byte[] erase = { a[0], a[1], a[2], a[3], (byte)((image.Length + SECTOR - 1) / SECTOR) };
            if (!Cmd("FLem", new byte[] { region }, null, FirmWareUpdateForm.ERR_ERASE) ||
                !Cmd("FLer", erase, null, FirmWareUpdateForm.ERR_ERASE) ||
                !Cmd("FLad", a, null, FirmWareUpdateForm.ERR_UPDATE))
                return false;
            int blocks = (image.Length + BLOCK - 1) / BLOCK, last = -1;
            for (int i = 0; i < blocks; i++)
            {
                byte[] block = new byte[BLOCK];
                for (int j = 0; j < BLOCK; j++)
                    block[j] = i * BLOCK + j < image.Length ? image[i * BLOCK + j] : (byte)0xFF;
                if (!Cmd("FLwd", block, null, FirmWareUpdateForm.ERR_UPDATE))
                {
                    Logger.LogLine("TiPd write fail at 0x" + (addr + i * BLOCK).ToString("X"));
                    return false;
                }
                int progress = progress_start + (progress_end - progress_start) * (i + 1) / blocks;
                if (progress != last)
                    worker.ReportProgress(last = progress, FirmWareUpdateForm.stringRM.GetString("UPDATING"));
            }
            byte[] verify = new byte[12];
            a.CopyTo(verify, 0);
            BitConverter.GetBytes(image.Length).CopyTo(verify, 4);
            BitConverter.GetBytes(RtkScaler.Crc32(image)).CopyTo(verify, 8);
            byte[] pointer = new byte[BLOCK];
            for (int j = 0; j < BLOCK; j++)
                pointer[j] = j < 4 ? a[j] : (byte)0xFF;
            return Cmd("FLvy", verify, null, FirmWareUpdateForm.ERR_VERIFY) &&
                Cmd("FLad", BitConverter.GetBytes(region * SECTOR), null, FirmWareUpdateForm.ERR_UPDATE) &&
                Cmd("FLwd", pointer, null, FirmWareUpdateForm.ERR_UPDATE);
        }

        /// <summary>
        /// Runs a 4CC command with input (DATA1) and fills output from the result; a failure sets
        /// error in runWorkerResult.
        /// </summary>
        private bool Cmd(string cmd, byte[] input, byte[] output, int error)
        {
            byte[] status = new byte[5];
            if ((input == null || WriteReg(REG_DATA1, input)) && WriteReg(REG_CMD1, Encoding.ASCII.GetBytes(cmd)))
            {
                if (cmd == "GAID")
                    return true;
                for (int i = 0; i < CMD_POLLS && ReadReg(REG_CMD1, status); i++)
                {
                    string s = Encoding.ASCII.GetString(status, 1, 4);
                    if (s == "!CMD")
                        break;
                    if (s != "\0\0\0\0")
                    {
                        Thread.Sleep(10);
                        continue;
                    }
                    byte[] data = new byte[2 + (output == null ? 0 : output.Length)];
                    if (!ReadReg(REG_DATA1, data))
                        break;
                    if ((data[1] & 0x0F) == 0)
                    {
                        if (output != null)
                            Array.Copy(data, 2, output, 0, output.Length);
                        return true;
                    }
                    Logger.LogLine("TiPd " + cmd + " result:" + data[1]);
                    FirmWareUpdateForm.runWorkerResult |= error;
                    return false;
                }
            }
            Logger.LogLine("TiPd " + cmd + " fail");
            FirmWareUpdateForm.runWorkerResult |= error;
            return false;
        }

        private bool WriteReg(byte reg, byte[] data)
        {
            byte[] buf = new byte[data.Length + 1];
            buf[0] = (byte)data.Length;
            data.CopyTo(buf, 1);
            for (int i = 0; i < 3; i++)
            {
                if (dev.WriteI2C(slaveAddr, reg, buf, buf.Length) == 0)
                    return true;
                Thread.Sleep(10);
            }
            return false;
        }

        /// <summary>
        /// buf receives the byte count, then the register's first buf.Length - 1 bytes.
        /// </summary>
        private bool ReadReg(byte reg, byte[] buf)
        {
            for (int i = 0; i < 3; i++)
            {
                if (dev.NoStopReadI2C(slaveAddr, reg, null, 0, buf, buf.Length) == 0)
                    return true;
                Thread.Sleep(10);
            }
            return false;
        }
    }
}
