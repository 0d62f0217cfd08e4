/*
 * Drives a Realtek HID-to-I2C bridge through the native RtHIDlib.dll. getAvailableDevices lists
 * bridges with either of two VID/PID pairs, and openDevice attaches to the one in dev_info,
 * enables vendor commands and finds which stored OEM key the bridge accepts. While
 * ApHubHandshakeVal is set, WriteI2C, ReadI2C and NoStopReadI2C authenticate with that key before
 * each native transfer, so keyIndex is valid only after openDevice succeeds. Slave addresses
 * arrive as 7-bit values and are shifted left one bit for the native calls. RtkIspApi holds the
 * P/Invoke declarations.
 */
namespace Firmware_Updater
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    internal class RtkHidDevice : HidDevice
    {
        /// <summary>
        /// Scanned in this order each round; the scan reuses USBtoI2CMchp.ScanDevicesWithID, which
        /// writes the match count into unmanaged memory.
        /// </summary>
        private static List<ID> id_list = new List<ID> { new ID(0x0BDA, 0x1100), new ID(0x0BDA, 0x1101) };
        /// <summary>
        /// Speed byte passed to every native transfer; openDevice replaces it with busSpeed only on
        /// full success.
        /// </summary>
        private byte byI2CSpeed = 2;
        /// <summary>
        /// When true, openDevice searches for a key and each transfer authenticates first; when
        /// false, getHandshakeKeyIndex returns true at once and keyIndex stays -1.
        /// </summary>
        private static bool ApHubHandshakeVal = true;
        /// <summary>
        /// Candidate keys of differing lengths, tried in array order at open; each key's own Length
        /// is passed as the native length byte, and the index of the first one accepted is kept in
        /// keyIndex.
        /// </summary>
        private static byte[][] OEMKeys = {
            new byte[14],
            new byte[16],
            new byte[15],
            new byte[19],
            new byte[17],
            new byte[19],
            new byte[15],
            new byte[18]
        };

        public RtkHidDevice()
        {
            // 128 bounds writes including the one sub-address byte, so up to 127 data bytes; 192
            // bounds reads, which carry no sub-address.
            max_write_usb_buffer_size = 128;
            max_read_usb_buffer_size = 192;
        }
        public override void getAvailableDevices(int retry, ref List<DeviceInfo> devs)
        {
            // closeDevice returns at once when nothing is open, so this only releases a bridge
            // this object already holds.
            closeDevice();
            bool result = false;
            // retry 0 skips scanning entirely and only logs that no device is available.
            for (int i = 0; i < retry; i++)
            {
                foreach (ID id in id_list)
                {
                    // Unmanaged int that the scan fills with the match count; freed after each ID
                    // whether the scan succeeded or not.
                    IntPtr count = Marshal.AllocHGlobal(sizeof(int));
                    if (USBtoI2CMchp.ScanDevicesWithID(id.vid, id.pid, count))
                    {
                        int value = Marshal.ReadInt32(count);
                        for (int j = 0; j < value; j++)
                        {
                            // Index restarts at 0 for each VID/PID, so two 0x0BDA/0x1100 bridges
                            // get indexes 0 and 1, and an index means something only together with
                            // its ID, as openDevice passes both.
                            devs.Add(new DeviceInfo(Types.RTK_SEC, id.vid, id.pid, j));
                        }
                        result = true;
                    }
                    Marshal.FreeHGlobal(count);
                }
                // Stops after the first round that finds any device; otherwise waits one second,
                // so retry 3 with no bridge takes about three seconds before the final log.
                if (result) return;
                System.Threading.Thread.Sleep(1000);
                Logger.LogLine("retry Rtk getAvailableDevices");
            }
            Logger.LogLine("Rtk HID Device is not available");
        }
        public override bool openDevice(byte busSpeed)
        {
            closeDevice();
            try
            {
                // dev_info must be set; a null one throws here and the catch returns false.
                Logger.LogLine("RTK HID openDevice:" + dev_info.index + " busSpeed:" + busSpeed);
                // Get_mutiHID returning 0 counts as failure while Open_mutiHID uses 0 for success;
                // failing here calls only Put_mutiHID, while later failures also call Close_HID.
                if ((RtkIspApi.Get_mutiHID(dev_info.id.vid, dev_info.id.pid) == 0)
                || (RtkIspApi.Open_mutiHID(dev_info.index) != 0))
                {
                    RtkIspApi.Put_mutiHID();
                    isdeviceopen = false;
                    return isdeviceopen;
                }

                // Must succeed before the key search below, which itself sends a handshake and an
                // I2C write through the bridge.
                if (RtkIspApi.HID_vdcmdenable(1) != 0)
                {
                    RtkIspApi.Put_mutiHID();
                    RtkIspApi.Close_HID();
                    isdeviceopen = false;
                    return isdeviceopen;
                }

                // With no accepted key the bridge is released and the open fails.
                if (!getHandshakeKeyIndex())
                {
                    RtkIspApi.Put_mutiHID();
                    RtkIspApi.Close_HID();
                    isdeviceopen = false;
                    return isdeviceopen;
                }

                // busSpeed is stored only after every step succeeded, so a failed open keeps the
                // previous speed.
                byI2CSpeed = busSpeed;
                isdeviceopen = true;
                return isdeviceopen;
            }
            catch
            {
                Logger.LogLine("RTK HID openDevice Fail");
                return false;
            }
        }
        public override bool closeDevice()
        {
            // Returning true when nothing is open lets this be called before any open or twice in
            // a row.
            if (!isdeviceopen) return true;
            try
            {
                Logger.LogLine("RTK HID closeDevice");
                RtkIspApi.Put_mutiHID();
                RtkIspApi.Close_HID();
                isdeviceopen = false;
                return true;
            }
            catch
            {
                Logger.LogLine("RTK HID closeDevice Fail");
                return false;
            }
        }

        public override int WriteI2C(byte myUcSlave, byte ucSub, byte[] pucBuf, int usLength)
        {
            // One byte is kept back for the sub-address. Returning 1 looks to callers like any
            // other nonzero native error.
            if (usLength > max_write_usb_buffer_size - 1)
            {
                Logger.Log("RTK WriteI2C Length error");
                return 1;
            }
            byte[] subAddr = { ucSub };
            List<byte> pkt = new List<byte>();
            pkt.AddRange(subAddr);
            // The whole of pucBuf is appended after the sub-address, while the length given to the
            // native write is usLength + 1.
            if (usLength > 0) pkt.AddRange(pucBuf);
            pucBuf = pkt.ToArray();
            int result = 0;
            if (ApHubHandshakeVal)
            {
                // Authenticates with the key chosen at open before every write; a nonzero
                // handshake result is returned unchanged and nothing is written.
                result = RtkIspApi.HID_handshakeauth2(OEMKeys[keyIndex], (byte)OEMKeys[keyIndex].Length);
                if (result != 0)
                {
                    Logger.LogLine("RTK WriteI2C handshake fail:" + result);
                    return result;
                }
            }
            // Shifting turns the 7-bit address into the 8-bit form, e.g. 0x60 becomes 0xC0; at
            // most 127 + 1 = 128 bytes, which fits the byte length.
            result = RtkIspApi.HID_i2cwrite(pucBuf, (byte)(usLength + 1), (byte)(myUcSlave << 1), byI2CSpeed);
            if (result != 0)
            {
                Logger.LogLine("RTK WriteI2C Fail:" + result);
                Logger.Log("0x" + myUcSlave.ToString("x2") + " ");
                // On failure the slave address and the whole packet, sub-address first, are logged
                // on one line.
                foreach (byte b in pucBuf)
                {
                    Logger.Log("0x" + b.ToString("x2") + " ");
                }
                Logger.LogLine("");
            }
            return result;
        }
        public override int ReadI2C(byte myUcSlave, byte ucSub, byte[] pucBuf, int usLength)
        {
            // The read may use the full 192 because no sub-address shares its buffer, and 192
            // still fits the byte cast below.
            if (usLength > max_read_usb_buffer_size)
            {
                Logger.Log("Mchp ReadI2C Length error");
                return 1;
            }
            byte[] subAddr = { ucSub };
            int result = 0;
            // Sub-address 0 sends no address write, so only the read below goes out;
            // RtkHubI2C.Status polls this way.
            if (ucSub != 0)
            {
                if (ApHubHandshakeVal)
                {
                    // Each native transfer gets its own handshake, so a read with a nonzero
                    // sub-address authenticates twice.
                    result = RtkIspApi.HID_handshakeauth2(OEMKeys[keyIndex], (byte)OEMKeys[keyIndex].Length);
                    if (result != 0)
                    {
                        Logger.LogLine("RTK ReadI2C write handshake fail:" + result);
                        return result;
                    }
                }
                // A failed address write ends the read, which would start from the old pointer.
                result = RtkIspApi.HID_i2cwrite(subAddr, 1, (byte)(myUcSlave << 1), byI2CSpeed);
                if (result != 0)
                {
                    Logger.LogLine("RTK ReadI2C write Fail:" + result + " 0x" + myUcSlave.ToString("x2") + " 0x" + ucSub.ToString("x2"));
                    return result;
                }
            }
            if (ApHubHandshakeVal)
            {
                result = RtkIspApi.HID_handshakeauth2(OEMKeys[keyIndex], (byte)OEMKeys[keyIndex].Length);
                if (result != 0)
                {
                    Logger.LogLine("RTK ReadI2C read handshake fail:" + result);
                    return result;
                }
            }
            // No register bytes are sent here (null, 0), making this a plain read after the
            // separate address write, with a timeout argument of 100.
            result = RtkIspApi.HID_i2cread2(null, 0, pucBuf, (byte)usLength, (byte)(myUcSlave << 1), byI2CSpeed, 100);
            if (result != 0)
            {
                Logger.LogLine("RTK ReadI2C read Fail:" + result);
                Logger.Log("0x" + myUcSlave.ToString("x2") + " ");
                // The logged bytes are whatever pucBuf holds after the failed call.
                foreach (byte b in pucBuf)
                {
                    Logger.Log("0x" + b.ToString("x2") + " ");
                }
                Logger.LogLine("");
            }
            return result;
        }

        /// <summary>
        /// Sends the sub-address plus wBuf as the register part of one HID_i2cread2 call and reads
        /// rLength bytes in the same call; with wBuf null and wLength 0, as RtkHubI2C.Version calls
        /// it, only the sub-address byte is written.
        /// </summary>
        public override int NoStopReadI2C(byte myUcSlave, byte ucSub, byte[] wBuf, int wLength, byte[] rBuf, int rLength)
        {
            // Same limit as WriteI2C, but it returns 1 without logging.
            if (wLength > max_write_usb_buffer_size - 1)
            {
                return 1;
            }
            byte[] subAddr = { ucSub };
            List<byte> pkt = new List<byte>();
            pkt.AddRange(subAddr);
            if (wLength > 0) pkt.AddRange(wBuf);
            wBuf = pkt.ToArray();
            int result = 0;
            if (ApHubHandshakeVal)
            {
                result = RtkIspApi.HID_handshakeauth2(OEMKeys[keyIndex], (byte)OEMKeys[keyIndex].Length);
                if (result != 0)
                {
                    Logger.LogLine("RTK NoStopReadI2C handshake fail:" + result);
                    return result;
                }
            }
            result = RtkIspApi.HID_i2cread2(wBuf, (byte)(wLength + 1), rBuf, (byte)rLength, (byte)(myUcSlave << 1), byI2CSpeed, 100);
            if (result != 0)
            {
                Logger.LogLine("RTK NoStopReadI2C Fail:" + result);
                Logger.Log("Write 0x" + myUcSlave.ToString("x2") + " ");
                // pkt is logged instead of wBuf, which now holds the same bytes.
                foreach (byte b in pkt)
                {
                    Logger.Log("0x" + b.ToString("x2") + " ");
                }
                Logger.LogLine("");
                Logger.Log("Read 0x" + myUcSlave.ToString("x2") + " ");
                foreach (byte b in rBuf)
                {
                    Logger.Log("0x" + b.ToString("x2") + " ");
                }
                Logger.LogLine("");
            }
            return result;
        }

        /// <summary>
        /// These flash wrappers pass straight to the native calls with no handshake first, unlike
        /// the I2C transfer methods.
        /// </summary>
        public int HID_enablehighclockmode(byte byValue)
        {
            return RtkIspApi.HID_enablehighclockmode(byValue);
        }
        public int HID_i2cblockeraseflash()
        {
            return RtkIspApi.HID_i2cblockeraseflash();
        }
        public int HID_i2cblockwriteflash(UInt32 dwAddr, byte[] pBuffer, UInt16 wLength)
        {
            return RtkIspApi.HID_i2cblockwriteflash(dwAddr, pBuffer, wLength);
        }

        public int HID_MST_i2cblockverify(byte bySlaveAddr, UInt32 dwStartAddr, byte[] pVdCmdPool, byte byVdCmdPoolLen, byte[] pPublicKey, byte[] pSignature)
        {
            // Shifts the slave address and passes the stored speed like the I2C methods, with
            // option 0x00 and address offset 0 fixed.
            return RtkIspApi.HID_MST_i2cblockverify((byte)(bySlaveAddr << 1), byI2CSpeed, 0x00, 0x00000000, dwStartAddr, pVdCmdPool, byVdCmdPoolLen, pPublicKey, pSignature);
        }

        public int HID_RTK_i2cblockverify(byte bySlaveAddr, byte byRTKScalarCRC8, byte byOption, UInt32 dwAddrOffset, UInt32 dwStartAddr, byte[] pPublicKey, byte[] pSignature)
        {
            // Same address shift and stored speed; here the caller supplies the CRC byte, option
            // and offset.
            return RtkIspApi.HID_RTK_i2cblockverify((byte)(bySlaveAddr << 1), byI2CSpeed, byRTKScalarCRC8, byOption, dwAddrOffset, dwStartAddr, pPublicKey, pSignature);
        }

        public int HID_i2cblockstatus(byte[] pI2CStatus)
        {
            return RtkIspApi.HID_i2cblockstatus(pI2CStatus);
        }

        /// <summary>
        /// -1 until getHandshakeKeyIndex finds a key; the transfer methods index OEMKeys with it
        /// while ApHubHandshakeVal is set.
        /// </summary>
        private int keyIndex = -1;

        private bool getHandshakeKeyIndex()
        {
            // With handshaking off there is nothing to find, and keyIndex is left as it is.
            if (!ApHubHandshakeVal)
            {
                return true;
            }
            keyIndex = -1;
            // Fixed probe packet written to 8-bit address 0x6e at speed 0; a key counts as
            // accepted only if the handshake and this write both return 0.
            byte[] pkt = { 0x51, 0x82, 0x01, 200, 0x74 };
            // The first accepted key wins; if all eight fail, keyIndex stays -1 and openDevice
            // fails.
            for (int i = 0; i < OEMKeys.Length; i++)
            {
                if ((RtkIspApi.HID_handshakeauth2(OEMKeys[i], (byte)OEMKeys[i].Length) == 0)
                    && (RtkIspApi.HID_i2cwrite(pkt, (byte)pkt.Length, 0x6e, 0x00) == 0))
                {
                    keyIndex = i;
                    return true;
                }
            }
            Logger.LogLine("Can't find handshake key");
            return false;
        }
    }
}

