using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Detecting the monitor on each bridge family: a silent run on an older package of the same
    /// model stops at VERSION_OLD, and the report lists what was read.
    /// </summary>
    public class DetectionTests
    {
        static string Monitor(string name)
        {
            return File.ReadAllText(Path.Combine(TestHelpers.Monitors, name + ".txt"));
        }

        static byte[] Package(string model, string version, string chip)
        {
            return Upg.Build(version, model, new[] { Upg.Scaler(0xE3, chip, model, version, new byte[] { 1 }, 0, Upg.Pattern(1024, 9)) });
        }

        [Fact]
        public void TiBridge()
        {
            UpdaterRun run = new UpdaterRun(Package("U2520D", "M2B100", "RTD2775TZ-VDL-CG"), Monitor("U2520D"));
            Assert.Equal(5, run.Code);
            Assert.Contains("Monitor: U2520D firmware M2B307", run.Report);
            Assert.Contains("Scaler: RTD2775TZ-VDL-CG M2B307 panel 01", run.Report);
            Assert.Contains("PD: TI TPS65987D 00010203", run.Report);
        }

        [Fact]
        public void MicrochipBridge()
        {
            UpdaterRun run = new UpdaterRun(Package("UP2720Q", "M2B100", "RTD2797KP-VDL-CG"), Monitor("UP2720Q"));
            Assert.Equal(5, run.Code);
            Assert.Contains("Monitor: UP2720Q firmware M2B205", run.Report);
            Assert.Contains("TBT: JHL7540 4300", run.Report);
            Assert.Contains("MCU 0: STM32F401VDT6 M2B105", run.Report);
            Assert.Contains("Hub 0: RTS5409E 0115", run.Report);
            Assert.Contains("Hub 1: RTS5488 0203", run.Report);
        }

        [Fact]
        public void MicrochipSecureBridge()
        {
            UpdaterRun run = new UpdaterRun(Package("U2422HE", "M2B010", "RTD2798KP-VDL-CG"), Monitor("U2422HE"));
            Assert.Equal(5, run.Code);
            Assert.Contains("PD: TI TPS65987DDJ 00030001", run.Report);
            Assert.Contains("Slave scaler 0: RTD2176-VDL-CG 104", run.Report);
        }

        [Fact]
        public void RealtekBridge()
        {
            UpdaterRun run = new UpdaterRun(Package("C2423H", "M2B001", "RTD2788AR-VDL-CG"), Monitor("C2423H"));
            Assert.Equal(5, run.Code);
            Assert.Contains("Codec 0: CX20889 1.0.22", run.Report);
            Assert.Contains("Camera 0: 0BF502M3 1.2.5", run.Report);
            Assert.Contains("Hub 0: RTS5409S 0120", run.Report);
        }

        [Fact]
        public void AnotherMakersMonitorIsSkippedForTheNext()
        {
            // the TI bridge is enumerated first
            string other = Monitor("U2520D").Replace("manufacturer = b", "manufacturer = c");
            UpdaterRun run = new UpdaterRun(Package("S2722QC", "M2B010", "RTD2775YT-VDL-CG"), other + "\n" + Monitor("S2722QC"));
            Assert.Equal(5, run.Code);
            Assert.Contains("Monitor: S2722QC", run.Report);
            Assert.DoesNotContain("U2520D", run.Report);
        }

        [Fact]
        public void PackageForAnotherModelIsRefused()
        {
            UpdaterRun model = new UpdaterRun(Package("S2722QC", "M2B400", "RTD2775TZ-VDL-CG"), Monitor("U2520D"));
            Assert.Equal(2, model.Code);
            Assert.Contains("Message: 2 Package is for another model", model.Report);
        }
    }
}
