using System.ComponentModel;
using System.IO;

namespace Firmware_Updater
{
    /// <summary>
    /// StMcu with its image in a Microchip-secure container.
    /// </summary>
    class StMcuMchpSecure : StMcu
    {
        public StMcuMchpSecure(ref HidDevice hiddev) : base(ref hiddev)
        {
        }

        public override bool Update(ref BackgroundWorker worker, ref BinaryReader binreader, BinFileInfo bin, int progress_start, int progress_end)
        {
            BinaryReader plain = MchpUnwrap(binreader, ref bin);
            return plain != null && base.Update(ref worker, ref plain, bin, progress_start, progress_end);
        }
    }
}
