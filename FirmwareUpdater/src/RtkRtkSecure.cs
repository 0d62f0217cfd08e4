/*
 * Puts RtkScaler on the Realtek-secure flow; flow is set here, before EnterISP and ScalerUpdate
 * read it.
 */
namespace Firmware_Updater
{
    internal class RtkRtkSecure : RtkScaler
    {
        public RtkRtkSecure(ref HidDevice hiddev, byte[] addr, byte[] mask, byte pageUnit, byte eraseUnit) : base(ref hiddev, addr, mask, pageUnit, eraseUnit)
        {
            flow = Flow.RtkSecure;
        }
    }
}
