namespace Firmware_Updater
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Microchip hub bridge driven through USBtoI2C. Bridges of the secure hubs are tagged
    /// MCHP_SEC; their scalers are flashed through MchpIspApi with this handle. Library calls
    /// return 0 on success and take the 8-bit slave address.
    /// </summary>
    internal class MchpHidDevice : HidDevice
    {
        /// <summary>
        /// Vendor and product IDs: devices in id_list are tagged MCHP, and those in sec_id_list
        /// MCHP_SEC.
        /// </summary>
        private static readonly ID[] id_list = { new ID(0x0424, 0x2734), new ID(0x0424, 0x2806) };
        private static readonly ID[] sec_id_list = { new ID(0x0424, 0x2735), new ID(0x0424, 0x7206), new ID(0x0424, 0x2906) };

        /// <summary>
        /// Native handle of the open bridge, IntPtr.Zero while closed.
        /// </summary>
        public IntPtr handle = IntPtr.Zero;

        public MchpHidDevice()
        {
            // Sizes include the sub-address byte; 258 bytes carry a full STM32 bootloader frame.
            max_write_usb_buffer_size = 512;
            max_read_usb_buffer_size = 512;
        }

        private static bool scan(ID[] ids, Types type, ref List<DeviceInfo> devs)
        {
            bool result = false;
            foreach (ID id in ids)
            {
                // The library writes the count into unmanaged memory, which is freed for every ID
                // even when the scan fails.
                IntPtr count = Marshal.AllocHGlobal(sizeof(int));
                if (USBtoI2CMchp.ScanDevicesWithID(id.vid, id.pid, count))
                {
                    int value = Marshal.ReadInt32(count);
                    for (int j = 0; j < value; j++)
                    {
                        // j is the index among devices with this ID; OpenDeviceWithID takes it to
                        // pick one.
                        devs.Add(new DeviceInfo(type, id.vid, id.pid, j));
                    }
                    result = true;
                }
                Marshal.FreeHGlobal(count);
            }
            return result;
        }

        public override void getAvailableDevices(int retry, ref List<DeviceInfo> devs)
        {
            // Any open bridge is closed before scanning.
            closeDevice();
            // With a retry of 0 or less, nothing is scanned and the bridge is only logged as not
            // available.
            for (int i = 0; i < retry; i++)
            {
                // The plain scan runs into a local first, so the || below cannot skip either list.
                bool plain = scan(id_list, Types.MCHP, ref devs);
                if (scan(sec_id_list, Types.MCHP_SEC, ref devs) || plain) return;
                System.Threading.Thread.Sleep(1000);
                Logger.LogLine("retry Mchp getAvailableDevices");
            }
            Logger.LogLine("Mchp HID Device is not available");
        }

        public override bool openDevice(byte busSpeed)
        {
            closeDevice();
            try
            {
                Logger.LogLine("Mchp HID openDevice:" + dev_info.dumpInfo() + " busSpeed:" + busSpeed);
                IntPtr h = USBtoI2CMchp.OpenDeviceWithID(dev_info.id.vid, dev_info.id.pid, dev_info.index, busSpeed);
                // Both a zero handle and a handle of -1 count as failure.
                if (h == IntPtr.Zero || h == new IntPtr(-1))
                    return false;
                handle = h;
                isdeviceopen = true;
                return true;
            }
            catch
            {
                Logger.LogLine("Mchp HID openDevice Fail");
                return false;
            }
        }

        public override bool closeDevice()
        {
            if (!isdeviceopen) return true;
            try
            {
                Logger.LogLine("Mchp HID closeDevice");
                bool result = USBtoI2CMchp.CloseDevice(handle);
                handle = IntPtr.Zero;
                isdeviceopen = false;
                return result;
            }
            catch
            {
                Logger.LogLine("Mchp HID closeDevice Fail");
                return false;
            }
        }

        public override int WriteI2C(byte myUcSlave, byte ucSub, byte[] pucBuf, int usLength)
        {
            // One byte of the buffer goes to the sub-address, so the payload is at most 511 bytes.
            if (usLength > max_write_usb_buffer_size - 1)
            {
                Logger.LogLine("Mchp WriteI2C Length error");
                return 1;
            }
            byte[] pkt = withSub(ucSub, pucBuf, usLength);
            // The 7-bit address is shifted into the library's 8-bit form, e.g. 0x37 becomes 0x6E.
            int result = (int)USBtoI2CMchp.WriteI2C(handle, (byte)(myUcSlave << 1), pkt, (uint)pkt.Length);
            if (result != 0)
            {
                Logger.LogLine("Mchp WriteI2C Fail:" + result);
                Logger.LogArray("0x" + myUcSlave.ToString("x2"), pkt);
            }
            return result;
        }

        /// <summary>
        /// A sub-address of 0 skips the address write, so the read starts wherever the device
        /// pointer already is.
        /// </summary>
        public override int ReadI2C(byte myUcSlave, byte ucSub, byte[] pucBuf, int usLength)
        {
            // A read carries no sub-address byte, so it may use the whole buffer size.
            if (usLength > max_read_usb_buffer_size)
            {
                Logger.LogLine("Mchp ReadI2C Length error");
                return 1;
            }
            if (ucSub != 0)
                return NoStopReadI2C(myUcSlave, ucSub, null, 0, pucBuf, usLength);
            int result = (int)USBtoI2CMchp.ReadI2C(handle, (byte)(myUcSlave << 1), pucBuf, (uint)usLength);
            if (result != 0) Logger.LogLine("Mchp ReadI2C Fail:" + result + " 0x" + myUcSlave.ToString("x2"));
            return result;
        }

        /// <summary>
        /// The sub-address and wBuf go out without a stop; the read follows with a repeated start
        /// and NACKs its last byte.
        /// </summary>
        public override int NoStopReadI2C(byte myUcSlave, byte ucSub, byte[] wBuf, int wLength, byte[] rBuf, int rLength)
        {
            if (wLength > max_write_usb_buffer_size - 1 || rLength > max_read_usb_buffer_size)
                return 1;
            // When the address write fails, its error is returned and no read is attempted.
            int result = WriteI2CNoStop(myUcSlave, ucSub, wBuf, wLength);
            if (result != 0) return result;
            result = (int)USBtoI2CMchp.I2CTransfer(handle, true, (byte)(myUcSlave << 1), rBuf, (uint)rLength, true, true, true);
            if (result != 0) Logger.LogLine("Mchp NoStopReadI2C read Fail:" + result + " 0x" + myUcSlave.ToString("x2") + " 0x" + ucSub.ToString("x2"));
            return result;
        }

        public override int WriteI2CNoStop(byte myUcSlave, byte ucSub, byte[] pucBuf, int usLength)
        {
            if (usLength > max_write_usb_buffer_size - 1)
                return 1;
            byte[] pkt = withSub(ucSub, pucBuf, usLength);
            int result = (int)USBtoI2CMchp.I2CTransfer(handle, false, (byte)(myUcSlave << 1), pkt, (uint)pkt.Length, true, false, false);
            if (result != 0)
            {
                Logger.LogLine("Mchp WriteI2CNoStop Fail:" + result);
                Logger.LogArray("0x" + myUcSlave.ToString("x2"), pkt);
            }
            return result;
        }
    }
}
