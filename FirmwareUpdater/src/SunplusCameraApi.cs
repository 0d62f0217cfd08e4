/*
 * Wraps the native SunplusCamera.dll so the updater can count cameras, select one by index, read
 * version and ID data, and download firmware with progress reporting. Every import uses cdecl, and
 * most return an int result. Output values come back through ref parameters that the native code
 * writes.
 */
namespace Firmware_Updater {
    using System;
    using System.Runtime.InteropServices;

    internal static class SunplusCameraApi {
        /// <summary>
        /// Declared as long, so comparing it with an int return widens the int first; 0 == 0L still
        /// holds.
        /// </summary>
        public const long S_OK = 0L;

        /// <summary>
        /// The values 200 to 202 all fit in a byte, so they can be cast to the byte type argument
        /// of Howmany_Sunplus_Camera.
        /// </summary>
        public enum CameraType {
            CAMERA_NORMAL_TYPE = 200,
            CAMERA_SENSOR_TYPE = 201,
            CAMERA_ALL_TYPE = 202
        }

        /// <summary>
        /// The marshaller keeps a delegate alive only for the call it is passed to; if native code
        /// keeps the pointer afterwards, the caller has to hold a reference to the delegate.
        /// </summary>
        public delegate void ProgressCBDelegate(int percent);

        [DllImport("SunplusCamera.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern int SunplusCam_Init_Multi(ref IntPtr ppContext);

        [DllImport("SunplusCamera.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern int SunplusCam_UnInit_Multi(IntPtr pContext);

        [DllImport("SunplusCamera.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern int Howmany_Sunplus_Camera(ref int number, byte type);

        /// <summary>
        /// I1 reads the result as a one-byte bool instead of the default four-byte Win32 BOOL.
        /// </summary>
        [DllImport("SunplusCamera.dll", CallingConvention=CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool SetDeviceIndex(int nSetIdx);

        [DllImport("SunplusCamera.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern int SetManufacturerString(byte[] manufacturer, byte bufLen);

        [DllImport("SunplusCamera.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern int GetManufacturerString(byte[] manufacturer);

        [DllImport("SunplusCamera.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern int GetFWVersion(byte slaveID, ref uint FWVersion);

        [DllImport("SunplusCamera.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern int GetSubVersion(byte[] SubVer);

        [DllImport("SunplusCamera.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern int GetVIDPID(byte slaveID, ref uint VID, ref uint PID);

        [DllImport("SunplusCamera.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern int Get_FlashType(ref byte type);

        [DllImport("SunplusCamera.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern int ReworkFW(byte[] FW, uint FW_Length, byte FlashType, byte SNAddr);

        /// <summary>
        /// FW_Length is passed separately because the pinned array carries no length. The ref byte
        /// parameters are written by native code, and each flag is marshalled as a single byte.
        /// </summary>
        [DllImport("SunplusCamera.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern int Download_FW_Verbose(byte[] FW, uint FW_Length, byte FlashType, ref byte SW_chksum,
                                                     ref byte FW_chksum, ref byte status, ref byte percent,
                                                     [MarshalAs(UnmanagedType.I1)] bool reset,
                                                     [MarshalAs(UnmanagedType.I1)] bool eraseAll,
                                                     SunplusCameraApi.ProgressCBDelegate pCB, ref byte reserve);
    }
}
