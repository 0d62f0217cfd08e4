/*
 * Programs and checks the SPI NOR flash behind an MStar scaler's serial-debug I2C port, as a
 * Scaler driven through its Enter/Erase/Program/Verify overrides. PlainEnter opens the port with
 * the SERDB key, sizes the flash from its JEDEC ID and clears block protection. Every flash
 * command then goes through Spi, and each state-changing one goes through Write, which adds write
 * enable and polls busy status. PlainEnter must run first, because flashSize stays zero until then
 * and InFlash refuses any non-empty range.
 */
using System;
using System.ComponentModel;
using System.Threading;

namespace Firmware_Updater
{
    /// <summary>
    /// MStar scaler ISP over the serial-debug I2C port: the "SERDB" key opens it, then the port
    /// passes SPI transfers to the scaler's SPI NOR flash (standard JEDEC commands): SPI_START
    /// selects the flash and shifts bytes out, SPI_READ shifts bytes in, SPI_END deselects it and
    /// so runs the command. TsumG erases the whole flash before programming.
    /// </summary>
    internal class MStarTsumG : Scaler
    {
        public const byte ISP_ADDR = 0x49;
        /// <summary>
        /// The first byte is sent as the I2C command byte and the other four as its payload in
        /// PlainEnter; BlockVerify passes the whole array.
        /// </summary>
        public static readonly byte[] SERDB = { 0x53, 0x45, 0x52, 0x44, 0x42 };
        public const byte SPI_START = 0x10;
        public const byte SPI_READ = 0x11;
        public const byte SPI_END = 0x12;
        public const byte ISP_EXIT = 0x24;
        public const byte FL_WRSR = 0x01;
        public const byte FL_PP = 0x02;
        public const byte FL_READ = 0x03;
        public const byte FL_WRDI = 0x04;
        public const byte FL_RDSR = 0x05;
        public const byte FL_WREN = 0x06;
        public const byte FL_BE64K = 0xD8;
        public const byte FL_CE = 0xC7;
        public const byte FL_RDID = 0x9F;
        public const byte SR_WIP = 0x01;
        public const byte SR_BP = 0x1C;
        /// <summary>
        /// A page program must not cross a 256-byte page boundary, so Program cuts the image at
        /// multiples of PAGE.
        /// </summary>
        public const int PAGE = 256;

        /// <summary>
        /// Subclasses may replace this in their constructor, before any transfer uses it.
        /// </summary>
        protected byte slave = ISP_ADDR;
        protected int flashSize;

        public MStarTsumG(ref HidDevice hiddev)
        {
            dev = hiddev;
        }

        /// <summary>
        /// One SPI command: tx shifted out in pieces the bridge can carry, then rx read back.
        /// </summary>
        protected bool Spi(byte[] tx, byte[] rx)
        {
            // The bridge limits each transfer, so the command goes out in pieces while the flash
            // stays selected until SPI_END. With room 60, a 260-byte page-program command goes out
            // as 60, 60, 60, 60 and 20 bytes.
            int room = WriteRoom(0), rroom = ReadRoom();
            for (int i = 0; i < tx.Length; i += room)
            {
                int n = Math.Min(room, tx.Length - i);
                byte[] w = new byte[n];
                Buffer.BlockCopy(tx, i, w, 0, n);
                if (dev.WriteI2C(slave, SPI_START, w, n) != 0)
                    return false;
            }
            // A null rx means the command has no read phase.
            for (int i = 0; rx != null && i < rx.Length; i += rroom)
            {
                byte[] r = new byte[Math.Min(rroom, rx.Length - i)];
                if (dev.NoStopReadI2C(slave, SPI_READ, null, 0, r, r.Length) != 0)
                    return false;
                Buffer.BlockCopy(r, 0, rx, i, r.Length);
            }
            return dev.WriteI2C(slave, SPI_END, new byte[0], 0) == 0;
        }

        private static byte[] Addr(byte cmd, int addr)
        {
            // The address is sent as 24 bits, high byte first: 0x012345 becomes 0x01, 0x23, 0x45.
            return new byte[] { cmd, (byte)(addr >> 16), (byte)(addr >> 8), (byte)addr };
        }

        private byte Status()
        {
            byte[] sr = new byte[1];
            // On a failed transfer this returns 0xFF, and Write treats 0xFF as a failed read.
            return Spi(new byte[] { FL_RDSR }, sr) ? sr[0] : (byte)0xFF;
        }

        /// <summary>
        /// Write enable, the command, then wait while the flash reports write-in-progress.
        /// </summary>
        protected bool Write(byte[] cmd)
        {
            if (!Spi(new byte[] { FL_WREN }, null) || !Spi(cmd, null))
                return false;
            // The limit is 6000 polls at 10 ms, about 60 s, which leaves room for a whole-chip
            // erase.
            for (int i = 0; i < 6000; i++)
            {
                byte sr = Status();
                if (sr == 0xFF) return false;
                if ((sr & SR_WIP) == 0) return true;
                Thread.Sleep(10);
            }
            Logger.LogLine("MStar flash busy timeout");
            return false;
        }

