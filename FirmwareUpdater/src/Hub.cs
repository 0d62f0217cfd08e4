/*
 * Base for hub firmware handlers: Version fills in a monitor's hub version and Update writes an
 * image while reporting progress to a BackgroundWorker, both returning false until a subclass
 * overrides them. getImage loads the payload into the shared image field that Update then sends.
 */
namespace Firmware_Updater
{
    using System;
    using System.ComponentModel;
    using System.IO;

    internal class Hub
    {
        public byte[] image;

        public virtual bool Version(ref MonitorInfo Monitor, int index)
        {
            return false;
        }

        public virtual bool Update(ref BackgroundWorker worker, ref BinaryReader binreader, int binLength, int progress_start, int progress_end)
        {
            return false;
        }

        public virtual bool getImage(ref BinaryReader binreader, int binLength)
        {
            try
            {
                // ReadBytes returns fewer bytes at end of stream without throwing, so a short file
                // still succeeds with a shorter image; only a read error gives false.
                image = binreader.ReadBytes(binLength);
            }
            catch
            {
                return false;
            }
            return true;
        }
    }
}
