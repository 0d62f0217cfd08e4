using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>The first job: a silent run checks the package and closes with the result.</summary>
    public class PackageCheckTests
    {
        static byte[] Valid()
        {
            return Upg.Build("M2B101", "U2520D", new[] { Upg.Scaler(0xE3, "RTD2775TZ-VDL-CG", "U2520D", "M2B101", new byte[] { 1 }, 1, Upg.Pattern(2048, 3)) });
        }

        [Fact]
        public void ValidPackageWithoutMonitorIsNotDetected()
        {
            UpdaterRun run = new UpdaterRun(Valid(), null, "-s");
            Assert.Equal(4, run.Code);
            Assert.Contains("Message: 4 Display not detected", run.Report);
            Assert.Contains("Package: U2520D M2B101 format 2", run.Report);
        }

        [Fact]
        public void WithAMonitorAChangedByteIsCorruptAndAMissingFileNotFound()
        {
            string monitor = File.ReadAllText(Path.Combine(TestHelpers.Monitors, "U2520D.txt"));
            byte[] bad = Valid();
            bad[500] ^= 0x40;
            UpdaterRun corrupt = new UpdaterRun(bad, monitor, "-q");
            Assert.Equal(3, corrupt.Code);
            Assert.Contains("Message: 3 Package corrupt", corrupt.Report);

            UpdaterRun missing = new UpdaterRun(null, monitor, "-s");
            Assert.Equal(1, missing.Code);
            Assert.Contains("Message: 1 Package not found", missing.Report);
        }
    }
}
