/*
 * Parses and checks firmware package files, sets per-model update settings on Monitor, and handles
 * parts of the updater form's UI. verifyUPGFile reads a fixed header, then one descriptor per
 * image, then each image. Small reader helpers add every byte they read into two running sums
 * passed by ref. The header, descriptor and image checksums are stored as 16-bit hex strings and
 * compared with those sums. getInfoAddr turns a descriptor's info offsets into absolute file
 * offsets, and parseBinInfo, called for each byte by getBinInfo, picks model, version and other
 * fields out of the bytes at those offsets. setMonitorInfo fills Monitor per model; checkAdmin and
 * AddToUpdateInfoTable read those values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Xml.XPath;
using System.Security.Principal;
using System.Management;

namespace Firmware_Updater
{
    public partial class FirmWareUpdateForm : Form
    {
        /// <summary>
        /// Returns ERR_REQUIREADMIN only when tbt_progress is above zero, Tbt reports both its
        /// service and a device for Monitor.model, and the process is not running as administrator;
        /// every other case returns SUCCESS. Among these methods only setMonitorInfo assigns
        /// tbt_progress, so it must run first for the check to apply.
        /// </summary>
        public int checkAdmin()
        {
            // The field test comes first, so the Tbt service and device queries run only for
            // models with a nonzero tbt_progress.
            if (Monitor.tbt_progress > 0 && Tbt.IsServiceExists() && Tbt.IsDeviceExists(Monitor.model) && !Program.IsRunAsAdmin())
            {
                Logger.LogLine("Require Admin");
                return ERR_REQUIREADMIN;
            }
            return SUCCESS;
        }

        /// <summary>
        /// Reads length bytes as a string of one char per byte, skipping 0xFF bytes, and adds every
        /// byte to both sums, skipped bytes included. The sums are plain accumulators: callers pass
        /// whichever totals they need, not always in the order the parameter names suggest.
        /// Example: bytes 0x41, 0x42, 0xFF, 0xFF give "AB" and add 0x281 to each sum.
        /// </summary>
        private string readStringInfo(ref BinaryReader UPGreader, int length, ref int PartSum, ref int TotalSum)
        {
            byte readbyte;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < length; ++i)
            {
                readbyte = UPGreader.ReadByte();
                PartSum += readbyte;
                TotalSum += readbyte;
                if (readbyte != 0xFF)
                {
                    // Convert.ToChar on a byte gives the char with the same code, from 0 to 255.
                    sb.Append(Convert.ToChar(readbyte));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads one byte, adds it to both sums and returns it unchanged.
        /// </summary>
        private byte readByteInfo(ref BinaryReader UPGreader, ref int PartSum, ref int TotalSum)
        {
            byte readbyte = UPGreader.ReadByte();
            PartSum += readbyte;
            TotalSum += readbyte;
            return readbyte;
        }

        /// <summary>
        /// Reads and discards length bytes while still adding each one to both sums; a length of
        /// zero or less reads nothing.
        /// </summary>
        private void readReservedByte(ref BinaryReader UPGreader, int length, ref int PartSum, ref int TotalSum)
        {
            byte readbyte;
            for (int i = 0; i < length; ++i)
            {
                readbyte = UPGreader.ReadByte();
                PartSum += readbyte;
                TotalSum += readbyte;
            }
        }

        /// <summary>
        /// Reads a 2-byte checksum, low byte first, as four uppercase hex digits: bytes 0x34, 0x12
        /// give "1234". This is the same form that getChecksum produces, so the two can be compared
        /// as strings.
        /// </summary>
        private string readCheckSum(ref BinaryReader UPGreader, ref int PartSum, ref int TotalSum)
        {
            byte readbyte;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < 2; ++i)
            {
                readbyte = UPGreader.ReadByte();
                PartSum += readbyte;
                TotalSum += readbyte;
                sb.Insert(0, readbyte.ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads four bytes and converts them with BitConverter, which uses the host byte order. On
        /// a little-endian host, bytes 00 10 00 00 give 0x1000, which is 4096. All four bytes are
        /// also added to both sums.
        /// </summary>
        private int readInteger(ref BinaryReader UPGreader, ref int PartSum, ref int TotalSum)
        {
            byte readbyte;
            byte[] bytes = new byte[4];

            for (int i = 0; i < 4; ++i)
            {
                readbyte = UPGreader.ReadByte();
                bytes[i] = readbyte;
                PartSum += readbyte;
                TotalSum += readbyte;
            }

            return BitConverter.ToInt32(bytes, 0);
        }

        /// <summary>
        /// Reads 16 bytes holding up to 32 four-bit lengths, high nibble before low, and keeps only
        /// the nonzero ones. Example: 0x52, 0x08, then zeros give [5, 2, 8]. Because zero nibbles
        /// are dropped, a list index counts nonzero lengths rather than nibble slots, and each
        /// length is between 1 and 15.
        /// </summary>
        private List<short> readInfoLength(ref BinaryReader UPGreader, ref int partSum, ref int TotalSum)
        {
            byte readbyte;
            List<short> list = new List<short>();
            for (int i = 0; i < 16; ++i)
            {
                readbyte = UPGreader.ReadByte();
                partSum += readbyte;
                TotalSum += readbyte;

                if (((readbyte >> 4) & 0x0F) != 0)
                {
                    list.Add((short)((readbyte >> 4) & 0x0F));
                }
                if ((readbyte & 0x0F) != 0)
                {
                    list.Add((short)(readbyte & 0x0F));
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the last four characters of a hex sum string; a string of four or fewer
        /// characters comes back as is. Callers pad the sum to at least four digits, so 0x1ABCD
        /// ("1ABCD") gives "ABCD" and 0x3F gives "003F", which is the low 16 bits of the sum in
        /// hex.
        /// </summary>
        private String getChecksum(String original)
        {
            if (!String.IsNullOrEmpty(original) && original.Length > 4)
            {
                return original.Substring(original.Length - 4, 4);
            }
            return original;
        }

        /// <summary>
        /// Turns a descriptor's image start and info offset into absolute file offsets for each
        /// info field, with ends inclusive, taking infoLength entries in order. Types not listed
        /// here leave infoAddr as it was initialized. An infoLength list too short for an index
        /// used here throws ArgumentOutOfRangeException.
        /// </summary>
        private void getInfoAddr(ref BinFileInfo bin, ref InfoAddr infoAddr)
        {
            switch (bin.type)
            {
                case TYPE_CODEC_SYNAPTICS:
                case TYPE_CAMERA_SUNPLUS:
                case TYPE_TBT_INTEL:
                case TYPE_HUB_RTK:
                case TYPE_PD_TI:
                    // These types carry only a version, which is infoLength[0] bytes long.
                    infoAddr.version_startAddr = bin.startAddr + bin.infoAddr;
                    infoAddr.version_endAddr = infoAddr.version_startAddr + bin.infoLength[0] - 1;
                    break;

                case TYPE_MCU_ST:
                case TYPE_MCU_RTK:
                case TYPE_MCU_NUVOTON:
                    // MCU info starts with a one-byte function code, so the version begins one
                    // byte later and is infoLength[1] bytes long.
                    infoAddr.function_startAddr = bin.startAddr + bin.infoAddr;
                    infoAddr.version_startAddr = infoAddr.function_startAddr + 1;
                    infoAddr.version_endAddr = infoAddr.version_startAddr + bin.infoLength[1] - 1;
                    break;

                case TYPE_MCU_TI:
                    infoAddr.function_startAddr = bin.startAddr + bin.infoAddr;
                    infoAddr.version_startAddr = infoAddr.function_startAddr + 1;
                    infoAddr.version_endAddr = infoAddr.version_startAddr + bin.infoLength[1] - 1;
                    // TYPE_MCU_TI adds an MCU checksum of infoLength[2] bytes right after the
                    // version.
                    infoAddr.mcuchecksum_startAddr = infoAddr.version_endAddr + 1;
                    infoAddr.mcuchecksum_endAddr = infoAddr.mcuchecksum_startAddr + bin.infoLength[2] - 1;
                    break;

                case TYPE_MASTER_SCALER_MTK:
                case TYPE_MASTER_SCALER_RTK:
                case TYPE_SLAVE_SCALER_RTK:
                    // The scaler fields follow one another. With startAddr 0x100, infoAddr 0x20
                    // and lengths [8, 4, 2, ...], model spans 0x120 to 0x127, version 0x128 to
                    // 0x12B, panel 0x12C to 0x12D, and the one-byte PD info sits at 0x12E.
                    infoAddr.model_startAddr = bin.startAddr + bin.infoAddr;
                    infoAddr.model_endAddr = infoAddr.model_startAddr + bin.infoLength[0] - 1;
                    infoAddr.version_startAddr = infoAddr.model_endAddr + 1;
                    infoAddr.version_endAddr = infoAddr.version_startAddr + bin.infoLength[1] - 1;
                    infoAddr.panel_startAddr = infoAddr.version_endAddr + 1;
                    infoAddr.panel_endAddr = infoAddr.panel_startAddr + bin.infoLength[2] - 1;
                    infoAddr.pdinfo_startAddr = infoAddr.panel_endAddr + 1;
                    // The scaler bin type byte follows the PD byte only when at least five lengths
                    // are present.
                    if (bin.infoLength.Count >= 5)
                    {
                        infoAddr.scalerbinType_startAddr = infoAddr.pdinfo_startAddr + 1;
                    }

                    break;
            }
        }

        /// <summary>
        /// Reads length bytes and hands each one, with its absolute offset, to parseBinInfo. It
        /// then advances NextPos, the caller's running position, and adds the byte to both sums. sb
        /// lives only for this call, so a text field is built from bytes read in the same call.
        /// </summary>
        private void getBinInfo(ref BinaryReader UPGreader, ref BinFileInfo bin, int length, ref int NextPos, ref int BinSum, ref int TotalSum, ref InfoAddr infoAddr)
        {
            byte readbyte;
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < length; ++i)
            {
                readbyte = UPGreader.ReadByte();
                // The offset is passed before NextPos is incremented, so it is the offset of this
                // very byte.
                parseBinInfo(ref bin, ref sb, readbyte, NextPos, ref infoAddr);
                NextPos += 1;
                BinSum += readbyte;
                TotalSum += readbyte;
            }
        }

        /// <summary>
        /// Parses and checks the package at upgFilePath into UPG. It returns SUCCESS, or
        /// ERR_CHECKSUM for a bad header, descriptor or image checksum, an unsupported format
        /// version, or any exception. On success it also records the file location and its
        /// last-byte offset in Logger.IspInfo.
        /// </summary>
        public int verifyUPGFile(string upgFilePath)
        {
            int TotalSum = 0, BinCount = 0, i = 0, checksum = 0, ReservedLen = 0;
            // Earlier package data is cleared first; a failed run leaves in UPG whatever was
            // parsed before the failure.
            UPG.Clear();
            Logger.IspInfo.ClearUPGInfo();

            FileStream UPGfile = null;
            BinaryReader UPGreader = null;

            try
            {
                UPGfile = new FileStream(upgFilePath, FileMode.Open, FileAccess.Read);
                UPGreader = new BinaryReader(UPGfile);
                long FileLen = UPGfile.Length;
                int pos = 0;

                // Header bytes go into TotalSum through the PartSum parameter and into checksum as
                // scratch. TotalSum then holds the plain byte sum of the 30 header bytes: 8
                // version, 8 model, 1 format, 1 image count, 4 more model characters and 8
                // reserved.
                UPG.version = readStringInfo(ref UPGreader, 8, ref TotalSum, ref checksum);
                pos += 8;
                UPG.model = readStringInfo(ref UPGreader, 8, ref TotalSum, ref checksum);
                pos += 8;
                UPG.format_version = readByteInfo(ref UPGreader, ref TotalSum, ref checksum);
                pos += 1;
                // A format newer than UPG_FORMAT_VERSION is refused with the same code as corrupt
                // data; the finally block still runs, so the file is closed.
                if (UPG.format_version > UPG_FORMAT_VERSION)
                    return ERR_CHECKSUM;

                BinCount = readByteInfo(ref UPGreader, ref TotalSum, ref checksum);
                pos += 1;
                UPG.model += readStringInfo(ref UPGreader, 4, ref TotalSum, ref checksum);
                pos += 4;
                readReservedByte(ref UPGreader, 8, ref TotalSum, ref checksum);
                pos += 8;

                String localChecksum = getChecksum(TotalSum.ToString("X2").PadLeft(4, '0'));
                checksum = 0;
                // The stored checksum bytes are summed only into checksum, which was just reset,
                // so the header sum excludes its own checksum field.
                if (!readCheckSum(ref UPGreader, ref checksum, ref checksum).Equals(localChecksum))
                {
                    return ERR_CHECKSUM;
                }
                pos += 2;
                // Each descriptor has 78 bytes of fields plus a 2-byte checksum. With the 32-byte
                // header, the descriptors for N images end at offset 32 + 80N; for N = 2 that is
                // offset 192.
                for (; BinCount > i; i++)
                {
                    int PartSum = 0;
                    BinFileInfo file = new BinFileInfo();

                    // Descriptor bytes go into PartSum, which starts fresh for each entry, and
                    // into the scratch checksum; they never reach TotalSum.
                    file.type = readByteInfo(ref UPGreader, ref PartSum, ref checksum);
                    pos += 1;
                    file.chipName = readStringInfo(ref UPGreader, 24, ref PartSum, ref checksum);
                    pos += 24;
                    file.from = readByteInfo(ref UPGreader, ref PartSum, ref checksum);
                    pos += 1;
                    file.startAddr = readInteger(ref UPGreader, ref PartSum, ref checksum);
                    pos += 4;
                    file.Imagelength = readInteger(ref UPGreader, ref PartSum, ref checksum);
                    pos += 4;
                    file.infoAddr = readInteger(ref UPGreader, ref PartSum, ref checksum);
                    pos += 4;
                    file.infoLength = readInfoLength(ref UPGreader, ref PartSum, ref checksum);
                    pos += 16;
                    file.flashStartAddr = readInteger(ref UPGreader, ref PartSum, ref checksum);
                    pos += 4;
                    file.completeAddr = readInteger(ref UPGreader, ref PartSum, ref checksum);
                    pos += 4;
                    // The image's expected checksum is itself a descriptor field, so it is also
                    // counted in PartSum for the descriptor check below.
                    file.checksum = readCheckSum(ref UPGreader, ref PartSum, ref checksum);
                    pos += 2;
                    file.secureType = readByteInfo(ref UPGreader, ref PartSum, ref checksum);
                    pos += 1;
                    file.hub = readByteInfo(ref UPGreader, ref PartSum, ref checksum);
                    pos += 1;
                    file.busSpeed = readByteInfo(ref UPGreader, ref PartSum, ref checksum);
                    pos += 1;
                    readReservedByte(ref UPGreader, 11, ref PartSum, ref checksum);
                    pos += 11;

                    String localChecksum2 = getChecksum(PartSum.ToString("X2").PadLeft(4, '0'));
                    checksum = 0;
                    // A mismatch stops parsing; the failing entry is not added, but entries before
                    // it stay in UPG.images.
                    if (!readCheckSum(ref UPGreader, ref checksum, ref checksum).Equals(localChecksum2))
                    {
                        return ERR_CHECKSUM;
                    }
                    pos += 2;


                    UPG.images.Add(file);
                }

                // Images are read in descriptor order, and pos tracks the reader's absolute offset
                // through every read below.
                foreach (BinFileInfo file in UPG.images)
                {
                    int PartSum = 0;
                    InfoAddr infoAddr = new InfoAddr();
                    infoAddr.init( -1 );
                    int length = file.Imagelength;
                    int totalLength = 0;
                    // A foreach variable cannot be passed by ref, so a second variable is used.
                    // Because members of file are assigned below, BinFileInfo is a reference type,
                    // and both names refer to the same object.
                    BinFileInfo file2 = file;

                    getInfoAddr(ref file2, ref infoAddr);
                    // totalLength is the size of the whole info block, the sum of all nonzero
                    // nibble lengths; it is used only when the block lies after the image.
                    for (int j = 0; j < file.infoLength.Count; j++)
                    {
                        totalLength += file.infoLength[j];
                    }
                    

                    // Bytes from pos up to the image's startAddr are skipped and summed only into
                    // scratch, so they count toward neither the image checksum nor the package
                    // checksum. Each startAddr must therefore be at least the current pos, which
                    // means images are stored in ascending order without overlap.
                    ReservedLen = file.startAddr - pos;
                    checksum = 0;
                    readReservedByte(ref UPGreader, ReservedLen, ref checksum, ref checksum);
                    pos += ReservedLen;

                    // Advances pos by Imagelength and adds each image byte to PartSum and
                    // TotalSum, while parseBinInfo captures any info field that lies inside the
                    // image.
                    getBinInfo(ref UPGreader, ref file2, length, ref pos, ref PartSum, ref TotalSum, ref infoAddr);
                    String localChecksum2 = getChecksum(PartSum.ToString("X2").PadLeft(4, '0'));
                    if (!file.checksum.Equals(localChecksum2))
                    {
                        return ERR_CHECKSUM;
                    }

                    // An infoAddr at or past the image length puts the info block outside the
                    // image, so totalLength more bytes are read and parsed right after it.
                    // Example: Imagelength 0x1000 with infoAddr 0x1000 places the block at
                    // startAddr + 0x1000, exactly where pos now stands. These bytes go into
                    // TotalSum but not into the image checksum.
                    if (file.infoAddr >= length)//protect duplicate
                    {
                        checksum = 0;
                        getBinInfo(ref UPGreader, ref file2, totalLength, ref pos, ref checksum, ref TotalSum, ref infoAddr);
                    }

                    file.model = file2.model;
                    file.version = file2.version;
                    file.panel = file2.panel;
                    file.pdChip = file2.pdChip;
                    file.scalerBinType = file2.scalerBinType;
                    file.mcuFunction = file2.mcuFunction;
                    file.mcuCheckSum = file2.mcuCheckSum;
                }
                // Every byte after the last image, up to the file length, goes into TotalSum
                // through the second sum parameter.
                ReservedLen = (int)FileLen - pos;
                readReservedByte(ref UPGreader, ReservedLen, ref checksum, ref TotalSum);
                // The package checksum covers the header, all image bytes, any info blocks read
                // after images and the trailing bytes, but not descriptors or gaps. It is stored
                // here and not compared.
                UPG.checksum = getChecksum(TotalSum.ToString("X2").PadLeft(4, '0'));

                // FileLen - 1 is the offset of the file's last byte.
                int totallength_consider_paddedsize = (int)FileLen-1;
                Logger.IspInfo.SetUPGFileLocation( upgFilePath, totallength_consider_paddedsize );
            }
            catch (Exception e)
            {
                // Any exception is logged and reported as ERR_CHECKSUM. Examples are a missing
                // file, a read past the end of a truncated file, or an infoLength list too short
                // for getInfoAddr.
                Logger.LogLine("verifyUPGFile: " + e.Message);
                return ERR_CHECKSUM;
            }
            finally
            {
                // Runs on every path, including the early returns inside the try.
                if (UPGfile != null)
                {
                    UPGfile.Close();
                }
                if (UPGreader != null)
                {
                    UPGreader.Close();
                }
            }

            return SUCCESS;
        }

        /// <summary>
        /// Routes one byte at absolute offset NextPos to the BinFileInfo field whose range from
        /// getInfoAddr contains it. sb collects a text field across calls and is emptied when the
        /// field's last byte arrives.
        /// </summary>
        private void parseBinInfo(ref BinFileInfo bin, ref StringBuilder sb, byte readbyte, int NextPos, ref InfoAddr infoAddr)
        {
            // Checks run in a fixed order and stop at the first match, so if ranges overlap, the
            // earlier field wins.
            if (InRange(NextPos, infoAddr.model_startAddr, infoAddr.model_endAddr))
            {
                sb.Append(Convert.ToChar(readbyte));
                if (NextPos == infoAddr.model_endAddr)
                {
                    bin.model = sb.ToString();
                    sb.Length = 0;
                }
            }
            else if (InRange(NextPos, infoAddr.version_startAddr, infoAddr.version_endAddr))
            {
                // Example for bytes 0x01 then 0x02: TYPE_TBT_INTEL and TYPE_PD_TI give "0201"
                // (last byte first), TYPE_MCU_TI and TYPE_HUB_RTK give "0102", and other types
                // give the two characters with those codes.
                switch (bin.type)
                {
                    case TYPE_TBT_INTEL:
                    case TYPE_PD_TI:
                        sb.Insert(0, readbyte.ToString("X2"));
                        break;
                    case TYPE_MCU_TI:
                    case TYPE_HUB_RTK:
                        sb.Append(readbyte.ToString("X2"));
                        break;
                    default:
                        sb.Append(Convert.ToChar(readbyte));
                        break;
                }
                // A text field is stored only when its last offset is seen; until then its bytes
                // sit in sb.
                if (NextPos == infoAddr.version_endAddr)
                {
                    bin.version = sb.ToString();
                    sb.Length = 0;
                }
            }
            else if (InRange(NextPos, infoAddr.panel_startAddr, infoAddr.panel_endAddr))
            {
                // Panel bytes are kept raw, one list entry per byte, in file order.
                bin.panel.Add(readbyte);
            }
            else if (NextPos == infoAddr.pdinfo_startAddr)
            {
                bin.pdChip = readbyte;
            }
            else if (NextPos == infoAddr.scalerbinType_startAddr)
            {
                bin.scalerBinType = readbyte;
            }
            else if (NextPos == infoAddr.function_startAddr)
            {
                bin.mcuFunction = readbyte;
            }
            else if (InRange(NextPos, infoAddr.mcuchecksum_startAddr, infoAddr.mcuchecksum_endAddr))
            {
                // Inserting at index 0 reverses the order: bytes 0xAB, 0xCD are stored as [0xCD,
                // 0xAB].
                bin.mcuCheckSum.Insert(0, readbyte);
            }
        }

        /// <summary>
        /// A start of zero or less marks a field as absent, so nothing matches it; both ends are
        /// inclusive.
        /// </summary>
        private bool InRange(int position, int start, int end)
        {
            if (start > 0 && position >= start && position <= end)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sets update time, progress values and hub, plug and PD settings on Monitor from
        /// Monitor.model. For every model listed, the progress values plus the last ComponentInfo
        /// argument add to 100. An unlisted model leaves Monitor unchanged, and any field a case
        /// does not set keeps its previous value.
        /// </summary>
        private void setMonitorInfo()
        {
            switch (Monitor.model)
            {
                case "U3818DW":
                case "U3219Q":
                case "U3419W":
                case "P2419HC":
                case "P2219HC":
                    Monitor.updatetime = 12;
                    Monitor.pd_progress = 10;
                    Monitor.master_scaler_progress = 90;
                    Monitor.hub_to_scaler = "TI TUSB8044";
                    Monitor.plug_info = "PLUG_INFO_2";
                    Monitor.pd_reset = false;
                    break;

                case "U4919DW":
                    Monitor.updatetime = 30;
                    Monitor.pd_progress = 10;
                    Monitor.master_scaler_progress = 90;
                    Monitor.hub_to_scaler = "TI TUSB8044";
                    Monitor.plug_info = "PLUG_INFO_2";
                    Monitor.pd_reset = false;
                    break;

                /* Normal */
                case "UP2720Q":
                    Monitor.updatetime = 25;
                    // Add appends, so calling this twice for the model without emptying these
                    // lists adds each component twice. Here the total is MCU 20 + hubs 5 + 5 + TBT
                    // 40 + scaler 30 = 100.
                    Monitor.mcus.Add(new ComponentInfo(20));
                    Monitor.hubs.Add(new ComponentInfo(5));
                    Monitor.hubs.Add(new ComponentInfo(5));
                    // A nonzero tbt_progress is what makes checkAdmin able to require
                    // administrator rights for this model.
                    Monitor.tbt_progress = 40;
                    Monitor.pd_progress = 0;
                    Monitor.master_scaler_progress = 30;
                    Monitor.hub_to_scaler = "MICROCHIP USB5734";
                    Monitor.plug_info = "PLUG_INFO_2";
                    break;

                case "AW5520QF":
                    Monitor.updatetime = 8;
                    Monitor.mcus.Add(new ComponentInfo(30));
                    Monitor.master_scaler_progress = 70;
                    Monitor.hub_to_scaler = "MICROCHIP USB5734";
                    Monitor.plug_info = "";
                    break;

                case "AW2720HF":
                case "AW2720HFA":
                case "AW2521HF":
                case "AW2521HFL":
                case "AW2521HFA":
                case "AW2521HFLA":
                    Monitor.updatetime = 5;
                    Monitor.master_scaler_progress = 100;
                    Monitor.hub_to_scaler = "MICROCHIP USB5734";
                    Monitor.plug_info = "";
                    break;

                case "U2520D":
                case "U2520DR":
                    Monitor.updatetime = 5;
                    Monitor.pd_progress = 10;
                    Monitor.master_scaler_progress = 90;
                    Monitor.hub_to_scaler = "TI TUSB8044";
                    Monitor.plug_info = "PLUG_INFO_2";
                    Monitor.pd_reset = false;
                    break;

                case "UP3221Q":
                    Monitor.updatetime = 25;
                    Monitor.pd_progress = 0;
                    Monitor.mcus.Add(new ComponentInfo(20));
                    Monitor.hubs.Add(new ComponentInfo(5));
                    Monitor.hubs.Add(new ComponentInfo(5));
                    Monitor.tbt_progress = 40;
                    Monitor.master_scaler_progress = 30;
                    Monitor.hub_to_scaler = "MICROCHIP USB5734";
                    Monitor.plug_info = "PLUG_INFO_2";
                    break;

                case "U3421WE":
                    Monitor.updatetime = 12;
                    Monitor.pd_progress = 10;
                    Monitor.master_scaler_progress = 90;
                    Monitor.hub_to_scaler = "MICROCHIP USB5906C";
                    Monitor.plug_info = "PLUG_INFO_2";
                    Monitor.pd_reset = false;
                    break;

                case "U3821DW":
                    Monitor.updatetime = 8;
                    Monitor.pd_progress = 10;
                    Monitor.master_scaler_progress = 90;
                    Monitor.hub_to_scaler = "MICROCHIP USB5906C";
                    Monitor.plug_info = "PLUG_INFO_2";
                    Monitor.pd_slave_addr = 0x23;
                    Monitor.pd_reset = false;
                    break;

                case "P3421W":
                    Monitor.updatetime = 10;
                    Monitor.pd_progress = 10;
                    Monitor.master_scaler_progress = 90;
                    Monitor.hub_to_scaler = "TI TUSB8044A";
                    Monitor.plug_info = "PLUG_INFO_2";
                    Monitor.pd_slave_addr = 0x23;
                    Monitor.pd_reset = false;
                    break;

                case "U2422H":
                case "U2422HX":
                    Monitor.updatetime = 5;
                    Monitor.master_scaler_progress = 100;
                    Monitor.hub_to_scaler = "RTS5483";
                    Monitor.plug_info = "PLUG_INFO_2";
                    break;

                case "U2422HE":
                    Monitor.updatetime = 10;
                    Monitor.pd_progress = 10;
                    Monitor.master_scaler_progress = 50;
                    // The slave scaler's 40, the master's 50 and the PD's 10 make up the 100.
                    Monitor.slave_scalers.Add(new ComponentInfo(40));
                    Monitor.hub_to_scaler = "MICROCHIP USB7206";
                    Monitor.plug_info = "PLUG_INFO_2";
                    Monitor.pd_slave_addr = 0x23;
                    Monitor.pd_reset = false;
                    break;

                case "S2522HG":
                    Monitor.updatetime = 5;
                    Monitor.master_scaler_progress = 100;
                    Monitor.hub_to_scaler = "RTS5409S";
                    Monitor.plug_info = "";
                    break;

                case "P2422HE":
                    Monitor.updatetime = 6;
                    Monitor.pd_progress = 10;
                    Monitor.master_scaler_progress = 90;
                    Monitor.hub_to_scaler = "MICROCHIP USB5806C";
                    Monitor.plug_info = "PLUG_INFO_2";
                    Monitor.pd_slave_addr = 0x23;
                    Monitor.pd_reset = false;
                    break;

                case "S2722DC":
                    Monitor.updatetime = 5;
                    Monitor.master_scaler_progress = 100;
                    Monitor.hub_to_scaler = "RTS5409S";
                    Monitor.plug_info = "PLUG_INFO_2";
                    break;

                case "S2722QC":
                    Monitor.updatetime = 6;
                    Monitor.master_scaler_progress = 100;
                    Monitor.hub_to_scaler = "RTS5409S";
                    Monitor.plug_info = "PLUG_INFO_2";
                    break;

                case "C2423H":
                    Monitor.updatetime = 8;
                    // These entries also take two hex identifiers; only the last argument is part
                    // of the 100 total.
                    Monitor.codecs.Add(new ComponentInfo(0x413C, 0xC01F, 5));
                    Monitor.cameras.Add(new ComponentInfo(0x413C, 0xC00E, 10));
                    Monitor.hubs.Add(new ComponentInfo(5));
                    Monitor.master_scaler_progress = 80;
                    Monitor.hub_to_scaler = "RTS5409S";
                    Monitor.plug_info = "";
                    break;

                case "C2723H":
                    Monitor.updatetime = 8;
                    Monitor.codecs.Add(new ComponentInfo(0x413C, 0xC028, 5));
                    Monitor.cameras.Add(new ComponentInfo(0x413C, 0xC00E, 10));
                    Monitor.hubs.Add(new ComponentInfo(5));
                    Monitor.master_scaler_progress = 80;
                    Monitor.hub_to_scaler = "RTS5409S";
                    Monitor.plug_info = "";
                    break;

                case "P2223HC":
                    Monitor.updatetime = 6;
                    Monitor.pd_progress = 10;
                    Monitor.master_scaler_progress = 90;
                    Monitor.hub_to_scaler = "RTS5409S";
                    Monitor.plug_info = "PLUG_INFO_2";
                    Monitor.pd_slave_addr = 0x23;
                    Monitor.pd_reset = false;
                    break;
            }
        }
        /// <summary>
        /// Clears updateEnabled and gives the Update control grey colors; setUpdatebtnEnabled sets
        /// the flag and the blue colors back.
        /// </summary>
        public void setBtnupdateDisabled()
        {
            updateEnabled = false;
            setBtnUpdateColor(Color.FromArgb(238, 238, 238), Color.FromArgb(136, 136, 136), Color.White);
        }
        public void setUpdatebtnEnabled()
        {
            updateEnabled = true;
            setBtnUpdateColor(Color.FromArgb(0, 133, 195), SystemColors.HighlightText, Color.White);
        }
        /// <summary>
        /// Recolors the Browse label and draws a 1-pixel border in the color bolder around
        /// label_panel's client area, directly through CreateGraphics rather than in a Paint
        /// handler.
        /// </summary>
        private void setBtnBrowseColor(Color back, Color fore, Color bolder)
        {
            label_browse.BackColor = back;
            label_browse.ForeColor = fore;
            PaintEventArgs paint = new PaintEventArgs(label_panel.CreateGraphics(), label_panel.ClientRectangle);
            ControlPaint.DrawBorder(paint.Graphics, paint.ClipRectangle, bolder, 1,
                ButtonBorderStyle.Solid, bolder, 1, ButtonBorderStyle.Solid, bolder,
                1, ButtonBorderStyle.Solid, bolder, 1, ButtonBorderStyle.Solid);
            // The Graphics from CreateGraphics belongs to this method and is disposed once the
            // border is drawn.
            paint.Graphics.Dispose();
        }
        /// <summary>
        /// Clears browseEnabled and applies grey colors; setBtnBrowseEnabled sets the flag and the
        /// normal colors.
        /// </summary>
        public void setBtnBrowseDisabled()
        {
            browseEnabled = false;
            setBtnBrowseColor(Color.FromArgb(238, 238, 238), Color.FromArgb(136, 136, 136), Color.White);
        }
        public void setBtnBrowseEnabled()
        {
            browseEnabled = true;
            setBtnBrowseColor(Color.FromArgb(228, 228, 228), Color.FromArgb(40,40,40), Color.White);
        }
        /// <summary>
        /// Appends one row to updateInfo_table: an icon from resources in column 0 and a read-only,
        /// borderless text box in column 1 holding the localized message for contentStr.
        /// updateInfo_index must equal the index of the RowStyle added here, that is, the number of
        /// rows already added.
        /// </summary>
        private void AddToUpdateInfoTable(string imgName, string contentStr)
        {
            //create new row to table
            updateInfo_table.RowStyles.Add(new RowStyle(SizeType.Absolute, 25F));
            //--set img
            System.Windows.Forms.PictureBox imgbox = new PictureBox();
            imgbox.Image = (System.Drawing.Image)resource.GetObject(imgName);

            //--set content
            System.Drawing.Font content_font = new System.Drawing.Font("Trebuchet MS", 8F, System.Drawing.FontStyle.Regular);
            System.Windows.Forms.RichTextBox contentRtb = new System.Windows.Forms.RichTextBox();
            contentRtb.Font = content_font;
            contentRtb.BorderStyle = BorderStyle.None;
            contentRtb.BackColor = Color.White;
            contentRtb.MinimumSize = new Size(590, 0);
            contentRtb.ReadOnly = true;
            contentRtb.TabStop = false;
            contentRtb.ScrollBars = RichTextBoxScrollBars.None;
            contentRtb.Multiline = true;
            contentRtb.WordWrap = true;
            // The row index is kept in Tag because the resize handler runs later, after
            // updateInfo_index has moved on.
            contentRtb.Tag = this.updateInfo_index;
            contentRtb.GotFocus += new System.EventHandler(infoRichTextBox_GotFocus);
            // With scroll bars off and word wrap on, the box grows to its text height whenever the
            // content size changes, and its row is set 8 pixels taller. The check skips the update
            // when the height is unchanged. Example: wrapped text 30 px high gives a 30 px box and
            // a 38 px row.
            contentRtb.ContentsResized += (object sender, ContentsResizedEventArgs e) =>
            {
                if (contentRtb.Height != e.NewRectangle.Height)
                {
                    contentRtb.Height = e.NewRectangle.Height;
                    this.updateInfo_table.RowStyles[(int)contentRtb.Tag].Height = contentRtb.Height + 8;
                }
            };
            // Three keys are format strings, filled with the update time, the monitor model, or
            // the host alias, host and compliant version; any other key is shown as stored.
            if (contentStr.Equals("DURING_UPDATE_INFO"))
            {
                contentRtb.AppendText(string.Format(stringRM.GetString(contentStr), Monitor.updatetime));    
            }
            else if (contentStr.Equals("REQUIRE_ADMIN"))
            {
                contentRtb.AppendText(string.Format(stringRM.GetString(contentStr), Monitor.model));
            }
            else if (contentStr.Equals("HOST_ERROR"))
            {
                contentRtb.AppendText(string.Format(stringRM.GetString(contentStr), HostAlias, Host, complientVesrion));
            }
            else
            {
                contentRtb.AppendText(stringRM.GetString(contentStr));
            }

            // For this message a clickable help link is laid over the HELP text inside the box.
            if (contentStr.Equals("DISPLAY_NOT_DETECTED"))
            {
                string linkStr = stringRM.GetString("HELP");
                string tempStr = contentRtb.Text;
                LinkLabel linkLabel = new LinkLabel();
                linkLabel.LinkColor = System.Drawing.Color.FromArgb(13, 112, 170);
                linkLabel.Text = linkStr;
                linkLabel.AutoSize = true;
                linkLabel.LinkClicked += helpLabel_LinkClicked;
                // The link is placed at the first occurrence of the HELP text, measured before the
                // text is rewritten below.
                linkLabel.Location = contentRtb.GetPositionFromCharIndex(tempStr.IndexOf(linkStr));
                linkLabel.LinkBehavior = LinkBehavior.HoverUnderline;
                contentRtb.Controls.Add(linkLabel);

                // Culture names are tested in order with Contains, and the first match wins. Each
                // branch inserts one to three spaces right after the HELP text, and zh-CN and
                // ja-JP also shrink the link font to 7 pt. Inserting after the word leaves the
                // word, and so the link, where it was.
                if (Thread.CurrentThread.CurrentUICulture.Name.Contains("zh-CN"))
                {
                    System.Drawing.Font newFont = new System.Drawing.Font("Trebuchet MS", 7F, System.Drawing.FontStyle.Regular);
                    linkLabel.Font = newFont;
                    contentRtb.Text = tempStr.Insert(tempStr.IndexOf(linkStr) + linkStr.Length, " ");
                }
                else if (Thread.CurrentThread.CurrentUICulture.Name.Contains("ja-JP"))
                {
                    System.Drawing.Font newFont = new System.Drawing.Font("Trebuchet MS", 7F, System.Drawing.FontStyle.Regular);
                    linkLabel.Font = newFont;
                    contentRtb.Text = tempStr.Insert(tempStr.IndexOf(linkStr) + linkStr.Length, "  ");
                }
                else if (Thread.CurrentThread.CurrentUICulture.Name.Contains("ru-RU"))
                {
                    contentRtb.Text = tempStr.Insert(tempStr.IndexOf(linkStr) + linkStr.Length, "   ");
                }
                else if (Thread.CurrentThread.CurrentUICulture.Name.Contains("de"))
                {
                    contentRtb.Text = tempStr.Insert(tempStr.IndexOf(linkStr) + linkStr.Length, "   ");
                }
                else if (Thread.CurrentThread.CurrentUICulture.Name.Contains("es"))
                {
                    contentRtb.Text = tempStr.Insert(tempStr.IndexOf(linkStr) + linkStr.Length, "  ");
                }
                else if (Thread.CurrentThread.CurrentUICulture.Name.Contains("pt-BR"))
                {
                    contentRtb.Text = tempStr.Insert(tempStr.IndexOf(linkStr) + linkStr.Length, " ");
                }
                else
                {
                    contentRtb.Text = tempStr.Insert(tempStr.IndexOf(linkStr) + linkStr.Length, "  ");
                }
            }
            //--add to table
            updateInfo_table.Controls.Add(imgbox);
            // The icon and the text share the row at updateInfo_index, in columns 0 and 1.
            updateInfo_table.SetCellPosition(imgbox, new TableLayoutPanelCellPosition(0, this.updateInfo_index));
            updateInfo_table.Controls.Add(contentRtb);
            updateInfo_table.SetCellPosition(contentRtb, new TableLayoutPanelCellPosition(1, this.updateInfo_index));
            // Advancing the index afterwards keeps it equal to the number of rows added, which the
            // next call relies on.
            this.updateInfo_index++;
        }
    }
}
