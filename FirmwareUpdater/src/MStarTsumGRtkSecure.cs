namespace Firmware_Updater
{
    internal class MStarTsumGRtkSecure : MStarTsumG
    {
        public MStarTsumGRtkSecure(ref HidDevice hiddev) : base(ref hiddev)
        {
            // The body runs after the base constructor, so this replaces any flow set there.
            flow = Flow.RtkSecure;
        }
    }
}