        /// <summary>
        /// Opens the port, reads the flash size from the JEDEC ID and clears the block protection;
        /// protection that stays set is a write-protected flash.
        /// </summary>
        protected override bool PlainEnter()
        {
            bool open = false;
            // The port gets up to three tries to accept the key.
            for (int i = 0; i < 3 && !open; i++)
                open = dev.WriteI2C(slave, SERDB[0], new byte[] { SERDB[1], SERDB[2], SERDB[3], SERDB[4] }, 4) == 0;
            byte[] id = new byte[3];
            // The third ID byte is the capacity as a power of two, and only 16 to 24 (64 KiB to 16
            // MiB) is accepted. For example, 0x17 gives 1 << 23, which is 8 MiB.
            if (!open || !Spi(new byte[] { FL_RDID }, id) || id[2] < 16 || id[2] > 24)
            {
                Logger.LogLine("MStar scaler no answer at 0x" + slave.ToString("X2"));
                return false;
            }
            flashSize = 1 << id[2];
            Logger.LogArray("MStar flash ID:", id);
            // Writing status 0 clears the BP bits. A read-back that still shows any of them sets
            // ERR_WRITEPROTECT in the shared result.
            if (!Write(new byte[] { FL_WRSR, 0x00 }) || (Status() & SR_BP) != 0)
            {
                Logger.LogLine("MStar flash write protected");
                FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_WRITEPROTECT;
                return false;
            }
            return true;
        }

        protected override bool PlainExit()
        {
            // Only the ISP_EXIT write decides the result; the write-disable outcome is ignored.
            Spi(new byte[] { FL_WRDI }, null);
            return dev.WriteI2C(slave, ISP_EXIT, new byte[0], 0) == 0;
        }

        protected bool InFlash(int addr, int length)
        {
            // The long cast keeps addr + length from overflowing int.
            if (addr >= 0 && (long)addr + length <= flashSize)
                return true;
            Logger.LogLine("MStar image 0x" + addr.ToString("X") + "+" + length + " outside the " + flashSize + "-byte flash");
            return false;
        }

        protected override bool Erase(int addr, int length)
        {
            // The range is only checked, and the whole chip is erased.
            return InFlash(addr, length) && Write(new byte[] { FL_CE });
        }

        protected override bool Program(ref BackgroundWorker worker, int addr, byte[] image, int progress_start, int progress_end)
        {
            int end = addr + image.Length;
            for (int a = addr; a < end; )
            {
                // n runs to the end of the current page or the image. For an image of 40 bytes at
                // 0x1F0, the first command carries 16 bytes and the second 24.
                int n = Math.Min(PAGE - a % PAGE, end - a);
                // Progress is reported before each page, as the number of image bytes covered so
                // far.
                Report(ref worker, progress_start, progress_end, a + n - addr, image.Length);
                // No program command is sent for pages that AllFF accepts.
                if (!AllFF(image, a - addr, n))
                {
                    byte[] cmd = new byte[4 + n];
                    Buffer.BlockCopy(Addr(FL_PP, a), 0, cmd, 0, 4);
                    Buffer.BlockCopy(image, a - addr, cmd, 4, n);
                    if (!Write(cmd))
                    {
                        Logger.LogLine("MStar program fail at 0x" + a.ToString("X6"));
                        return false;
                    }
                }
                a += n;
            }
            return true;
        }

        protected override bool Verify(int addr, byte[] image)
        {
            // For a 10000-byte image, the chunks are 4096, 4096 and 1808 bytes. The last one gets
            // its own buffer so that Spi reads exactly n bytes.
            const int CHUNK = 4096;
            byte[] flash = new byte[CHUNK];
            for (int off = 0; off < image.Length; off += CHUNK)
            {
                int n = Math.Min(CHUNK, image.Length - off);
                if (n < CHUNK) flash = new byte[n];
                if (!Spi(Addr(FL_READ, addr + off), flash))
                    return false;
                for (int i = 0; i < n; i++)
                    if (flash[i] != image[off + i])
                    {
                        Logger.LogLine("MStar verify fail at 0x" + (addr + off + i).ToString("X6") + " expected 0x" + image[off + i].ToString("X2") + " found 0x" + flash[i].ToString("X2"));
                        return false;
                    }
            }
            return true;
        }

        /// <summary>
        /// The bridge reaches the MStar ISP port itself with the SERDB key as its command pool.
        /// </summary>
        protected override int BlockVerify(RtkHidDevice d, uint addr, byte[] image, int offset, byte[] key, byte[] signature)
        {
            // The bridge's return code is passed back unchanged.
            return d.HID_MST_i2cblockverify(slave, addr, SERDB, (byte)SERDB.Length, key, signature);
        }
    }
}
