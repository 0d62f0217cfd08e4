/*
 * Moves Rtd2717 to the Realtek-secure flow; dev must be an RtkHidDevice, and RtkScaler's
 * BlockVerify checks each block.
 */
namespace Firmware_Updater
{
    internal class Rtd2717RtkSecure : Rtd2717
    {
        public Rtd2717RtkSecure(ref HidDevice hiddev, byte[] addr, byte[] mask, byte pageUnit, byte eraseUnit) : base(ref hiddev, addr, mask, pageUnit, eraseUnit)
        {
            flow = Flow.RtkSecure;
        }
    }
}
