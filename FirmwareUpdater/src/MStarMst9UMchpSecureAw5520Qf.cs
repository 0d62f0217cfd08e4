namespace Firmware_Updater
{
    internal class MStarMst9UMchpSecureAw5520Qf : MStarMst9UMchpSecure
    {
        /// <summary>
        /// Keeps the MchpSecure flow; this type adds no behavior of its own.
        /// </summary>
        public MStarMst9UMchpSecureAw5520Qf(ref HidDevice hiddev) : base(ref hiddev)
        {
        }
    }
}
