namespace Firmware_Updater
{
    using System.Collections.Generic;

    /// <summary>
    /// Header of a .UPG package and its images.
    /// </summary>
    public class UpgInfo
    {
        public string version;
        public string model;
        public byte format_version;
        public string checksum;
        public List<BinFileInfo> images = new List<BinFileInfo>();

        public void Clear()
        {
            version = null;
            model = null;
            format_version = 0;
            checksum = null;
            images.Clear();
        }
    }
}
