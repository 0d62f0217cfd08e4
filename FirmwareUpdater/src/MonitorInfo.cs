namespace Firmware_Updater
{
    using System.Collections.Generic;

    /// <summary>
    /// What the connected monitor reports, and what its model has (setMonitorInfo). A progress of
    /// -1 means the monitor has no such part.
    /// </summary>
    public class MonitorInfo
    {
        public string model;
        public string upg_version;
        public string master_scaler_version = "";
        public string master_scaler_chip = "";
        public byte panel;
        public string service_tag = "";
        public int updatetime;
        public int master_scaler_progress;
        public string hub_to_scaler = "";
        public string plug_info = "";
        public int pd_progress = -1;
        public string pd_chip = "";
        public string pd_version = "";
        public bool pd_reset = true;
        /// <summary>
        /// Default PD slave address, kept unless the model sets another.
        /// </summary>
        public byte pd_slave_addr = 0x20;
        public int tbt_progress = -1;
        public string tbt_chip = "";
        public string tbt_version = "";
        public List<ComponentInfo> mcus = new List<ComponentInfo>();
        public List<ComponentInfo> hubs = new List<ComponentInfo>();
        public List<ComponentInfo> codecs = new List<ComponentInfo>();
        public List<ComponentInfo> cameras = new List<ComponentInfo>();
        public List<ComponentInfo> slave_scalers = new List<ComponentInfo>();

        public void Clear()
        {
            // Copying from a fresh instance restores every initializer, such as pd_progress -1 and
            // pd_reset true; a new field must be added here too, or it keeps its old value.
            MonitorInfo empty = new MonitorInfo();
            model = empty.model;
            upg_version = empty.upg_version;
            master_scaler_version = empty.master_scaler_version;
            master_scaler_chip = empty.master_scaler_chip;
            panel = empty.panel;
            service_tag = empty.service_tag;
            updatetime = empty.updatetime;
            master_scaler_progress = empty.master_scaler_progress;
            hub_to_scaler = empty.hub_to_scaler;
            plug_info = empty.plug_info;
            pd_progress = empty.pd_progress;
            pd_chip = empty.pd_chip;
            pd_version = empty.pd_version;
            pd_reset = empty.pd_reset;
            pd_slave_addr = empty.pd_slave_addr;
            tbt_progress = empty.tbt_progress;
            tbt_chip = empty.tbt_chip;
            tbt_version = empty.tbt_version;
            // The lists are emptied in place, so any reference held elsewhere sees them empty.
            mcus.Clear();
            hubs.Clear();
            codecs.Clear();
            cameras.Clear();
            slave_scalers.Clear();
        }
    }
}
