using System.ComponentModel;
using System.IO;

namespace Firmware_Updater
{
    /// <summary>
    /// Base of the MCU updaters. The chip classes speak their own loader protocol; the
    /// Microchip-secure ones unwrap their container here and then flash the plain bytes.
    /// </summary>
    abstract class Mcu
    {
        public HidDevice dev;

        public abstract bool Version(ref MonitorInfo Monitor, int index);

        public abstract bool Update(ref BackgroundWorker worker, ref BinaryReader binreader, BinFileInfo bin, int progress_start, int progress_end);

        /// <summary>
        /// Firmware 0 of a Microchip-secure container, the plain image; null when the library
        /// refuses the container. The PD's Microchip-secure class unwraps its image with it too.
        /// </summary>
        internal static byte[] MchpPlain(byte[] container)
        {
            byte[] plain = null;
            if (MchpIspApi.QOpenFirmwareImage_API(container, (uint)container.Length) == 0)
            {
                plain = new byte[MchpIspApi.QGetFirmwareActualBytes(0)];
                if (MchpIspApi.QGetOriginalFirmWare(0, plain) != 0)
                    plain = null;
                MchpIspApi.QCloseFirmwareImage_API();
            }
            return plain;
        }

        /// <summary>
        /// Reads the container (bin.Imagelength bytes) and returns a reader over its first
        /// firmware, with bin replaced by a copy that has the plain length. The header's flash
        /// start address still applies. Null, with ERR_UPDATE set, when the container is refused.
        /// </summary>
        protected static BinaryReader MchpUnwrap(BinaryReader binreader, ref BinFileInfo bin)
        {
            byte[] container = binreader.ReadBytes(bin.Imagelength);
            byte[] plain = container.Length == bin.Imagelength ? MchpPlain(container) : null;
            if (plain == null)
            {
                Logger.LogLine("Microchip secure MCU image refused");
                FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_UPDATE;
                return null;
            }
            Logger.LogLine("Microchip secure MCU image: " + plain.Length + " bytes");
            bin = new BinFileInfo { type = bin.type, chipName = bin.chipName, flashStartAddr = bin.flashStartAddr, Imagelength = plain.Length,
                version = bin.version, mcuFunction = bin.mcuFunction, mcuCheckSum = bin.mcuCheckSum };
            return new BinaryReader(new MemoryStream(plain));
        }

        /// <summary>
        /// Progress for done of total within start..end.
        /// </summary>
        protected static int Progress(int start, int end, long done, long total)
        {
            return start + (int)((end - start) * done / (total == 0 ? 1 : total));
        }
    }
}
