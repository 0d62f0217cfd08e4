namespace Firmware_Updater
{
    using System;
    using System.IO;

    /// <summary>
    /// TiPd with a Realtek-secure image: blocks of a uint32 target offset, 64 KiB of data and a
    /// 64-byte signature, then 64 final bytes; the data blocks are put together at their offsets.
    /// </summary>
    internal class TiPdRtkSecure : TiPd
    {
        private const int DATA_LENGTH = 64 * 1024;
        private const int PACKET_LENGTH = 4 + DATA_LENGTH + 64;

        public TiPdRtkSecure(ref HidDevice hiddev, bool devOpened, bool reset, byte slaveAddr) : base(ref hiddev, devOpened, reset, slaveAddr)
        {
        }

        public override bool getImage(ref BinaryReader binreader, int binLength)
        {
            byte[] secureBin = binreader.ReadBytes(binLength);
            int packetCount = (binLength - 64) / PACKET_LENGTH;
            if (secureBin.Length != binLength || binLength < 64 || (binLength - 64) % PACKET_LENGTH != 0)
                return false;
            image = new byte[packetCount * DATA_LENGTH];
            try
            {
                for (int index = 0; index < binLength - 64; index += PACKET_LENGTH)
                    Buffer.BlockCopy(secureBin, index + 4, image, BitConverter.ToInt32(secureBin, index), DATA_LENGTH);
            }
            catch (ArgumentException)
            {
                Logger.LogLine("Realtek secure PD image: block offset out of range");
                return false;
            }
            return true;
        }
    }
}
