/*
 * Holds one .UPG image's block header and the values read from its info bytes, as plain public
 * fields with no logic. The strings and lists start empty rather than null, so they can be read or
 * appended to at once.
 */
namespace Firmware_Updater
{
    using System.Collections.Generic;

    /// <summary>
    /// One image of a .UPG package: its block header and what its info bytes say.
    /// </summary>
    public class BinFileInfo
    {
        /// <summary>
        /// The two values scalerBinType can take; a new instance starts at SCALER_USER.
        /// </summary>
        public const byte SCALER_USER = 0x00;
        public const byte SCALER_COMPLETE = 0x01;

        public byte type;
        public string chipName = "";
        public byte from;
        public int startAddr;
        public int Imagelength;
        public int infoAddr;
        public List<short> infoLength = new List<short>();
        public int flashStartAddr;
        public int completeAddr;
        public string checksum = "";
        public byte secureType;
        public byte hub;
        public byte busSpeed;

        public string model = "";
        public string version = "";
        public List<byte> panel = new List<byte>();
        public byte pdChip;
        public byte scalerBinType = SCALER_USER;
        public byte mcuFunction;
        public List<byte> mcuCheckSum = new List<byte>();
    }
}