namespace Firmware_Updater
{
    using System.Runtime.InteropServices;
    using System;
    /// <summary>
    /// P/Invoke declarations for RtHIDlib.dll using the cdecl convention; byte arrays are
    /// marshalled as pointers to their data. In the shown callers 0 means success, except
    /// Get_mutiHID, whose 0 openDevice treats as failure.
    /// </summary>
    internal static class RtkIspApi
    {
        [DllImport("RtHIDlib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int HID_vdcmdenable(Byte byValue);
        [DllImport("RtHIDlib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int HID_handshakeauth(char[] keyfilepath);
        [DllImport("RtHIDlib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int HID_handshakeauth2(byte[] pKey, byte ByKeyLen);
        [DllImport("RtHIDlib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Open_HID(System.UInt16 vendor_id, System.UInt16 product_id);
        [DllImport("RtHIDlib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Status_HID();
        [DllImport("RtHIDlib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Close_HID();
        [DllImport("RtHIDlib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int HID_gethubversion(byte[] pHubVer, byte[] pHubSubVer);
        [DllImport("RtHIDlib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int HID_enablehighclockmode(byte byValue);
        [DllImport("RtHIDlib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int HID_i2cread(UInt32 dwRegAddr, byte byRegAddrLen, byte pBuffer, byte byBufferLen, byte bySlaveAddr, byte bySpeed, UInt32 dwTimeout);
        [DllImport("RtHIDlib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int HID_i2cread2(byte[] pRegAddr, byte byRegAddrLen, byte[] pBuffer, byte byBufferLen, byte bySlaveAddr, byte bySpeed, UInt32 dwTimeout);
        [DllImport("RtHIDlib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int HID_i2cwrite(byte[] pBuffer, byte byBufferLen, byte bySlaveAddr, byte bySpeed);
        [DllImport("RtHIDlib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int HID_i2cblockwriteflash(UInt32 dwAddr, byte[] pBuffer, UInt16 wLength);
        [DllImport("RtHIDlib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int HID_i2cblockeraseflash();
        [DllImport("RtHIDlib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int HID_i2cblockverify(byte bySlaveAddr, byte bySpeed, byte byWCmd, byte byRCmd, byte byOption, UInt32 dwStartAddr, byte[] pPublicKey, byte[] pSignature);

        [DllImport("RtHIDlib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int HID_MST_i2cblockverify(byte bySlaveAddr, byte bySpeed, byte byOption, UInt32 dwAddrOffset, UInt32 dwStartAddr, byte[] pVdCmdPool, byte byVdCmdPoolLen, byte[] pPublicKey, byte[] pSignature);

        [DllImport("RtHIDlib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int HID_RTK_i2cblockverify(byte bySlaveAddr, byte bySpeed, byte byRTKScalarCRC8, byte byOption, UInt32 dwAddrOffset, UInt32 dwStartAddr, byte[] pPublicKey, byte[] pSignature);

        [DllImport("RtHIDlib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int HID_i2cblockstatus(byte[] pI2CStatus);


        [DllImport("RtHIDlib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int HID_writeflash(UInt32 dwAddr, byte[] pBuffer, UInt16 dwLength);
        [DllImport("RtHIDlib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int HID_verifyupdatefw(byte[] byAuthRes);
        /// <summary>
        /// SetLastError lets a caller read the Win32 error through Marshal.GetLastWin32Error after
        /// these two calls.
        /// </summary>
        [DllImport("RtHIDlib.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        public static extern int HID_erasesparebank();
        [DllImport("RtHIDlib.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        public static extern int HID_reset2flash();

        /// <summary>
        /// Managed stub with no native call; it ignores pServiceTag and always returns 1.
        /// </summary>
        public static int HID_getservicetag(byte[] pServiceTag)
        {
            return 1;
        }

        [DllImport("RtHIDlib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Get_mutiHID(System.UInt16 vendor_id, System.UInt16 product_id);
        [DllImport("RtHIDlib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Put_mutiHID();

        /// <summary>
        /// Takes the DeviceInfo index, counted among the devices matching the ID passed to
        /// Get_mutiHID just before.
        /// </summary>
        [DllImport("RtHIDlib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Open_mutiHID(int index);
    }
}
