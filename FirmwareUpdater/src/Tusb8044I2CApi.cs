/*
 * Declares the native entry points of TUSB8044_I2C_API.dll for managed callers: device enumeration
 * and opening, plain and sub-addressed I2C reads and writes, an I2C speed switch, and chunked
 * encrypt and decrypt routines. OpenDevice returns no handle and CloseDevice takes no argument, so
 * the open device is state kept inside the native library rather than passed around by callers.
 * The DLL is loaded on the first call, not when the class is loaded, so a missing DLL or entry
 * point only surfaces then.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Firmware_Updater
{
  internal static class Tusb8044I2CApi
  {
    [DllImport("TUSB8044_I2C_API.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern Int32 AvailableDevices();
    
    /// <summary>
    /// The StringBuilder is marshalled as a writable ANSI character buffer sized by the builder's
    /// capacity, so the caller must set a large enough capacity before the call.
    /// </summary>
    [DllImport("TUSB8044_I2C_API.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern Int32 GetHIDDev(StringBuilder strValue, Int32 index);

    /// <summary>
    /// CharSet has no effect here because no string is passed; SetLastError lets
    /// Marshal.GetLastWin32Error read the native error code afterwards.
    /// </summary>
    [DllImport("TUSB8044_I2C_API.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern Int32 OpenDevice(Int32 index);

    [DllImport("TUSB8044_I2C_API.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern Int32 CloseDevice();

    /// <summary>
    /// Each byte array is pinned and passed as a pointer to its first element, so usLength must not
    /// exceed the array length; as a ushort it caps a transfer at 65535 bytes.
    /// </summary>
    [DllImport("TUSB8044_I2C_API.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern Int32 WriteI2C(Byte ucSlave, Byte[] pucBuf, ushort usLength);

    [DllImport("TUSB8044_I2C_API.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern Int32 ReadI2C(Byte ucSlave, Byte[] pucBuf, ushort usLength);

    [DllImport("TUSB8044_I2C_API.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern Int32 WriteI2CNoStop(byte ucSlave, UInt16 ucSub, byte AddrLength);

    [DllImport("TUSB8044_I2C_API.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern Int32 WriteI2CBufNoStop(byte ucSlave, Byte[] pucBuf, ushort usLength);

    [DllImport("TUSB8044_I2C_API.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern Int32 SubReadI2C(Byte ucSlave, UInt16 ucSub, Byte[] pucBuf, Byte AddrLength, ushort usLength);

    [DllImport("TUSB8044_I2C_API.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern Int32 GetDeviceReleaseNum();

    [DllImport("TUSB8044_I2C_API.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern Int32 SetI2CLowSpeed(bool val);

    /// <summary>
    /// buffer_size is a byte, so one call moves at most 255 bytes.
    /// </summary>
    [DllImport("TUSB8044_I2C_API.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int WriteI2C_To_EncryptionBridge(
   byte        encryptionBridge_slaveAddress,
   byte        targetSlaveAddress,
   byte[]      targetSlave_dataBuffer,
   byte        buffer_size);

    [DllImport("TUSB8044_I2C_API.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ReadI2C_From_EncryptionBridge(
       byte        encryptionBridge_slaveAddress,
       byte        targetSlaveAddress,
       byte[]      targetSlave_dataBuffer,
       byte        buffer_size);

    /// <summary>
    /// The bool return has no MarshalAs, so it is read as a four-byte Win32 BOOL; buffer_size again
    /// caps the input at 255 bytes.
    /// </summary>
    [DllImport("TUSB8044_I2C_API.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern bool EncryptDataChunk(byte[] inData, byte buffer_size, byte[] outData, bool last_chunk);

    [DllImport("TUSB8044_I2C_API.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern bool DecryptDataChunk(byte[] inData, byte buffer_size, byte[] outData, bool last_chunk);
  }
}
