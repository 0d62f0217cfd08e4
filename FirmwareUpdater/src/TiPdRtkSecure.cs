namespace Firmware_Updater
{
    using System.IO;

    /// <summary>
    /// TiPd with a Realtek-secure image, put together as RtkHubI2CRtkSecure does its hub image.
    /// </summary>
    internal class TiPdRtkSecure : TiPd
    {
        public TiPdRtkSecure(ref HidDevice hiddev, bool devOpened, bool reset, byte slaveAddr) : base(ref hiddev, devOpened, reset, slaveAddr)
        {
        }

        public override bool getImage(ref BinaryReader binreader, int binLength)
        {
            RtkHubI2CRtkSecure secure = new RtkHubI2CRtkSecure(ref dev);
            bool ok = secure.getImage(ref binreader, binLength);
            image = secure.image;
            if (!ok)
                Logger.LogLine("Realtek secure PD image: block offset out of range");
            return ok;
        }
    }
}
