/*
 * Reads identity and firmware-version details from a monitor and the chips inside it, and stores
 * them in the shared Monitor object. Unless they have nothing to query, the get...Info methods
 * look up the device at devs[done_Index] and open dev. They call the per-field getters in a fixed
 * order and then close dev. If the lookup fails they set ERR_NOTDETECTED in runWorkerResult. Most
 * getters write a short command with WriteI2C, wait 500 ms, read the reply with NoStopReadI2C, and
 * retry up to 3 or 20 times; getStringInfo holds the shared parsing of string replies. Entries
 * whose progress is -1 are skipped and count as success, and compareVersion ranks the version
 * strings that getUPGVersion builds.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Text;

namespace Firmware_Updater {
    public partial class FirmWareUpdateForm : Form {

        /// <summary>
        /// Opens the device, sends one query and decides from a single reply byte whether the
        /// update may go on. True means the maker matched; false means the device was missing,
        /// could not be opened, reported a rejected maker, or never gave a usable answer.
        /// </summary>
        private bool checkMenufacturerID() {
            if (!getHIDDevice(devs[done_Index])) {
                runWorkerResult |= ERR_NOTDETECTED;
                return false;
            }
            // A failed open returns false without adding any flag to runWorkerResult, unlike a
            // failed device lookup.
            if (!dev.openDevice(0))
                return false;
            byte[] cmd = new byte[] { 0x82, 0x01, 0xFD, 0x41 };
            byte[] data = new byte[11];
            Byte MID = 0;
            // The try/finally closes dev on every exit, including the early returns inside the
            // switch.
            try {
                for (int retry = 0; retry < 3; retry++) {
                    if (retry > 0) {
                        Logger.LogLine("Retry checkMenufacturerID");
                        Thread.Sleep(500);
                    }
                    // A write must succeed and be followed by a 500 ms wait before the reply is
                    // read; if either I2C call returns non-zero, the attempt counts as a failed
                    // try and the loop moves on.
                    if (dev.WriteI2C(0x37, 0x51, cmd, 4) == 0) {
                        Thread.Sleep(500);
                        if (dev.NoStopReadI2C(0x37, 0x51, null, 0, data, 11) == 0) {
                            Logger.LogArray("Read command", cmd);
                            Logger.LogArray("Read result:", data, 0, 11);
                            // data[9] holds the maker ID. SI_Ralrivo ('b') is the only success.
                            // 'd' and 'e' fall through and retry. The other makers ('c', 'f' and
                            // 't') stop right away with ERR_SI. Any other value also retries, and
                            // after 3 tries the result is false without any error flag.
                            MID = data[9];
                            switch (MID) {
                                case (byte)'d':
                                case (byte)'e':
                                    break;
                                case SI_Ralrivo:
                                    return true;
                                case SI_BRISALIO:
                                case SI_CALTANOR:
                                case SI_FENTAREL:
                                    runWorkerResult |= ERR_SI;
                                    Logger.LogLine("SI is not Ralrivo");
                                    return false;                                
                            }
                        }
                    }
                }
            } finally {
                dev.closeDevice();
            }
            // Reached when all 3 tries either failed on the bus or returned a maker byte that the
            // switch lets fall through.
            return false;
        }


        /// <summary>
        /// Fills the master-scaler fields of Monitor in a fixed order: UPG version, model, scaler
        /// chip, panel, then service tag. The first four must all succeed, and any failure closes
        /// dev and returns false at once. Later steps rely on earlier ones; for example, getModelNo
        /// ends by calling hidDevMatched with Monitor.hub_to_scaler, which is read after
        /// setMonitorInfo has run.
        /// </summary>
        private bool getScalerInfo() {
            if (!getHIDDevice(devs[done_Index])) {
                runWorkerResult |= ERR_NOTDETECTED;
                return false;
            }
            if (!dev.openDevice(0))
                return false;
            if (!getUPGVersion()) {
                Logger.LogLine("getUPGVersion fail");
                dev.closeDevice();
                return false;
            }
            Logger.LogLine("UPGVersion:" + Monitor.upg_version);
            if (!getModelNo()) {
                Logger.LogLine("getModelNo fail");
                dev.closeDevice();
                return false;
            }
            Logger.LogLine("Model:" + Monitor.model);
            if (!getScalerChip()) {
                Logger.LogLine("getScalerChip fail");
                dev.closeDevice();
                return false;
            }
            Logger.LogLine("ScalerChip:" + Monitor.master_scaler_chip);
            if (!getPanel()) {
                Logger.LogLine("getPanel fail");
                dev.closeDevice();
                return false;
            }
            Logger.LogLine("Panel:" + Monitor.panel.ToString("X2"));
            // A service-tag failure is only logged and does not fail the method.
            // Monitor.service_tag keeps its earlier value, and several version readers later in
            // this file are built from it.
            if (!getServiceTag()) {
                Logger.LogLine("getServiceTag fail");
            } else {
                Logger.LogLine("ServiceTag:" + Monitor.service_tag);
            }
            // The final result is whatever closeDevice reports, so a failed close turns an
            // otherwise complete read into false.
            return dev.closeDevice();
        }

        /// <summary>
        /// For each slave scaler it reads the chip, function and version in that order while
        /// keeping one open session, and it stops at the first failure. An empty list needs no
        /// device access and returns true.
        /// </summary>
        private bool getSlaveScalerInfo() {
            if (Monitor.slave_scalers.Count == 0)
                return true;
            if (!getHIDDevice(devs[done_Index])) {
                runWorkerResult |= ERR_NOTDETECTED;
                return false;
            }            
            if (!dev.openDevice(0))
                return false;
            // The index i is passed straight to the getters, and each getter skips entries whose
            // progress is -1 by returning true, so the log line after a skipped entry shows
            // whatever the Monitor entry already held.
            for (int i = 0; i < Monitor.slave_scalers.Count; i++) {
                if (!getSlaveScalerChip(i)) {
                    Logger.LogLine("getSalveScalerChip fail:" + i);
                    dev.closeDevice();
                    return false;
                }
                Logger.LogLine("SlaveScalerChip " + i + ":" + Monitor.slave_scalers[i].chip);
                if (!getSlaveScalerFunction(i)) {
                    Logger.LogLine("getSlaveScalerFunction fail:" + i);
                    dev.closeDevice();
                    return false;
                }
                Logger.LogLine("getSlaveScalerFunction " + i + ":" + Monitor.slave_scalers[i].function.ToString("X2"));
                if (!getSlaveScalerVersion(i)) {
                    Logger.LogLine("getSlaveScalerVersion fail:" + i);
                    dev.closeDevice();
                    return false;
                }
                Logger.LogLine("getSlaveScalerVersion " + i + ":" + Monitor.slave_scalers[i].version);
            }
            return dev.closeDevice();
        }

        /// <summary>
        /// Reads the PD chip name and then its version in one open session. A pd_progress of -1
        /// means there is no PD work, so nothing is touched and the result is true.
        /// </summary>
        private bool getPDInfo() {
            if (Monitor.pd_progress == -1)
                return true;
            if (!getHIDDevice(devs[done_Index])) {
                runWorkerResult |= ERR_NOTDETECTED;
                return false;
            }
            if (!dev.openDevice(0))
                return false;
            if (!getPDChip()) {
                Logger.LogLine("getPDChip fail");
                dev.closeDevice();
                return false;
            }
            Logger.LogLine("PDChip:" + Monitor.pd_chip);
            if (!getPDVersion()) {
                Logger.LogLine("getPDVersion fail");
                dev.closeDevice();
                return false;
            }
            Logger.LogLine("PDVersion:" + Monitor.pd_version);
            return dev.closeDevice();
        }

        /// <summary>
        /// Works in two phases. Chip names and function bytes for all MCUs are read while dev is
        /// held open. Dev is closed before the version loop because getMCUVersion opens and closes
        /// the device itself for the chips that need it. The function byte from the first phase
        /// picks the reader for the "M841LGCAE" chip.
        /// </summary>
        private bool getMCUInfo() {
            if (Monitor.mcus.Count == 0)
                return true;
            if (!getHIDDevice(devs[done_Index])) {
                runWorkerResult |= ERR_NOTDETECTED;
                return false;
            }
            if (!dev.openDevice(0))
                return false;
            for (int i = 0; i < Monitor.mcus.Count; i++) {
                if (!getMCUChip(i)) {
                    Logger.LogLine("getMCUChip fail:" + i);
                    dev.closeDevice();
                    return false;
                }
                Logger.LogLine("MCUChip " + i + ":" + Monitor.mcus[i].chip);
                if (!getMCUFunction(i)) {
                    Logger.LogLine("getMCUFunction fail:" + i);
                    dev.closeDevice();
                    return false;
                }
                Logger.LogLine("getMCUFunction " + i + ":" + Monitor.mcus[i].function.ToString("X2"));
            }
            // This close must come before the second loop; otherwise the openDevice calls inside
            // getMCUVersion would run against a device that is already open.
            if (!dev.closeDevice())
                return false;
            for (int i = 0; i < Monitor.mcus.Count; i++) {
                if (!getMCUVersion(i)) {
                    Logger.LogLine("getMCUVersion fail:" + i);
                    return false;
                }
                Logger.LogLine("getMCUVersion " + i + ":" + Monitor.mcus[i].version);
            }
            return true;
        }

        /// <summary>
        /// Reads the chip names of all hubs in one open session and then closes it. Versions are
        /// read afterwards, because getHUBVersion chooses a reader from the chip name and the
        /// HID-based readers do not use dev.
        /// </summary>
        private bool getHubInfo() {
            if (Monitor.hubs.Count == 0)
                return true;
            if (!getHIDDevice(devs[done_Index])) {
                runWorkerResult |= ERR_NOTDETECTED;
                return false;
            }
            if (!dev.openDevice(0))
                return false;
            for (int i = 0; i < Monitor.hubs.Count; i++) {
                if (!getHUBChip(i)) {
                    Logger.LogLine("getHUBChip fail:" + i);
                    dev.closeDevice();
                    return false;
                }
                Logger.LogLine("HUBChip" + i + ":" + Monitor.hubs[i].chip);
            }
            if (!dev.closeDevice())
                return false;
            for (int i = 0; i < Monitor.hubs.Count; i++) {
                if (!getHUBVersion(i)) {
                    Logger.LogLine("getHUBVersion fail:" + i);
                    return false;
                }
                Logger.LogLine("HUBVersion" + i + ":" + Monitor.hubs[i].version);
            }
            return true;
        }

        /// <summary>
        /// Reads all codec chip names with dev open and closes it before the version loop.
        /// getCodecVersion may change connection state and wait 10 seconds per codec, which is kept
        /// outside the I2C session.
        /// </summary>
        private bool getCodecInfo() {
            if (Monitor.codecs.Count == 0)
                return true;
            if (!getHIDDevice(devs[done_Index])) {
                runWorkerResult |= ERR_NOTDETECTED;
                return false;
            }
            if (!dev.openDevice(0))
                return false;
            for (int i = 0; i < Monitor.codecs.Count; i++) {
                if (!getCodecChip(i)) {
                    Logger.LogLine("getCodecChip fail:" + i);
                    dev.closeDevice();
                    return false;
                }
                Logger.LogLine("CodecChip " + i + ":" + Monitor.codecs[i].chip);
            }
            if (!dev.closeDevice())
                return false;
            for (int i = 0; i < Monitor.codecs.Count; i++) {
                if (!getCodecVersion(i)) {
                    Logger.LogLine("getCodecVersion fail:" + i);
                    return false;
                }
                Logger.LogLine("CodecVersion " + i + ":" + Monitor.codecs[i].version);
            }
            return true;
        }

        /// <summary>
        /// For each camera it reads the chip name and then the serial number in one session, and
        /// the versions come after dev is closed. The serial number has to be read first because
        /// getCameraVersion builds its reader from it when the camera's vid is 0.
        /// </summary>
        private bool getCameraInfo() {
            if (Monitor.cameras.Count == 0)
                return true;
            if (!getHIDDevice(devs[done_Index])) {
                runWorkerResult |= ERR_NOTDETECTED;
                return false;
            }
            if (!dev.openDevice(0))
                return false;
            for (int i = 0; i < Monitor.cameras.Count; i++) {
                if (!getCameraChip(i)) {
                    Logger.LogLine("getCameraChip fail:" + i);
                    dev.closeDevice();
                    return false;
                }
                Logger.LogLine("CameraChip " + i + ":" + Monitor.cameras[i].chip);
                // getCameraSN returns true without reading when vid is non-zero, so serialnumber
                // is only filled for cameras reached with vid 0.
                if (!getCameraSN(i)) {
                    Logger.LogLine("getCameraSN fail:" + i);
                    dev.closeDevice();
                    return false;
                }
                Logger.LogLine("getCameraSN " + i + ":" + Monitor.cameras[i].serialnumber);
            }
            if (!dev.closeDevice())
                return false;
            for (int i = 0; i < Monitor.cameras.Count; i++) {
                if (!getCameraVersion(i)) {
                    Logger.LogLine("getCameraVersion fail:" + i);
                    return false;
                }
                Logger.LogLine("getCameraVersion " + i + ":" + Monitor.cameras[i].version);
            }
            return true;
        }

        /// <summary>
        /// Reads the TBT chip name and then its version in one open session. A tbt_progress of -1
        /// skips everything and returns true.
        /// </summary>
        private bool getTBTInfo() {
            if (Monitor.tbt_progress == -1)
                return true;
            if (!getHIDDevice(devs[done_Index])) {
                runWorkerResult |= ERR_NOTDETECTED;
                return false;
            }
            if (!dev.openDevice(0))
                return false;
            if (!getTBTChip()) {
                Logger.LogLine("getTBTChip fail");
                dev.closeDevice();
                return false;
            }
            Logger.LogLine("TBTChip:" + Monitor.tbt_chip);
            if (!getTBTVersion()) {
                Logger.LogLine("getTBTVersion fail");
                dev.closeDevice();
                return false;
            }
            Logger.LogLine("TBTVersion:" + Monitor.tbt_version);
            return dev.closeDevice();
        }

        /// <summary>
        /// Looks up the model from reply byte data[9] in MODEL_MAPPING, with up to 3 tries. An
        /// unknown byte causes a retry. A known byte stores the model, runs setMonitorInfo and
        /// returns the result of hidDevMatched directly, so a false from that check is not retried.
        /// </summary>
        public bool getModelNo() {
            byte[] cmd = new byte[] { 0x82, 0x01, 0xFE, 0x42 };
            byte[] data = new byte[11];
            for (int retry = 0; retry < 3; retry++) {
                if (retry > 0) {
                    Logger.LogLine("Retry getModelNo");
                    Thread.Sleep(500);
                }
                if (dev.WriteI2C(0x37, 0x51, cmd, 4) == 0) {
                    Thread.Sleep(500);
                    if (dev.NoStopReadI2C(0x37, 0x51, null, 0, data, 11) == 0) {
                        Logger.LogArray("Read command", cmd);
                        Logger.LogArray("Read result:", data, 0, 11);
                        Byte MID = data[9];
                        string model;
                        if (MODEL_MAPPING.TryGetValue(MID, out model)) {
                            Monitor.model = model;
                            setMonitorInfo();
                            return hidDevMatched(Monitor.hub_to_scaler);
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Builds the master scaler's UPG version string from two replies. The first reply gives
        /// the scaler byte (data[9]) and the second gives the version byte (data[8]) and the build
        /// byte (data[9]). Up to 20 tries are made, and a try also fails when either byte holds a
        /// value the switches do not accept.
        /// </summary>
        public bool getUPGVersion() {
            byte[] cmd = new byte[] { 0x82, 0x01, 0xC8, 0x74 };
            byte[] data = new byte[11];
            for (int retry = 0; retry < 20; retry++) {
                if (retry > 0) {
                    Logger.LogLine("Retry getUPGVersion");
                    Thread.Sleep(500);
                }
                if (dev.WriteI2C(0x37, 0x51, cmd, 4) == 0) {
                    Thread.Sleep(500); // must added it, or master scaler will be nodtct randomly
                    if (dev.NoStopReadI2C(0x37, 0x51, null, 0, data, 11) == 0) {
                        Logger.LogArray("Read command", cmd);
                        Logger.LogArray("Read result:", data, 0, 11);
                        Byte scaler = data[9];
                        byte[] cmd2 = new byte[] { 0x82, 0x01, 0xC9, 0x75 };
                        // The second reply overwrites the same data buffer, which is why scaler is
                        // copied out before this write.
                        if (dev.WriteI2C(0x37, 0x51, cmd2, 4) == 0) {
                            Thread.Sleep(500); // must added it, or master scaler will be nodtct randomly
                            if (dev.NoStopReadI2C(0x37, 0x51, null, 0, data, 11) == 0) {                                
                                Logger.LogArray("Read command", cmd2);
                                Logger.LogArray("Read result:", data, 0, 11);
                                Byte version = data[8];
                                Byte build = data[9];
                                String X = "";
                                String scalertype="";
                                String YY = "";
                                String ZZZ = "";
                                // Bits 4 to 6 of the version byte choose the leading character.
                                // 0x50, 0x60 and 0x70 are not listed, so they cause a retry.
                                int flash_type = version & 0x70;
                                switch (flash_type) {
                                    case 0x40:
                                        X = "M";
                                        break;
                                    case 0x30:
                                        X = "3";
                                        break;
                                    case 0x20:
                                        X = "2";
                                        break;
                                    case 0x10:
                                        X = "1";
                                        break;
                                    case 0x00:
                                        X = "0";
                                        break;
                                    default:
                                        // Inside a switch that sits in a loop, continue in C#
                                        // jumps to the loop's next iteration. Both commands are
                                        // sent again after the 500 ms retry pause, and nothing has
                                        // been written to Monitor yet.
                                        continue;
                                }
                                // Only scaler bytes 0x05 and 0x09 are accepted, and any other byte
                                // retries the whole two-command read.
                                switch (scaler) {
                                    case 0x05:
                                        scalertype = "2";
                                        break;
                                    case 0x09:
                                        scalertype = "3";
                                        break;
                                    default:
                                        continue;
                                }

                                // The low 4 bits give one hex digit, so the range is "0" to "F". A
                                // value of 10 to 15 gives a letter, which Int32.Parse in
                                // compareVersion would reject.
                                YY = (version & 0x0F).ToString("X1");
                                // The build byte becomes decimal text padded to at least two
                                // digits; 7 gives "07", 100 gives "100" and 255 gives "255".
                                ZZZ = build.ToString().PadLeft(2, '0');
                                // Worked example: scaler 0x05, version 0x43 and build 7 give "M" +
                                // "2" + "B" + "3" + "07", which is "M2B307"; a version byte of
                                // 0xC3 would give "TM2B307".
                                Monitor.upg_version = X + scalertype + "B" + YY + ZZZ;
                                // Bit 7 of data[8] puts a leading "T" before the string.
                                // compareVersion finds its fields from the "B", so this prefix
                                // does not shift them.
                                if ((version & 0x80) != 0)
                                    Monitor.upg_version = Monitor.upg_version.Insert(0, "T");
                                // The same string is kept as master_scaler_version, so both fields
                                // agree after a successful read.
                                Monitor.master_scaler_version = Monitor.upg_version;
                                return true;
                            }
                        }                        
                    }
                }
            }                   
            return false;
        }

        /// <summary>
        /// Reads the master scaler chip name through getStringInfo and accepts it only if it
        /// exactly matches an entry in SCALER_LIST, with up to 20 tries.
        /// </summary>
        public bool getScalerChip() {
            byte[] cmd = new byte[] { 0x83, 0x01, 0xFF, 0xFE, 0xBC };
            for (int retry = 0; retry < 20; retry++) {
                if (retry > 0) {
                    Logger.LogLine("Retry getScalerChip");
                    Thread.Sleep(500);
                }
                string result = getStringInfo(ref cmd);
                if (result != null) {
                    // The name is stored before the list check, so after a false result
                    // master_scaler_chip can still hold the last name read, even one that is not
                    // in the list.
                    Monitor.master_scaler_chip = result;
                    foreach(string chip in SCALER_LIST) {
                        if (Monitor.master_scaler_chip.Equals(chip)) {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the panel byte from a 9-byte reply, with up to 20 tries. A value of 0 counts as
        /// not ready and causes a retry.
        /// </summary>
        public bool getPanel() {
            byte[] cmd = new byte[] { 0x83, 0x01, 0xFF, 0xFC, 0xBE };
            byte[] data = new byte[9];
            for (int retry = 0; retry < 20; retry++) {
                if (retry > 0) {
                    Logger.LogLine("Retry getPanel");
                    Thread.Sleep(500);
                }
                if (dev.WriteI2C(0x37, 0x51, cmd, 5) == 0) {
                    Thread.Sleep(500);
                    if (dev.NoStopReadI2C(0x37, 0x51, null, 0, data, 9) == 0) {
                        Logger.LogArray("Read command", cmd);                        
                        Logger.LogArray("Read result:", data, 0, 9);
                        // The panel value is written on each good read, so after 20 zero replies
                        // Monitor.panel is left at 0 and the method returns false.
                        Monitor.panel = data[7];

                        if(Monitor.panel != 0)
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the service tag in a single attempt with no retry. It succeeds only when the
        /// reply's length byte gives exactly 7 bytes of text.
        /// </summary>
        public bool getServiceTag() {            
            // The last byte equals 0x3F XORed with the six bytes before it: 0x3F ^ 0x85 ^ 0x01 ^
            // 0xFE ^ 0x03 ^ 0x00 ^ 0x06 gives 0x40. The other commands in this file follow the
            // same rule.
            byte[] cmd = new byte[] { 0x85, 0x01, 0xFE, 0x03, 0x00, 0x06, 0x40 };            
            byte[] data = new byte[32];
            if (dev.WriteI2C(0x37, 0x51, cmd, cmd.Length) != 0)
                return false;
            Thread.Sleep(500);
            if (dev.NoStopReadI2C(0x37, 0x51, null, 0, data, data.Length) != 0)
                return false;
            Logger.LogArray("Read command", cmd);
            Logger.LogArray("Read result", data, 0, 32);            
            int offset = 7;
            // For example, data[1] = 0x8C gives 0x8C - 0x80 - 5 = 7, the only length accepted
            // below.
            int length = data[1] - 0x80 - 5; // 5 for (little endian)(2) (group#)(1) (category#)(1) (status)(1)
            if (length != 7)
                return false;
            // The 7 bytes from offset 7 are decoded with the platform default encoding.
            Monitor.service_tag = Encoding.Default.GetString(data, offset, length);
            return true;
        }

        /// <summary>
        /// Reads the PD chip name and accepts it only if it equals one of the values in PD_MAPPING,
        /// with up to 20 tries. A pd_progress of -1 returns true without any bus traffic.
        /// </summary>
        public bool getPDChip() {
            if (Monitor.pd_progress == -1)
                return true;
            byte[] cmd = new byte[] { 0x83, 0x01, 0xFF, 0xFB, 0xB9 };
            for (int retry = 0; retry < 20; retry++) {
                if (retry > 0) {
                    Logger.LogLine("Retry getPDChip");
                    Thread.Sleep(500);
                }
                string result = getStringInfo(ref cmd);
                if (result != null) {
                    Monitor.pd_chip = result;
                    foreach(string chip in PD_MAPPING.Values) {
                        if (Monitor.pd_chip.Equals(chip)) {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The version is read only when a PD update is pending. A pd_progress of 0 or -1 returns
        /// true without a read, so pd_version keeps its earlier value.
        /// </summary>
        public bool getPDVersion() {
            if (Monitor.pd_progress <= 0)
                return true;
            string chip = Monitor.pd_chip;
            // Only these three TI chip names have a reader. Any other name returns false, even if
            // getPDChip accepted it from PD_MAPPING.
            if ((chip == "TI TPS65987D") || (chip == "TI TPS65982") || chip == "TI TPS65987DDJ") {
                // TiPd is given the shared dev handle and the PD reset and slave-address settings
                // from Monitor, and it writes the version into Monitor itself.
                TiPd pd = new TiPd(ref dev, true, Monitor.pd_reset, Monitor.pd_slave_addr);
                return pd.Version(ref Monitor);
            }
            return false;
        }

        /// <summary>
        /// Reads one slave scaler's chip name and checks it against SCALER_LIST, with up to 20
        /// tries. Entries with progress -1 are skipped as a success.
        /// </summary>
        public bool getSlaveScalerChip(int index) {
            if (Monitor.slave_scalers[index].progress == -1)
                return true;
            // The fifth byte is index + 1, while the MCU, codec, camera and hub commands put index
            // itself there.
            byte[] cmd = new byte[] { 0x85, 0x01, 0xFE, 0x03, (byte)(index + 1), 0x00, 0x00 };
            // The last byte is seeded with 0x3F and XORed with each earlier byte. For index 0 that
            // is 0x3F ^ 0x85 ^ 0x01 ^ 0xFE ^ 0x03 ^ 0x01 ^ 0x00, which gives 0x47.
            cmd[cmd.Length - 1] = 0x3F;
            for (int j = 0; j < cmd.Length - 1; j++) { cmd[cmd.Length - 1] ^= cmd[j]; }
            for (int retry = 0; retry < 20; retry++) {
                if (retry > 0) {
                    Logger.LogLine("Retry getSlaveScalerChip:" + index);
                    Thread.Sleep(500);
                }
                string result = getStringInfo(ref cmd);
                if (result != null) {
                    Monitor.slave_scalers[index].chip = result;
                    foreach(string chip in SCALER_LIST) {
                        if (Monitor.slave_scalers[index].chip.Equals(chip)) {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reads one slave scaler's function byte from data[7] of a 9-byte reply. Any reply that
        /// the I2C calls accept counts as success, with no check on its value.
        /// </summary>
        public bool getSlaveScalerFunction(int index) {
            if (Monitor.slave_scalers[index].progress == -1)
                return true;
            byte[] cmd = new byte[] { 0x85, 0x01, 0xFE, 0x03, (byte)(index + 1), 0x03, 0x00 };
            cmd[cmd.Length - 1] = 0x3F;
            for (int j = 0; j < cmd.Length - 1; j++) { cmd[cmd.Length - 1] ^= cmd[j]; }
            byte[] data = new byte[9];
            for (int retry = 0; retry < 20; retry++) {
                if (retry > 0) {
                    Logger.LogLine("Retry getSlaveScalerFunction:" + index);
                    Thread.Sleep(500);
                }
                if (dev.WriteI2C(0x37, 0x51, cmd, 7) == 0) {
                    Thread.Sleep(500);
                    if (dev.NoStopReadI2C(0x37, 0x51, null, 0, data, 9) == 0) {
                        Logger.LogArray("Read command", cmd);
                        Logger.LogArray("Read result:", data, 0, 9);
                        Monitor.slave_scalers[index].function = data[7];                        
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reads one slave scaler's version as a string of decimal byte values, with up to 20
        /// tries. A reply that yields no characters causes a retry.
        /// </summary>
        public bool getSlaveScalerVersion(int index) {
            if (Monitor.slave_scalers[index].progress == -1)
                return true;
            byte[] cmd = new byte[] { 0x85, 0x01, 0xFE, 0x03, (byte)(index + 1), 0x01, 0x00 };
            cmd[cmd.Length - 1] = 0x3F;
            for (int j = 0; j < cmd.Length - 1; j++) { cmd[cmd.Length - 1] ^= cmd[j]; }
            byte[] data = new byte[32];
            StringBuilder result = new StringBuilder();
            for (int retry = 0; retry < 20; retry++) {
                if (retry > 0) {
                    Logger.LogLine("Retry getSlaveScalerVersion:" + index);
                    Thread.Sleep(500);
                }
                // The builder is cleared on each try, so a partial result from a failed try never
                // carries into the next.
                result.Length = 0;
                if (dev.WriteI2C(0x37, 0x51, cmd, 7) == 0) {
                    Thread.Sleep(500);
                    if (dev.NoStopReadI2C(0x37, 0x51, null, 0, data, 32) == 0) {
                        Logger.LogArray("Read command", cmd);
                        Logger.LogArray("Read result:", data, 0, 32);
                        int offset = 7;
                        int length = data[1] - 0x80 - 5; // 5 for (little endian)(2) (group#)(1) (category#)(1) (status)(1)
                        // Each byte is appended as decimal text with no separator; for example,
                        // the bytes 1, 2 and 10 give "1210". A length of zero or less appends
                        // nothing, so that reply counts as empty.
                        for (int x = 0; x < length; x++) { result.Append(data[offset + x].ToString()); }
                        if (result.Length > 0) {
                            Monitor.slave_scalers[index].version = result.ToString();
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reads one MCU's chip name and checks it against MCU_LIST, with up to 20 tries. A failed
        /// match leaves the unlisted name stored in the entry.
        /// </summary>
        public bool getMCUChip(int index) {
            if (Monitor.mcus[index].progress == -1)
                return true;
            // For index 0 the checksum folds to 0x45, since the index and the last data byte are
            // both 0.
            byte[] cmd = new byte[] { 0x85, 0x01, 0xFE, 0x00, (byte)index, 0x00, 0x00 };
            cmd[cmd.Length - 1] = 0x3F;
            for (int j = 0; j < cmd.Length - 1; j++) { cmd[cmd.Length - 1] ^= cmd[j]; }
            for (int retry = 0; retry < 20; retry++) {
                if (retry > 0) {
                    Logger.LogLine("Retry getMCUChip:" + index);
                    Thread.Sleep(500);
                }
                string result = getStringInfo(ref cmd);
                if (result != null) {
                    Monitor.mcus[index].chip = result;                    
                    foreach(string chip in MCU_LIST) {
                        if (Monitor.mcus[index].chip.Equals(chip)) {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reads one MCU's function byte from data[7]. getMCUVersion uses this byte to choose
        /// between the two reader modes for "M841LGCAE", so this must run first.
        /// </summary>
        public bool getMCUFunction(int index) {
            if (Monitor.mcus[index].progress == -1)
                return true;
            byte[] cmd = new byte[] { 0x85, 0x01, 0xFE, 0x00, (byte)index, 0x03, 0x00 };
            cmd[cmd.Length - 1] = 0x3F;
            for (int j = 0; j < cmd.Length - 1; j++) { cmd[cmd.Length - 1] ^= cmd[j]; }
            byte[] data = new byte[9];
            for (int retry = 0; retry < 20; retry++) {
                if (retry > 0) {
                    Logger.LogLine("Retry getMCUFunction:" + index);
                    Thread.Sleep(500);
                }
                if (dev.WriteI2C(0x37, 0x51, cmd, 7) == 0) {
                    Thread.Sleep(500);
                    if (dev.NoStopReadI2C(0x37, 0x51, null, 0, data, 9) == 0) {
                        Logger.LogArray("Read command", cmd);
                        Logger.LogArray("Read result:", data, 0, 9);                        
                        Monitor.mcus[index].function = data[7];
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Chooses a version reader from the chip name that getMCUChip stored. Unlisted chip names
        /// return false.
        /// </summary>
        public bool getMCUVersion(int index) {
            if (Monitor.mcus[index].progress == -1)
                return true;
            bool ret = false;
            switch (Monitor.mcus[index].chip) {
                // The STM and TI readers need dev open. Each opens and closes it around its own
                // read, so the caller must already have closed dev.
                case "STM32F401VDT6":
                    if (!dev.openDevice(0))
                        return false;
                    StMcu smcu = new StMcu(ref dev);
                    ret = smcu.Version(ref Monitor, index);
                    dev.closeDevice();
                    break;
                case "MSP430FR5994":
                    if (!dev.openDevice(0))
                        return false;
                    TiMcu tmcu = new TiMcu(ref dev);
                    ret = tmcu.Version(ref Monitor, index);
                    dev.closeDevice();
                    break;
                // This reader is built from Monitor.service_tag and does not touch dev, so it
                // relies on getServiceTag having succeeded earlier.
                case "RTD1295PB-VB0-CG":
                    RtdMcu rmcu = new RtdMcu(Monitor.service_tag);
                    ret = rmcu.Version(ref Monitor, index);
                    break;
                case "M841LGCAE":
                    if (!dev.openDevice(0))
                        return false;
                    // Only the two function values shown have a reader. Any other value leaves ret
                    // false, though dev is still closed.
                    switch (Monitor.mcus[index].function) {
                        case (byte)ChipDefine.MAIN: //Numicron Big firmware
                            ret = new NumicroMcu(ref dev, (byte)ChipDefine.NUMICRO_MAIN).Version(ref Monitor, index);
                            break;
                        case (byte)ChipDefine.SECONDARY: //Numicron Small firmware
                            ret = new NumicroMcu(ref dev, (byte)ChipDefine.NUMICRO_SEC).Version(ref Monitor, index);
                            break;
                    }
                    dev.closeDevice();
                    break;
                    
            }
            return ret;
        }

        /// <summary>
        /// Reads one codec's chip name and checks it against CODEC_LIST, with up to 20 tries.
        /// </summary>
        public bool getCodecChip(int index) {
            if (Monitor.codecs[index].progress == -1)
                return true;
            byte[] cmd = new byte[] { 0x85, 0x01, 0xFE, 0x05, (byte)index, 0x00, 0x00 };
            cmd[cmd.Length - 1] = 0x3F;
            for (int j = 0; j < cmd.Length - 1; j++) { cmd[cmd.Length - 1] ^= cmd[j]; }
            for (int retry = 0; retry < 20; retry++) {
                if (retry > 0) {
                    Logger.LogLine("Retry getCodecChip:" + index);
                    Thread.Sleep(500);
                }
                string result = getStringInfo(ref cmd);
                if (result != null) {
                    Monitor.codecs[index].chip = result;                    
                    foreach(string chip in CODEC_LIST) {
                        if (Monitor.codecs[index].chip.Equals(chip)) {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Only "CX20889" has a reader, and any other chip returns false.
        /// </summary>
        public bool getCodecVersion(int index) {
            if (Monitor.codecs[index].progress == -1)
                return true;
            bool ret = false;
            string chip = Monitor.codecs[index].chip;
            if (chip == "CX20889") {
                // When vid is 0 the reader is built from the service tag. Otherwise the codec is
                // reached by its own vid and pid.
                if (Monitor.codecs[index].vid == 0) {
                    CxAudio cx = new CxAudio(Monitor.service_tag);
                    ret = cx.Version(ref Monitor, index);
                } else {
                    // The connection state is changed before the read and reset after it. The two
                    // 5-second sleeps give time for the change to take effect, so each codec read
                    // this way takes at least 10 seconds.
                    if (!setAllConnectionState(index, true, false))
                        return false;
                    Thread.Sleep(5000);
                    CxAudio cx = new CxAudio(Monitor.codecs[index].vid, Monitor.codecs[index].pid);
                    ret = cx.Version(ref Monitor, index);
                    // The reset's result is ignored, so the return value reflects only the version
                    // read.
                    resetAllConnectionState(index, true, false);
                    Thread.Sleep(5000);
                }
            }
            return ret;
        }

        /// <summary>
        /// Reads one camera's chip name and checks it against CAMERA_LIST, with up to 20 tries.
        /// </summary>
        public bool getCameraChip(int index) {
            if (Monitor.cameras[index].progress == -1)
                return true;
            byte[] cmd = new byte[] { 0x85, 0x01, 0xFE, 0x04, (byte)index, 0x00, 0x00 };
            cmd[cmd.Length - 1] = 0x3F;
            for (int j = 0; j < cmd.Length - 1; j++) { cmd[cmd.Length - 1] ^= cmd[j]; }
            for (int retry = 0; retry < 20; retry++) {
                if (retry > 0) {
                    Logger.LogLine("Retry getCameraChip:" + index);
                    Thread.Sleep(500);
                }
                string result = getStringInfo(ref cmd);
                if (result != null) {
                    Monitor.cameras[index].chip = result;                    
                    foreach(string chip in CAMERA_LIST) {
                        if (Monitor.cameras[index].chip.Equals(chip)) {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reads one camera's serial number, with no list check, so any non-empty reply is
        /// accepted.
        /// </summary>
        public bool getCameraSN(int index) {
            if (Monitor.cameras[index].progress == -1 || Monitor.cameras[index].vid != 0)
                return true;
            byte[] cmd = new byte[] { 0x85, 0x01, 0xFE, 0x04, (byte)index, 0x06, 0x00 };
            cmd[cmd.Length - 1] = 0x3F;
            for (int j = 0; j < cmd.Length - 1; j++) { cmd[cmd.Length - 1] ^= cmd[j]; }
            for (int retry = 0; retry < 20; retry++) {
                if (retry > 0) {
                    Logger.LogLine("Retry getCameraSN:" + index);
                    Thread.Sleep(500);
                }
                string result = getStringInfo(ref cmd);
                if (result != null) {
                    Monitor.cameras[index].serialnumber = result;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only "0BF502M3" has a reader, and any other chip returns false.
        /// </summary>
        public bool getCameraVersion(int index) {
            if (Monitor.cameras[index].progress == -1)
                return true;
            bool ret = false;
            string chip = Monitor.cameras[index].chip;
            if (chip == "0BF502M3") {
                // The vid 0 path opens dev and switches the ISP mode on. It reads the version
                // using the serial number from getCameraSN and then resets the ISP mode. The
                // finally block closes dev even if the mode switch fails.
                if (Monitor.cameras[index].vid == 0) {                    
                    if (!dev.openDevice(0))
                        return false;
                    try {
                        if (!Camera.setISPMode(ref dev, index, Camera.FunctionType.ON))
                            return false;
                        SunplusCamera sp = new SunplusCamera(Monitor.cameras[index].serialnumber);
                        ret = sp.Version(ref Monitor, index);
                        Camera.setISPMode(ref dev, index, Camera.FunctionType.RESET);
                    } finally { dev.closeDevice(); }
                } else {
                    // The vid and pid path mirrors the codec one, with the other flag set. The
                    // connection state is set, there is a 5-second wait, the version is read, and
                    // after the reset there is another 5-second wait.
                    if (!setAllConnectionState(index, false, true))
                        return false;
                    Thread.Sleep(5000);
                    SunplusCamera sp = new SunplusCamera(Monitor.cameras[index].vid, Monitor.cameras[index].pid);
                    ret = sp.Version(ref Monitor, index);
                    resetAllConnectionState(index, false, true);
                    Thread.Sleep(5000);
                }

            }
            return ret;
        }

        /// <summary>
        /// Reads one hub's chip name and checks it against HUB_LIST, with up to 20 tries.
        /// </summary>
        public bool getHUBChip(int index) {
            if (Monitor.hubs[index].progress == -1)
                return true;
            byte[] cmd = new byte[] { 0x85, 0x01, 0xFE, 0x02, (byte)index, 0x00, 0x00 };
            cmd[cmd.Length - 1] = 0x3F;
            for (int j = 0; j < cmd.Length - 1; j++) { cmd[cmd.Length - 1] ^= cmd[j]; }
            for (int retry = 0; retry < 20; retry++) {
                if (retry > 0) {
                    Logger.LogLine("Retry getHUBChip:" + index);
                    Thread.Sleep(500);
                }
                string result = getStringInfo(ref cmd);
                if (result != null) {
                    Monitor.hubs[index].chip = result;                    
                    foreach(string chip in HUB_LIST) {
                        if (Monitor.hubs[index].chip.Equals(chip)) {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Chooses a reader from the chip name. The two HID readers are built from fixed vendor and
        /// product IDs plus the service tag, and only "RTS5409E" goes through the shared dev
        /// handle. Other names return false.
        /// </summary>
        public bool getHUBVersion(int index) {
            if (Monitor.hubs[index].progress == -1)
                return true;
            switch (Monitor.hubs[index].chip) {
                case "RTS5409S":
                    RtkHubHid hidHub5409S = new RtkHubHid(0x413C, 0xB06F, Monitor.service_tag);
                    return hidHub5409S.Version(ref Monitor, index);
                case "RTS5488":
                    RtkHubHid hidHub5488 = new RtkHubHid(0x413C, 0xB06E, Monitor.service_tag);
                    return hidHub5488.Version(ref Monitor, index);
                case "RTS5409E":
                    RtkHubI2C hub = new RtkHubI2C(ref dev);
                    return hub.Version(ref Monitor, index);                   
            }
            return false;
        }

        /// <summary>
        /// Reads the TBT chip name and checks it against TBT_LIST, with up to 20 tries.
        /// </summary>
        public bool getTBTChip() {
            if (Monitor.tbt_progress == -1)
                return true;
            // The fixed last byte follows the same XOR rule as the built commands: 0x3F ^ 0x85 ^
            // 0x01 ^ 0xFE ^ 0x01 ^ 0x00 ^ 0x00 gives 0x44.
            byte[] cmd = new byte[] { 0x85, 0x01, 0xFE, 0x01, 0x00, 0x00, 0x44 };
            for (int retry = 0; retry < 20; retry++) {
                if (retry > 0) {
                    Logger.LogLine("Retry getTBTChip");
                    Thread.Sleep(500);
                }
                string result = getStringInfo(ref cmd);
                if (result != null) {
                    Monitor.tbt_chip = result;                    
                    foreach(string chip in TBT_LIST) {
                        if (Monitor.tbt_chip.Equals(chip)) {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// TbtI2C uses the shared dev handle, which getTBTInfo holds open around this call.
        /// </summary>
        public bool getTBTVersion() {
            if (Monitor.tbt_progress == -1)
                return true;
            Logger.LogLine("Use I2C get Tbt version");
            TbtI2C tbt = new TbtI2C(ref dev);
            return tbt.Version(ref Monitor);
        }

        /// <summary>
        /// Sends one command and returns the text part of a 32-byte reply, or null if either I2C
        /// call fails or the reply's length byte leaves no text. The array is passed by ref but
        /// never replaced.
        /// </summary>
        string getStringInfo(ref byte[] bufCmd) {
            StringBuilder result = new StringBuilder();
            byte[] data = new byte[32];
            result.Length = 0;
            if (dev.WriteI2C(0x37, 0x51, bufCmd, bufCmd.Length) != 0)
                return null;
            Thread.Sleep(500);
            if (dev.NoStopReadI2C(0x37, 0x51, null, 0, data, 32) != 0)
                return null;
            Logger.LogArray("Read command", bufCmd);
            Logger.LogArray("Read result", data, 0, 32);
            // For example, data[1] = 0x8C gives 7 bytes of text from offset 7. A value of 0x85 or
            // lower gives zero or less, which the next check turns into null.
            int length = data[1] - 0x80 - 5; // 5 for (little endian)(2) (group#)(1) (category#)(1) (status)(1)
            if (length <= 0)
                return null;
            return Encoding.Default.GetString(data, 7, length);
        }

        /// <summary>
        /// Returns SUCCESS when new_version ranks higher, WARN_VERSIONOLD when it ranks lower, and
        /// WARN_VERSIONEQUAL when the stage and both numbers match.
        /// </summary>
        public int compareVersion(string new_version, string old_version) {

            // The fields are found from the first "B", since the build number after it has two or
            // three digits. Stage is the character two before it, where "M" ranks as 4 and a digit
            // ranks as itself. For example, in "M2B307", "TM2B307" and "M2B3100" it is the "M",
            // so the stage is 4. A digit sorts below "M", and a major stage change decides the
            // result before the build number is looked at. A string without a "B" after its first
            // two characters, or with a non-digit other than "M" in that spot, throws.
            int b_new = new_version.IndexOf('B');
            int b_old = old_version.IndexOf('B');
            int stage_new = (new_version.Substring(b_new - 2, 1).Equals("M") ? 4 : Int32.Parse(new_version.Substring(b_new - 2, 1)));
            int stage_old = (old_version.Substring(b_old - 2, 1).Equals("M") ? 4 : Int32.Parse(old_version.Substring(b_old - 2, 1)));
            int diff_value = stage_new - stage_old;
            if (diff_value > 0)
                return SUCCESS;
            else if (diff_value < 0)
                return WARN_VERSIONOLD;

            // Only runs when both stages are equal. It compares the digit after the "B", then the
            // decimal build number after that. For example, "M2B307" against "M2B3100" gives
            // 7 - 100, so the result is WARN_VERSIONOLD. Equal numbers give WARN_VERSIONEQUAL.
            diff_value = Int32.Parse(new_version.Substring(b_new + 1, 1)) - Int32.Parse(old_version.Substring(b_old + 1, 1));
            if (diff_value == 0)
                diff_value = Int32.Parse(new_version.Substring(b_new + 2)) - Int32.Parse(old_version.Substring(b_old + 2));
            if (diff_value > 0)
                return SUCCESS;
            else if (diff_value == 0)
                return WARN_VERSIONEQUAL;
            else
                return WARN_VERSIONOLD;
        }

        /// <summary>
        /// Returns WARN_TBTCONNECTION only when a TBT update is pending, the service is present,
        /// and no device is found for Monitor.model. In every other case it returns SUCCESS.
        /// </summary>
        public int checkTBTConnection() {
            if (Monitor.tbt_progress > 0 && Tbt.IsServiceExists() && !Tbt.IsDeviceExists(Monitor.model))
                return WARN_TBTCONNECTION;
            return SUCCESS;
        }
    }
}
