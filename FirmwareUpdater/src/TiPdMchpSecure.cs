namespace Firmware_Updater
{
    using System.IO;

    /// <summary>
    /// TiPd with its image in a Microchip-secure container (firmware 0 is the plain image).
    /// </summary>
    internal class TiPdMchpSecure : TiPd
    {
        public TiPdMchpSecure(ref HidDevice hiddev, bool devOpened, bool reset, byte slaveAddr) : base(ref hiddev, devOpened, reset, slaveAddr)
        {
        }

        public override bool getImage(ref BinaryReader binreader, int binLength)
        {
            image = Mcu.MchpPlain(binreader.ReadBytes(binLength));
            Logger.LogLine("Microchip secure PD image " + (image == null ? "refused" : image.Length + " bytes"));
            return image != null;
        }
    }
}
