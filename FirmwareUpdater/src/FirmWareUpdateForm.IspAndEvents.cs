/*
 * Drives the in-system programming (ISP) sequence for a monitor's scaler and its attached devices
 * over HID, and handles the form's UI events around that work. openHIDandGetScaler opens the
 * shared dev handle and builds master_scaler from the model or scaler chip name.
 * scalerEnterISPMode and scalerExitISPMode drive that scaler, while BeforeUpdate,
 * writeStartISPFlag, prepareForISP and AfterUpdate send model-specific commands before and after
 * an update. Failures are ORed into runWorkerResult as bit flags, which
 * update_backgroundWorker_RunWorkerCompleted and CloseTimeout turn into an exit code, log entries
 * and either the next device's pass or closing Fm. Each step reopens and closes dev itself, and
 * ISPModeEntered carries state between steps.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Firmware_Updater
{
    public partial class FirmWareUpdateForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Returns true with dev left open and master_scaler ready, so the caller must close dev
        /// afterwards. On any false return the scaler step has not run. A scaler that already
        /// exists is reused and only pointed at the newly opened handle, so chip detection happens
        /// once per scaler lifetime; CloseTimeout nulls master_scaler so the next device gets a
        /// fresh one.
        /// </summary>
        private bool openHIDandGetScaler(string name, byte busSpeed)
        {
            // A DEFAULT bus speed is opened as STANDARD. Short-circuiting means dev is only
            // opened once the device is matched and fetched.
            if (hidDevMatched(name) == false || getHIDDevice(devs[done_Index]) == false || dev.openDevice((busSpeed == (byte)ChipDefine.DEFAULT) ? (byte)ChipDefine.STANDARD : busSpeed) == false)
            { 
                return false;
            }

            // Reusing the object keeps any state the scaler holds across the enter, exit and
            // update steps of one device.
            if (master_scaler != null)
            {
                master_scaler.dev = dev;
                Logger.LogLine("Scaler already created. Change referenced HID device.");
            }
            else {
                // The listed model strings pick a fixed scaler class whatever the device's
                // security type; any other model falls back to choosing by dev_info.type and then
                // by scaler chip name.
                switch (Monitor.model)
                {
                    case "P2219HC":
                        master_scaler = new MStarTsumGP2219Hc(ref dev);
                        break;
                    case "U4919DW":
                        // The cast requires dev to be a TiHidDevice for this model; any other HID
                        // type throws InvalidCastException here.
                        master_scaler = new MStarMst9UU4919Dw(ref dev, ((TiHidDevice)dev).GetDeviceReleaseNum());
                        break;
                    case "AW5520QF":
                        master_scaler = new MStarMst9UMchpSecureAw5520Qf(ref dev);
                        break;
                    case "P3421W":
                        master_scaler = new MStarMst9UP3421W(ref dev); break;
                    default:
                        // Security type picks the factory family: MCHP_SEC and RTK_SEC get the
                        // secure variants, and every other type gets the plain scaler classes. The
                        // factories' bool results are ignored because master_scaler is checked
                        // directly below.
                        switch (dev.dev_info.type)
                        {
                            case HidDevice.Types.MCHP_SEC:
                                createMchpSecureScaler();
                                break;
                            case HidDevice.Types.RTK_SEC:
                                createRTKSecureScaler();
                                break;
                            default:
                                createScaler();                                
                                break;
                        }
                        break;
                }
                // No class matched the chip, so the handle opened above is released here; on
                // success it stays open for the caller.
                if (master_scaler == null) { 
                    dev.closeDevice();                
                }
            }
                        
            return master_scaler != null;
        }

        /// <summary>
        /// Maps Monitor.master_scaler_chip to a scaler class for MCHP_SEC devices and stores it in
        /// master_scaler. Its chip table matches createRTKSecureScaler entry for entry, including
        /// the same byte arrays and trailing numbers; only the class family differs. An unknown
        /// chip sets master_scaler to null and returns false.
        /// </summary>
        private bool createMchpSecureScaler()
        {
            switch (Monitor.master_scaler_chip)
            {
                case "RTD2535RM-VDL-CG":
                case "RTD2775TZ-VDL-CG":
                    // The RTK-family constructors take two 2-byte arrays and two small integers
                    // per chip, while the MStar-family ones take only dev. Chips that share a case
                    // share identical arguments.
                    master_scaler = new RtkMchpSecure(ref dev, new byte[] { 0x10, 0x29 }, new byte[] { 0xFE, 0x19 }, 1, 1);
                    break;
                case "RTD2797KP-VDL-CG":
                case "RTD2797P-VDL-CG":
                    master_scaler = new RtkMchpSecure(ref dev, new byte[] { 0x10, 0x38 }, new byte[] { 0xFE, 0x28 }, 1, 1);
                    break;
                case "RTD2775YT-VDL-CG":
                    master_scaler = new RtkMchpSecure(ref dev, new byte[] { 0x10, 0x36 }, new byte[] { 0xFE, 0x26 }, 1, 1);
                    break;
                case "RTD2717KDL-VDL-CG":
                    master_scaler = new Rtd2717MchpSecure(ref dev, new byte[] { 0x10, 0x0A }, new byte[] { 0xFF, 0xE3 }, 0x01, 0x04);
                    break;
                case "RTD2176-VDL-CG":
                    master_scaler = new RtkMchpSecure(ref dev, new byte[] { 0x10, 0x4f }, new byte[] { 0xFE, 0x3f }, 1, 1);
                    break;
                case "RTD2788AR-VDL-CG":                    
                    master_scaler = new Rtd2788ArMchpSecure(ref dev, new byte[] { 0x10, 0x02 }, new byte[] { 0xFE, 0xE2 }, 0x01, 0x04);
					break;
                case "RTD2798KP-VDL-CG":
                    master_scaler = new Rtd2798KpMchpSecure(ref dev, new byte[] { 0x10, 0x64 }, new byte[] { 0xFE, 0x54 }, 0x01, 0x01);
                    break;
				case "TSUMOP38GUS-L":
				case "TSUMOP48GMS-3":
                    master_scaler = new MStarTsumGMchpSecure(ref dev);
                    break;
				case "MST9U31N":
                case "MST9U13V4-3":
                case "MST9U14V5":
                case "MT9800USTTMC":
                    master_scaler = new MStarMst9UMchpSecure(ref dev);
                    break;
                default:
                    master_scaler = null; break;
            }
            return (master_scaler != null);
        }
        /// <summary>
        /// Same chip-to-arguments table as createMchpSecureScaler but with the RTK-secure classes.
        /// A chip added to one secure table has to be added to the other to behave the same on both
        /// device types.
        /// </summary>
        private bool createRTKSecureScaler()
        {
            switch (Monitor.master_scaler_chip)
            {
                case "RTD2535RM-VDL-CG":
                case "RTD2775TZ-VDL-CG":
                    master_scaler = new RtkRtkSecure(ref dev, new byte[] { 0x10, 0x29 }, new byte[] { 0xFE, 0x19 }, 1, 1);
                    break;
                case "RTD2797KP-VDL-CG":
                case "RTD2797P-VDL-CG":
                    master_scaler = new RtkRtkSecure(ref dev, new byte[] { 0x10, 0x38 }, new byte[] { 0xFE, 0x28 }, 1, 1);
                    break;
                case "RTD2775YT-VDL-CG":
                    master_scaler = new RtkRtkSecure(ref dev, new byte[] { 0x10, 0x36 }, new byte[] { 0xFE, 0x26 }, 1, 1);
                    break;
                case "RTD2717KDL-VDL-CG":
                    master_scaler = new Rtd2717RtkSecure(ref dev, new byte[] { 0x10, 0x0A }, new byte[] { 0xFF, 0xE3 }, 0x01, 0x04);
                    break;
                case "RTD2176-VDL-CG":
                    master_scaler = new RtkRtkSecure(ref dev, new byte[] { 0x10, 0x4f }, new byte[] { 0xFE, 0x3f }, 1, 1);
                    break;
                case "RTD2788AR-VDL-CG":
                    master_scaler = new Rtd2788ArRtkSecure(ref dev, new byte[] { 0x10, 0x02 }, new byte[] { 0xFE, 0xE2 }, 0x01, 0x04);
                    break;
                case "RTD2798KP-VDL-CG":
                    master_scaler = new Rtd2798KpRtkSecure(ref dev, new byte[] { 0x10, 0x64 }, new byte[] { 0xFE, 0x54 }, 0x01, 0x01);
                    break;
                case "TSUMOP38GUS-L":
                case "TSUMOP48GMS-3":
                    master_scaler = new MStarTsumGRtkSecure(ref dev);
                    break;
				case "MST9U31N":
                case "MST9U13V4-3":
                case "MST9U14V5":
                case "MT9800USTTMC":
                    master_scaler = new MStarMst9URtkSecure(ref dev);
                    break;
                default:
                    master_scaler = null; break;
            }
            return (master_scaler != null);
        }

        /// <summary>
        /// Non-secure counterpart of the two secure factories. It also accepts MST9U03RN-3 and
        /// MST9U03D-3, which have no secure entry, so those chips only get a scaler on devices of a
        /// non-secure type.
        /// </summary>
        private bool createScaler()
        {
            switch (Monitor.master_scaler_chip)
            {
                case "RTD2535RM-VDL-CG":
                case "RTD2775TZ-VDL-CG":
                    master_scaler = new RtkScaler(ref dev, new byte[] { 0x10, 0x29 }, new byte[] { 0xFE, 0x19 }, 1, 1);
                    break;
                case "RTD2797KP-VDL-CG":
                case "RTD2797P-VDL-CG":
                    master_scaler = new RtkScaler(ref dev, new byte[] { 0x10, 0x38 }, new byte[] { 0xFE, 0x28 }, 1, 1);
                    break;
                case "RTD2775YT-VDL-CG":
                    master_scaler = new RtkScaler(ref dev, new byte[] { 0x10, 0x36 }, new byte[] { 0xFE, 0x26 }, 1, 1);
                    break;
                case "RTD2717KDL-VDL-CG":
                    master_scaler = new Rtd2717(ref dev, new byte[] { 0x10, 0x0A }, new byte[] { 0xFF, 0xE3 }, 0x01, 0x04);
                    break;
                case "RTD2176-VDL-CG":
                    master_scaler = new RtkScaler(ref dev, new byte[] { 0x10, 0x4f }, new byte[] { 0xFE, 0x3f }, 1, 1);
                    break;
                case "RTD2788AR-VDL-CG":
                    master_scaler = new Rtd2788Ar(ref dev, new byte[] { 0x10, 0x02 }, new byte[] { 0xFE, 0xE2 }, 0x01, 0x04);
					break;
                case "RTD2798KP-VDL-CG":
                    master_scaler = new Rtd2798Kp(ref dev, new byte[] { 0x10, 0x64 }, new byte[] { 0xFE, 0x54 }, 0x01, 0x01);
                    break;
                case "TSUMOP38GUS-L":
                case "TSUMOP48GMS-3":
                    master_scaler = new MStarTsumG(ref dev);
                    break;
                case "MST9U31N":
                case "MST9U13V4-3":
                case "MST9U14V5":
                case "MT9800USTTMC":
                case "MST9U03RN-3":
                case "MST9U03D-3":
                    master_scaler = new MStarMst9U(ref dev);
                    break;
                default:
                    master_scaler = null; break;
            }
            return (master_scaler != null);
        }

		/// <summary>
		/// Puts the scaler into ISP mode at most once per device run: once ISPModeEntered is set,
		/// later calls return true without touching the hardware. dev is opened via
		/// openHIDandGetScaler and always closed in finally, so entering ISP does not keep the
		/// handle open.
		/// </summary>
		private bool scalerEnterISPMode()
        {
            // A forced write-protect error short-circuits before any device access, so the
            // completion handler reports WRITE_PROTECTION_ERROR.
            if (force_error_code == USER_ERR_WRITEPROTECT)
            {
                runWorkerResult |= ERR_WRITEPROTECT; return false;
            }

            if (ISPModeEntered) return true;

            if (openHIDandGetScaler(Monitor.hub_to_scaler, (byte)ChipDefine.DEFAULT) == false)
            {
                // ERR_NOTDETECTED is added only if nothing failed earlier, so an earlier error's
                // bit is not joined by this one.
                if (runWorkerResult == SUCCESS) { runWorkerResult |= ERR_NOTDETECTED; }
                return false;
            }
            try
            {
                if (dev.dev_info.type == HidDevice.Types.MCHP_SEC)
                {
                    // Secure MCHP devices need an image from the package. The first image whose
                    // type has high nibble 0xE and whose chip, panel and PD chip match this
                    // monitor is used, with its start address and length passed to EnterISP. If
                    // none matches, the loop ends and the method returns false without setting an
                    // error bit.
                    foreach (BinFileInfo fi in UPG.images)
                    {
                        if ((fi.type & 0xF0) == 0xE0 && fi.chipName.Equals(Monitor.master_scaler_chip) && (fi.panel.Contains(Monitor.panel)) && FirmWareUpdateForm.PD_MAPPING[fi.pdChip].Equals(Monitor.pd_chip))
                        {
                            ISPModeEntered = master_scaler.EnterISP(upgFilePath, fi.startAddr, fi.Imagelength);
                            return ISPModeEntered;
                        }
                    }
                }
                else
                {
                    ISPModeEntered = master_scaler.EnterISP(); return ISPModeEntered;
                }
            }
            catch
            {
                // Any exception from EnterISP or the image lookup is reported as ERR_UPDATE.
                runWorkerResult |= ERR_UPDATE; return false;
            }
            finally
            {
                dev.closeDevice();
            }
            return false;
        }

        /// <summary>
        /// Exiting first calls scalerEnterISPMode, so a scaler that was never put in ISP mode is
        /// entered before it is exited; when ISPModeEntered is already true that call is a no-op.
        /// The scaler is then opened again because scalerEnterISPMode closed dev.
        /// </summary>
        private bool scalerExitISPMode()
        {
            if (!scalerEnterISPMode())
            {
                return false;
            }

            if (openHIDandGetScaler(Monitor.hub_to_scaler, (byte)ChipDefine.DEFAULT) == false)
            {
                if (runWorkerResult == SUCCESS) { runWorkerResult |= ERR_NOTDETECTED; }
                return false;
            }

            try
            {
                // ISPModeEntered is cleared only when ExitISP reports success, so a failed exit
                // leaves the scaler marked as in ISP mode. Exceptions return false without adding
                // an error bit.
                if (master_scaler.ExitISP())
                {
                    ISPModeEntered = false;
                    return true;
                }
                else return false;
            }
            catch { return false; }
            finally
            {
                dev.closeDevice();
            }
        }

        /// <summary>
        /// Writes a start-ISP flag built from the matching user scaler image's version string, then
        /// reads it back to confirm. It returns false if no image matches or on any I2C error. If
        /// the read-back never matches in five attempts it logs and still returns true, so a
        /// missing echo does not stop the update. dev is opened here with the no-argument
        /// openDevice and closed in finally.
        /// </summary>
        private bool writeStartISPFlag()
        {
            foreach (BinFileInfo fi in UPG.images)
            {
                if ((fi.type & 0xF0) == 0xE0 && fi.chipName.Equals(Monitor.master_scaler_chip) && (fi.panel.Contains(Monitor.panel)) && FirmWareUpdateForm.PD_MAPPING[fi.pdChip].Equals(Monitor.pd_chip) && fi.scalerBinType==BinFileInfo.SCALER_USER)
                {
                    if (getHIDDevice(devs[done_Index]) == false || dev.openDevice() == false)
                    {
                        runWorkerResult |= ERR_NOTDETECTED;
                        return false;
                    }
                    try {
                        // Bit 7 marks versions starting with "T". The sixth character from the end
                        // gives bit 6 when it is "M", otherwise a digit shifted into bits 4 to 6.
                        // Example: version "T00M0123" gives 0x80 | 0x40 | 1 = 0xC1 for
                        // projectMode.
                        int projectMode = fi.version.StartsWith("T") ? 0x80 : 0x00;
                        int busKey;
                        byte checksum;
                        byte[] startFillInfo;
                        byte[] readFillInfo;
                        byte[] executeISPData=new byte[32];
                        // These positions must hold digits (except the "M" case); any other
                        // character makes int.Parse throw, and the exception leaves the method
                        // after finally closes dev.
                        projectMode |= (fi.version.Substring(fi.version.Length - 6,1) == "M")? 0x40 : (int.Parse(fi.version.Substring(fi.version.Length - 6, 1)) << 4);
                        projectMode |= int.Parse(fi.version.Substring(fi.version.Length - 3, 1));

                        // busKey packs the last two version digits as high and low nibble; for
                        // "T00M0123" that is (2 << 4) | 3 = 0x23.
                        busKey = int.Parse(fi.version.Substring(fi.version.Length - 2, 1)) << 4;
                        busKey |= int.Parse(fi.version.Substring(fi.version.Length - 1, 1));

                        // XOR folds both variable bytes into the constant 0x42, so a change to
                        // either byte changes the checksum. For 0xC1 and 0x23 it is 0x42 ^ 0xC1 ^
                        // 0x23 = 0xA0. 0x42 is also the final byte of readFillInfo, whose variable
                        // bytes are absent.
                        checksum = (byte)(0x42 ^ projectMode ^ busKey);

                        startFillInfo = new byte[] { 0x87, 0x03, 0xFE, 0x03, 0x00, 0x04, (byte) projectMode, (byte) busKey, checksum };
                        readFillInfo = new byte[] { 0x85, 0x01, 0xFE, 0x03, 0x00, 0x04, 0x42 };

                        Logger.LogArray("writeStartISPFlag",startFillInfo);
                        Logger.LogArray("writeStartISPFlag read verify", readFillInfo);
                        // Each attempt is write, 500 ms wait, read request, 500 ms wait, then a
                        // 32-byte read, so five attempts take at least five seconds. Only a
                        // mismatched echo retries; an I2C error fails at once with ERR_UPDATE.
                        for (int i = 0; i < 5; i++)
                        {
                            if (dev.WriteI2C(0x37, 0x51, startFillInfo, startFillInfo.Length) != 0)
                            {
                                Logger.LogLine("writeStartISPFlag write fail");
                                runWorkerResult |= ERR_UPDATE;
                                return false;
                            }
                            System.Threading.Thread.Sleep(500);
                            if (dev.WriteI2C(0x37, 0x51, readFillInfo, readFillInfo.Length) != 0)
                            {
                                Logger.LogLine("writeStartISPFlag read command fail");
                                runWorkerResult |= ERR_UPDATE;
                                return false;
                            }
                            System.Threading.Thread.Sleep(500);
                            if (dev.ReadI2C(0x37, 0x00, executeISPData, executeISPData.Length) != 0)
                            {
                                Logger.LogLine("writeStartISPFlag read Fail");
                                runWorkerResult |= ERR_UPDATE;
                                return false;
                            }
                            // Byte 1 of the reply minus 0x80 is used as the index of the echoed
                            // projectMode. For example, 0x83 means bytes 3 and 4 must equal
                            // projectMode and busKey. An index outside the reply is a mismatch.
                            int echoIndex = executeISPData[1] - 0x80;
                            if (echoIndex >= 0 && echoIndex + 1 < executeISPData.Length && (executeISPData[echoIndex] == projectMode) && (executeISPData[echoIndex + 1] == busKey))
                            {
                                return true;
                            }
                            else { Logger.LogArray("writeStartISPFlag read result", executeISPData); }
                        }
                        Logger.LogLine("writeStartISPFlag Fail ignore");
                        return true;
                    }
                    finally
                    {
                        dev.closeDevice();
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Sends one fixed command and polls its status, with the same write, wait, read-request,
        /// wait, read cycle as writeStartISPFlag. The caller must already have dev open and closes
        /// it afterwards. I2C errors set ERR_UPDATE and return immediately. Five bad status bytes
        /// return false without a bit of their own, and the caller then adds ERR_UPDATE.
        /// </summary>
        private bool prepareForISP()
        {
            byte[] cmd = { 0x86, 0x03, 0xFE, 0x03, 0x00, 0x08, 0x01, 0x4E };
            byte[] rd_cmd = { 0x85, 0x01, 0xFE, 0x03,  0x00, 0x08, 0x4E};
            byte[] buf = new byte[32];

            Logger.LogArray("prepareForISP write", cmd);
            for (int ackRetry = 0; ackRetry < 5 ; ackRetry++)
            {
                if (dev.WriteI2C(0x37, 0x51, cmd, cmd.Length) != 0)
                {
                    Logger.LogLine("prepareForISP write fail");
                    runWorkerResult |= ERR_UPDATE;
                    return false;
                }
                System.Threading.Thread.Sleep(500);
                Logger.LogArray("prepareForISP read", rd_cmd);
                if (dev.WriteI2C(0x37, 0x51, rd_cmd, rd_cmd.Length) != 0)
                {
                    Logger.LogLine("prepareForISP read command fail");
                    runWorkerResult |= ERR_UPDATE;
                    return false;
                }
                System.Threading.Thread.Sleep(500);
                if (dev.ReadI2C(0x37, 0x00, buf, buf.Length) != 0)
                {
                    Logger.LogLine("prepareForISP read Fail");
                    runWorkerResult |= ERR_UPDATE;
                    return false;
                }

                Logger.LogArray("prepareForISP read result", buf);
                // The status byte sits one before the index given by byte 1 minus 0x80. For
                // example, 0x84 means buf[3] must be 0x01. An index outside the reply is a failed
                // attempt.
                int statusIndex = buf[1] - 0x80 - 1;
                if (statusIndex >= 0 && statusIndex < buf.Length && buf[statusIndex] == 0x1) //success
                {
                    return true;
                }
                else {
                    Logger.LogLine("prepareForISP Fail");
                }
            }
            return false;
        }

        /// <summary>
        /// Runs model-specific preparation before the update. Any model not listed does nothing and
        /// returns true. Each branch opens dev itself and closes it before returning, and a failure
        /// sets ERR_NOTDETECTED when the device cannot be fetched or opened (except the camera
        /// branch's open, which sets ERR_UPDATE) and ERR_UPDATE when a step fails.
        /// </summary>
        private bool BeforeUpdate()
        {
            string model = Monitor.model;
            switch (model)
            {
                case "UP2720Q":
                    if (getHIDDevice(devs[done_Index]) == false)
                    {
                        runWorkerResult |= ERR_NOTDETECTED;
                        return false;
                    }
                    if (dev.openDevice() == false)
                    {
                        runWorkerResult |= ERR_NOTDETECTED;
                        return false;
                    }
                    {
                        // The inner blocks only limit each helper object's scope. The MCU must
                        // enter ISP first; if it fails, the Thunderbolt I2C step is never
                        // attempted.
                        StMcu mcu = new StMcu(ref dev);
                        if (mcu.EnterISPMode() == false)
                        {
                            runWorkerResult |= ERR_UPDATE;
                            dev.closeDevice();
                            return false;
                        }
                    }
                    {
                        TbtI2C tbt = new TbtI2C(ref dev);
                        if (tbt.EnterISPMode() == false)
                        {
                            runWorkerResult |= ERR_UPDATE;
                            dev.closeDevice();
                            return false;
                        }
                    }
                    dev.closeDevice();
                    break;
                case "UP3221Q":
                    if (getHIDDevice(devs[done_Index]) == false)
                    {
                        runWorkerResult |= ERR_NOTDETECTED;
                        return false;
                    }
                    if (dev.openDevice() == false)
                    {
                        runWorkerResult |= ERR_NOTDETECTED;
                        return false;
                    }
                    {
                        TbtI2C tbt = new TbtI2C(ref dev);
                        if (tbt.EnterISPMode() == false)
                        {
                            runWorkerResult |= ERR_UPDATE;
                            dev.closeDevice();
                            return false;
                        }
                    }
                    dev.closeDevice();
                    break;
                case "S2722DC":
                case "S2722QC":
                    if (getHIDDevice(devs[done_Index]) == false)
                    {
                        runWorkerResult |= ERR_NOTDETECTED;
                        return false;
                    }
                    if (dev.openDevice() == false)
                    {
                        runWorkerResult |= ERR_NOTDETECTED;
                        return false;
                    }
                    if (prepareForISP() == false)
                    {
                        runWorkerResult |= ERR_UPDATE;
                        dev.closeDevice();
                        return false;
                    }
                    dev.closeDevice();
                    break;
                case "C2423H":
                case "C2723H":
                    // Cameras with a vid of 0 are switched through the device at done_Index only;
                    // others are switched through every hub by setAllConnectionState. The camera
                    // index i is passed as the index for both.
                    for (int i = 0; i < Monitor.cameras.Count; i++)
                    {
                        //no direct connect camera
                        if (Monitor.cameras[i].vid == 0)
                        {
                            if (getHIDDevice(devs[done_Index]) == false)
                            {
                                runWorkerResult |= ERR_NOTDETECTED;
                                return false;
                            }
                            if (dev.openDevice() == false)
                            {
                                runWorkerResult |= ERR_UPDATE;
                                return false;
                            }
                            try
                            {
                                if (Camera.setISPMode(ref dev, i, Camera.FunctionType.ON) == false)
                                {
                                    runWorkerResult |= ERR_UPDATE;
                                    return false;
                                }
                            }
                            finally
                            {
                                dev.closeDevice();
                            }

                        }
                        else
                        {
                            if (setAllConnectionState(i, false, true) == false)
                            {
                                runWorkerResult |= ERR_UPDATE;
                                return false;
                            }
                        }

                    }
                    // Only codecs with a non-zero vid are handled; codecs with vid 0 get no call
                    // here.
                    for (int i = 0; i < Monitor.codecs.Count; i++)
                    {
                        if (Monitor.codecs[i].vid != 0)
                        {
                            if (setAllConnectionState(i, true, false) == false)
                            {
                                runWorkerResult |= ERR_UPDATE;
                                return false;
                            }
                        }

                    }
                    // Fixed 5 s pause after the camera and codec calls before the update
                    // continues; it applies even when both lists are empty.
                    System.Threading.Thread.Sleep(5000);
                    break;
            }
            return true;
        }

        /// <summary>
        /// Walks every device in devs, reopening and closing each one. For cameras, the hub at
        /// done_Index gets OFF and all others ON; for audio, every hub except done_Index gets OFF.
        /// Devices that cannot be fetched or opened are skipped, results of the set calls are not
        /// checked, and the method always returns true.
        /// </summary>
        private bool setAllConnectionState(int index, bool setAudio, bool setCamera)
        {
            Logger.LogLine("setAllConnectionState index = " + index + " Audio = " + (setAudio==true?"true":"false") + " Camera = " + (setCamera == true ? "true" : "false"));
            for (int i = 0; i < devs.Count; i++)
            {
                if (getHIDDevice(devs[i]) && dev.openDevice())
                {
                    if (setCamera)
                    {
                        Camera.setISPMode(ref dev, index, (i == done_Index) ? Camera.FunctionType.OFF : Camera.FunctionType.ON);                        
                    }

                    if (setAudio && i != done_Index)
                    {
                        AudioCodec.setISPMode(ref dev, index, AudioCodec.FunctionType.OFF);
                    }
                    dev.closeDevice();
                }
            }
            return true;
        }

        /// <summary>
        /// Reverses setAllConnectionState. Cameras are reset on every other hub, and on the
        /// done_Index hub only while ISPModeEntered is false. Audio is switched back ON on every
        /// hub except done_Index. Unreachable devices are skipped and no result is returned.
        /// </summary>
        private void resetAllConnectionState(int index, bool setAudio, bool setCamera)
        {
            Logger.LogLine("resetAllConnectionState index = " + index + " Audio = " + (setAudio == true ? "true" : "false") + " Camera = " + (setCamera == true ? "true" : "false"));
            for (int i = 0; i < devs.Count; i++)
            {
                if (getHIDDevice(devs[i]) && dev.openDevice())
                {
                    if (setCamera)
                    {
                        if (i != done_Index || (i == done_Index && !ISPModeEntered))
                        {
                            Camera.setISPMode(ref dev, index, Camera.FunctionType.RESET);
                        }
                    }

                    if (setAudio && i != done_Index)
                    {
                        AudioCodec.setISPMode(ref dev, index, AudioCodec.FunctionType.ON);
                    }
                    dev.closeDevice();
                }
            }            
        }

        /// <summary>
        /// Undoes BeforeUpdate for the camera models only, using RESET instead of ON and
        /// resetAllConnectionState instead of setAllConnectionState, with no trailing pause. Errors
        /// add bits to runWorkerResult but cannot be returned, and an early return skips the
        /// remaining cameras and all codecs.
        /// </summary>
        private void AfterUpdate()
        {
            string model = Monitor.model;
            switch (model)
            {
                case "C2423H":
                case "C2723H":
                    for (int i = 0; i < Monitor.cameras.Count; i++)
                    {
                        //no direct connect camera
                        if (Monitor.cameras[i].vid == 0)
                        {
                            if (getHIDDevice(devs[done_Index]) == false)
                            {
                                runWorkerResult |= ERR_NOTDETECTED;
                                return;
                            }
                            if (dev.openDevice() == false)
                            {
                                runWorkerResult |= ERR_UPDATE;
                                return;
                            }
                            try
                            {
                                if (Camera.setISPMode(ref dev, i, Camera.FunctionType.RESET) == false)
                                {
                                    runWorkerResult |= ERR_UPDATE;
                                    return;
                                }
                            }
                            finally
                            {
                                dev.closeDevice();
                            }

                        }
                        else
                        {                            
                            resetAllConnectionState(i, false, true);                            
                        }
                    }
                    for (int i = 0; i < Monitor.codecs.Count; i++)
                    {
                        if (Monitor.codecs[i].vid != 0)
                        {
                            resetAllConnectionState(i, true, false);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Runs once the update worker finishes and turns runWorkerResult into UI state and
        /// Environment.ExitCode while holding UILock. The same lock is taken by Timeout, so the two
        /// handlers do not update the info table and progress bar at once.
        /// </summary>
        private void update_backgroundWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {

            Logger.LogLine("update_backgroundWorker_RunWorkerCompleted");

            lock (UILock)
            {

                EraseUpdateInfoTable();


                if (runWorkerResult == SUCCESS)
                {
                    MyProgressBar.Value = 100;
                    this.lbl_detail.Text = stringRM.GetString("UPDATE_SUCCESSFUL");
                    pictureBox_process.Visible = false;

                    if (Monitor.plug_info.Length > 0)
                    {
                        AddToUpdateInfoTable("ic_info_alt2_normal_16", Monitor.plug_info);
                    }
                    
                }
                else
                {
                    // Checks run in a fixed priority: not-detected or update error first, then
                    // write-protect, erase, verify. Only the first match sets the exit code. For
                    // example, ERR_UPDATE | ERR_VERIFY reports UPDATE_ERROR. A result with only
                    // other bits set shows no message and leaves ExitCode unchanged.
                    if ((runWorkerResult & ERR_NOTDETECTED) != 0  || (runWorkerResult & ERR_UPDATE) != 0 )
                    {
                        AddToUpdateInfoTable("ic_statusCritical_normal_16", "UPDATE_ERROR");
                        this.MyProgressBar.ForeColor = Color.FromArgb(136, 136, 136);
                        
                        Environment.ExitCode = USER_ERR_UPDATE;
                    }
                    else if ((runWorkerResult & ERR_WRITEPROTECT) != 0)
                    {
                        AddToUpdateInfoTable("ic_statusCritical_normal_16", "WRITE_PROTECTION_ERROR");
                        this.MyProgressBar.ForeColor = Color.FromArgb(136, 136, 136);
                        Environment.ExitCode = USER_ERR_WRITEPROTECT;
                    }
                    else if ((runWorkerResult & ERR_ERASE) != 0)
                    {
                        AddToUpdateInfoTable("ic_statusCritical_normal_16", "BLOCK_ERASE_ERROR");
                        this.MyProgressBar.ForeColor = Color.FromArgb(136, 136, 136);
                        Environment.ExitCode = USER_ERR_ERASE;
                    }
                    else if ((runWorkerResult & ERR_VERIFY) != 0)
                    {
                        AddToUpdateInfoTable("ic_statusCritical_normal_16", "VERIFY_ERROR");
                        this.MyProgressBar.ForeColor = Color.FromArgb(136, 136, 136);
                        Environment.ExitCode = USER_ERR_VERIFY;
                    }
                }

                // In UI mode the user closes the form. In other modes closetimer starts, and its
                // elapsed handler leads to CloseTimeout, which moves to the next hub or closes Fm.
                if (mode == Modes.UI)
                {
                    btn_close.Enabled = true;
                    setUpdatebtnEnabled();
                }
                else
                {
                    closetimer.Start();
                }
                Logger.LogLine("update_backgroundWorker_RunWorkerCompleted end");
            }
        }

        /// <summary>
        /// The spinner image shows only strictly between 0 and 100 percent, placed just right of
        /// lbl_detail and 10 pixels below its top so it follows the label's current width.
        /// </summary>
        private void update_backgroundWorker_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            MyProgressBar.Value = e.ProgressPercentage;
            this.lbl_detail.Text = e.UserState as string;
            if (MyProgressBar.Value == 100 || MyProgressBar.Value == 0)
            {
                pictureBox_process.Visible = false;
            }
            else
            {
                pictureBox_process.Visible = true;
                pictureBox_process.Location = new Point(lbl_detail.Location.X + lbl_detail.Width, lbl_detail.Location.Y + 10);
            }
        }

        /// <summary>
        /// Ignored while browseEnabled is false. A cancelled dialog or empty name keeps the
        /// previous upgFilePath.
        /// </summary>
        private void label_browse_Click(object sender, EventArgs e)
        {
            if (browseEnabled == false)
                return;

            openFileDialog_fileSelect.Filter = "(*.upg)|*.upg|(*.UPG)|*.UPG";
            if (openFileDialog_fileSelect.ShowDialog() == DialogResult.OK && !string.IsNullOrEmpty(openFileDialog_fileSelect.FileName))
            {
                upgFilePath = openFileDialog_fileSelect.FileName;
                 this.label_filePathContent.Text = upgFilePath;
            }
            else
                return;

            // Starting init with CHECK_UPG while it is busy would throw, so a new file is only
            // loaded when the worker is idle.
            if (backgroundWorker_init.IsBusy == false)
            {
                // Both buttons are disabled before the worker starts.
                this.setBtnBrowseDisabled();
                this.setBtnupdateDisabled();
                this.backgroundWorker_init.RunWorkerAsync(CHECK_UPG);
            }
        }

        /// <summary>
        /// Outside UI mode the close button does nothing, so unattended runs end only through
        /// CloseTimeout.
        /// </summary>
        private void btn_close_Click(object sender, EventArgs e)
        {
            if (mode == Modes.UI)
            {
                this.Fm.Close();
            }
        }

        /// <summary>
        /// Swaps in the minimized-state icon at 26 x 22, minimizes, then shows the tray icon. The
        /// icon is made visible after the state change because MainForm_SizeChanged hides it, which
        /// keeps it shown if that handler runs during minimizing.
        /// </summary>
        private void btn_little_Click(object sender, EventArgs e)
        {

            this.btn_little.Image = (Image)resource.GetObject("icon_02_a");
            this.btn_little.Width = 26;
            this.btn_little.Height = 22;

            this.WindowState = FormWindowState.Minimized;

            this.notifyIcon_view.Visible = true;
        }

        private void btn_help_Click(object sender, EventArgs e)
        {
            Help();
        }

        /// <summary>
        /// Picks a localized help page from the user's UI language ID. It is formatted as four hex
        /// digits, and the last two select the language. Example: 0x0411 gives "0411", suffix "11",
        /// so help_Japanese. The "04" case also checks the first two digits: 0x0804 gives
        /// help_SimplifiedChinese, while 0x0404 falls back to help_English. Every other suffix gets
        /// help_English.
        /// </summary>
        private void Help()
        {
            /* Display help file */
            ushort UILang = GetUserDefaultUILanguage();
            string hex = UILang.ToString("X4");
            string file = null;
            switch (hex.Substring(2, 2))
            {
                case "04": //S.Chinese
                    if (!hex.Substring(0, 2).Equals("04"))
                    {
                        file = "help_SimplifiedChinese";
                    }
                    else
                    {
                        file = "help_English";
                    }
                    break;
                case "11": //Japanese
                    file = "help_Japanese";
                    break;
                case "16": //Brazilian_Portuguese
                    file = "help_Brazilian_Portuguese";
                    break;
                case "19": //Russian
                    file = "help_Russian";
                    break;
                case "0C": //French
                    file = "help_French";
                    break;
                case "0A": //Spanish
                    file = "help_Spanish";
                    break;
                case "07": //German
                    file = "help_German";
                    break;
                default: //Default: English
                    file = "help_English";
                    break;
            }
            System.Diagnostics.Process.Start("iexplore.exe", Application.StartupPath + "\\help" + "\\" + file + ".html");

        }

        /// <summary>
        /// Toggles between a hidden, minimized window and a restored, activated one. A maximized
        /// window is left as it is.
        /// </summary>
        private void notifyIcon_view_MouseClick(object sender, MouseEventArgs e)
        {
            //single click toggle   
            if (this.WindowState == FormWindowState.Normal)
            {
                this.WindowState = FormWindowState.Minimized;
                this.Hide();
            }
            else if (this.WindowState == FormWindowState.Minimized)
            {
                this.Show();
                this.WindowState = FormWindowState.Normal;
                this.Activate();
            }
        }

        /// <summary>
        /// Any size change puts the form back on the taskbar and removes the tray icon.
        /// </summary>
        private void MainForm_SizeChanged(object sender, EventArgs e)
        {
            this.ShowInTaskbar = true;
            this.notifyIcon_view.Visible = false;
        }

        /// <summary>
        /// Releasing mouse capture and sending SC_MOVE + HTCAPTION as a system command makes
        /// Windows start a move as if the caption bar were dragged. The title, logo and picture
        /// handlers below use this so the window can be dragged by those controls.
        /// </summary>
        private void window_move()
        {
            ReleaseCapture();
            SendMessage(this.Handle, WM_SYSCOMMAND, SC_MOVE + HTCAPTION, 0);
        }

        private void pictureBox_title_MouseDown(object sender, MouseEventArgs e)
        {
            window_move();
        }

        private void pictureBox_logo_MouseDown(object sender, MouseEventArgs e)
        {
            window_move();
        }

        private void label_title_MouseDown(object sender, MouseEventArgs e)
        {
            window_move();
        }

        private void pictureBox_titlePic_MouseDown(object sender, MouseEventArgs e)
        {
            window_move();
        }

        /// <summary>
        /// Keeps Fm 2 pixels up and left of this form. For example, this form at (100, 50) puts Fm
        /// at (98, 48).
        /// </summary>
        private void FormWareUpdateForm_LocationChanged(object sender, EventArgs e)
        {
            if (Fm != null)
            {
                Fm.Location = new Point(this.Location.X - 2, this.Location.Y - 2);
            }
        }
               
        /// <summary>
        /// Computed each time the window handle is created. The minimize-box style is always added.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                const int WS_MINIMIZEBOX = 0x00020000;
                // The hidden run's window is never mapped, not even when ShowInTaskbar recreates
                // it: Mono gives a recreated form WS_VISIBLE.
                const int WS_VISIBLE = 0x10000000;
                CreateParams cp = base.CreateParams;
                cp.Style = cp.Style | WS_MINIMIZEBOX;
                if (mode == Modes.TotalSilent)
                    cp.Style = cp.Style & ~WS_VISIBLE;
                return cp;
            }

        }

        /// <summary>
        /// Tears down the tray icon, USB notifications and timer. In UI mode with count at 0 the
        /// log gets monitor and package details and is renamed as the ISP log; every other mode
        /// deletes the log.
        /// </summary>
        public void closeEvent()
        {
            this.notifyIcon_view.Visible = false;
            UnregisterUsbDeviceNotification();
            if (timer.Enabled)
            {
                timer.Stop();
            }
            timer.Dispose();
            if (mode == Modes.UI)
            {
                if (count == 0)
                {
                    Logger.LogLine("==============================================================");
                    Logger.dumpMonitorInfo();                
                    Logger.dumpUPGInfo();
                    Logger.RenameISPLog();
                }
            }
            else
            {
                Logger.Delete();
            }

        }

        /// <summary>
        /// System.Timers events run on a thread-pool thread, so the timeout work is posted to the
        /// UI thread with BeginInvoke rather than touching controls here.
        /// </summary>
        private void OnTimedEvent(object source, System.Timers.ElapsedEventArgs e)
        {
            Logger.LogLine("Time out");
            BeginInvoke(new TimeoutDelegate(Timeout));
        }

        private void OnCloseTimedEvent(object source, System.Timers.ElapsedEventArgs e)
        {
            Logger.LogLine("Close time out");
            BeginInvoke(new TimeoutDelegate(CloseTimeout));
        }        

        /// <summary>
        /// Reports an update timeout as UPDATE_ERROR with exit code USER_ERR_UPDATE, whatever
        /// runWorkerResult holds. Outside UI mode it then starts closetimer, as the completion
        /// handler does.
        /// </summary>
        private void Timeout()
        {

            lock (UILock)
            {
                EraseUpdateInfoTable();

                AddToUpdateInfoTable("ic_statusCritical_normal_16", "UPDATE_ERROR");
                this.MyProgressBar.ForeColor = Color.FromArgb(136, 136, 136);

                if (mode == Modes.UI)
                {
                    btn_close.Enabled = true;
                    setUpdatebtnEnabled();
                }                
            }
            Environment.ExitCode = USER_ERR_UPDATE;
            if (mode != Modes.UI)
            {
                closetimer.Start();
            }

        }

        /// <summary>
        /// Ends one device's run and either starts init with CHECK_MONITOR | INITIALIZE for the next
        /// hub or closes Fm. master_scaler is dropped so the next device builds its own.
        /// </summary>
        private void CloseTimeout()
        {

            // Dropping the scaler makes openHIDandGetScaler build a new one for the next hub.
            master_scaler = null;

            // With ERR_SI set, the ISP result logging and info dump are skipped and the run goes
            // straight to the next hub or closes Fm.
            if((runWorkerResult & ERR_SI) != 0)
            {
                Logger.LogLine("devs conut = " + devs.Count + " done_inedx = " + done_Index);
                if (devs.Count > 0 && done_Index < devs.Count - 1) { this.backgroundWorker_init.RunWorkerAsync(CHECK_MONITOR | INITIALIZE); return; }
                Fm.Close();
                return;
            }


            // USER_SUCCESS and USER_ERR_REBOOT both count as a passed update; they differ only in
            // the scaler reboot result that is logged.
            if (Environment.ExitCode == USER_SUCCESS)
            {
                Logger.IspInfo.UpdateResult = "Pass";
                Logger.IspInfo.ScalerRebootResult = "Pass";
                Logger.logISPMessage(USER_SUCCESS);
            }
            else if (Environment.ExitCode == USER_ERR_REBOOT)
            {
                Logger.IspInfo.UpdateResult = "Pass";
                Logger.IspInfo.ScalerRebootResult = "Fail";
                Logger.logISPMessage(USER_ERR_REBOOT);
            }
            else
            {
                Logger.IspInfo.UpdateResult = "Fail";
                Logger.logISPMessage(Environment.ExitCode);
                // After a failure devices are enumerated again. A changed count empties devs, so
                // the check below closes Fm instead of starting another hub.
                int devCount = devs.Count;
                getHIDDevices();
                if (devCount != devs.Count)
                {
                    //Hub disappear
                    Logger.LogLine("hub disappear, force abort multiple ISP");
                    devs.Clear();
                }
            }
            // Local time, formatted with slashes in the date and colons between the date and each
            // time part.
            Logger.IspInfo.EndTime = DateTime.Now.ToString("yyyy/MM/dd:HH:mm:ss");

            Logger.LogLine("devs conut = " + devs.Count+ " done_index = "+done_Index);
            Logger.dumpISPInfo(logDetail);


            // done_Index must be below devs.Count - 1 for another device to remain. Otherwise the
            // run ends by closing Fm. The next device's pass starts without this one's result.
            runWorkerResult = SUCCESS;
            if (devs.Count > 0 && done_Index < devs.Count - 1)
                this.backgroundWorker_init.RunWorkerAsync(CHECK_MONITOR | INITIALIZE);
            else
                Fm.Close();
        }

        /// <summary>
        /// Registers windowHandle for USB hub device-interface arrival and removal messages. The
        /// filter struct is sized with Marshal.SizeOf, copied into unmanaged memory, passed to
        /// RegisterDeviceNotification and then freed. The returned handle is kept in the static
        /// notificationHandle for UnregisterUsbDeviceNotification.
        /// </summary>
        public static void RegisterUsbDeviceNotification(IntPtr windowHandle)
        {
            Logger.LogLine("RegisterUsbDeviceNotification");
            DevBroadcastDeviceinterface devBroadcastDeviceInterface = new DevBroadcastDeviceinterface
            {
                dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE,
                dbcc_reserved = 0,
                dbcc_classguid = GUID_DEVINTERFACE_USB_HUB
		    };

            devBroadcastDeviceInterface.dbcc_size = Marshal.SizeOf(devBroadcastDeviceInterface);
            IntPtr devBroadcastDeviceInterfaceBuffer = Marshal.AllocHGlobal(devBroadcastDeviceInterface.dbcc_size);
            Marshal.StructureToPtr(devBroadcastDeviceInterface, devBroadcastDeviceInterfaceBuffer, true);

            notificationHandle = RegisterDeviceNotification(windowHandle, devBroadcastDeviceInterfaceBuffer, DEVICE_NOTIFY_WINDOW_HANDLE);
            Marshal.FreeHGlobal(devBroadcastDeviceInterfaceBuffer);
            USBEventRegistered = true;
        }

        /// <summary>
        /// Calling it more than once is harmless: the handle is unregistered only while non-zero
        /// and then reset, and USBEventRegistered is cleared either way.
        /// </summary>
        public static void UnregisterUsbDeviceNotification()
        {
            if (notificationHandle != IntPtr.Zero)
            {
                Logger.LogLine("UnregisterUsbDeviceNotification");
                UnregisterDeviceNotification(notificationHandle);                
            }
            notificationHandle = IntPtr.Zero;
            USBEventRegistered = false;
        }

    }
}
