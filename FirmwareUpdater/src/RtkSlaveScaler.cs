/*
 * Uses RtkScaler unchanged; its ISP slave address and chip ID come from the addr and mask
 * arguments.
 */
namespace Firmware_Updater
{
    internal class RtkSlaveScaler : RtkScaler
    {
        public RtkSlaveScaler(ref HidDevice hiddev, byte[] addr, byte[] mask, byte pageUnit, byte eraseUnit) : base(ref hiddev, addr, mask, pageUnit, eraseUnit)
        {
        }
    }
}
