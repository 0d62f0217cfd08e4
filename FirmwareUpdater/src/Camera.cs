namespace Firmware_Updater
{
    using System.ComponentModel;
    using System.IO;
    using System.Threading;

    /// <summary>
    /// Base for camera updaters. The default Update reports failure.
    /// </summary>
    internal class Camera
    {
        /// <summary>
        /// Camera connection to the USB host: OFF runs the camera firmware under its own VID/PID,
        /// ON puts it in ISP mode (no VID/PID to match, found by serial number), RESET returns it to
        /// the power-on state.
        /// </summary>
        public enum FunctionType : byte
        {
            OFF = 0,
            ON = 1,
            RESET = 2
        }

        private const byte CATEGORY = 0x04;
        private const byte ITEM_ISP_MODE = 0x02;
        private const byte DDC_SLAVE = 0x37;
        private const byte DDC_SUB = 0x51;
        private const int RETRY = 5;

        public virtual bool Update(ref BackgroundWorker worker, ref BinaryReader binreader, BinFileInfo bin, int progress_start, int progress_end)
        {
            return false;
        }

        public static bool setISPMode(ref HidDevice dev, int index, FunctionType type)
        {
            return setPartItem(dev, CATEGORY, index, ITEM_ISP_MODE, (byte)type);
        }

        /// <summary>
        /// DDC/CI part set of one byte, then part get of the same item, until the reply carries the
        /// value (data[7]).
        /// </summary>
        internal static bool setPartItem(HidDevice dev, byte category, int index, byte item, byte value)
        {
            byte[] set = { 0x86, 0x03, 0xFE, category, (byte)index, item, value, 0x3F };
            byte[] get = { 0x85, 0x01, 0xFE, category, (byte)index, item, 0x3F };
            for (int i = 0; i < set.Length - 1; i++) { set[set.Length - 1] ^= set[i]; }
            for (int i = 0; i < get.Length - 1; i++) { get[get.Length - 1] ^= get[i]; }
            byte[] data = new byte[9];
            for (int retry = 0; retry < RETRY; retry++)
            {
                if (retry > 0)
                {
                    Logger.LogLine("Retry setPartItem");
                    Thread.Sleep(500);
                }
                if (dev.WriteI2C(DDC_SLAVE, DDC_SUB, set, set.Length) != 0)
                    continue;
                Thread.Sleep(500);
                if (dev.WriteI2C(DDC_SLAVE, DDC_SUB, get, get.Length) != 0)
                    continue;
                Thread.Sleep(100);
                if (dev.NoStopReadI2C(DDC_SLAVE, DDC_SUB, null, 0, data, data.Length) == 0 && data[1] > 0x85 && data[7] == value)
                    return true;
                Logger.LogArray("setPartItem read:", data);
            }
            Logger.LogLine("setPartItem fail category:" + category + " index:" + index + " item:" + item + " value:" + value);
            return false;
        }
    }
}
