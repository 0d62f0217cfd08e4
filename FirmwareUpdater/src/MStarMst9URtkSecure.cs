namespace Firmware_Updater
{
    internal class MStarMst9URtkSecure : MStarMst9U
    {
        public MStarMst9URtkSecure(ref HidDevice hiddev) : base(ref hiddev)
        {
            // The body runs after the base constructor, so this replaces any flow set there.
            flow = Flow.RtkSecure;
        }
    }
}
