/*
 * Updates a microcontroller's firmware over I2C through the HidDevice held in dev, using the
 * bootloader's command protocol. EnterISPMode and Version talk to I2C_VERSION_SLAVE to switch the
 * chip into bootloader mode and to read its version text; all other traffic goes to the bootloader
 * at I2C_SLAVE. Update calls stm32_init first, whose GVR, GET and GID steps fill blversion, cmd
 * and pid. The erase, write and read methods then consult cmd, where 0xFF means the bootloader did
 * not advertise that command. Update erases the pages the image covers, then writes it in chunks
 * of up to 256 bytes and reads each one back to verify it, reporting failures as STM32_ERR_* codes
 * or false and, on several paths, as flags ORed into FirmWareUpdateForm.runWorkerResult.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace Firmware_Updater
{
    class StMcu : Mcu
    {
        /// <summary>
        /// Opcodes the bootloader may list in its GET reply; stm32_get_bootloader_info matches each
        /// listed byte against these values to fill the fields of cmd.
        /// </summary>
        public const byte STM32_CMD_INIT = 0x7F;
        public const byte STM32_CMD_GET  = 0x00;
        public const byte STM32_CMD_GVR  = 0x01;
        public const byte STM32_CMD_GID  = 0x02;
        public const byte STM32_CMD_RM   = 0x11;
        public const byte STM32_CMD_GO   = 0x21;
        public const byte STM32_CMD_WM   = 0x31;
        public const byte STM32_CMD_WM_NS= 0x32;
        public const byte STM32_CMD_ER   = 0x43;
        public const byte STM32_CMD_EE   = 0x44;
        public const byte STM32_CMD_EE_NS= 0x45;
        public const byte STM32_CMD_WP   = 0x63;
        public const byte STM32_CMD_WP_NS= 0x64;
        public const byte STM32_CMD_UW   = 0x73;
        public const byte STM32_CMD_UW_NS= 0x74;
        public const byte STM32_CMD_RP   = 0x82;
        public const byte STM32_CMD_RP_NS= 0x83;
        public const byte STM32_CMD_UR   = 0x92;
        public const byte STM32_CMD_UR_NS= 0x93;
        public const byte STM32_CMD_CRC  = 0xA1;
        public const byte STM32_CMD_ERR  = 0xFF;

        /// <summary>
        /// I2C_SLAVE receives every bootloader command and reply; I2C_VERSION_SLAVE is used only by
        /// EnterISPMode and Version.
        /// </summary>
        public static readonly byte I2C_SLAVE = 0x39;
        public static readonly byte I2C_VERSION_SLAVE = 0x37;

        /// <summary>
        /// stm32_write_memory and stm32_read_memory reject lengths above these limits, so
        /// stm32_write_verify and stm32_read_flash split data into chunks of at most 256 bytes.
        /// </summary>
        public static readonly int STM32_MAX_TX_FRAME = 0x100;
        public static readonly int STM32_MAX_RX_FRAME = 0x100;
        /// <summary>
        /// stm32_erase_memory rejects ranges beyond STM32_MAX_PAGES. STM32_MASS_ERASE is a sentinel
        /// page count that Update passes when the image spans the whole flash. With F_NO_ME false,
        /// the sentinel becomes a mass erase; otherwise it is expanded into a page count that
        /// reaches FLASH_END_ADDRESS.
        /// </summary>
        public static readonly int STM32_MAX_PAGES    = 0xFFFF;
        public static readonly int STM32_MASS_ERASE = 1048576;
        public static readonly int FLASH_START_ADDRESS = 0x8000000;
        public static readonly int FLASH_END_ADDRESS = 0x8080000;
        public static readonly bool F_NO_ME = false;

        public static readonly int SZ_128 = 128;
        public static readonly int SZ_256 = 256;
        public static readonly int SZ_1K = 1024;
        public static readonly int SZ_2K = 2048;
        public static readonly int SZ_16K = 16384;
        public static readonly int SZ_32K = 32768;
        public static readonly int SZ_64K = 65536;
        public static readonly int SZ_128K = 131072;
        public static readonly int SZ_256K = 262144;

        /// <summary>
        /// ACK, NACK and BUSY are the one-byte replies that stm32_get_ack_timeout understands. Each
        /// timeout value is in units of one second of polling: stm32_get_ack_timeout polls every
        /// 100 ms up to timeout*10 times. For example, STM32_PAGEERASE_TIMEOUT is multiplied by the
        /// page count, so erasing 10 pages allows about 50 s.
        /// </summary>
        public static readonly byte STM32_ACK = 0x79;
        public static readonly byte STM32_NACK = 0x1F;
        public static readonly byte STM32_BUSY = 0x76;
        public static readonly byte STM32_RESYNC_TIMEOUT = 0x23;
        public static readonly byte STM32_MASSERASE_TIMEOUT = 0x23;
        public static readonly byte STM32_PAGEERASE_TIMEOUT = 0x05;
        public static readonly byte STM32_BLKWRITE_TIMEOUT = 0x01;
        public static readonly byte STM32_WUNPROT_TIMEOUT = 0x01;
        public static readonly byte STM32_WPROT_TIMEOUT = 0x01;
        public static readonly byte STM32_RPROT_TIMEOUT = 0x01;
        /// <summary>
        /// Expected GET length byte when blversion has no entry in i2c_cmd_get_reply.
        /// </summary>
        public static readonly byte STM32_CMD_GET_LENGTH = 17;

        /// <summary>
        /// Return codes of the int methods. NACK is produced only by stm32_get_ack_timeout, and
        /// NO_CMD means the needed cmd field is still 0xFF.
        /// </summary>
        public static readonly int STM32_ERR_OK = 0;
        public static readonly int STM32_ERR_UNKNOWN = 1;
        public static readonly int STM32_ERR_NACK = 2;
        public static readonly int STM32_ERR_NO_CMD = 3;
        
        /// <summary>
        /// Flash page sizes in bytes from FLASH_START_ADDRESS: four 16 KiB pages, one 64 KiB page,
        /// then 128 KiB pages. The trailing zero makes the page-mapping loops keep reusing the last
        /// size. With 512 KiB between the flash start and end, this gives 8 pages.
        /// </summary>
        public static readonly int[] P_SIZE = {0x04000, 0x04000, 0x04000, 0x04000, 0x10000, 0x20000, 0x0 };

        /// <summary>
        /// Opcode the bootloader advertised for each operation, chosen from its GET reply; 0xFF
        /// marks an operation it did not list.
        /// </summary>
        public struct Stm32Cmd
        {
            public byte get;		// Gets the version and the allowed commands supported by the current version of the protocol
            public byte gvr;		// Gets the version and the Read Protection status of the NVM
            public byte gid;		// Gets the chip ID
            public byte rm;		// Reads up to 256 bytes of memory area
            public byte go;		// Jumps to user application code located in flash memory or in SRAM
            public byte wm;		// Writes up to 256 bytes into RAM or flash memory
            public byte er;		// Erases from one to all the flash memory pages
            public byte wp;		// Enables the write protection for a group of sectors
            public byte uw;		// Disables the write protection for all flash memory sectors
            public byte rp;		// Enables the read protection
            public byte ur;		// Disables the read protection
            public byte crc;		// Computes the CRC of pages of flash memory
        }

        /// <summary>
        /// Maps the version byte read by GVR to the length byte stm32_guess_len_cmd should expect
        /// in the GET reply.
        /// </summary>
        public static readonly Dictionary<byte, byte> i2c_cmd_get_reply = new Dictionary<byte, byte>
        {
                { 0x10, 0x0B },	// STM32F373 Returns 14 bytes
                { 0x11, 0x11 },	// STM32F303 Returns 18 bytes
                { 0x12, 0x12},
        };
        /// <summary>
        /// blversion is first set from GVR and then replaced by the version byte in the GET reply.
        /// pid holds the two GID bytes, high byte first.
        /// </summary>
        public byte                             blversion;
        public Stm32Cmd                         cmd;
        public ushort                           pid;

        /// <summary>
        /// Marks every command as unsupported, so that newer accepts the first advertised opcode
        /// and callers can detect commands that GET never listed.
        /// </summary>
        public StMcu()
        {
            this.cmd.get = 0xFF;	// Gets the version and the allowed commands supported by the current version of the protocol
            this.cmd.gvr = 0xFF;	// Gets the version and the Read Protection status of the NVM
            this.cmd.gid = 0xFF;	// Gets the chip ID
            this.cmd.rm = 0xFF;		// Reads up to 256 bytes of memory area
            this.cmd.go = 0xFF;		// Jumps to user application code located in flash memory or in SRAM
            this.cmd.wm = 0xFF;		// Writes up to 256 bytes into RAM or flash memory
            this.cmd.er = 0xFF;		// Erases from one to all the flash memory pages
            this.cmd.wp = 0xFF;		// Enables the write protection for a group of sectors
            this.cmd.uw = 0xFF;		// Disables the write protection for all flash memory sectors
            this.cmd.rp = 0xFF;		// Enables the read protection
            this.cmd.ur = 0xFF;		// Disables the read protection
            this.cmd.crc = 0xFF;	// Computes the CRC of pages of flash memory			
        }

        /// <summary>
        /// The device is stored in the base class field dev, and all I2C transfers in this class go
        /// through it.
        /// </summary>
        public StMcu(ref HidDevice hiddev) : this()
        {
            this.dev = hiddev;
        }

        #region Application Level

        /// <summary>
        /// Makes up to five attempts. Each attempt writes a mode-change request to
        /// I2C_VERSION_SLAVE, waits 500 ms, writes a status query and reads 9 status bytes. Bit 0
        /// of the eighth byte set means the chip is in bootloader mode. Any I2C error ends the
        /// method with false at once.
        /// </summary>
        public bool EnterISPMode()
        {
            byte[] cmd = { 0x86, 0x03, 0xFE, 0x00, 0x00, 0x02, 0x01, 0x47 };
            byte[] cmd_status = { 0x85 , 0x01 , 0xFE , 0x00 , 0x00 , 0x02 , 0x47 };
			byte[] arr = new byte[9];

            // The i == 4 branch returns false after the fifth failed check, so the loop never ends
            // just by running out of attempts.
            for (int i = 0; i < 5; i++)
            {
                // cmd to enter stm32f373 firmware update mode
                if (this.dev.WriteI2C(I2C_VERSION_SLAVE, 0x51, cmd, cmd.Length) != 0)
                {
                    Logger.LogLine("STM32 enterISP write Fail");
                    return false;
                }
                Thread.Sleep(500);

                // check STM32f373 mode status
                if (this.dev.WriteI2C(I2C_VERSION_SLAVE, 0x51, cmd_status, cmd_status.Length) != 0)
                {
                    Logger.LogLine("STM32 check mux status write Fail");
                    return false;
                }
                if (this.dev.ReadI2C(I2C_VERSION_SLAVE, 0, arr, arr.Length) != 0)
                {
                    Logger.LogLine("STM32 check mux status read Fail");
                    return false;
                }
                if ((arr[7] & 1) != 0) { // in isp mode
                    break;
                }
                else if (i == 4)
                {
                    Logger.LogLine("STM32 enterISP Fail");
                    return false;
                }
            }
            return true;
        }

		/// <summary>
		/// Sends a 7-byte request carrying the MCU index, then parses version text from a 32-byte
		/// reply. It makes up to 20 attempts with 500 ms pauses between them. It returns true even
		/// when no text is read; in that case the version is set to an empty string, so callers
		/// must check that value instead.
		/// </summary>
		public override bool Version(ref MonitorInfo Monitor, int index)
		{
            StringBuilder verSB = new StringBuilder();
            // i2c addr = 0xFE
            // Sub addr = 0x00
            // index = mcu index
            // read number of payload bytes  (must be 1)
            byte[] cmd = { 0x85, 0x01, 0xFE, 0x00, (byte)index, 0x01, 0x44 };
            // The last byte becomes a checksum: it starts at 0x3F and is XORed with every earlier
            // byte. For index 0 this gives 0x3F^0x85^0x01^0xFE^0x00^0x00^0x01 = 0x44, and other
            // indexes change the result through byte 4.
            cmd[cmd.Length - 1] = 0x3F;

			for (int i=0;i<cmd.Length-1;i++) {
				cmd[cmd.Length-1]^=cmd[i];
			}
            byte[] reading = new byte[32];
            for (int retry = 0; retry < 20; retry++)
            {
                if (retry > 0)
                {
                    Logger.LogLine("Retry get StMcu version");
                    Thread.Sleep(500);
                }

                // Clears text from an earlier attempt so that a partial reply does not carry over.
                verSB.Length = 0;
                if (this.dev.WriteI2C(I2C_VERSION_SLAVE, 0x51, cmd, cmd.Length) == 0)
                {
                    Thread.Sleep(500);
					if (this.dev.NoStopReadI2C(I2C_VERSION_SLAVE, 0x51, null, 0,reading,reading.Length) == 0)
                    {
						Logger.LogArray("0xFE 0x00 0x00 0x01 read:",reading,0,32);
						
						// reading[1] is taken as 0x80 plus the reply length. Five of those bytes
						// are header, and the version text starts at offset 7, up to the end of
						// reading. Zero bytes are skipped.
						for (int i=0; i<(reading[1]-0x80-5) && 7+i<reading.Length;i++)
						{
							// For example, reading[1] = 0x8A gives 5 characters taken from
							// reading[7..11]. A value below 0x86 makes the bound zero or negative,
							// so no text is taken and the attempt is retried.
							if (reading[7+i] != 0)
								verSB.Append(Convert.ToChar(reading[7+i]));
						}
						// Only non-empty text counts as success; otherwise the next attempt runs.
						if (verSB.Length != 0) {
							Monitor.mcus[index].version = verSB.ToString();
							return true;
						}
					}
				}
            }
            Monitor.mcus[index].version = "";
			return true;
		}

        /// <summary>
        /// Runs the steps in a fixed order: init, erase and write-verify. Progress reaches 10% and
        /// then 20% of the caller's range before the writing starts. binreader is read sequentially
        /// from its current position for Imagelength bytes, so it must be positioned at the start
        /// of the image data.
        /// </summary>
        public override bool Update(ref BackgroundWorker worker, ref BinaryReader binreader, BinFileInfo bin, int progress_start, int progress_end)
        {
            Logger.LogLine("StMcu Update:" + DateTime.Now.ToString("HH:mm:ss tt"));

            if (!this.stm32_init())
            {
                FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_UPDATE;
                return false;
            }

            // The multiplication happens before the division to keep integer precision; for
            // example, start 40 and end 60 give 40 + 20*10/100 = 42.
            int progress = progress_start + (progress_end - progress_start) * 10 / 100;
            worker.ReportProgress(progress, FirmWareUpdateForm.stringRM.GetString("UPDATING"));

            // for erase
            int end_addr = bin.flashStartAddr + bin.Imagelength;
            // spage is the page that contains the first image byte.
            int spage = flash_addr_to_page_floor(bin.flashStartAddr);
            int pages;

            // An image that starts in page 0 and ends exactly at FLASH_END_ADDRESS gets a mass
            // erase. Otherwise the count runs up to the page holding the last byte: for example,
            // start 0x8004000 with length 0x100 gives spage 1, the ceil of 0x8004100 is 2, and so
            // 1 page is erased.
            if (spage == 0 && end_addr == FLASH_END_ADDRESS)
            {
                pages = STM32_MASS_ERASE;
            }
            else
            {
                pages = flash_addr_to_page_ceil(end_addr) - spage;
            }

            if (this.stm32_erase_memory(spage, pages) != STM32_ERR_OK)
            {
                Logger.LogLine("stm32_erase_memory fail");
                FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_ERASE;
                return false;
            }

            progress = progress_start + (progress_end - progress_start) * 20 / 100;
            worker.ReportProgress(progress, FirmWareUpdateForm.stringRM.GetString("UPDATING"));

            // stm32_write_verify and the methods it calls set their own error flags, so this step
            // adds none.
            if (!this.stm32_write_verify(ref bin, ref binreader, ref worker, progress, progress_end))
            {
                return false;
            }

            worker.ReportProgress(progress_end, FirmWareUpdateForm.stringRM.GetString("UPDATING"));

            Logger.LogLine("StMcu Update End:" + DateTime.Now.ToString("HH:mm:ss tt"));

            return true;
        }
        #endregion

        #region HardWare Level
        /// <summary>
        /// The order matters: GVR sets blversion, which picks the expected GET length; GET fills
        /// cmd; GID is then sent using cmd.gid.
        /// </summary>
        public bool stm32_init()
        {
            if (!this.stm32_get_bootloader_version())
            {
                return false;
            }

            if (!this.stm32_get_bootloader_info())
            {
                return false;
            }

            if (!this.stm32_get_deviceId())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// GVR reply: a one-byte version is read after the command ACK, and then a second ACK
        /// closes the exchange.
        /// </summary>
        private bool stm32_get_bootloader_version()
        {
            byte[] buf = new byte[257];

            if (this.stm32_send_command(STM32_CMD_GVR) != STM32_ERR_OK)
            {
                Logger.LogLine("STM32 get bootloader version send command fail");
                return false;
            }

            if (this.dev.ReadI2C(I2C_SLAVE, 0x00, buf, 1) != 0)
            {
                Logger.LogLine("STM32 get bootloader version read fail");
                return false;
            }

            this.blversion = buf[0];

            if (this.stm32_get_ack() != STM32_ERR_OK)
            {
                Logger.LogLine("STM32 get bootloader version ack fail");
                return false;
            }

            return true;
        }

        /// <summary>
        /// stm32_guess_len_cmd reads the GET reply into buf: buf[0] holds the count minus one,
        /// buf[1] the version and the following bytes the opcodes. The 257-byte buffer fits the
        /// largest reply, which has a length byte of 255 plus 2.
        /// </summary>
        private bool stm32_get_bootloader_info()
        {
            byte[] buf = new byte[257];
            byte len, val;
            int unknown = 0;

            if (i2c_cmd_get_reply.ContainsKey(this.blversion))
            {
                len = i2c_cmd_get_reply[this.blversion];
            }
            else
            {
                len = STM32_CMD_GET_LENGTH;
            }

            if (this.stm32_guess_len_cmd(STM32_CMD_GET, buf, len) != STM32_ERR_OK)
            {
                Logger.LogLine("STM32 get bootloader information fail");
                return false;
            }

            // The byte cast wraps when buf[0] is 0xFF, giving len 0, so no opcodes are parsed. For
            // example, a length byte of 0x0B gives len 12, and the opcodes are buf[2] through
            // buf[12].
            len = (byte)(buf[0]+1);
            this.blversion = buf[1];

            for (int i = 1; i < len; i++)
            {
                val = buf[i + 1];
                // When an operation has several opcodes, newer keeps the highest one listed. For
                // example, if both 0x31 and 0x32 appear, cmd.wm becomes 0x32. Unknown bytes are
                // logged on one line, which is closed after the loop.
                switch (val)
                {
                    case STM32_CMD_GET:
                        this.cmd.get = val;
                        break;
                    case STM32_CMD_GVR:
                        this.cmd.gvr = val;
                        break;
                    case STM32_CMD_GID:
                        this.cmd.gid = val;
                        break;
                    case STM32_CMD_RM:
                        this.cmd.rm = val;
                        break;
                    case STM32_CMD_GO:
                        this.cmd.go = val;
                        break;
                    case STM32_CMD_WM:
                    case STM32_CMD_WM_NS:
                        this.cmd.wm = this.newer(this.cmd.wm, val);
                        break;
                    case STM32_CMD_ER:
                    case STM32_CMD_EE:
                    case STM32_CMD_EE_NS:
                        this.cmd.er = this.newer(this.cmd.er, val);
                        break;
                    case STM32_CMD_WP:
                    case STM32_CMD_WP_NS:
                        this.cmd.wp = this.newer(this.cmd.wp, val);
                        break;
                    case STM32_CMD_UW:
                    case STM32_CMD_UW_NS:
                        this.cmd.uw = this.newer(this.cmd.uw, val);
                        break;
                    case STM32_CMD_RP:
                    case STM32_CMD_RP_NS:
                        this.cmd.rp = this.newer(this.cmd.rp, val);
                        break;
                    case STM32_CMD_UR:
                    case STM32_CMD_UR_NS:
                        this.cmd.ur = this.newer(this.cmd.ur, val);
                        break;
                    case STM32_CMD_CRC:
                        this.cmd.crc = this.newer(this.cmd.crc, val);
                        break;
                    default:
                        if (unknown++ == 0)
                        {
                            Logger.Log("GET returns unknown commands (0x" + val.ToString("X2"));
                        }
                        else
                        {
                           Logger.Log(",0x" + val.ToString("X2"));
                        }
                        continue;
                }
            }
            if (unknown > 0)
            {
                Logger.Log("(\n");
            }
            // The bootloader sends a final ACK after the GET data, and it must be read before the
            // next command.
            if (this.stm32_get_ack() != STM32_ERR_OK)
            {
                Logger.LogLine("STM32 get bootloader info ack fail");
                return false;
            }

            // GET, GVR and GID are required; the other commands are checked later by the methods
            // that use them.
            if (this.cmd.get == 0xFF || this.cmd.gvr == 0xFF || this.cmd.gid == 0xFF)
            {
                Logger.LogLine("Error: bootloader did not returned correct information from GET command");
                return false;
            }

            return true;
        }

        /// <summary>
        /// GID with an expected length byte of 1 returns two PID bytes, which are combined high
        /// byte first into pid. A reply with fewer than two bytes is rejected, and any extra bytes
        /// are only logged.
        /// </summary>
        private bool stm32_get_deviceId()
        {
            byte[] buf = new byte[257];
            
            if (this.stm32_guess_len_cmd(this.cmd.gid, buf, 1) != STM32_ERR_OK)
            {
                Logger.LogLine("Error: get device ID fail");
                return false;
            }

            byte len = (byte)(buf[0]+1);

            if (len < 2)
            {
                Logger.LogLine("Only " + len + " bytes sent in the PID, unknown/unsupported device");
                return false;
            }

            this.pid = (ushort)((buf[1] << 8) | (buf[2]));

            if (len > 2)
            {
                Logger.LogLine("his bootloader returns  " + len + " extra bytes in PID");

                for (int i = 2; i <= len; i++)
                {
                    Logger.Log(" " + buf[i].ToString("X2"));
                }

                Logger.LogLine("");
            }

            if (this.stm32_get_ack() != STM32_ERR_OK)
            {
                Logger.LogLine("Error: get device ID ack fail");
                return false;
            }

            return true;
        }

        /// <summary>
        /// With timeout 0, the ACK is read once with no BUSY wait.
        /// </summary>
        public int stm32_send_command(byte cmd)
        {
            return this.stm32_send_command_timeout(cmd, 0);
        }

        /// <summary>
        /// The command byte goes out as the I2C sub-address, with its bitwise complement as the one
        /// data byte; for example, GID 0x02 is sent with 0xFD. Every reply other than ACK becomes
        /// STM32_ERR_UNKNOWN, so callers never see STM32_ERR_NACK from here. Mass erase and read
        /// memory also use this method to send parameter bytes.
        /// </summary>
        public int stm32_send_command_timeout(byte cmd, int timeout)
        {
            byte[] buf = new byte[1];
            buf[0] = (byte)(cmd ^ 0xFF);

            if (this.dev.WriteI2C(I2C_SLAVE, cmd, buf, 1) != 0)
            {
                return STM32_ERR_UNKNOWN;
            }

            int ret = this.stm32_get_ack_timeout(timeout);
            if (ret == STM32_ERR_OK)
            {
                return STM32_ERR_OK;
            }
            else if (ret == STM32_ERR_NACK)
            {
                Logger.LogLine("Got NACK from device on command 0x" + cmd.ToString("X2"));
            }
            else
            {
                Logger.LogLine("Unexpected reply from device on command 0x" + cmd.ToString("X2"));
            }
            return STM32_ERR_UNKNOWN;
        }

        public int stm32_get_ack()
        {
            return this.stm32_get_ack_timeout(0);
        }

        /// <summary>
        /// Polls one reply byte every 100 ms. Read errors and BUSY replies are retried while t
        /// stays below timeout*10, and any other unexpected byte fails at once. With timeout 0
        /// there is one read, and BUSY still fails after one 100 ms pause; timeout 1 allows up to
        /// 11 reads, about one second.
        /// </summary>
        public int stm32_get_ack_timeout(int timeout)
        {
            byte[] buf = new byte[1];

            int t = 0;
            while (t <= timeout * 10)
            {
                if (this.dev.ReadI2C(I2C_SLAVE, 0, buf, 1) != 0)
                {
                    if (t < timeout * 10)
                    {
                        t++;
                        Thread.Sleep(100);
                        continue;
                    }
                    else
                    {
                        return STM32_ERR_UNKNOWN;
                    }
                }

                if (buf[0] == STM32_ACK)
                {
                    return STM32_ERR_OK;
                }
                else if (buf[0] == STM32_NACK)
                {
                    return STM32_ERR_NACK;
                }
                else if (buf[0] != STM32_BUSY)
                {
                    Logger.LogLine("stm32_get_ack_retry got 0x" + buf[0].ToString("X2"));
                    return STM32_ERR_UNKNOWN;
                }
                
                t++;
                Thread.Sleep(100);
            }

            return STM32_ERR_UNKNOWN;
        }

        /// <summary>
        /// Sends cmd and reads len+2 bytes, and accepts the reply only if its first byte equals
        /// len. On a mismatch it resyncs, resends cmd, reads just the length byte the device
        /// reports, uses that as len, resyncs again and tries once more. A second mismatch fails.
        /// data must hold at least len+2 bytes.
        /// </summary>
        public int stm32_guess_len_cmd(byte cmd, byte[] data, int len)
        {
            int retry;

            for (retry = 0; retry < 2; retry++)
            {
                if (this.stm32_send_command(cmd) != STM32_ERR_OK)
                {
                    return STM32_ERR_UNKNOWN;
                }
                
	            // Try to get as many bytes as indicated by len
                if (this.dev.ReadI2C(I2C_SLAVE, 0, data, len+2) == 0 && (byte)len == data[0])
                {
                    break;
                }

                if (retry == 1)
                {
                    return STM32_ERR_UNKNOWN;
                }

                if (this.stm32_resync() != STM32_ERR_OK)
                {
                    return STM32_ERR_UNKNOWN;
                }

                if (this.stm32_send_command(cmd) != STM32_ERR_OK)
                {
                    return STM32_ERR_UNKNOWN;
                }
                                
				// get as many bytes as the device is sending
                if (this.dev.ReadI2C(I2C_SLAVE, 0, data, 1) != 0)
                {
                    return STM32_ERR_UNKNOWN;
                }
                
                len = data[0];
                Logger.LogLine("Re sync len =" + data[0]);
                
                if (this.stm32_resync() != STM32_ERR_OK)
                {
                    return STM32_ERR_UNKNOWN;
                }
            }
            return STM32_ERR_OK;
        }

        /// <summary>
        /// Writes sub-address 0xFF with data 0x00 and reads one byte, repeating every 500 ms. A
        /// NACK reply is taken as the device being back in sync. I2C errors and other replies use
        /// up attempts: 0x23*2 gives up to 71 attempts, about 35 s.
        /// </summary>
        public int stm32_resync()
        {
            byte[] buflen = new byte[1];
            byte[] ack = new byte[1];
            buflen[0] = 0x00;
			int t = 0;

            while (t <= STM32_RESYNC_TIMEOUT*2)
            {
                if (this.dev.WriteI2C(I2C_SLAVE, 0xFF, buflen, 1) != 0)
                {
                    if (t < STM32_RESYNC_TIMEOUT*2)
                    {
                        t++;
                        Thread.Sleep(500);
                        continue;
                    }
                    else
                    {
                        return STM32_ERR_UNKNOWN;
                    }
                }

                if (this.dev.ReadI2C(I2C_SLAVE, 0, ack, 1) != 0)
                {
                    if (t < STM32_RESYNC_TIMEOUT*2)
                    {
                        t++;
                        Thread.Sleep(500);
                        continue;
                    }
                    else
                    {
                        return STM32_ERR_UNKNOWN;
                    }
                }

                if (ack[0] == STM32_NACK)
                {
                    return STM32_ERR_OK;
                }
                t++;
                Thread.Sleep(500);
            }
		    return STM32_ERR_UNKNOWN;
        }

        /// <summary>
        /// Chooses between two opcodes for the same operation: 0xFF means nothing has been chosen
        /// yet, so the first value is taken, and after that the higher value wins. For example,
        /// prev 0x43 and a 0x44 give 0x44, and the reverse order also gives 0x44.
        /// </summary>
        public byte newer(byte prev, byte a)
        {
            if (prev == 0xFF)
            {
                return a;
            }
            else if (prev > a)
            {
                return prev;
            }
            return a;
        }

        /// <summary>
        /// Walks P_SIZE from the flash start to find the page that contains addr. For example,
        /// 0x8014000 is offset 0x14000; after four 16 KiB pages, 0x4000 is left, which is below
        /// 0x10000, so the result is page 4. Addresses below the flash start give a negative offset
        /// and return 0.
        /// </summary>
        public int flash_addr_to_page_floor(int addr)
        {
            int page = 0;
            int i = 0;
            addr -= FLASH_START_ADDRESS;
            while (addr >= P_SIZE[i])
            {
                addr -= P_SIZE[i];
                page++;
                if (P_SIZE[i + 1] > 0)
                {
                    i++;
                }
            }
            return page;
        }

        /// <summary>
        /// Same walk as the floor version, but any bytes left over count as one more page. For
        /// example, 0x8014000 gives 5 and FLASH_END_ADDRESS gives exactly 8.
        /// </summary>
        public int flash_addr_to_page_ceil(int addr)
        {
            int page = 0;
            int i = 0;
            addr -= FLASH_START_ADDRESS;
            while (addr >= P_SIZE[i])
            {
                addr -= P_SIZE[i];
                page++;
                if (P_SIZE[i + 1] > 0)
                {
                    i++;
                }
            }
            return (addr > 0) ? page + 1 : page;
        }

        /// <summary>
        /// Rejects a count of zero or less and ranges past STM32_MAX_PAGES; the mass-erase sentinel
        /// skips the end check. It then needs cmd.er and erases in batches of at most 0x200 pages,
        /// stopping at the first batch that fails. For example, 1000 pages are sent as 512 and then
        /// 488.
        /// </summary>
        public int stm32_erase_memory(int spage, int pages)
        {
            int val;

            if (pages <= 0 || spage > STM32_MAX_PAGES || (pages != STM32_MASS_ERASE && spage + pages > STM32_MAX_PAGES))
            {
                Logger.LogLine("ERASE range error");
                return STM32_ERR_UNKNOWN;
            }

            if (this.cmd.er == 0xFF)
            {
                Logger.LogLine("Error: ERASE command not implemented in bootloader.");
                return STM32_ERR_NO_CMD;
            }

            
            if (pages == STM32_MASS_ERASE)
            {
                if (!F_NO_ME)
                {
                    return stm32_mass_erase();
                }
                else
                {
                    pages = this.flash_addr_to_page_ceil(FLASH_END_ADDRESS);
                }
            }

            while (pages > 0)
            {
                val = (pages <= 0x200) ? pages : 0x200;

                int ret = this.stm32_pages_erase(spage, val);

                if (ret != STM32_ERR_OK)
                {
                    return ret;
                }

                spage += val;
                pages -= val;
            }

            return STM32_ERR_OK;
        }

        /// <summary>
        /// There are two forms, chosen by cmd.er. With STM32_CMD_ER it sends 0xFF with complement
        /// 0x00 as a command. Otherwise it writes sub-address 0xFF followed by 0xFF 0x00, where the
        /// last byte is the XOR of the two before it. Both forms wait up to
        /// STM32_MASSERASE_TIMEOUT, about 35 s, for the ACK.
        /// </summary>
        public int stm32_mass_erase()
        {
            byte[] buf = new byte[2];

            if (this.stm32_send_command(this.cmd.er) != STM32_ERR_OK)
            {
                Logger.LogLine("Can't initiate chip mass erase!");
                return STM32_ERR_UNKNOWN;
            }

            if (this.cmd.er == STM32_CMD_ER)
            {
                if (this.stm32_send_command_timeout(0xFF, STM32_MASSERASE_TIMEOUT) != STM32_ERR_OK)
                {
                    this.stm32_warn_stretching("mass erase");
                    return STM32_ERR_UNKNOWN;
                }
            }
            else
            {
                buf[0] = 0xFF;
                buf[1] = 0x00;

                if (this.dev.WriteI2C(I2C_SLAVE, 0xFF, buf, 2) != 0)
                {
                    Logger.LogLine("Mass erase error.");
                    return STM32_ERR_UNKNOWN;
                }

                if (this.stm32_get_ack_timeout(STM32_MASSERASE_TIMEOUT) != STM32_ERR_OK)
                {
                    Logger.LogLine("Mass erase failed. Try specifying the number of pages to be erased.");
                    if (this.cmd.er != STM32_CMD_EE_NS)
                    {
                        this.stm32_warn_stretching("mass erase");
                    }
                    return STM32_ERR_UNKNOWN;
                }
            }

            return STM32_ERR_OK;
        }

        /// <summary>
        /// With STM32_CMD_ER this hands off to stm32_regular_erase. Otherwise there are two phases.
        /// First the count minus one is sent as 16 bits: the high byte as sub-address, then the low
        /// byte and their XOR. Then each page number is sent as 16 bits, high byte first: the first
        /// page's high byte is the sub-address, and an XOR of all page bytes ends the data. For
        /// example, spage 2 and pages 3 send 0x00 then 0x02 0x00 0x03 0x00 0x04 0x05.
        /// </summary>
        public int stm32_pages_erase(int spage, int pages)
        {
            int pg_num;
            byte pg_byte;
            byte cs = 0;
            int offset = 0;

            if (this.stm32_send_command(this.cmd.er) != STM32_ERR_OK)
            {
                Logger.LogLine("Can't initiate chip mass erase!");
                return STM32_ERR_UNKNOWN;
            }

            if (this.cmd.er == STM32_CMD_ER)
            {
                // Regular erase
                return this.stm32_regular_erase(spage, pages);
            }

            byte[] buf = new byte[3];
            // Page-by-page
            byte pg_byte_h = (byte)((pages - 1) >> 8);
            cs ^= pg_byte_h;

            pg_byte = (byte)((pages - 1) & 0xFF);
            buf[offset++] = pg_byte;
            cs ^= pg_byte;

            buf[offset++] = cs;
            if (this.dev.WriteI2C(I2C_SLAVE, pg_byte_h, buf, offset) != 0)
            {
                Logger.LogLine("Page-by-page erase error.Write page length fail.");
                return STM32_ERR_UNKNOWN;
            }

            if (this.stm32_get_ack_timeout(pages * STM32_PAGEERASE_TIMEOUT) != STM32_ERR_OK)
            {
                Logger.LogLine("Page-by-page erase failed. get ACK for Write page length fail.");
                if (this.cmd.er != STM32_CMD_EE_NS)
                {
                    this.stm32_warn_stretching("erase");
                }
                return STM32_ERR_UNKNOWN;
            }

            // Two bytes per page plus a checksum; the first page's high byte goes out as the
            // sub-address, so one slot stays unused.
            buf = new byte[2 * pages + 1];
            cs = 0;
            offset = 0;

            for (pg_num = spage; pg_num < spage + pages; pg_num++)
            {
                pg_byte = (byte)((pg_num) >> 8);
                cs ^= pg_byte;
                if (pg_num == spage)
                {
                    pg_byte_h = pg_byte;			// first page: CMD byte
                }
                else
                {
                    buf[offset++] = pg_byte;		// other pages: DATA bytes
                }
                pg_byte = (byte)((pg_num) & 0xFF);
                cs ^= pg_byte;
                buf[offset++] = pg_byte;
            }

            buf[offset++] = cs;
            if (this.dev.WriteI2C(I2C_SLAVE, pg_byte_h, buf, offset) != 0)
            {
                Logger.LogLine("Page-by-page erase error.");
                return STM32_ERR_UNKNOWN;
            }

            if (this.stm32_get_ack_timeout(pages * STM32_PAGEERASE_TIMEOUT) != STM32_ERR_OK)
            {
                Logger.LogLine("Page-by-page erase failed. Check the maximum pages your device supports.");
                if (this.cmd.er != STM32_CMD_EE_NS)
                {
                    this.stm32_warn_stretching("erase");
                }
                return STM32_ERR_UNKNOWN;
            }

            return STM32_ERR_OK;
        }

        /// <summary>
        /// Sends the count minus one as sub-address, one byte per page number and an XOR of all
        /// those bytes. Only the low 8 bits of the count and of each page number are sent. For
        /// example, spage 0 and pages 2 send sub-address 0x01, then 0x00 0x01 and checksum 0x00.
        /// </summary>
        private int stm32_regular_erase(int spage, int pages)
        {
            int pg_num;
            byte cs = 0;
            int offset = 0;
            byte[] buf = new byte[pages + 1];
            byte page_h = (byte)(pages - 1);

            cs ^= (byte)((pages - 1));
            for (pg_num = spage; pg_num < pages + spage; pg_num++)
            {
                buf[offset++] = (byte)pg_num;
                cs ^= (byte)pg_num;
            }
            buf[offset++] = cs;
            if (this.dev.WriteI2C(I2C_SLAVE, page_h, buf, offset) != 0)
            {
                Logger.LogLine("Erase failed.");
                return STM32_ERR_UNKNOWN;
            }

            if (this.stm32_get_ack_timeout(pages * STM32_PAGEERASE_TIMEOUT) != STM32_ERR_OK)
            {
                this.stm32_warn_stretching("erase");
                return STM32_ERR_UNKNOWN;
            }

            return STM32_ERR_OK;
        }

        /// <summary>
        /// Requires len from 1 to 256, a 4-byte-aligned address and an advertised cmd.wm; len 0
        /// succeeds without any traffic. The address is sent with its top byte as sub-address, then
        /// three bytes and the XOR of all four: 0x08000100 sends 0x08, then 0x00 0x01 0x00 0x09.
        /// data must hold at least len bytes.
        /// </summary>
        public int stm32_write_memory(int address, byte[] data, int len)
        {
            byte cs;
            byte[] buf = new byte[STM32_MAX_TX_FRAME+1];

            if (len <= 0)
            {
                return STM32_ERR_OK;
            }

            if (len > STM32_MAX_TX_FRAME)
            {
                Logger.LogLine("Error: WRITE length limit at 256 bytes");
                return STM32_ERR_UNKNOWN;
            }
            
            if ((address & 0x3) > 0)
            {
                Logger.LogLine("Error: WRITE address must be 4 byte aligned");
                return STM32_ERR_UNKNOWN;
            }

            if (this.cmd.wm == 0xFF)
            {
                Logger.LogLine("Error: WRITE command not implemented in bootloader");
                return STM32_ERR_NO_CMD;
            }

            if (this.stm32_send_command(this.cmd.wm) != STM32_ERR_OK)
            {
                return STM32_ERR_UNKNOWN;
            }

            byte addrHigh = (byte)(address >> 24);
            buf[0] = (byte)((address >> 16) & 0xFF);
            buf[1] = (byte)((address >> 8) & 0xFF);
            buf[2] = (byte)(address & 0xFF);
            buf[3] = (byte)(addrHigh ^ buf[0] ^ buf[1] ^ buf[2]);
            if (this.dev.WriteI2C(I2C_SLAVE, addrHigh, buf, 4) != 0)
            {
                return STM32_ERR_UNKNOWN;
            }

            if (this.stm32_get_ack() != STM32_ERR_OK)
            {
                return STM32_ERR_UNKNOWN;
            }

            // The length is rounded up to a multiple of 4, and the padding is 0xFF. For example,
            // len 5 sends sub-address 7, five data bytes, three 0xFF bytes and a checksum that
            // starts from 7. len 256 uses sub-address 0xFF and fills the 257-byte buffer.
            int tx_length = (len + 3) & ~3;
            cs = (byte)(tx_length - 1);
            addrHigh = (byte)(tx_length - 1);
            int i;
            for (i = 0; i < len; i++)
            {
                cs ^= data[i];
                buf[i] = data[i];
            }
            for (i = len; i < tx_length; i++)
            {
                cs ^= 0xFF;
                buf[i] = 0xFF;
            }
            buf[tx_length] = cs;

            if (this.dev.WriteI2C(I2C_SLAVE, addrHigh, buf, tx_length + 1) != 0)
            {
                return STM32_ERR_UNKNOWN;
            }

            if (this.stm32_get_ack_timeout(STM32_BLKWRITE_TIMEOUT) != STM32_ERR_OK)
            {
                if (this.cmd.wm != STM32_CMD_WM_NS)
                {
                    this.stm32_warn_stretching("write");
                }
                return STM32_ERR_UNKNOWN;
            }
            return STM32_ERR_OK;
        }

        /// <summary>
        /// Uses the same address phase and preconditions as stm32_write_memory but needs no
        /// alignment. The byte count minus one then goes out as a command with its complement, for
        /// example 256 as 0xFF 0x00, and len bytes are read straight into data, which must be at
        /// least that long.
        /// </summary>
        public int stm32_read_memory(int address, byte[] data, int len)
        {
            byte[] addr = new byte[4];
		    if (len <= 0)
		    {
			    return STM32_ERR_OK;
            }

		    if (len > STM32_MAX_RX_FRAME)
		    {
                Logger.LogLine("Error: READ length limit at 256 bytes");			    
                return STM32_ERR_UNKNOWN;
            }

		    if (this.cmd.rm == 0xFF)
		    {
                Logger.LogLine("Error: READ command not implemented in bootloader.");
                return STM32_ERR_NO_CMD;
            }

		    if (this.stm32_send_command(this.cmd.rm) != STM32_ERR_OK)
		    {
            	return STM32_ERR_UNKNOWN;
            }

		    byte addrHigh = (byte)(address >> 24);
		    addr[0] = (byte)((address >> 16) & 0xFF);
		    addr[1] = (byte)((address >> 8) & 0xFF);
		    addr[2] = (byte)(address & 0xFF);
		    addr[3] = (byte)(addrHigh ^ addr[0] ^ addr[1] ^ addr[2]);

            if (this.dev.WriteI2C(I2C_SLAVE, addrHigh, addr, 4) != 0)
		    {
			    return STM32_ERR_UNKNOWN;
            }


            if (this.stm32_get_ack() != STM32_ERR_OK)
		    {
			    return STM32_ERR_UNKNOWN;
            }

		    if (this.stm32_send_command((byte)(len-1)) != STM32_ERR_OK)
		    {
			    return STM32_ERR_UNKNOWN;
            }

		    if (this.dev.ReadI2C(I2C_SLAVE, 0, data, len) != 0)
		    {
            	return STM32_ERR_UNKNOWN;
            }

		    return STM32_ERR_OK;
        }

        /// <summary>
        /// Logged after erase or write ACK timeouts, except for the _NS command variants where
        /// callers skip it.
        /// </summary>
        public void stm32_warn_stretching(string s)
        {
            Logger.LogLine("Attention !!!");
            Logger.LogLine("tThis " + s + " error could be caused by your I2C");
            Logger.LogLine("\tcontroller not accepting \"clock stretching\"");
            Logger.LogLine("\tas required by bootloader.");
        }
        /// <summary>
        /// Writes the image in chunks of up to 256 bytes from bin.flashStartAddr, reading each
        /// chunk from binreader and verifying it. For example, 1000 bytes make total_turn 4, with
        /// chunks of 256, 256, 256 and 232. Progress is reported before each chunk, so the last
        /// report reaches write_end before that chunk is written. An empty image writes nothing and
        /// returns true.
        /// </summary>
        public bool stm32_write_verify(ref BinFileInfo bin,ref BinaryReader binreader, ref BackgroundWorker worker,int write_start, int write_end)
        {
            int end_addr = bin.flashStartAddr + bin.Imagelength;
            int addr = bin.flashStartAddr;
            int len = 0;
            int total_len = bin.Imagelength;
            int total_turn = total_len / STM32_MAX_TX_FRAME + ((total_len % STM32_MAX_TX_FRAME == 0) ? 0 : 1);
            int progress;
            int turn = 1;
            while (addr < end_addr && len < total_len)
            {
                progress = write_start + (write_end - write_start) * turn / total_turn;
                worker.ReportProgress(progress, FirmWareUpdateForm.stringRM.GetString("UPDATING"));
                int rest = (int)(end_addr - addr);
                int curlen = STM32_MAX_TX_FRAME > rest ? rest : STM32_MAX_TX_FRAME;
                curlen = curlen > total_len - len ? total_len - len : curlen;

                Byte[] result_b = binreader.ReadBytes(curlen);
                if (!stm32_write_verify_partial(ref result_b,addr,curlen,ref worker))
                {
                    FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_VERIFY;
                    return false;
                }

                addr += curlen;
                len += curlen;

                turn++;
            }
            return true;
        }

        /// <summary>
        /// Reads len bytes in chunks of at most 256 and assigns result only after every chunk
        /// succeeds. For len 0, result becomes an empty array.
        /// </summary>
        public bool stm32_read_flash(int addr,int len, ref byte[] result)
        {
            List<byte> readall = new List<byte>();
            byte[] data;
            int curlen = 0;
            while (curlen < len)
            {
                int rest = len - curlen;
                int tx_length = rest < STM32_MAX_RX_FRAME ? rest : STM32_MAX_RX_FRAME;
                data = new Byte[tx_length];
                if (this.stm32_read_memory(addr + curlen, data, tx_length) != STM32_ERR_OK)
                {
                    return false;
                }
                readall.AddRange(data);
                curlen += tx_length;
            }
            result = readall.ToArray();
            return true;
        }

        /// <summary>
        /// Returns -1 when the arrays are equal, or the index of the first differing byte. When the
        /// lengths differ, it returns the larger length. Callers treat any non-negative result as a
        /// mismatch.
        /// </summary>
        public int byteArrayCompare(ref Byte[] b1, ref Byte[] b2)
        {
            if (b1.Length != b2.Length)
            {
                return (b1.Length > b2.Length) ? b1.Length : b2.Length;
            }
            for (int i = 0; i < b1.Length; i++)
            {
                if (b1[i] != b2[i])
                {
                    return i;
                }
            }
            return -1;

        }

        /// <summary>
        /// Makes up to 10 rounds of writing the chunk, reading it back and comparing, and stops at
        /// the first round that matches. A failed write or read returns false at once with its own
        /// flag. success becomes false at the first mismatch and is never reset, so the result is
        /// true only when the first round matches; later rounds rewrite the chunk but do not change
        /// the result.
        /// </summary>
        public bool stm32_write_verify_partial(ref Byte[] binchar,int addr,int len ,ref BackgroundWorker worker)
        {
            bool success = true;

            for (int turn = 0; turn < 10; turn++)
            {
                if (this.stm32_write_memory(addr, binchar, len) != STM32_ERR_OK)
                {
                    Logger.LogLine("Failed to write memory at address 0x" + addr.ToString("x8"));
                    FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_UPDATE;
                    return false;
                }
                Byte[] flash = null;
                if (!this.stm32_read_flash(addr, len, ref flash))
                {
                    Logger.LogLine("Failed to read memory at address 0x" + addr.ToString("x8"));
                    FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_VERIFY;
                    return false;
                }
               
                int diff = byteArrayCompare(ref binchar, ref flash);
                if (diff < 0)
                {
                    break;
                }
                success = false;
                Logger.LogLine("Failed to verify at address 0x" + (addr + diff).ToString("x8") + "expected 0x" + binchar[diff].ToString("x2") + " and found 0x" + flash[diff].ToString("x2"));
            }
            return success;
        }

        #endregion

    }
}
