/*
 * Defines the common shape of USB-to-I2C bridge devices. Each bridge type lists matching devices
 * as DeviceInfo records, opens the one stored in dev_info, and moves bytes to an I2C slave at a
 * 7-bit address and one-byte sub-address. The base methods do nothing and report failure with
 * false or -1, so working transfers come only from a subclass that overrides them. Callers open
 * the device before transfers and close it afterwards.
 */
namespace Firmware_Updater
{
    using System;
    using System.Collections.Generic;

    internal class HidDevice
    {
        /// <summary>
        /// Tags which bridge family a DeviceInfo came from; the RTK bridge lists its devices as
        /// RTK_SEC.
        /// </summary>
        public enum Types
        {
            TI,
            MCHP,
            MCHP_SEC,
            RTK_SEC
        }

        /// <summary>
        /// Set true only after a subclass's openDevice fully succeeds; the RTK closeDevice checks
        /// it to skip releasing a bridge that was never opened.
        /// </summary>
        public bool isdeviceopen;

        public struct ID
        {
            public ushort vid { get; set; }
            public ushort pid { get; set; }
            public ID(ushort VID, ushort PID)
            {
                vid = VID;
                pid = PID;
            }
        }

        public class DeviceInfo
        {
            public Types type { get; set; }
            public ID id { get; set; }
            /// <summary>
            /// Position among the devices found with this same VID/PID, passed to the native open
            /// call to choose one of several identical bridges.
            /// </summary>
            public int index { get; set; }
            public DeviceInfo(Types Type, ushort VID, ushort PID, int Index)
            {
                type = Type;
                id = new ID(VID, PID);
                index = Index;
            }
            /// <summary>
            /// Formats the identity for logs; VID 0x0BDA, PID 0x1100, index 0 gives "VID:0x0BDA
            /// PID:0x1100 Index:0", since X4 pads to four uppercase hex digits.
            /// </summary>
            public string dumpInfo()
            {
                System.Text.StringBuilder s = new System.Text.StringBuilder();
                s.Append("VID:0x");
                s.Append(id.vid.ToString("X4"));
                s.Append(" PID:0x");
                s.Append(id.pid.ToString("X4"));
                s.Append(" Index:");
                s.Append(index.ToString());
                return s.ToString();
            }
        }

        public DeviceInfo dev_info { get; set; }

        public virtual void getAvailableDevices(int retry, ref List<DeviceInfo> devs)
        {
            return;
        }

        public virtual bool openDevice(byte busSpeed)
        {
            return false;
        }

        /// <summary>
        /// Opens with bus speed 0; the RTK bridge stores that value and passes it as the speed of
        /// later transfers.
        /// </summary>
        public bool openDevice()
        {
            return openDevice(0);
        }

        /// <summary>
        /// The sub-address followed by the first length bytes of buf, as the bridges send a write.
        /// </summary>
        protected static byte[] withSub(byte ucSub, byte[] buf, int length)
        {
            // Sub 0x13 with buf {1,2,3} and length 2 gives {0x13,1,2}; length 0 gives only the sub
            // byte, and a length beyond buf.Length makes Array.Copy throw.
            byte[] pkt = new byte[length + 1];
            pkt[0] = ucSub;
            if (length > 0) Array.Copy(buf, 0, pkt, 1, length);
            return pkt;
        }

        public virtual bool closeDevice()
        {
            return false;
        }

        public virtual int WriteI2C(byte myUcSlave, byte ucSub, byte[] pucBuf, int usLength)
        {
            return -1;
        }

        public virtual int ReadI2C(byte myUcSlave, byte ucSub, byte[] pucBuf, int usLength)
        {
            return -1;
        }

        public virtual int NoStopReadI2C(byte myUcSlave, byte ucSub, byte[] wBuf, int wLength, byte[] rBuf, int rLength)
        {
            return -1;
        }

        public virtual int WriteI2CNoStop(byte myUcSlave, byte ucSub, byte[] pucBuf, int usLength)
        {
            return -1;
        }

        /// <summary>
        /// -1 means no limit was set; the RTK bridge sets 128 and 192 and checks transfer lengths
        /// against them.
        /// </summary>
        public int max_write_usb_buffer_size = -1;
        public int max_read_usb_buffer_size = -1;
    }
}
