namespace Firmware_Updater
{
    internal class MStarTsumGP2219Hc : MStarTsumG
    {
        /// <summary>
        /// Keeps the flow the base sets; only the type differs from MStarTsumG.
        /// </summary>
        public MStarTsumGP2219Hc(ref HidDevice hiddev) : base(ref hiddev)
        {
        }
    }
}
