/*
 * Runs the firmware update from the form: a button click starts a background worker that reads the
 * update package once, front to back, and hands each image in it to the updater for its chip type.
 * Each updater checks the image against the connected monitor's parts and may skip it when the
 * version already matches. It moves the shared reader to the image's start address, opens the HID
 * device in devs[done_Index] into the shared dev field, and adds that part's share to a running
 * progress total. Any error bit in runWorkerResult stops the loop. The rest of the file handles
 * hover and press looks for the custom buttons and fills the info table.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Resources;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.Serialization.Json;

namespace Firmware_Updater
{
    public partial class FirmWareUpdateForm : Form
    {
        /// <summary>
        /// Rebuilds info_table as a single row: the image from the resource key imgName goes in
        /// column 0, and the text looked up by contentStr goes in a read-only box in column 1. The
        /// row starts 25 px high. The ContentsResized handler then grows the box and the row to fit
        /// the wrapped text; for example, 40 px of content gives a box 40 px high and a row of 48.
        /// </summary>
        private void AddToInfoTable(string imgName, string contentStr)
        {
            info_table.Controls.Clear();
            info_table.RowStyles.Clear();

            info_table.RowStyles.Add(new RowStyle(SizeType.Absolute, 25));
            PictureBox pb = new PictureBox();
            pb.Image = (System.Drawing.Image)resource.GetObject(imgName);
            RichTextBox infoContent = new RichTextBox();
            infoContent.BorderStyle = BorderStyle.None;
            infoContent.BackColor = Color.White;
            infoContent.Width = 590;
            infoContent.ReadOnly = true;
            infoContent.TabStop = false;
            infoContent.ScrollBars = RichTextBoxScrollBars.None;
            infoContent.Multiline = true;
            infoContent.WordWrap = true;
            infoContent.Font = new Font("Trebuchet MS", 8, FontStyle.Regular);
            infoContent.GotFocus += infoRichTextBox_GotFocus;
            // The handler is attached before AppendText, so the resize caused by adding the text
            // is caught. The height check keeps it from setting the same height again.
            infoContent.ContentsResized += (object sender, ContentsResizedEventArgs e) => {
                if (infoContent.Height != e.NewRectangle.Height)
                {
                    infoContent.Height = e.NewRectangle.Height;
                    // RowStyles[0] is the only row because the styles were cleared above, and the
                    // 8 px is padding around the text.
                    info_table.RowStyles[0].Height = infoContent.Height+8;
                }
            };
            infoContent.AppendText(stringRM.GetString(contentStr));

            this.info_table.Controls.Add(pb);
            this.info_table.SetCellPosition(pb, new TableLayoutPanelCellPosition(0, 0));
            this.info_table.Controls.Add(infoContent);
            this.info_table.SetCellPosition(infoContent, new TableLayoutPanelCellPosition(1, 0));
        }
        /// <summary>
        /// Resetting updateInfo_index to 0 lets rows added later start again at the top of the
        /// emptied table.
        /// </summary>
        private void EraseUpdateInfoTable()
        {
            updateInfo_table.Controls.Clear();
            updateInfo_table.RowStyles.Clear();
            updateInfo_index = 0;
        }
        /// <summary>
        /// Sending Tab moves focus on to the next control, so the read-only info box never keeps
        /// the focus or shows a caret.
        /// </summary>
        private void infoRichTextBox_GotFocus(object sender, System.EventArgs e)
        {
            SendKeys.Send("{tab}");
        }
        private void helpLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Help();
        }
        /// <summary>
        /// The "_b" image is the highlighted look and the "_a" image used in the MouseLeave
        /// handlers is the normal look. Each swap sets the size back to 26x22 so the button keeps a
        /// fixed size whatever image it shows.
        /// </summary>
        private void btn_little_highlight()
        {
            btn_little.Image = (System.Drawing.Image)resource.GetObject("icon_02_b");
            btn_little.Width = 26;
            btn_little.Height = 22;
        }
        private void btn_close_highlight()
        {
            btn_close.Image = (System.Drawing.Image)resource.GetObject("icon_05_b");
            btn_close.Width = 26;
            btn_close.Height = 22;
        }
        private void btn_help_highlight()
        {
            btn_help.Image = (System.Drawing.Image)resource.GetObject("icon_01_b");
            btn_help.Width = 26;
            btn_help.Height = 22;
        }
        private void btn_little_MouseMove(object sender, EventArgs e)
        {
            btn_little_highlight();
        }

        private void btn_little_MouseLeave(object sender, EventArgs e)
        {
            btn_little.Image = (System.Drawing.Image)resource.GetObject("icon_02_a");
            btn_little.Width = 26;
            btn_little.Height = 22;
        }

        private void btn_little_MouseDown(object sender, EventArgs e)
        {
            btn_little_highlight();
        }

        private void btn_close_MouseMove(object sender, EventArgs e)
        {
            btn_close_highlight();
        }

        private void btn_close_MouseLeave(object sender, EventArgs e)
        {
            btn_close.Image = (System.Drawing.Image)resource.GetObject("icon_05_a");
            btn_close.Width = 26;
            btn_close.Height = 22;
        }

        private void btn_close_MouseDown(object sender, EventArgs e)
        {
            btn_close_highlight();
        }

        private void btn_help_MouseMove(object sender, EventArgs e)
        {
            btn_help_highlight();
        }

        private void btn_help_MouseLeave(object sender, EventArgs e)
        {
            btn_help.Image = (System.Drawing.Image)resource.GetObject("icon_01_a");
            btn_help.Width = 26;
            btn_help.Height = 22;
        }

        private void btn_help_MouseDown(object sender, EventArgs e)
        {
            btn_help_highlight();
        }

        /// <summary>
        /// Sets the update label's colours and draws a 1 px solid border in the colour named bolder
        /// on all four sides of panel_update. The border is drawn straight onto a Graphics from
        /// CreateGraphics, so it is not kept and the panel's next repaint erases it. That Graphics
        /// is disposed here because each CreateGraphics call makes a new one.
        /// </summary>
        private void setBtnUpdateColor(Color back, Color fore, Color bolder)
        {
            this.label_update.BackColor = back;
            this.label_update.ForeColor = fore;
            PaintEventArgs pea = new PaintEventArgs(panel_update.CreateGraphics(), panel_update.ClientRectangle);
            ControlPaint.DrawBorder(pea.Graphics, pea.ClipRectangle, bolder, 1, ButtonBorderStyle.Solid, bolder, 1, ButtonBorderStyle.Solid, bolder, 1, ButtonBorderStyle.Solid, bolder, 1, ButtonBorderStyle.Solid);
            pea.Graphics.Dispose();
        }
        private void label_update_MouseHover(object sender, EventArgs e)
        {
            // Hover, leave and press only restyle the button while updateEnabled is set, so a
            // disabled button keeps its disabled look.
            if (updateEnabled)
                setBtnUpdateColor(Color.FromArgb(87, 168, 230), SystemColors.HighlightText, Color.White);
        }

        private void label_update_MouseLeave(object sender, EventArgs e)
        {
            if (updateEnabled)
                setBtnUpdateColor(Color.FromArgb(0, 133, 195), SystemColors.HighlightText, Color.White);
        }

        private void label_update_MouseDown(object sender, EventArgs e)
        {
            if (updateEnabled)
            {
                // Makes the panel 4 px larger than the label, for example 104x34 around a 100x30
                // label, which leaves room for the drawn border. Using the fill colour as the
                // border colour makes the border blend in while the button is pressed.
                panel_update.Size = new Size(label_update.Width + 4, label_update.Height + 4);
                setBtnUpdateColor(Color.FromArgb(0, 133, 195), SystemColors.HighlightText, Color.FromArgb(0, 133, 195));
            }
        }
        /// <summary>
        /// Same pattern as the update button, gated on browseEnabled. setBtnBrowseColor takes the
        /// back colour, fore colour and border colour in that order.
        /// </summary>
        private void label_browse_MouseHover(object sender, EventArgs e)
        {
            if (browseEnabled)
                setBtnBrowseColor(Color.FromArgb(238, 238, 238), Color.FromArgb(40, 40, 40), Color.White);
        }

        private void label_browse_MouseLeave(object sender, EventArgs e)
        {
            if (browseEnabled)
                setBtnBrowseColor(Color.FromArgb(228, 228, 228), Color.FromArgb(40, 40, 40), Color.White);
        }

        private void label_browse_MouseDown(object sender, EventArgs e)
        {
            if (browseEnabled)
                setBtnBrowseColor(Color.FromArgb(248, 248, 248), Color.FromArgb(0, 133, 195), Color.FromArgb(0, 133, 195));
        }
        /// <summary>
        /// A one-shot timer: on its first tick it stops itself, hides and disposes the init panel,
        /// and disposes the timer, so it never fires again.
        /// </summary>
        private void timer_init_Tick(object sender, EventArgs e)
        {
            timer_init.Enabled = false;
            panel_init.Visible = false;
            panel_init.Dispose();
            timer_init.Dispose();
        }
        /// <summary>
        /// The same label acts as two buttons. While its text is the CLOSE string, a click closes
        /// the device and the form. Otherwise the click starts the update. It returns quietly if
        /// the button is disabled or HostValid rejects the two arguments.
        /// </summary>
        private void Update_Click(object sender, EventArgs e)
        {
            if (!updateEnabled)
                return;
            if (!HostValid("P2419HC","M3B103"))
                return;
            if (label_update.Text == stringRM.GetString("CLOSE"))
            {
                // dev is null until a device has been created, so it is closed only when one
                // exists.
                if (dev != null)
                    dev.closeDevice();
                Fm.Close();
                return;
            }
            // Under UILock, the buttons are disabled and the label is switched to CLOSE before the
            // worker starts. Because of that, a later click on this label takes the close branch
            // above and never starts a second update.
            lock (UILock)
            { 
                setBtnBrowseDisabled();
                setBtnupdateDisabled();
                this.MyProgressBar.Enabled = true;
                btn_close.Enabled = false;
                label_update.Text = stringRM.GetString("CLOSE");
            }
            UnregisterUsbDeviceNotification();
            PromptToCharging();
            // RunWorkerAsync throws if the worker is already busy. The guards above keep that from
            // happening through this handler.
            update_backgroundWorker.RunWorkerAsync();
        }

        //==========================update begin======================================
        private void InitializeUpdateBackgroundWorker()
        {
            this.update_backgroundWorker.DoWork +=
                new DoWorkEventHandler(update_backgroundWorker_DoWork);
            this.update_backgroundWorker.RunWorkerCompleted +=
                new RunWorkerCompletedEventHandler(
            this.update_backgroundWorker_RunWorkerCompleted);
            this.update_backgroundWorker.ProgressChanged +=
                new ProgressChangedEventHandler(
            this.update_backgroundWorker_ProgressChanged);
            this.update_backgroundWorker.WorkerReportsProgress = true;
        }
        /// <summary>
        /// Opens devs[done_Index] into dev for an image that goes through a hub. NO_HUB maps to an
        /// empty name, which hidDevMatched accepts for any device type. A DEFAULT bus speed is
        /// replaced by STANDARD. If any step fails, the ERR_NOTDETECTED bit is set, and the DoWork
        /// loop then stops after this image.
        /// </summary>
        private bool openHIDDeviceForUpdate(BinFileInfo bin)
        {
            string hub_name = bin.hub == (byte)ChipDefine.NO_HUB ? "" : HUB_MAPPING[bin.hub];
            if (hidDevMatched(hub_name))
            {
                if (getHIDDevice(devs[done_Index]))
                {
                    if (dev.openDevice(bin.busSpeed == (byte)ChipDefine.DEFAULT ? (byte)ChipDefine.STANDARD : bin.busSpeed))
                        return true;
                }
            }
            runWorkerResult |= ERR_NOTDETECTED;
            return false;
        }
        /// <summary>
        /// Handles the image for the monitor's Thunderbolt-type chip (tbt_chip). In the first pass
        /// (count 0) of UPDATE mode, an image whose version equals the installed one is skipped,
        /// but its progress share is still added so the bar keeps its scale.
        /// </summary>
        private void updateTBT(BinFileInfo bin, ref int progress, ref BinaryReader binreader, ref BackgroundWorker worker)
        {
            if (!bin.chipName.Equals(Monitor.tbt_chip))
                return;
            if (count == 0 && mode == Modes.UPDATE && Monitor.tbt_version.Equals(bin.version))
            {
                Logger.LogLine("Skip the same Tbt version:" + bin.version);
                progress += Monitor.tbt_progress;
                return;
            }
            // The reader only moves forward: bytes are read and thrown away until Position reaches
            // startAddr. A reader already past startAddr is left where it is.
            while (binreader.BaseStream.Position < bin.startAddr)
                binreader.ReadByte();
            int progress_start = progress;
            int progress_end = progress + Monitor.tbt_progress;
            // The service path is used only when the service exists, the device for Monitor.model
            // exists and checkAdmin returns SUCCESS. If any check fails, the image goes over I2C
            // instead.
            if (Tbt.IsServiceExists() && Tbt.IsDeviceExists(Monitor.model) && checkAdmin() == SUCCESS)
                updateTBT_SW(bin, ref progress, ref binreader, ref worker, progress_start, progress_end);
            else
                updateTBT_I2C(bin, ref progress, ref binreader, ref worker, progress_start, progress_end);
        }
        private void updateTBT_SW(BinFileInfo bin, ref int progress, ref BinaryReader binreader, ref BackgroundWorker worker, int progress_start, int progress_end)
        {
            TbtService tbtService = new TbtService();
            // The share is added only when TbtService.Update reports success.
            if (tbtService.Update(Monitor.model, ref worker, ref binreader, bin.Imagelength, progress_start, progress_end))
                progress += Monitor.tbt_progress;
            // After a run with no errors so far, the worker waits 20 s (1000*20 ms) before the
            // next image.
            if (runWorkerResult == SUCCESS)
                Thread.Sleep(1000*20);
        }
        /// <summary>
        /// The I2C path needs the scaler in ISP mode and the HID device open. It closes dev
        /// afterwards even when Update fails.
        /// </summary>
        private void updateTBT_I2C(BinFileInfo bin, ref int progress, ref BinaryReader binreader, ref BackgroundWorker worker, int progress_start, int progress_end)
        {
            if (!scalerEnterISPMode())
                return;
            Logger.LogLine("Use I2C update Tbt");
            if (!openHIDDeviceForUpdate(bin))
                return;
            TbtI2C tbtI2C = new TbtI2C(ref dev);
            if (tbtI2C.Update(Monitor.model, ref worker, ref binreader, bin.Imagelength, progress_start, progress_end))
                progress += Monitor.tbt_progress;
            dev.closeDevice();
        }
        /// <summary>
        /// Picks the Mcu class for the image's chip. For the first, second and fourth chip names,
        /// secureType NORMAL selects the ...MchpSecure class and any other value selects the plain
        /// class. A chip name not listed, or an mcuFunction other than MAIN or SECONDARY, leaves
        /// mcu as the caller passed it, which is null in updateMCU.
        /// </summary>
        private void createMCU(BinFileInfo bin, ref Mcu mcu)
        {
            switch (bin.chipName)
            {
                case "STM32F401VDT6":
                    mcu = bin.secureType == (byte)ChipDefine.NORMAL ? new StMcuMchpSecure(ref dev) : new StMcu(ref dev);
                    break;
                case "MSP430FR5994":
                    mcu = bin.secureType == (byte)ChipDefine.NORMAL ? new TiMcuMchpSecure(ref dev) : new TiMcu(ref dev);
                    break;
                case "RTD1295PB-VB0-CG":
                    mcu = new RtdMcu(Monitor.service_tag);
                    break;
                case "M841LGCAE":
                    byte function;
                    if (bin.mcuFunction == (byte)ChipDefine.MAIN)
                        function = (byte)ChipDefine.NUMICRO_MAIN;
                    else if (bin.mcuFunction == (byte)ChipDefine.SECONDARY)
                        function = (byte)ChipDefine.NUMICRO_SEC;
                    else
                        return;
                    mcu = bin.secureType == (byte)ChipDefine.NORMAL ? new NumicroMcuMchpSecure(ref dev, function) : new NumicroMcu(ref dev, function);
                    break;
            }
        }
        /// <summary>
        /// Looks for the monitor MCU whose chip name and function both match the image. If none
        /// matches, i ends at Count and the image is ignored without adding progress.
        /// </summary>
        private void updateMCU(BinFileInfo bin, ref int progress, ref BinaryReader binreader, ref BackgroundWorker worker)
        {
            int i = 0;
            for (; i < Monitor.mcus.Count; i++)
            {
                if (bin.chipName.Equals(Monitor.mcus[i].chip) && bin.mcuFunction == Monitor.mcus[i].function)
                    break;
            }
            if (i == Monitor.mcus.Count)
                return;
            if (count == 0 && mode == Modes.UPDATE && Monitor.mcus[i].version.Equals(bin.version))
            {
                Logger.LogLine("Skip the same Mcu version:" + bin.version);
                progress += Monitor.mcus[i].progress;
                return;
            }
            // Only these three chip names need the scaler in ISP mode first. If entering it fails,
            // the image is dropped with no progress.
            switch (Monitor.mcus[i].chip)
            {
                case "STM32F401VDT6":
                case "RTD1295PB-VB0-CG":
                case "M841LGCAE":
                    if (!scalerEnterISPMode())
                        return;
                    break;
            }
            // Unlike the loops used elsewhere, this needs Position at or before startAddr. A
            // negative count makes ReadBytes throw, which DoWork catches and records as
            // ERR_UPDATE.
            binreader.ReadBytes((int)(bin.startAddr - binreader.BaseStream.Position));
            if (bin.hub != (byte)ChipDefine.NO_HUB)
            {
                if (!openHIDDeviceForUpdate(bin))
                    return;
            }
            int progress_start = progress;
            int progress_end = progress + Monitor.mcus[i].progress;
            Mcu mcu = null;
            createMCU(bin, ref mcu);
            // A chip with no updater class (mcu null) counts as done, so its share is still added.
            // Otherwise the share is added only if Update succeeds.
            if (mcu == null || mcu.Update(ref worker, ref binreader, bin, progress_start, progress_end))
                progress += Monitor.mcus[i].progress;
            if (bin.hub != (byte)ChipDefine.NO_HUB)
                dev.closeDevice();
        }
        /// <summary>
        /// Builds the codec updater for the known chip name. A recorded vid of 0 means the codec is
        /// addressed through the service tag instead of by vid and pid. Any other chip name leaves
        /// codec null.
        /// </summary>
        private void createCodec(BinFileInfo bin, int index, ref AudioCodec codec)
        {
            switch (bin.chipName)
            {
                case "CX20889":
                    if (Monitor.codecs[index].vid == 0)
                        codec = new CxAudio(Monitor.service_tag);
                    else
                        codec = new CxAudio(Monitor.codecs[index].vid, Monitor.codecs[index].pid);
                    break;
            }
        }
        /// <summary>
        /// Same scheme as createCodec. A vid of 0 means the camera is found by its serial number.
        /// </summary>
        private void createCamera(BinFileInfo bin, int index, ref Camera camera)
        {
            switch (bin.chipName)
            {
                case "0BF502M3":
                    if (Monitor.cameras[index].vid == 0)
                        camera = new SunplusCamera(Monitor.cameras[index].serialnumber);
                    else
                        camera = new SunplusCamera(Monitor.cameras[index].vid, Monitor.cameras[index].pid);
                    break;
            }
        }
        /// <summary>
        /// Updates the first hub in Monitor.hubs whose chip name matches the image, then stops
        /// because of the break at the end. The HID device is opened only when the image names a
        /// hub. The first two chip cases build HID updaters from fixed vendor and product ids plus
        /// the service tag. The third runs over dev, choosing the secure class when secureType is
        /// RTK_SEC.
        /// </summary>
        private void updateHub(BinFileInfo bin, ref int progress, ref BinaryReader binreader, ref BackgroundWorker worker)
        {
            for (int i = 0; i < Monitor.hubs.Count; i++)
            {
                if (bin.chipName.Equals(Monitor.hubs[i].chip))
                {
                    if (count == 0 && mode == Modes.UPDATE && Monitor.hubs[i].version.Equals(bin.version))
                    {
                        Logger.LogLine("Skip the same Hub version:" + bin.version);
                        progress += Monitor.hubs[i].progress;
                        return;
                    }
                    if (!scalerEnterISPMode())
                        return;
                    while (binreader.BaseStream.Position < bin.startAddr)
                        binreader.ReadByte();

                    Hub hub = null;
                    int progress_start = progress;
                    int progress_end = progress + Monitor.hubs[i].progress;
                    if (bin.hub != (byte)ChipDefine.NO_HUB)
                    {
                        if (!openHIDDeviceForUpdate(bin))
                            return;
                    }
                    switch (Monitor.hubs[i].chip)
                    {
                        case "RTS5409S":
                            hub = new RtkHubHid(0x413C, 0xB06F, Monitor.service_tag);
                            break;
                        case "RTS5488":
                            hub = new RtkHubHid(0x413C, 0xB06E, Monitor.service_tag);
                            break;
                        case "RTS5409E":
                            hub = bin.secureType == (byte)ChipDefine.RTK_SEC ? new RtkHubI2CRtkSecure(ref dev) : new RtkHubI2C(ref dev);
                            break;
                    }
                    // A chip with no case here leaves hub null and is counted as done.
                    if (hub == null || hub.Update(ref worker, ref binreader, bin.Imagelength, progress_start, progress_end))
                        progress += Monitor.hubs[i].progress;
                    if (bin.hub != (byte)ChipDefine.NO_HUB)
                        dev.closeDevice();
                    break;
                }
            }
        }
        /// <summary>
        /// Matches the codec by chip name alone, unlike updateMCU, which also compares function.
        /// The codec updater is built without dev, so no HID device is opened or closed here.
        /// </summary>
        private void updateAudioCodec(BinFileInfo bin, ref int progress, ref BinaryReader binreader, ref BackgroundWorker worker)
        {
            int i = 0;
            for (; i < Monitor.codecs.Count; i++)
            {
                if (bin.chipName.Equals(Monitor.codecs[i].chip))
                    break;
            }
            if (i == Monitor.codecs.Count)
                return;
            if (count == 0 && mode == Modes.UPDATE && Monitor.codecs[i].version.Equals(bin.version))
            {
                Logger.LogLine("Skip the same Codec version:" + bin.version);
                progress += Monitor.codecs[i].progress;
                return;
            }
            if (!scalerEnterISPMode())
                return;
            binreader.ReadBytes((int)(bin.startAddr - binreader.BaseStream.Position));
            int progress_start = progress;
            int progress_end = progress + Monitor.codecs[i].progress;
            AudioCodec codec = null;
            createCodec(bin, i, ref codec);
            if (codec == null || codec.Update(ref worker, ref binreader, bin, progress_start, progress_end))
                progress += Monitor.codecs[i].progress;
        }
        /// <summary>
        /// Same flow as updateAudioCodec, with the camera list and createCamera.
        /// </summary>
        private void updateCamera(BinFileInfo bin, ref int progress, ref BinaryReader binreader, ref BackgroundWorker worker)
        {
            int i = 0;
            for (; i < Monitor.cameras.Count; i++)
            {
                if (bin.chipName.Equals(Monitor.cameras[i].chip))
                    break;
            }
            if (i == Monitor.cameras.Count)
                return;
            if (count == 0 && mode == Modes.UPDATE && Monitor.cameras[i].version.Equals(bin.version))
            {
                Logger.LogLine("Skip the same Camera version:" + bin.version);
                progress += Monitor.cameras[i].progress;
                return;
            }
            if (!scalerEnterISPMode())
                return;
            binreader.ReadBytes((int)(bin.startAddr - binreader.BaseStream.Position));
            int progress_start = progress;
            int progress_end = progress + Monitor.cameras[i].progress;
            Camera camera = null;
            createCamera(bin, i, ref camera);
            if (camera == null || camera.Update(ref worker, ref binreader, bin, progress_start, progress_end))
                progress += Monitor.cameras[i].progress;
        }
        /// <summary>
        /// When pd_reset is set, the || short-circuits and scalerEnterISPMode is not called. Only
        /// the three listed PD chip names open the device and build an updater. Any other name
        /// leaves pd null, and its share is counted as done.
        /// </summary>
        private void updatePD(BinFileInfo bin, ref int progress, ref BinaryReader binreader, ref BackgroundWorker worker)
        {
            if (!bin.chipName.Equals(Monitor.pd_chip))
                return;
            if (count == 0 && mode == Modes.UPDATE && Monitor.pd_version.Equals(bin.version))
            {
                Logger.LogLine("Skip the same PD version:" + bin.version);
                progress += Monitor.pd_progress;
                return;
            }
            if (Monitor.pd_reset || scalerEnterISPMode())
            {
                while (binreader.BaseStream.Position < bin.startAddr)
                    binreader.ReadByte();
                PD pd = null;
                int progress_start = progress;
                int progress_end = progress + Monitor.pd_progress;
                switch (Monitor.pd_chip)
                {
                    case "TI TPS65987D":
                    case "TI TPS65982":
                    case "TI TPS65987DDJ":
                        if (!openHIDDeviceForUpdate(bin))
                            return;
                        // NORMAL selects TiPdMchpSecure, RTK_SEC selects TiPdRtkSecure, and any
                        // other secure type selects plain TiPd. Every variant gets the same true
                        // flag, reset flag and slave address.
                        switch (bin.secureType)
                        {
                            case (byte)ChipDefine.NORMAL:
                                pd = new TiPdMchpSecure(ref dev, true, Monitor.pd_reset, Monitor.pd_slave_addr);
                                break;
                            case (byte)ChipDefine.RTK_SEC:
                                pd = new TiPdRtkSecure(ref dev, true, Monitor.pd_reset, Monitor.pd_slave_addr);
                                break;
                            default:
                                pd = new TiPd(ref dev, true, Monitor.pd_reset, Monitor.pd_slave_addr);
                                break;
                        }                                     
                        break;
                    default:
                        break;
                }
                if (pd == null || pd.Update(ref worker, ref binreader, bin.Imagelength, progress_start, progress_end))
                    progress += Monitor.pd_progress;
                dev.closeDevice();
            }
        }
        /// <summary>
        /// Takes a user scaler image only if its chip matches the master scaler, its panel list
        /// contains the monitor's panel, and its PD chip (through PD_MAPPING) matches the
        /// monitor's.
        /// </summary>
        private void updateScaler(BinFileInfo bin, ref int progress, ref BinaryReader binreader, ref BackgroundWorker worker)
        {
            if (!bin.chipName.Equals(Monitor.master_scaler_chip) || !bin.panel.Contains(Monitor.panel) || !PD_MAPPING[bin.pdChip].Equals(Monitor.pd_chip))
                return;
            if (count == 0 && mode == Modes.UPDATE && Monitor.master_scaler_version.Equals(bin.version))
            {
                Logger.LogLine("Skip the same Scaler version:" + bin.version);
                // A NORMAL image earns only 9/10 of the scaler share here, and
                // updateScalerComplete adds the other 1/10. With integer division a share of 50
                // splits 45+5, but a share of 55 splits 49+5, giving 54.
                progress += bin.secureType == (byte)ChipDefine.NORMAL ? (Monitor.master_scaler_progress * 9 / 10) : (Monitor.master_scaler_progress);
                return;
            }
            if (!scalerEnterISPMode())
                return;
            while (binreader.BaseStream.Position < bin.startAddr)
                binreader.ReadByte();
            int progress_start = progress;
            // progress_end covers the whole share even when only 9/10 of it is added afterwards.
            int progress_end = progress + Monitor.master_scaler_progress;
            string hub_name = bin.hub == (byte)ChipDefine.NO_HUB ? "" : HUB_MAPPING[bin.hub];
            // openHIDandGetScaler opens the device and sets master_scaler. If it fails, the error
            // bit is set and the loop stops.
            if (!openHIDandGetScaler(hub_name, bin.busSpeed))
            {
                runWorkerResult |= ERR_NOTDETECTED;
                return;
            }
            if (master_scaler == null || master_scaler.ScalerUpdate(ref worker, ref binreader, bin, progress_start, progress_end))
                progress += bin.secureType == (byte)ChipDefine.NORMAL ? (Monitor.master_scaler_progress * 9 / 10) : (Monitor.master_scaler_progress);
            dev.closeDevice();
        }
        /// <summary>
        /// Handles the "complete" scaler image with the same three filters as updateScaler, and
        /// adds the remaining 1/10 of the share. No scalerEnterISPMode call is made here, and no
        /// progress range is passed to MchpSecureWriteComplete.
        /// </summary>
        private void updateScalerComplete(BinFileInfo bin, ref int progress, ref BinaryReader binreader, ref BackgroundWorker worker)
        {
            if (!bin.chipName.Equals(Monitor.master_scaler_chip) || !bin.panel.Contains(Monitor.panel) || !PD_MAPPING[bin.pdChip].Equals(Monitor.pd_chip))
                return;
            if (count == 0 && mode == Modes.UPDATE && Monitor.master_scaler_version.Equals(bin.version))
            {
                Logger.LogLine("Skip the same Scaler Complete version:" + bin.version);
                progress += Monitor.master_scaler_progress / 10;
                return;
            }
            while (binreader.BaseStream.Position < bin.startAddr)
                binreader.ReadByte();
            string hub_name = bin.hub == (byte)ChipDefine.NO_HUB ? "" : HUB_MAPPING[bin.hub];
            if (!openHIDandGetScaler(hub_name, bin.busSpeed))
            {
                runWorkerResult |= ERR_NOTDETECTED;
                return;
            }
            if (master_scaler == null || master_scaler.MchpSecureWriteComplete(ref worker, ref binreader, bin))
                progress += Monitor.master_scaler_progress / 10;
            dev.closeDevice();
        }
        /// <summary>
        /// Checks every slave scaler entry, not just the first match. A version skip uses continue,
        /// so later entries are still checked. Each matching entry that is updated moves the reader
        /// to the same startAddr.
        /// </summary>
        private void updateSlaveScaler(BinFileInfo bin, ref int progress, ref BinaryReader binreader, ref BackgroundWorker worker)
        {
            for (int i = 0; i < Monitor.slave_scalers.Count; i++)
            {
                if (bin.chipName.Equals(Monitor.slave_scalers[i].chip) && bin.panel.Contains(Monitor.panel) && PD_MAPPING[bin.pdChip].Equals(Monitor.pd_chip))
                {
                    if (count == 0 && mode == Modes.UPDATE && Monitor.slave_scalers[i].version.Equals(bin.version))
                    {
                        Logger.LogLine("Skip the same Slave scaler version:" + bin.version);
                        progress += Monitor.slave_scalers[i].progress;
                        continue;
                    }
                    if (!scalerEnterISPMode())
                        return;
                    while (binreader.BaseStream.Position < bin.startAddr)
                        binreader.ReadByte();
                    int progress_start = progress;
                    int progress_end = progress + Monitor.slave_scalers[i].progress;
                    string hub_name = bin.hub == (byte)ChipDefine.NO_HUB ? "" : HUB_MAPPING[bin.hub];
                    if (hidDevMatched(hub_name))
                    {
                        if (getHIDDevice(devs[done_Index]))
                        {
                            if (dev.openDevice(bin.busSpeed == (byte)ChipDefine.DEFAULT ? (byte)ChipDefine.STANDARD : bin.busSpeed))
                            {
                                Scaler slave_scaler = null;
                                string chip = Monitor.slave_scalers[i].chip;
                                if (chip == "RTD2176-VDL-CG")
                                {
                                    // Only this chip name gets an updater, built over dev with two
                                    // I2C addresses and two masks. Other chips leave slave_scaler
                                    // null and count as done.
                                    slave_scaler = new RtkSlaveScaler(ref dev, new byte[] { (byte)ChipDefine.IIC_ADDR_1, (byte)ChipDefine.IIC_ADDR_2 }, new byte[] { (byte)ChipDefine.IIC_MASK_1, (byte)ChipDefine.IIC_MASK_2 }, 1, 1);
                                }
                                // && binds tighter than ||, so the test reads null || (EnterISP &&
                                // ScalerUpdate && ExitISP). A failing step skips the rest.
                                // progress is set to progress_end rather than increased.
                                if (slave_scaler == null || slave_scaler.EnterISP() && slave_scaler.ScalerUpdate(ref worker, ref binreader, bin, progress_start, progress_end) && slave_scaler.ExitISP())
                                    progress = progress_end;
                                dev.closeDevice();
                            }
                            else
                            {
                                // Each failed step (open, create, match) sets ERR_NOTDETECTED and
                                // leaves at once, so no later entry is tried.
                                runWorkerResult |= ERR_NOTDETECTED;
                                return;
                            }
                        }
                        else
                        {
                            runWorkerResult |= ERR_NOTDETECTED;
                            return;
                        }
                    }
                    else
                    {
                        runWorkerResult |= ERR_NOTDETECTED;
                        return;
                    }

                }
            }
        }
        /// <summary>
        /// Worker body; it runs off the UI thread. A return from BeforeUpdate or writeStartISPFlag
        /// exits the method after the finally block runs, so checkReboot and runAutoTest are also
        /// skipped.
        /// </summary>
        private void update_backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            int progress = 0;
            FileStream fs = null;
            BinaryReader binreader = null;
            try
            {
                Logger.LogLine("update start:" + DateTime.Now.ToString("HH:mm:ss tt"));
                fs = new FileStream(upgFilePath, FileMode.Open, FileAccess.Read);
                binreader = new BinaryReader(fs);
                worker.ReportProgress(0, stringRM.GetString("UPDATING"));
                if (!BeforeUpdate())
                    return;
                if (!writeStartISPFlag())
                {
                    return;
                }
                Logger.LogLine("bin number:"+UPG.images.Count);
                // Images are handled in package order over one forward-only reader, which is why
                // each updater first moves to its image's startAddr. resetTimer is called before
                // each image.
                foreach (BinFileInfo bin in UPG.images)
                {
                    resetTimer();
                    switch (bin.type)
                    {
                        case (byte)ChipDefine.TBT:
                            updateTBT(bin, ref progress, ref binreader, ref worker);
                            break;
                        case (byte)ChipDefine.SONIX_ENE_MICROCHIP_RTK:
                        case (byte)ChipDefine.FOXCONN_PRIMAX_RTK_1:
                        case (byte)ChipDefine.FOXCONN_PRIMAX_RTK_2:
                        case (byte)ChipDefine.TBT_SONIX_ENE_SECONDARY:
                            updateMCU(bin, ref progress, ref binreader, ref worker);
                            break;
                        case (byte)ChipDefine.HUB:
                            updateHub(bin, ref progress, ref binreader, ref worker);
                            break;
                        case (byte)ChipDefine.PD:
                            updatePD(bin, ref progress, ref binreader, ref worker);
                            break;
                        case (byte)ChipDefine.AUDIO_CODEC:
                            updateAudioCodec(bin, ref progress, ref binreader, ref worker);
                            break;
                        case (byte)ChipDefine.CAMERA:
                            updateCamera(bin, ref progress, ref binreader, ref worker);
                            break;
                        case (byte)ChipDefine.SCALER:
                        case (byte)ChipDefine.TBT_SCALER:
                            // A scaler image is sent to the complete or user updater by
                            // scalerBinType. Any other bin type matches neither test and is
                            // ignored.
                            if (bin.scalerBinType == BinFileInfo.SCALER_COMPLETE)
                                updateScalerComplete(bin, ref progress, ref binreader, ref worker);
                            else if (bin.scalerBinType == BinFileInfo.SCALER_USER)
                                updateScaler(bin, ref progress, ref binreader, ref worker);
                            break;
                        case (byte)ChipDefine.SLAVE_SCALER:
                            if (bin.scalerBinType == BinFileInfo.SCALER_USER)
                                updateSlaveScaler(bin, ref progress, ref binreader, ref worker);
                            break;
                    }
                    // The first image that sets any error bit ends the loop. AfterUpdate and the
                    // ISP exit below still run.
                    if (runWorkerResult != SUCCESS)
                        break;
                }
                AfterUpdate();
                if (!scalerExitISPMode())
                    Logger.LogLine("scalerExitISPMode fail--ignore");
                Logger.LogLine("update end:" + DateTime.Now.ToString("HH:mm:ss tt"));
            }
            catch
            {
                Logger.LogLine("update exception");
                runWorkerResult |= ERR_UPDATE;
                if (!scalerExitISPMode())
                    Logger.LogLine("scalerExitISPMode fail--ignore");
                dev.closeDevice();
            }
            finally
            {
                if (binreader != null)
                    binreader.Close();
                if (fs != null)
                    fs.Close();
            }
            // These run after both the normal path and the catch. Each one acts only when
            // runWorkerResult is SUCCESS.
            checkReboot(ref worker);
            runAutoTest();
        }
        /// <summary>
        /// A nonzero count marks a repeated run. After a successful one, the worker waits 60 s and
        /// closes the form.
        /// </summary>
        private void runAutoTest()
        {
            if (count != 0 && runWorkerResult == SUCCESS)
            {
                Thread.Sleep(1000 * 60);
                Fm.Close();
            }
        }
        /// <summary>
        /// Runs only for a mode other than UPDATE after a successful update. It reports 100 %,
        /// waits 60 s, rebuilds Monitor and lists the HID devices again.
        /// </summary>
        private void checkReboot(ref BackgroundWorker worker)
        {
            if (mode != Modes.UPDATE && runWorkerResult == SUCCESS)
            {
                worker.ReportProgress(100, stringRM.GetString("UPDATING"));
                Thread.Sleep(1000 * 60);
                Monitor = new MonitorInfo();
                int devCount = devs.Count;
                getHIDDevices();
                // A change in the device count ends the run: the result is set to SUCCESS, the
                // process exit code becomes USER_ERR_REBOOT, and devs is emptied.
                if (devCount != devs.Count)
                {
                    //multiple ISP, force to abort this time
                    runWorkerResult = SUCCESS;
                    Environment.ExitCode = USER_ERR_REBOOT;
                    Logger.LogLine("hub disappear, force abort multiple ISP");
                    devs.Clear();
                    return;
                }
                // The exit code is also USER_ERR_REBOOT when leaving burn-in/factory mode fails,
                // reading the monitor info fails, or force_error_code asks for it. The result
                // itself stays SUCCESS.
                if (!turnOffBurnInAndleaveFactory() || !getMonitorInfo() || force_error_code == USER_ERR_REBOOT)
                {
                    runWorkerResult = SUCCESS;
                    Environment.ExitCode = USER_ERR_REBOOT;
                }
            }
        }
        /// <summary>
        /// Empties devs and refills it from the three HID device types in turn, passing 1 to each
        /// lookup. The resulting order is what done_Index indexes into.
        /// </summary>
        private void getHIDDevices()
        {
            devs.Clear();
            TiHidDevice tiHid = new TiHidDevice();
            tiHid.getAvailableDevices(1, ref devs);
            MchpHidDevice mchpHid = new MchpHidDevice();
            mchpHid.getAvailableDevices(1, ref devs);
            RtkHidDevice rtkHid = new RtkHidDevice();
            rtkHid.getAvailableDevices(1, ref devs);
            Logger.LogLine("HID device count = " + devs.Count);
        }
        /// <summary>
        /// An empty hub name matches any device. Each known hub name needs a matching device type
        /// at devs[done_Index], and an unknown name never matches. done_Index must be a valid index
        /// in devs.
        /// </summary>
        private bool hidDevMatched(string name)
        {
            if (string.IsNullOrEmpty(name))
                return true;
            switch (name)
            {
                case "TI TUSB8044":
                case "TI TUSB8044A":
                    return devs[done_Index].type == HidDevice.Types.TI;
                case "MICROCHIP USB5734":
                case "MICROCHIP USB7206":
                case "MICROCHIP USB5906C":
                case "MICROCHIP USB5806C":
                    return devs[done_Index].type == HidDevice.Types.MCHP || devs[done_Index].type == HidDevice.Types.MCHP_SEC;
                case "RTS5409S":
                case "RTS5483":
                    return devs[done_Index].type == HidDevice.Types.RTK_SEC;
            }
            return false;
        }
        /// <summary>
        /// Creates dev as the class for the device type and gives it devinfo. An unknown type
        /// returns false and leaves dev as it was.
        /// </summary>
        private bool getHIDDevice(HidDevice.DeviceInfo devinfo)
        {
            switch (devinfo.type)
            {
                case HidDevice.Types.TI:
                    dev = new TiHidDevice();
                    break;
                case HidDevice.Types.MCHP:
                case HidDevice.Types.MCHP_SEC:
                    dev = new MchpHidDevice();
                    break;
                case HidDevice.Types.RTK_SEC:
                    dev = new RtkHidDevice();
                    break;
                default:
                    return false;
            }
            dev.dev_info = devinfo;
            return true;
        }
        //==========================update end======================================
    }
}
