namespace Firmware_Updater
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// TUSB8044 hub bridge driven through TUSB8044_I2C_API. The library keeps the one open device
    /// itself, so nothing but the index is held here. Library calls return 0 on success and take
    /// the 8-bit slave address.
    /// </summary>
    internal class TiHidDevice : HidDevice
    {
        private const int PATH_CAPACITY = 256;
        private static readonly Regex VidPid = new Regex("vid_([0-9a-f]{4})&pid_([0-9a-f]{4})", RegexOptions.IgnoreCase);

        public TiHidDevice()
        {
            // Sizes include the sub-address byte.
            max_write_usb_buffer_size = 256;
            max_read_usb_buffer_size = 256;
        }

        /// <summary>
        /// The library numbers every TUSB8044 it sees; VID and PID come from the device path.
        /// DeviceInfo.index is that number, which OpenDevice takes.
        /// </summary>
        public override void getAvailableDevices(int retry, ref List<DeviceInfo> devs)
        {
            closeDevice();
            for (int i = 0; i < retry; i++)
            {
                bool result = false;
                int count = Tusb8044I2CApi.AvailableDevices();
                for (int j = 0; j < count; j++)
                {
                    StringBuilder path = new StringBuilder(PATH_CAPACITY);
                    if (Tusb8044I2CApi.GetHIDDev(path, j) != 0)
                        continue;
                    Match m = VidPid.Match(path.ToString());
                    if (!m.Success)
                        continue;
                    devs.Add(new DeviceInfo(Types.TI, Convert.ToUInt16(m.Groups[1].Value, 16), Convert.ToUInt16(m.Groups[2].Value, 16), j));
                    result = true;
                }
                if (result) return;
                System.Threading.Thread.Sleep(1000);
                Logger.LogLine("retry TI getAvailableDevices");
            }
            Logger.LogLine("TI HID Device is not available");
        }

        /// <summary>
        /// Bus speed STANDARD selects the library's low (100 kHz) I2C speed, anything else fast.
        /// </summary>
        public override bool openDevice(byte busSpeed)
        {
            closeDevice();
            try
            {
                Logger.LogLine("TI HID openDevice:" + dev_info.index + " busSpeed:" + busSpeed);
                if (Tusb8044I2CApi.OpenDevice(dev_info.index) != 0)
                    return false;
                isdeviceopen = true;
                if (Tusb8044I2CApi.SetI2CLowSpeed(busSpeed == (byte)ChipDefine.STANDARD) != 0)
                {
                    closeDevice();
                    return false;
                }
                return true;
            }
            catch
            {
                Logger.LogLine("TI HID openDevice Fail");
                return false;
            }
        }

        public override bool closeDevice()
        {
            if (!isdeviceopen) return true;
            try
            {
                Logger.LogLine("TI HID closeDevice");
                Tusb8044I2CApi.CloseDevice();
                isdeviceopen = false;
                return true;
            }
            catch
            {
                Logger.LogLine("TI HID closeDevice Fail");
                return false;
            }
        }

        /// <summary>
        /// USB release number (bcdDevice) of the open bridge; -1 when none is open.
        /// </summary>
        public int GetDeviceReleaseNum()
        {
            return Tusb8044I2CApi.GetDeviceReleaseNum();
        }

        private static void logFail(string what, int result, byte slave, byte[] buf)
        {
            Logger.LogLine("TI " + what + " Fail:" + result);
            Logger.LogArray("0x" + slave.ToString("x2"), buf);
        }

        public override int WriteI2C(byte myUcSlave, byte ucSub, byte[] pucBuf, int usLength)
        {
            if (usLength > max_write_usb_buffer_size - 1)
            {
                Logger.LogLine("TI WriteI2C Length error");
                return 1;
            }
            byte[] pkt = withSub(ucSub, pucBuf, usLength);
            int result = Tusb8044I2CApi.WriteI2C((byte)(myUcSlave << 1), pkt, (ushort)pkt.Length);
            if (result != 0) logFail("WriteI2C", result, myUcSlave, pkt);
            return result;
        }

        /// <summary>
        /// A sub-address of 0 skips the address write, so the read starts wherever the device
        /// pointer already is.
        /// </summary>
        public override int ReadI2C(byte myUcSlave, byte ucSub, byte[] pucBuf, int usLength)
        {
            if (usLength > max_read_usb_buffer_size)
            {
                Logger.LogLine("TI ReadI2C Length error");
                return 1;
            }
            int result = ucSub == 0
                ? Tusb8044I2CApi.ReadI2C((byte)(myUcSlave << 1), pucBuf, (ushort)usLength)
                : Tusb8044I2CApi.SubReadI2C((byte)(myUcSlave << 1), ucSub, pucBuf, 1, (ushort)usLength);
            if (result != 0) Logger.LogLine("TI ReadI2C Fail:" + result + " 0x" + myUcSlave.ToString("x2") + " 0x" + ucSub.ToString("x2"));
            return result;
        }

        /// <summary>
        /// Writes the sub-address and wBuf without a stop, then reads rLength bytes after a
        /// repeated start.
        /// </summary>
        public override int NoStopReadI2C(byte myUcSlave, byte ucSub, byte[] wBuf, int wLength, byte[] rBuf, int rLength)
        {
            if (wLength > max_write_usb_buffer_size - 1 || rLength > max_read_usb_buffer_size)
                return 1;
            int result = WriteI2CNoStop(myUcSlave, ucSub, wBuf, wLength);
            if (result != 0) return result;
            result = Tusb8044I2CApi.ReadI2C((byte)(myUcSlave << 1), rBuf, (ushort)rLength);
            if (result != 0) Logger.LogLine("TI NoStopReadI2C read Fail:" + result + " 0x" + myUcSlave.ToString("x2"));
            return result;
        }

        public override int WriteI2CNoStop(byte myUcSlave, byte ucSub, byte[] pucBuf, int usLength)
        {
            if (usLength > max_write_usb_buffer_size - 1)
                return 1;
            byte[] pkt = withSub(ucSub, pucBuf, usLength);
            int result = Tusb8044I2CApi.WriteI2CBufNoStop((byte)(myUcSlave << 1), pkt, (ushort)pkt.Length);
            if (result != 0) logFail("WriteI2CNoStop", result, myUcSlave, pkt);
            return result;
        }
    }
}
