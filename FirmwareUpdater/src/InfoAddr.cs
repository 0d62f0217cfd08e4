/*
 * Records where each info field of an image sits in the package. Most fields have a start and an
 * end position; pdinfo, scalerbinType and function have only a start.
 */
namespace Firmware_Updater
{
    /// <summary>
    /// Package positions of an image's info fields; a position below 1 means the field is absent.
    /// </summary>
    public struct InfoAddr
    {
        public int model_startAddr;
        public int model_endAddr;
        public int version_startAddr;
        public int version_endAddr;
        public int panel_startAddr;
        public int panel_endAddr;
        public int mcuchecksum_startAddr;
        public int mcuchecksum_endAddr;
        public int pdinfo_startAddr;
        public int scalerbinType_startAddr;
        public int function_startAddr;

        /// <summary>
        /// Sets every position, starts and ends alike, to one value; any value below 1, such as 0,
        /// marks every field absent at once.
        /// </summary>
        public void init(int value)
        {
            model_startAddr = model_endAddr = value;
            version_startAddr = version_endAddr = value;
            panel_startAddr = panel_endAddr = value;
            mcuchecksum_startAddr = mcuchecksum_endAddr = value;
            pdinfo_startAddr = scalerbinType_startAddr = function_startAddr = value;
        }
    }
}
