namespace Firmware_Updater
{
    /// <summary>
    /// U4919DW boards whose TI bridge reports release 0x0200 or later wire the scaler's
    /// serial-debug port at 0x59 instead of 0x49.
    /// </summary>
    internal class MStarMst9UU4919Dw : MStarMst9U
    {
        public const int MOVED_PORT_RELEASE = 0x0200;
        public const byte MOVED_ISP_ADDR = 0x59;

        public MStarMst9UU4919Dw(ref HidDevice hiddev, int releaseNum) : base(ref hiddev)
        {
            if (releaseNum >= MOVED_PORT_RELEASE)
                slave = MOVED_ISP_ADDR;
            Logger.LogLine("U4919DW bridge release 0x" + releaseNum.ToString("X4") + ", scaler ISP port 0x" + slave.ToString("X2"));
        }
    }
}
