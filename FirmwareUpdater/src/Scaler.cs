using System;
using System.ComponentModel;
using System.IO;
using System.Threading;

namespace Firmware_Updater
{
    /// <summary>
    /// Base of the scaler updaters. The plain flow (enter, erase, program, verify, exit) calls the
    /// chip family's steps; the Microchip-secure flow (MchpIspApi on an MCHP_SEC bridge) and the
    /// Realtek-secure flow (signed 64 KiB blocks the RTK_SEC bridge checks and programs) live here
    /// once, and a secure class only picks its flow in its constructor.
    /// </summary>
    internal class Scaler
    {
        protected enum Flow { Plain, MchpSecure, RtkSecure }

        public const int MAX_I2C = 128;
        public const int MCHP_CHUNK = 4096;
        public const int RTK_BLOCK = 64 * 1024;
        public const int RTK_SIG = 64;
        public const int RTK_PIECE = 4096;
        // HID_i2cblockstatus byte 0
        public const byte BLK_DONE = 0;
        public const byte BLK_BUSY = 1;
        public const byte BLK_BAD_SIGNATURE = 2;
        public const byte BLK_OUT_OF_FLASH = 3;
        public const byte BLK_NO_SCALER = 4;
        public const byte BLK_READBACK = 5;

        public HidDevice dev;
        protected Flow flow = Flow.Plain;
        private int reported = -1;

        public bool EnterISP()
        {
            bool ok;
            if (flow == Flow.RtkSecure)
                ok = ((RtkHidDevice)dev).HID_enablehighclockmode(1) == 0;
            else
                ok = PlainEnter();
            return Failed(ok, "Scaler EnterISP");
        }

        /// <summary>
        /// Microchip-secure bridges: opens the container at startAddr/length of the package and
        /// puts the scaler into ISP mode through the library. Other flows ignore the image.
        /// </summary>
        public bool EnterISP(string upgPath, int startAddr, int length)
        {
            if (flow != Flow.MchpSecure)
                return EnterISP();
            byte[] image = new byte[length];
            using (FileStream fs = new FileStream(upgPath, FileMode.Open, FileAccess.Read))
            {
                fs.Seek(startAddr, SeekOrigin.Begin);
                for (int n = 0, r; n < length; n += r)
                    if ((r = fs.Read(image, n, length - n)) == 0)
                        return Failed(false, "Scaler image beyond the package end");
            }
            return Failed(MchpOpen(image) && MchpIspApi.QEnterISPModeCmd_API() == 0, "Microchip secure EnterISP");
        }

        public bool ExitISP()
        {
            bool ok;
            if (flow == Flow.MchpSecure)
            {
                MchpIspApi.QSetHIDHandle(((MchpHidDevice)dev).handle);
                ok = MchpIspApi.QExitISPModeCmd_API() == 0;
                MchpIspApi.QCloseFirmwareImage_API();
            }
            else if (flow == Flow.RtkSecure)
                ok = ((RtkHidDevice)dev).HID_enablehighclockmode(0) == 0;
            else
                ok = PlainExit();
            Logger.LogLine("Scaler ExitISP " + (ok ? "ok" : "fail"));
            return ok;
        }

        public bool ScalerUpdate(ref BackgroundWorker worker, ref BinaryReader binreader, BinFileInfo bin, int progress_start, int progress_end)
        {
            Logger.LogLine("ScalerUpdate " + bin.chipName + " " + bin.version + ":" + DateTime.Now.ToString("HH:mm:ss tt"));
            byte[] image = binreader.ReadBytes(bin.Imagelength);
            if (image.Length != bin.Imagelength)
                return Failed(false, "Scaler image short");
            bool ok;
            switch (flow)
            {
                case Flow.MchpSecure:
                    // the complete image that follows takes the last tenth
                    ok = MchpWrite(ref worker, image, progress_start, progress_start + (progress_end - progress_start) * 9 / 10);
                    break;
                case Flow.RtkSecure:
                    ok = RtkSecureWrite(ref worker, image, progress_start, progress_end);
                    break;
                default:
                    ok = PlainWrite(ref worker, image, bin.flashStartAddr, progress_start, progress_end);
                    break;
            }
            Logger.LogLine("ScalerUpdate End:" + DateTime.Now.ToString("HH:mm:ss tt"));
            return Failed(ok, "ScalerUpdate");
        }

