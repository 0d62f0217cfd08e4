using System;
using System.ComponentModel;
using System.Threading;

namespace Firmware_Updater
{
    /// <summary>
    /// Realtek scaler ISP port on I2C. Constructor: addr = {vendor ID, 7-bit ISP I2C address},
    /// mask = {device-ID mask (0xFE ignores the revision bit), device ID}, pageUnit = program page in
    /// 256-byte units, eraseUnit = erase sector in 4 KiB units.
    /// Commands are the sub-address byte; multi-byte numbers are big-endian.
    /// </summary>
    internal class RtkScaler : Scaler
    {
        public const byte CMD_ENTER = 0xA0;   // 0x55 0xAA
        public const byte CMD_ID = 0xA1;      // read 2: vendor, device
        public const byte CMD_ERASE = 0xA2;   // addr4, sector-aligned
        public const byte CMD_LOAD = 0xA3;    // offset2 + data into the page buffer
        public const byte CMD_PROGRAM = 0xA4; // addr4, page-aligned: program the page buffer
        public const byte CMD_CRC = 0xA5;     // addr4 len4, read 4: CRC-32 of that flash range
        public const byte CMD_EXIT = 0xA6;    // 0x01: leave ISP and reset
        public static readonly byte[] ENTER_KEY = { 0x55, 0xAA };

        private readonly byte vendor, slave, idMask, deviceId;
        private readonly int pageSize, sectorSize;

        public RtkScaler(ref HidDevice hiddev, byte[] addr, byte[] mask, byte pageUnit, byte eraseUnit)
        {
            dev = hiddev;
            vendor = addr[0];
            slave = addr[1];
            idMask = mask[0];
            deviceId = mask[1];
            pageSize = pageUnit * 256;
            sectorSize = eraseUnit * 4096;
        }

        private bool Cmd(byte cmd, byte[] data)
        {
            for (int i = 0; i < 3; i++)
            {
                if (dev.WriteI2C(slave, cmd, data, data.Length) == 0)
                    return true;
                Thread.Sleep(10);
            }
            Logger.LogLine("RtkScaler command 0x" + cmd.ToString("X2") + " fail");
            return false;
        }

        private static byte[] Be(params int[] values)
        {
            byte[] b = new byte[values.Length * 4];
            for (int i = 0; i < values.Length; i++)
                for (int j = 0; j < 4; j++)
                    b[i * 4 + j] = (byte)(values[i] >> (24 - 8 * j));
            return b;
        }

        protected override bool PlainEnter()
        {
            byte[] id = new byte[2];
            if (dev.NoStopReadI2C(slave, CMD_ID, null, 0, id, 2) != 0)
            {
                Logger.LogLine("RtkScaler no answer at 0x" + slave.ToString("X2"));
                return false;
            }
            if (id[0] != vendor || (id[1] & idMask) != (deviceId & idMask))
            {
                Logger.LogArray("RtkScaler wrong chip ID:", id);
                return false;
            }
            return Cmd(CMD_ENTER, ENTER_KEY);
        }

        protected override bool PlainExit()
        {
            return Cmd(CMD_EXIT, new byte[] { 0x01 });
        }

        protected override bool Erase(int addr, int length)
        {
            for (int s = addr - addr % sectorSize; s < addr + length; s += sectorSize)
                if (!Cmd(CMD_ERASE, Be(s)))
                {
                    Logger.LogLine("RtkScaler erase fail at 0x" + s.ToString("X6"));
                    return false;
                }
            return true;
        }

        /// <summary>
        /// Fills the page buffer in pieces the bridge can carry, then programs the page; pages
        /// left all 0xFF are skipped, the sector erase already made them so.
        /// </summary>
        protected override bool Program(ref BackgroundWorker worker, int addr, byte[] image, int progress_start, int progress_end)
        {
            int room = WriteRoom(2);
            int piece = pageSize;
            while (piece > room) piece >>= 1;
            int end = addr + image.Length;
            for (int page = addr - addr % pageSize; page < end; page += pageSize)
            {
                Report(ref worker, progress_start, progress_end, Math.Min(page + pageSize - addr, image.Length), image.Length);
                int from = Math.Max(addr, page), to = Math.Min(end, page + pageSize);
                if (AllFF(image, from - addr, to - from))
                    continue;
                for (int a = from; a < to; a += piece)
                {
                    int n = Math.Min(piece, to - a);
                    byte[] w = new byte[2 + n];
                    w[0] = (byte)((a - page) >> 8);
                    w[1] = (byte)(a - page);
                    Buffer.BlockCopy(image, a - addr, w, 2, n);
                    if (!Cmd(CMD_LOAD, w))
                        return false;
                }
                if (!Cmd(CMD_PROGRAM, Be(page)))
                {
                    Logger.LogLine("RtkScaler program fail at 0x" + page.ToString("X6"));
                    return false;
                }
            }
            return true;
        }

        protected override bool Verify(int addr, byte[] image)
        {
            byte[] crc = new byte[4];
            if (dev.NoStopReadI2C(slave, CMD_CRC, Be(addr, image.Length), 8, crc, 4) != 0)
                return false;
            uint flash = (uint)(crc[0] << 24 | crc[1] << 16 | crc[2] << 8 | crc[3]);
            uint expected = Crc32(image);
            Logger.LogLine("RtkScaler CRC flash 0x" + flash.ToString("X8") + " image 0x" + expected.ToString("X8"));
            return flash == expected;
        }

        /// <summary>
        /// The bridge also checks a CRC-8 (polynomial 0x07) of the staged block before it programs.
        /// </summary>
        protected override int BlockVerify(RtkHidDevice d, uint addr, byte[] image, int offset, byte[] key, byte[] signature)
        {
            byte crc = 0;
            for (int i = offset; i < offset + RTK_BLOCK; i++)
            {
                crc ^= image[i];
                for (int k = 0; k < 8; k++)
                    crc = (byte)((crc & 0x80) != 0 ? (crc << 1) ^ 0x07 : crc << 1);
            }
            return d.HID_RTK_i2cblockverify(slave, crc, 0, 0, addr, key, signature);
        }

        public static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return ~crc;
        }
    }
}
