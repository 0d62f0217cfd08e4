namespace Firmware_Updater
{
    internal class MStarMst9UMchpSecure : MStarMst9U
    {
        public MStarMst9UMchpSecure(ref HidDevice hiddev) : base(ref hiddev)
        {
            // The body runs after the base constructor, so this replaces any flow set there.
            flow = Flow.MchpSecure;
        }
    }
}
