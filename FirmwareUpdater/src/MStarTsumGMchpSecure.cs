namespace Firmware_Updater
{
    internal class MStarTsumGMchpSecure : MStarTsumG
    {
        public MStarTsumGMchpSecure(ref HidDevice hiddev) : base(ref hiddev)
        {
            // The body runs after the base constructor, so this replaces any flow set there.
            flow = Flow.MchpSecure;
        }
    }
}
