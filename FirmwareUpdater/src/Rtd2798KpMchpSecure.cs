/*
 * Moves Rtd2798Kp to Scaler's Microchip-secure flow, which casts dev to MchpHidDevice and drives
 * MchpIspApi.
 */
namespace Firmware_Updater
{
    internal class Rtd2798KpMchpSecure : Rtd2798Kp
    {
        public Rtd2798KpMchpSecure(ref HidDevice hiddev, byte[] addr, byte[] mask, byte pageUnit, byte eraseUnit) : base(ref hiddev, addr, mask, pageUnit, eraseUnit)
        {
            flow = Flow.MchpSecure;
        }
    }
}
