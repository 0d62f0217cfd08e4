/*
 * Unpacks a packed image for RTK_SEC hubs, keeping the whole file in secureBin. The file is a run
 * of records, each a 4-byte offset, 64 KiB of data and 64 more bytes, followed by 64 final bytes.
 * Only the data blocks are copied into image, each at its offset.
 */
namespace Firmware_Updater
{
    using System;
    using System.IO;

    internal class RtkHubI2CRtkSecure : RtkHubI2C
    {
        public byte[] secureBin;
        public RtkHubI2CRtkSecure(ref HidDevice hiddev): base(ref hiddev)
        {
            return;
        }
        public override bool getImage(ref BinaryReader binreader, int binLength)
        {
            secureBin = binreader.ReadBytes(binLength);
            int packetLength = 4 + 64 * 1024 + 64;
            int dataLength = 64 * 1024;
            // A 131272-byte file gives (131272 - 64) / 65604 = 2 records and a 131072-byte image;
            // an offset placing a block past the end makes BlockCopy throw, and the catch returns
            // false.
            int packetCount = (binLength - 64) / packetLength;
            image = new byte[packetCount * dataLength];
            try
            {
                for(int index = 0; index < binLength-64; index += packetLength)
                {
                    int pos = BitConverter.ToInt32(secureBin, index);
                    Buffer.BlockCopy(secureBin, index + 4, image, pos, dataLength);
                }
            }
            catch
            {
                return false;
            }
            return true;
        }
    }
}
