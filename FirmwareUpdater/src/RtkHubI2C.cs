/*
 * Reads and updates hub firmware through a HidDevice bridge by sending command packets to I2C
 * slave 0x60 and polling a one-byte status after each. Update runs ClrAddr, loads the image,
 * writes it in 32-byte packets to sub-address 0x13, then runs Verify, reporting 10%, 20%, 20–80%
 * and 90% of the caller's progress range before its end. Any failure ORs an error flag into
 * FirmWareUpdateForm.runWorkerResult and returns false. Version opens and closes the bridge
 * itself, while Update uses dev without opening it.
 */
namespace Firmware_Updater
{
    using System;
    using System.ComponentModel;
    using System.Threading;
    using System.IO;

    internal class RtkHubI2C : Hub
    {
        public HidDevice dev;
        /// <summary>
        /// 7-bit address; the RTK bridge sends it as 0xC0.
        /// </summary>
        private byte slaveAddr = 0x60;

        /// <summary>
        /// Leaves dev null, so it must be assigned before Version or Update is called.
        /// </summary>
        public RtkHubI2C()
        {
            return;
        }
        public RtkHubI2C(ref HidDevice hiddev)
        {
            dev = hiddev;
        }

        public override bool Version(ref MonitorInfo Monitor, int index)
        {
            if (!dev.openDevice(0))
            {
                Logger.LogLine("RtkHubI2C getVersion fail");
                return false;
            }
            // Requests the version at sub-address 0x25; the answer is read from sub-address 0x80
            // once Status reports completion.
            byte[] wBuf = { 0x03, 0x00, 0x00, 0x02 };
            if (dev.WriteI2C(slaveAddr, 0x25, wBuf, 4) != 0)
            {
                Logger.LogLine("RtkHubI2C getVersion fail");
                dev.closeDevice();
                return false;
            }
            if (!Status())
            {
                Logger.LogLine("RtkHubI2C getVersionn fail");
                dev.closeDevice();
                return false;
            }
            byte[] rBuf = new byte[3];
            // The reply must start with 2; bytes 1 and 2 then form four uppercase hex digits, e.g.
            // {0x02, 0x01, 0x0A} gives "010A".
            if ((dev.NoStopReadI2C(slaveAddr, 0x80, null, 0, rBuf, 3) != 0) || (rBuf[0] != 2))
            {
                Logger.LogLine("RtkHubI2C getVersion fail");
                dev.closeDevice();
                return false;
            }
            Monitor.hubs[index].version = rBuf[1].ToString("X2") + rBuf[2].ToString("X2");
            // After a good read the result is whatever closeDevice returns.
            return dev.closeDevice();
        }

