namespace Firmware_Updater
{
    /// <summary>
    /// One part of the monitor (MCU, hub, codec, camera, slave scaler) and its share of the
    /// progress bar.
    /// </summary>
    public class ComponentInfo
    {
        public int progress;
        public string chip = "";
        public byte function;
        public string version = "";
        public ushort vid;
        public ushort pid;
        public string serialnumber = "";

        public ComponentInfo(int progress)
        {
            this.progress = progress;
        }

        public ComponentInfo(ushort vid, ushort pid, int progress)
        {
            this.vid = vid;
            this.pid = pid;
            this.progress = progress;
        }
    }
}
