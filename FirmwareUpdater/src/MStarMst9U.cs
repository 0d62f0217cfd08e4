namespace Firmware_Updater
{
    /// <summary>
    /// MST9U keeps data of its own beside the image in its flash, so only the 64 KiB blocks the
    /// image covers are erased.
    /// </summary>
    internal class MStarMst9U : MStarTsumG
    {
        public const int BLOCK = 0x10000;

        public MStarMst9U(ref HidDevice hiddev) : base(ref hiddev)
        {
        }

        protected override bool Erase(int addr, int length)
        {
            if (!InFlash(addr, length))
                return false;
            for (int b = addr - addr % BLOCK; b < addr + length; b += BLOCK)
                if (!Write(new byte[] { FL_BE64K, (byte)(b >> 16), (byte)(b >> 8), (byte)b }))
                    return false;
            return true;
        }
    }
}