        /// <summary>
        /// The SCALER_COMPLETE container of a Microchip-secure package, written after the user image
        /// while the scaler is still in ISP mode.
        /// </summary>
        public bool MchpSecureWriteComplete(ref BackgroundWorker worker, ref BinaryReader binreader, BinFileInfo bin)
        {
            if (flow != Flow.MchpSecure)
                return Failed(false, "Complete scaler image needs a Microchip secure bridge");
            byte[] image = binreader.ReadBytes(bin.Imagelength);
            return Failed(image.Length == bin.Imagelength && MchpWrite(ref worker, image, -1, -1), "Microchip secure complete image");
        }

        /// <summary>
        /// Logs a failed step and sets ERR_UPDATE unless the step already set its own error.
        /// </summary>
        protected static bool Failed(bool ok, string step)
        {
            if (!ok)
            {
                Logger.LogLine(step + " fail");
                if (FirmWareUpdateForm.runWorkerResult == FirmWareUpdateForm.SUCCESS)
                    FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_UPDATE;
            }
            return ok;
        }

        /// <summary>
        /// Progress for done of total within start..end, sent only when it changes; a negative
        /// start reports nothing.
        /// </summary>
        protected void Report(ref BackgroundWorker worker, int start, int end, long done, long total)
        {
            int p = start + (int)((end - start) * done / Math.Max(total, 1));
            if (start >= 0 && p != reported)
                worker.ReportProgress(reported = p, FirmWareUpdateForm.stringRM.GetString("UPDATING"));
        }

        /// <summary>
        /// Payload bytes one I2C write may carry after the sub-address and header bytes: the
        /// bridge's limit, at most the 128-byte transfers the scaler ports take.
        /// </summary>
        protected int WriteRoom(int header)
        {
            return Math.Min(dev.max_write_usb_buffer_size < 0 ? MAX_I2C : dev.max_write_usb_buffer_size, MAX_I2C) - 1 - header;
        }

        protected int ReadRoom()
        {
            return Math.Min(dev.max_read_usb_buffer_size < 0 ? MAX_I2C : dev.max_read_usb_buffer_size, MAX_I2C);
        }

        protected static bool AllFF(byte[] b, int offset, int length)
        {
            for (int i = offset; i < offset + length; i++)
                if (b[i] != 0xFF) return false;
            return true;
        }

        #region Plain flow: the chip family's steps
        protected virtual bool PlainEnter() { return false; }
        protected virtual bool PlainExit() { return false; }
        protected virtual bool Erase(int addr, int length) { return false; }
        protected virtual bool Program(ref BackgroundWorker worker, int addr, byte[] image, int progress_start, int progress_end) { return false; }
        protected virtual bool Verify(int addr, byte[] image) { return false; }

        private bool PlainWrite(ref BackgroundWorker worker, byte[] image, int addr, int progress_start, int progress_end)
        {
            Report(ref worker, progress_start, progress_end, 1, 10);
            if (!Erase(addr, image.Length))
            {
                FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_ERASE;
                return false;
            }
            Report(ref worker, progress_start, progress_end, 2, 10);
            if (!Program(ref worker, addr, image, progress_start + (progress_end - progress_start) / 5, progress_start + (progress_end - progress_start) * 9 / 10))
            {
                FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_UPDATE;
                return false;
            }
            if (!Verify(addr, image))
            {
                FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_VERIFY;
                return false;
            }
            Report(ref worker, progress_start, progress_end, 1, 1);
            return true;
        }
        #endregion

        #region Microchip-secure flow
        private bool MchpOpen(byte[] container)
        {
            MchpIspApi.QCloseFirmwareImage_API();
            if (MchpIspApi.QOpenFirmwareImage_API(container, (uint)container.Length) != 0)
            {
                Logger.LogLine("Microchip secure scaler image refused");
                return false;
            }
            MchpIspApi.QSetHIDHandle(((MchpHidDevice)dev).handle);
            return true;
        }

