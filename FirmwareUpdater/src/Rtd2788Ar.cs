/*
 * Uses RtkScaler's plain I2C ISP steps unchanged; the constructor arguments pass straight to
 * RtkScaler.
 */
namespace Firmware_Updater
{
    internal class Rtd2788Ar : RtkScaler
    {
        public Rtd2788Ar(ref HidDevice hiddev, byte[] addr, byte[] mask, byte pageUnit, byte eraseUnit) : base(ref hiddev, addr, mask, pageUnit, eraseUnit)
        {
        }
    }
}
