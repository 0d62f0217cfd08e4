namespace Firmware_Updater
{
    internal class MStarMst9UP3421W : MStarMst9U
    {
        /// <summary>
        /// Keeps the flow the base sets; only the type differs from MStarMst9U.
        /// </summary>
        public MStarMst9UP3421W(ref HidDevice hiddev) : base(ref hiddev)
        {
        }
    }
}