        /// <summary>
        /// Sends every chunk of every firmware in the container, then has the library read each
        /// firmware back and check it.
        /// </summary>
        private bool MchpWrite(ref BackgroundWorker worker, byte[] container, int progress_start, int progress_end)
        {
            if (!MchpOpen(container))
                return false;
            for (uint fw = 0; MchpIspApi.QGetFirmwareActualBytes(fw) > 0; fw++)
            {
                uint chunks = MchpIspApi.QGetFirmwareTotalChunks(fw);
                Logger.LogLine("Microchip secure firmware " + fw + ": " + chunks + " chunks at 0x" + MchpIspApi.QGetSPIAddrOfThisChunk_API(fw, 0).ToString("X6"));
                for (uint c = 0; c < chunks; c++)
                {
                    Report(ref worker, progress_start, progress_end, c + 1, chunks);
                    if (MchpIspApi.QSendScalarWriteSPIDataCommand_API(fw, c) != 0)
                    {
                        Logger.LogLine("Microchip secure write fail, chunk " + c + " at 0x" + MchpIspApi.QGetSPIAddrOfThisChunk_API(fw, c).ToString("X6"));
                        FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_UPDATE;
                        return false;
                    }
                }
                if (MchpIspApi.QCheckIsFirmwareCorrect_API(fw, 0, chunks, new byte[chunks * MCHP_CHUNK]) != 0)
                {
                    Logger.LogLine("Microchip secure verify fail, firmware " + fw);
                    FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_VERIFY;
                    return false;
                }
            }
            return true;
        }
        #endregion

        #region Realtek-secure flow
        /// <summary>
        /// Has the bridge check one staged block's signature and program it at addr; the chip
        /// family picks the verify call and the scaler's slave address.
        /// </summary>
        protected virtual int BlockVerify(RtkHidDevice d, uint addr, byte[] image, int offset, byte[] key, byte[] signature) { return -1; }

        /// <summary>
        /// Image: blocks of uint32 LE target offset, 64 KiB, 64-byte signature; then the 64-byte key
        /// every signature is made with. Each block: erase the bridge's staging block, stage the
        /// data, verify (the bridge programs the scaler when the signature holds), poll the status.
        /// </summary>
        private bool RtkSecureWrite(ref BackgroundWorker worker, byte[] image, int progress_start, int progress_end)
        {
            RtkHidDevice d = (RtkHidDevice)dev;
            int record = 4 + RTK_BLOCK + RTK_SIG;
            int blocks = (image.Length - RTK_SIG) / record;
            if (blocks == 0 || (image.Length - RTK_SIG) % record != 0)
                return Failed(false, "Realtek secure image layout");
            byte[] key = new byte[RTK_SIG];
            Buffer.BlockCopy(image, image.Length - RTK_SIG, key, 0, RTK_SIG);
            byte[] piece = new byte[RTK_PIECE];
            byte[] signature = new byte[RTK_SIG];
            for (int b = 0; b < blocks; b++)
            {
                int pos = b * record;
                uint target = BitConverter.ToUInt32(image, pos);
                Report(ref worker, progress_start, progress_end, b, blocks);
                if (d.HID_i2cblockeraseflash() != 0)
                {
                    Logger.LogLine("Realtek secure block erase fail");
                    FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_ERASE;
                    return false;
                }
                for (int p = 0; p < RTK_BLOCK; p += RTK_PIECE)
                {
                    Buffer.BlockCopy(image, pos + 4 + p, piece, 0, RTK_PIECE);
                    if (d.HID_i2cblockwriteflash((uint)p, piece, RTK_PIECE) != 0)
                        return Failed(false, "Realtek secure block write");
                }
                Buffer.BlockCopy(image, pos + 4 + RTK_BLOCK, signature, 0, RTK_SIG);
                if (BlockVerify(d, target, image, pos + 4, key, signature) != 0)
                    return Failed(false, "Realtek secure block verify");
                byte status = BlockStatus(d);
                if (status != BLK_DONE)
                {
                    Logger.LogLine("Realtek secure block at 0x" + target.ToString("X6") + " status " + status);
                    FirmWareUpdateForm.runWorkerResult |= status == BLK_BAD_SIGNATURE || status == BLK_READBACK ? FirmWareUpdateForm.ERR_VERIFY
                        : status == BLK_OUT_OF_FLASH ? FirmWareUpdateForm.ERR_ERASE : FirmWareUpdateForm.ERR_UPDATE;
                    return false;
                }
            }
            Report(ref worker, progress_start, progress_end, 1, 1);
            return true;
        }

        private static byte BlockStatus(RtkHidDevice d)
        {
            byte[] status = new byte[4];
            for (int i = 0; i < 600; i++)
            {
                if (d.HID_i2cblockstatus(status) != 0)
                    return BLK_NO_SCALER;
                if (status[0] != BLK_BUSY)
                    return status[0];
                Thread.Sleep(50);
            }
            return BLK_BUSY;
        }
        #endregion
    }
}
