namespace Firmware_Updater
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// 0BF502M3 camera through SunplusCamera.dll, picked among the Sunplus cameras on USB by its
    /// VID/PID, or in ISP mode by the serial number it gives as manufacturer string.
    /// </summary>
    internal class SunplusCamera : Camera
    {
        private const byte SLAVE_ID = 0x00;
        private const int FIND_RETRY = 3;
        private ushort vid;
        private ushort pid;
        private string serialNumber;

        public SunplusCamera(string serialNumber)
        {
            this.serialNumber = serialNumber;
        }

        public SunplusCamera(ushort vid, ushort pid)
        {
            this.vid = vid;
            this.pid = pid;
        }

        /// <summary>
        /// The version word holds major, minor and build in its three low bytes: 0x00010205 is "1.2.5".
        /// </summary>
        public bool Version(ref MonitorInfo Monitor, int index)
        {
            IntPtr context;
            if (!Select(out context))
                return false;
            uint version = 0;
            int result = SunplusCameraApi.GetFWVersion(SLAVE_ID, ref version);
            SunplusCameraApi.SunplusCam_UnInit_Multi(context);
            if (result != SunplusCameraApi.S_OK)
            {
                Logger.LogLine("SunplusCamera GetFWVersion fail:" + result);
                return false;
            }
            Monitor.cameras[index].version = string.Format("{0}.{1}.{2}", (version >> 16) & 0xFF, (version >> 8) & 0xFF, version & 0xFF);
            return true;
        }

        /// <summary>
        /// Downloads the image with the sectors it covers erased and a reset at the end. The library
        /// sums the image (SW) and reads the flash back (FW); both checksums must agree.
        /// </summary>
        public override bool Update(ref BackgroundWorker worker, ref BinaryReader binreader, BinFileInfo bin, int progress_start, int progress_end)
        {
            Logger.LogLine("SunplusCamera Update:" + DateTime.Now.ToString("HH:mm:ss tt"));
            byte[] image = binreader.ReadBytes(bin.Imagelength);
            IntPtr context;
            if (image.Length != bin.Imagelength || !Select(out context))
            {
                FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_UPDATE;
                return false;
            }
            try
            {
                byte flashType = 0;
                int result = SunplusCameraApi.Get_FlashType(ref flashType);
                if (result != SunplusCameraApi.S_OK)
                {
                    Logger.LogLine("SunplusCamera Get_FlashType fail:" + result);
                    FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_UPDATE;
                    return false;
                }
                worker.ReportProgress(progress_start + (progress_end - progress_start) / 10, FirmWareUpdateForm.stringRM.GetString("UPDATING"));
                BackgroundWorker w = worker;
                SunplusCameraApi.ProgressCBDelegate progress = percent =>
                    w.ReportProgress(progress_start + (progress_end - progress_start) * (10 + percent * 8 / 10) / 100, FirmWareUpdateForm.stringRM.GetString("UPDATING"));
                byte swSum = 0, fwSum = 0, status = 0, percentDone = 0, reserve = 0;
                result = SunplusCameraApi.Download_FW_Verbose(image, (uint)image.Length, flashType, ref swSum, ref fwSum, ref status, ref percentDone, true, false, progress, ref reserve);
                GC.KeepAlive(progress);
                Logger.LogLine("SunplusCamera download:" + result + " status:" + status + " SW:" + swSum.ToString("X2") + " FW:" + fwSum.ToString("X2") + " " + percentDone + "%");
                if (result != SunplusCameraApi.S_OK || status != 0)
                {
                    FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_UPDATE;
                    return false;
                }
                if (swSum != fwSum)
                {
                    FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_VERIFY;
                    return false;
                }
                worker.ReportProgress(progress_end, FirmWareUpdateForm.stringRM.GetString("UPDATING"));
                Logger.LogLine("SunplusCamera Update End:" + DateTime.Now.ToString("HH:mm:ss tt"));
                return true;
            }
            finally
            {
                SunplusCameraApi.SunplusCam_UnInit_Multi(context);
            }
        }

        /// <summary>
        /// Opens the library and makes this camera the current device, retrying while it
        /// enumerates. On success the caller releases the context.
        /// </summary>
        private bool Select(out IntPtr context)
        {
            context = IntPtr.Zero;
            for (int retry = 0; retry < FIND_RETRY; retry++)
            {
                if (retry > 0)
                    Thread.Sleep(1000);
                if (SunplusCameraApi.SunplusCam_Init_Multi(ref context) != SunplusCameraApi.S_OK)
                    continue;
                int count = 0;
                if (SunplusCameraApi.Howmany_Sunplus_Camera(ref count, (byte)SunplusCameraApi.CameraType.CAMERA_ALL_TYPE) == SunplusCameraApi.S_OK)
                {
                    for (int i = 0; i < count; i++)
                    {
                        if (SunplusCameraApi.SetDeviceIndex(i) && Matches())
                            return true;
                    }
                }
                SunplusCameraApi.SunplusCam_UnInit_Multi(context);
            }
            Logger.LogLine("SunplusCamera not found VID:0x" + vid.ToString("X4") + " PID:0x" + pid.ToString("X4") + " SN:" + serialNumber);
            return false;
        }

        private bool Matches()
        {
            if (serialNumber == null)
            {
                uint v = 0, p = 0;
                return SunplusCameraApi.GetVIDPID(SLAVE_ID, ref v, ref p) == SunplusCameraApi.S_OK && v == vid && p == pid;
            }
            byte[] manufacturer = new byte[256];
            return SunplusCameraApi.GetManufacturerString(manufacturer) == SunplusCameraApi.S_OK
                && Encoding.ASCII.GetString(manufacturer).Split('\0')[0] == serialNumber;
        }
    }
}
