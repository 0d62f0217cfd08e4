namespace Firmware_Updater
{
    using System;
    using System.Management;
    using System.ServiceProcess;

    /// <summary>
    /// What the PC offers for a Thunderbolt update: the host service and the monitor's
    /// Thunderbolt device. Where these queries are not implemented (Mono) there is neither.
    /// </summary>
    internal static class Tbt
    {
        public const string SERVICE_NAME = "ThunderboltService";

        public static bool IsServiceExists()
        {
            try
            {
                foreach (ServiceController sc in ServiceController.GetServices())
                    if (sc.ServiceName.Equals(SERVICE_NAME, StringComparison.OrdinalIgnoreCase))
                        return true;
            }
            catch (Exception e)
            {
                Logger.LogLine("Tbt service query: " + e.GetType().Name);
            }
            return false;
        }

        /// <summary>
        /// A Thunderbolt PnP device whose name holds the model.
        /// </summary>
        public static bool IsDeviceExists(string model)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_PnPEntity WHERE PNPDeviceID LIKE 'THUNDERBOLT\\\\%'"))
                {
                    foreach (ManagementBaseObject device in searcher.Get())
                        if (device["Name"] != null && device["Name"].ToString().Contains(model))
                            return true;
                }
            }
            catch (Exception e)
            {
                Logger.LogLine("Tbt device query: " + e.GetType().Name);
            }
            return false;
        }
    }
}