        public override bool Update(ref BackgroundWorker worker, ref BinaryReader binreader, int binLength, int progress_start, int progress_end)
        {
            Logger.LogLine("RtkHubI2CUpdate:" + DateTime.Now.ToString("HH:mm:ss tt"));
            if (!ClrAddr())
            {
                FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_UPDATE;
                return false;
            }

            // With range 0–100 this reports 10; integer division truncates, so a 0–55 range gives
            // 5.
            int progress = progress_start + (progress_end - progress_start) / 10;
            worker.ReportProgress(progress, FirmWareUpdateForm.stringRM.GetString("UPDATING"));
            if (!getImage(ref binreader, binLength))
            {
                FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_UPDATE;
                return false;
            }

            progress = progress_start + (progress_end - progress_start) * 2 / 10;
            worker.ReportProgress(progress, FirmWareUpdateForm.stringRM.GetString("UPDATING"));
            int packetLength = 32;
            // Rounds up: a 100-byte image is three full packets plus one of 4 bytes, so
            // packetCount is 4.
            int packetCount = image.Length / packetLength + (image.Length % packetLength == 0 ? 0 : 1);
            int s = progress;
            int e = progress_start + (progress_end - progress_start) * 8 / 10;
            for (int packetCounter = 1, index = 0; index < image.Length; packetCounter++)
            {
                // Spreads packets over the 20%–80% span: with range 0–100 and 4 packets, packet 1
                // reports 20 + 60*1/4 = 35 and packet 4 reports 80.
                progress = s + (e - s) * packetCounter / packetCount;
                worker.ReportProgress(progress, FirmWareUpdateForm.stringRM.GetString("UPDATING"));

                // Each packet is 33 bytes: header 0x20, then 32 data bytes, with a short last
                // packet's tail left as zeros; WriteI2C puts sub-address 0x13 in front.
                byte[] w = new byte[packetLength + 1];
                w[0] = 0x20;
                Array.Copy(image, index, w, 1, (image.Length - index >= packetLength) ? packetLength : image.Length - index);
                // Up to three attempts per packet with no delay between them; the third failure
                // ends the update.
                for (int i = 0; i < 3; i++)
                {
                    if (dev.WriteI2C(slaveAddr, 0x13, w, w.Length) == 0)
                    {
                        break;
                    }
                    else
                    {
                        Logger.LogLine("RtkHubI2CUpdate write fail, image index:" + index);
                        if (i == 2)
                        {
                            FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_UPDATE;
                            return false;
                        }
                    }
                }
                // Waits for the hub to finish each packet before the next is sent.
                if (!Status())
                {
                    FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_UPDATE;
                    return false;
                }
                // Advances by 32, or by the remainder for the last packet, so the loop stops
                // exactly at image.Length.
                index += (image.Length - index >= packetLength) ? packetLength : image.Length - index;
            }

            progress = progress_start + (progress_end - progress_start) * 9 / 10;
            worker.ReportProgress(progress, FirmWareUpdateForm.stringRM.GetString("UPDATING")); // report 90%
            if (!Verify())
            {
                FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_VERIFY;
                return false;
            }
            worker.ReportProgress(progress_end, FirmWareUpdateForm.stringRM.GetString("UPDATING")); //report 100%
            Logger.LogLine("RtkHubI2CUpdate End:" + DateTime.Now.ToString("HH:mm:ss tt"));
            return true;
        }
        /// <summary>
        /// Polls the status byte with ReadI2C at sub-address 0. Each read is tried up to three
        /// times with a 100 ms sleep after the first two failures; 1 means done, 0 polls again at
        /// once, and any other value fails. While the byte stays 0 there is no overall time limit.
        /// </summary>
        public bool Status()
        {
            byte[] w = new byte[1];
            do
            {
                for (int i = 0; i < 3; i++)
                {
                    if (dev.ReadI2C(slaveAddr, 0, w, 1) == 0)
                    {
                        break;
                    }
                    else if (i == 2)
                    {
                        return false;
                    }
                    System.Threading.Thread.Sleep(100);
                }
                if (w[0] == 1) return true;
            } while (w[0] == 0);
            Logger.LogLine("RTKHubI2C Status fail:" + w[0]);
            return false;
        }
        public bool ClrAddr()
        {
            try
            {
                // The timer runs only during the command and its status wait; finally stops it on
                // every return path.
                FirmWareUpdateForm.timer.Start();

                // Command bytes {0x01, 0x01} go to sub-address 0x12; Verify sends the same bytes
                // to 0x11.
                byte[] w = { 0x01, 0x01 };
                for (int i = 0; i < 3; i++)
                {
                    if (dev.WriteI2C(slaveAddr, 0x12, w, 2) == 0)
                    {
                        break;
                    }
                    else
                    {
                        Logger.LogLine("RtkHubI2C ClrAddr fail");
                        if (i == 2)
                        {
                            return false;
                        }
                    }
                }
                if (!Status())
                {
                    Logger.LogLine("RtkHubI2C ClrAddr fail");
                    return false;
                }
            }
            finally
            {
                FirmWareUpdateForm.timer.Stop();
            }

            return true;
        }

        public bool Verify()
        {
            try
            {
                FirmWareUpdateForm.timer.Start();

                byte[] w = { 0x01, 0x01 };
                for (int i = 0; i < 3; i++)
                {
                    // Same three-try write and Status wait as ClrAddr, aimed at sub-address 0x11.
                    if (dev.WriteI2C(slaveAddr, 0x11, w, 2) == 0)
                    {
                        break;
                    }
                    else
                    {
                        Logger.LogLine("RtkHubI2C Verify fail");
                        if (i == 2)
                        {
                            return false;
                        }
                    }
                }
                if (!Status())
                {
                    Logger.LogLine("RtkHubI2C Verify fail");
                    return false;
                }
            }
            finally
            {
                FirmWareUpdateForm.timer.Stop();
            }

            return true;
        }
    }
}
