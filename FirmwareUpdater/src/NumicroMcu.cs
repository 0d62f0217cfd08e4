using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Firmware_Updater
{
    /// <summary>
    /// M841LGCAE through the NuMicro ISP loader on I2C (NUMICRO_MAIN or NUMICRO_SEC). A command
    /// packet is 64 bytes: command (LE32), packet number (LE32), 56 data bytes. The answer is 64
    /// bytes: the 16-bit sum of the command packet, 2 spare bytes, packet number + 1, 56 data
    /// bytes. A refused command gets no answer.
    /// </summary>
    class NumicroMcu : Mcu
    {
        public const uint CMD_UPDATE_DATA = 0x00;
        public const uint CMD_UPDATE_APROM = 0xA0;
        public const uint CMD_GET_FWVER = 0xA6;
        public const uint CMD_RUN_APROM = 0xAB;
        public const uint CMD_CONNECT = 0xAE;
        public const uint CMD_GET_DEVICEID = 0xB1;
        public const uint CMD_WRITE_CHECKSUM = 0xC9;
        public const int PACKET_SIZE = 64;
        public const int FIRST_DATA = 48;
        public const int NEXT_DATA = 56;

        private readonly byte addr;
        private uint packno;
        private readonly byte[] answer = new byte[PACKET_SIZE];

        public NumicroMcu(ref HidDevice hiddev, byte addr)
        {
            this.dev = hiddev;
            this.addr = addr;
        }

        public override bool Version(ref MonitorInfo Monitor, int index)
        {
            if (!Connect() || !Command(CMD_GET_FWVER, null, true))
                return false;
            Monitor.mcus[index].version = Encoding.ASCII.GetString(answer, 8, NEXT_DATA).TrimEnd('\0');
            return true;
        }

        public override bool Update(ref BackgroundWorker worker, ref BinaryReader binreader, BinFileInfo bin, int progress_start, int progress_end)
        {
            Logger.LogLine("NumicroMcu Update 0x" + addr.ToString("X2") + ":" + DateTime.Now.ToString("HH:mm:ss tt"));
            byte[] image = binreader.ReadBytes(bin.Imagelength);
            if (image.Length != bin.Imagelength || !Connect() || !Command(CMD_GET_DEVICEID, null, true))
            {
                FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_UPDATE;
                return false;
            }
            Logger.LogLine("NuMicro device ID 0x" + BitConverter.ToUInt32(answer, 8).ToString("X8"));

            // The first packet gives start and length, and the loader erases the pages they cover.
            byte[] data = BitConverter.GetBytes(bin.flashStartAddr).Concat(BitConverter.GetBytes(image.Length)).Concat(image.Take(FIRST_DATA)).ToArray();
            if (!Command(CMD_UPDATE_APROM, data, true))
            {
                Logger.LogLine("NuMicro APROM update refused");
                FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_ERASE;
                return false;
            }
            int last = -1;
            for (int sent = FIRST_DATA; sent < image.Length; sent += NEXT_DATA)
            {
                if (!Command(CMD_UPDATE_DATA, image.Skip(sent).Take(NEXT_DATA).ToArray(), true))
                {
                    Logger.LogLine("NuMicro write fail at 0x" + (bin.flashStartAddr + sent).ToString("X"));
                    FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_UPDATE;
                    return false;
                }
                int progress = Progress(progress_start, progress_end, sent, image.Length);
                if (progress != last)
                    worker.ReportProgress(last = progress, FirmWareUpdateForm.stringRM.GetString("UPDATING"));
            }

            // The loader checks the byte sum of what it wrote before it keeps length and sum.
            int sum = image.Sum(b => (int)b) & 0xFFFF;
            if (!Command(CMD_WRITE_CHECKSUM, BitConverter.GetBytes(image.Length).Concat(BitConverter.GetBytes(sum)).ToArray(), true))
            {
                Logger.LogLine("NuMicro checksum refused");
                FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_VERIFY;
                return false;
            }
            Command(CMD_RUN_APROM, null, false);
            worker.ReportProgress(progress_end, FirmWareUpdateForm.stringRM.GetString("UPDATING"));
            Logger.LogLine("NumicroMcu Update End:" + DateTime.Now.ToString("HH:mm:ss tt"));
            return true;
        }

        private bool Connect()
        {
            for (int retry = 0; retry < 5; retry++)
            {
                packno = 1;
                if (Command(CMD_CONNECT, null, true))
                    return true;
                Thread.Sleep(200);
            }
            return false;
        }

        /// <summary>
        /// Sends one packet; with wait, reads the answer into `answer` and checks its sum and
        /// packet number.
        /// </summary>
        private bool Command(uint cmd, byte[] data, bool wait)
        {
            byte[] packet = new byte[PACKET_SIZE];
            BitConverter.GetBytes(cmd).CopyTo(packet, 0);
            BitConverter.GetBytes(packno).CopyTo(packet, 4);
            if (data != null)
                data.CopyTo(packet, 8);
            if (this.dev.WriteI2C(addr, packet[0], packet.Skip(1).ToArray(), PACKET_SIZE - 1) != 0)
            {
                Logger.LogLine("NuMicro write command 0x" + cmd.ToString("X2") + " fail");
                return false;
            }
            if (!wait)
                return true;
            int sum = packet.Sum(b => (int)b) & 0xFFFF;
            for (int retry = 0; retry < 50; retry++)
            {
                if (this.dev.ReadI2C(addr, 0, answer, PACKET_SIZE) == 0 && BitConverter.ToUInt16(answer, 0) == sum && BitConverter.ToUInt32(answer, 4) == packno + 1)
                {
                    packno += 2;
                    return true;
                }
                Thread.Sleep(10);
            }
            Logger.LogLine("NuMicro no answer to command 0x" + cmd.ToString("X2"));
            return false;
        }
    }
}
