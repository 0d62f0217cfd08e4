/*
 * Declares the native entry points of USBtoI2C.dll: scanning and opening an adapter by vendor and
 * product ID, raw and register-based I2C transfers, error lookup and closing. Each Open call
 * returns an IntPtr handle, and every later transfer, GetLastErrorCode and CloseDevice take that
 * handle, so callers keep one handle per opened device. Booleans carry MarshalAs I1, so they cross
 * as one-byte C bools rather than the four-byte default.
 */
using System;
using System.Runtime.InteropServices;

namespace Firmware_Updater
{
  internal static class USBtoI2CMchp
  {
    /// <summary>
    /// count is a raw pointer, so nothing is marshalled for it; the caller must supply unmanaged
    /// memory and read it back after the call.
    /// </summary>
    [DllImport("USBtoI2C.dll", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool ScanDevicesWithID(UInt16 VendorID, UInt16 ProductID, IntPtr count);

    [DllImport("USBtoI2C.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr OpenDeviceWithID(UInt16 VendorID, UInt16 ProductID, int index, byte busSpeed);

    [DllImport("USBtoI2C.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr OpenDeviceIDExt(UInt16 VendorID, UInt16 ProductID, int index, int CRValue, int nValue);

    /// <summary>
    /// SetLastError keeps the native error for Marshal.GetLastWin32Error, while GetLastErrorCode
    /// reads a code through the handle instead.
    /// </summary>
    [DllImport("USBtoI2C.dll", CallingConvention = CallingConvention.Cdecl, SetLastError=true)]
    public static extern uint I2CTransfer(IntPtr hdl, [MarshalAs(UnmanagedType.I1)] bool bDirection, byte DeviceAddr, byte[] pDataBuf, uint DataLen, [MarshalAs(UnmanagedType.I1)] bool bStart, [MarshalAs(UnmanagedType.I1)] bool bStop, [MarshalAs(UnmanagedType.I1)] bool bNack);

    [DllImport("USBtoI2C.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern UInt32 ReadI2C(IntPtr hdl, byte DeviceAddr, byte[] pDataBuf, UInt32 DataLen);

    [DllImport("USBtoI2C.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern UInt32 WriteI2C(IntPtr hdl, byte DeviceAddr, byte[] pDataBuf, UInt32 DataLen);

    [DllImport("USBtoI2C.dll", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool CloseDevice(IntPtr hdl);

    [DllImport("USBtoI2C.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern byte GetLastErrorCode(IntPtr hdl);

    [DllImport("USBtoI2C.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr OpenDeviceWithI2C2(
        UInt16 VendorID,
        UInt16 ProductID,
        int index,
        byte busSpeed,
        byte I2CMode,
        byte StartHoldTime,
        byte StopSetupTime,
        byte RestartSetupTime,
        byte DataHoldTime);

    /// <summary>
    /// The byte counts are UInt16, capping one register transfer at 65535 bytes, and must not
    /// exceed the array length because only a pointer to the array is passed.
    /// </summary>
    [DllImport("USBtoI2C.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern UInt32 RegisterWrite(IntPtr hdl, UInt16 RegisterAddress, byte[] OutputData, UInt16 BytesToWrite);

    [DllImport("USBtoI2C.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern UInt32 RegisterRead(IntPtr hdl, UInt16 RegisterAddress, byte[] InputData, UInt16 BytesToRead);

    /// <summary>
    /// InputData gets no length argument, so its size must be agreed with the native side before
    /// the call.
    /// </summary>
    [DllImport("USBtoI2C.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern UInt32 FetchFWData(IntPtr hdl, [MarshalAs(UnmanagedType.I1)] bool IsShort, byte[] InputData);
  }
}
