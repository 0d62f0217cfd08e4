namespace Firmware_Updater
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.IO.Pipes;
    using System.Text;

    /// <summary>
    /// Client of the Thunderbolt host service, which flashes the NVM through the host's own
    /// Thunderbolt link. Request on the service's pipe: "NVMU", HwGeneration, HwType, the mask of
    /// Sections to write (all but Pd: the monitor's PD has its own image), the model, the image
    /// length and the image. The service answers records of a kind byte and an int32: 'P'
    /// percent done, 'R' result (0 = flashed). Both Thunderbolt models carry a JHL7540.
    /// </summary>
    internal class TbtService
    {
        private const int CONNECT_TIMEOUT = 10000;

        public bool Update(string model, ref BackgroundWorker worker, ref BinaryReader binreader, int binLength, int progress_start, int progress_end)
        {
            Logger.LogLine("TbtService Update " + model + ":" + DateTime.Now.ToString("HH:mm:ss tt"));
            byte[] image = binreader.ReadBytes(binLength);
            int sections = 0;
            foreach (Sections section in Enum.GetValues(typeof(Sections)))
                if (section != Sections.Pd)
                    sections |= 1 << (int)section;
            try
            {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", Tbt.SERVICE_NAME, PipeDirection.InOut))
                {
                    pipe.Connect(CONNECT_TIMEOUT);
                    BinaryWriter w = new BinaryWriter(pipe);
                    BinaryReader r = new BinaryReader(pipe);
                    w.Write(Encoding.ASCII.GetBytes("NVMU"));
                    w.Write((int)HwGeneration.JHL7540_7440_7340);
                    w.Write((int)HwType._2Ports);
                    w.Write(sections);
                    w.Write(model);
                    w.Write(image.Length);
                    w.Write(image);
                    w.Flush();
                    while (true)
                    {
                        char kind = (char)r.ReadByte();
                        int value = r.ReadInt32();
                        if (kind == 'P')
                            worker.ReportProgress(progress_start + (progress_end - progress_start) * value / 100, FirmWareUpdateForm.stringRM.GetString("UPDATING"));
                        else if (kind == 'R' && value == 0)
                            break;
                        else
                            throw new IOException("service answered " + kind + " " + value);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogLine("TbtService Update fail: " + e.Message);
                FirmWareUpdateForm.runWorkerResult |= FirmWareUpdateForm.ERR_UPDATE;
                return false;
            }
            Logger.LogLine("TbtService Update End:" + DateTime.Now.ToString("HH:mm:ss tt"));
            return true;
        }
    }
}
