/*
 * Declares managed entry points into the native MCHP_ISP_API.dll for firmware-image, chunk and
 * ISP-mode calls. Each import uses the cdecl convention and, with no EntryPoint given, binds to a
 * native export spelled exactly like its method. Thirteen of the sixteen return a uint. The class
 * has no fields, so nothing is kept on the managed side between calls.
 */
namespace Firmware_Updater {
    using System;
    using System.Runtime.InteropServices;

    internal static class MchpIspApi {

        /// <summary>
        /// Renaming any method here breaks its binding, with EntryPointNotFoundException at the
        /// first call, because the method name is the export name.
        /// </summary>
        [DllImport("MCHP_ISP_API.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern void QSetupHIDI2CMiddleLayerCallback_API();

        [DllImport("MCHP_ISP_API.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern uint QGetLibVersion_API();

        /// <summary>
        /// The byte array is pinned and passed as a pointer to its first element, so the native
        /// side gets no length from it; FileSize supplies that length, for example pFileBuf.Length.
        /// </summary>
        [DllImport("MCHP_ISP_API.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern uint QOpenFirmwareImage_API(byte[] pFileBuf, uint FileSize);

        [DllImport("MCHP_ISP_API.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern void QCloseFirmwareImage_API();

        [DllImport("MCHP_ISP_API.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern uint QGetMonitorModelNameFromHidI2c_API(byte[] pDataBuf, uint DataLen);

        [DllImport("MCHP_ISP_API.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern uint QSendScalarWriteSPIDataCommand_API(uint FirmwareNum, uint ChunkNum);

        [DllImport("MCHP_ISP_API.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern uint QEnterISPModeCmd_API();

        [DllImport("MCHP_ISP_API.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern uint QExitISPModeCmd_API();

        /// <summary>
        /// DataBuf is pinned for the call, so bytes the native code writes into it can be read
        /// afterwards; no length is passed, so the caller has to allocate it large enough.
        /// </summary>
        [DllImport("MCHP_ISP_API.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern uint QGetOriginalChunkData_API(uint FirmwareNum, uint ChunkNum, byte[] DataBuf);

        [DllImport("MCHP_ISP_API.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern uint QCheckIsThisChunkAllFF_API(uint FirmwareNum, uint ChunkNum);

        [DllImport("MCHP_ISP_API.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern uint QGetSPIAddrOfThisChunk_API(uint FirmwareNum, uint ChunkNum);

        [DllImport("MCHP_ISP_API.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern uint QCheckIsFirmwareCorrect_API(uint FirmwareNum, uint StartChunkNum, uint TotalChunks, byte[] DataBuf);

        [DllImport("MCHP_ISP_API.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern uint QGetOriginalFirmWare(uint FirmwareNum, byte[] DataBuf);

        [DllImport("MCHP_ISP_API.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern uint QGetFirmwareActualBytes(uint FirmwareNum);

        [DllImport("MCHP_ISP_API.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern uint QGetFirmwareTotalChunks(uint FirmwareNum);

        /// <summary>
        /// The handle is passed through as a raw pointer-sized value; nothing here opens, owns or
        /// closes it.
        /// </summary>
        [DllImport("MCHP_ISP_API.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern void QSetHIDHandle(IntPtr h);
    }
}
