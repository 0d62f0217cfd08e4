/*
 * Moves Rtd2788Ar to the Realtek-secure flow; dev must be an RtkHidDevice, and RtkScaler's
 * BlockVerify checks each block.
 */
namespace Firmware_Updater
{
    internal class Rtd2788ArRtkSecure : Rtd2788Ar
    {
        public Rtd2788ArRtkSecure(ref HidDevice hiddev, byte[] addr, byte[] mask, byte pageUnit, byte eraseUnit) : base(ref hiddev, addr, mask, pageUnit, eraseUnit)
        {
            flow = Flow.RtkSecure;
        }
    }
}
