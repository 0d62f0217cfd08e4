/*
 * Moves Rtd2717 to Scaler's Microchip-secure flow, which casts dev to MchpHidDevice and drives
 * MchpIspApi.
 */
namespace Firmware_Updater
{
    internal class Rtd2717MchpSecure : Rtd2717
    {
        public Rtd2717MchpSecure(ref HidDevice hiddev, byte[] addr, byte[] mask, byte pageUnit, byte eraseUnit) : base(ref hiddev, addr, mask, pageUnit, eraseUnit)
        {
            flow = Flow.MchpSecure;
        }
    }
}
