namespace Firmware_Updater
{
    using System.ComponentModel;
    using System.IO;

    /// <summary>
    /// Base for audio codec updaters. The default Update reports failure.
    /// </summary>
    internal class AudioCodec
    {
        /// <summary>
        /// Codec connection to the USB host: ON (power-on state) or OFF.
        /// </summary>
        public enum FunctionType : byte
        {
            OFF = 0,
            ON = 1
        }

        private const byte CATEGORY = 0x05;
        private const byte ITEM_ISP_MODE = 0x02;

        public virtual bool Update(ref BackgroundWorker worker, ref BinaryReader binreader, BinFileInfo bin, int progress_start, int progress_end)
        {
            return false;
        }

        public static bool setISPMode(ref HidDevice dev, int index, FunctionType type)
        {
            return Camera.setPartItem(dev, CATEGORY, index, ITEM_ISP_MODE, (byte)type);
        }
    }
}
