namespace Firmware_Updater
{
    using System;
    using System.ComponentModel;
    using System.IO;

    /// <summary>
    /// Base of the PD updaters: reads the image (getImage, which the secure containers override)
    /// and hands the plain bytes to the chip's Flash.
    /// </summary>
    internal abstract class PD
    {
        public HidDevice dev;
        public byte[] image;
        /// <summary>
        /// The caller has opened dev and closes it; otherwise each public call opens and closes it.
        /// </summary>
        protected bool devOpened;

        public bool Update(ref BackgroundWorker worker, ref BinaryReader binreader, int binLength, int progress_start, int progress_end)
        {
            Logger.LogLine("PD Update:" + DateTime.Now.ToString("HH:mm:ss tt"));
            if (!getImage(ref binreader, binLength) || image.Length == 0)
            {
                Logger.LogLine("PD image fail");
                FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_UPDATE;
                return false;
            }
            if (!Open())
            {
                FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_UPDATE;
                return false;
            }
            bool ok = Flash(ref worker, progress_start, progress_end);
            Close();
            if (!ok)
                return false;
            worker.ReportProgress(progress_end, FirmWareUpdateForm.stringRM.GetString("UPDATING"));
            Logger.LogLine("PD Update End:" + DateTime.Now.ToString("HH:mm:ss tt"));
            return true;
        }

        /// <summary>
        /// Writes image to the chip; sets the ERR_ flag of a failure.
        /// </summary>
        protected abstract bool Flash(ref BackgroundWorker worker, int progress_start, int progress_end);

        public virtual bool getImage(ref BinaryReader binreader, int binLength)
        {
            image = binreader.ReadBytes(binLength);
            return true;
        }

        protected bool Open()
        {
            return devOpened || dev.openDevice();
        }

        protected void Close()
        {
            if (!devOpened)
                dev.closeDevice();
        }
    }
}
