using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using static Tests.Upg;

namespace Tests
{
    /// <summary>The update flow around the parts: failures from the device, forced results, reboot, the next monitor.</summary>
    public class FlowTests
    {
        static string U2520D(string extra = "")
        {
            return File.ReadAllText(Path.Combine(TestHelpers.Monitors, "U2520D.txt")) + extra + "\n";
        }

        static byte[] Realtek(int flash)
        {
            return Build("M2B308", "U2520D", new[] { Scaler(0xE3, "RTD2775TZ-VDL-CG", "U2520D", "M2B308", new byte[] { 1 }, 1, Pattern(8192, 3), flash: flash) });
        }

        [Fact]
        public void ImagePastTheFlashIsAnEraseErrorAndADeadCellAVerifyError()
        {
            UpdaterRun erase = new UpdaterRun(Realtek(4 * 1024 * 1024 - 4096), U2520D());
            Assert.Equal(8, erase.Code);
            Assert.Contains("Message: 8 Erase error", erase.Report);

            UpdaterRun verify = new UpdaterRun(Realtek(0), U2520D("scaler_stuck = 0x100"));
            Assert.Equal(9, verify.Code);
            Assert.Contains("Message: 9 Verify error", verify.Report);
        }

        [Fact]
        public void ChunkPastTheFlashIsAnUpdateError()
        {
            string aw = UpdaterRun.Monitor("AW5520QF", "MCHP_SEC 0x0424 0x2735", 0x08, "MST9U31N", "part = mcu 0 M841LGCAE function=1 version=V1.07", 9);
            byte[] pkg = Build("M3B308", "AW5520QF", new[] { Scaler(0xE2, "MST9U31N", "AW5520QF", "M3B308", new byte[] { 1 }, 0, Mchs(At(0x7FF000, Pattern(8192, 1))), 0, 1) });
            UpdaterRun run = new UpdaterRun(pkg, aw);
            Assert.Equal(6, run.Code);
            Assert.Contains("Message: 6 Update failed", run.Report);
        }

        [Fact]
        public void ForcedWriteProtectionStopsBeforeIsp()
        {
            UpdaterRun run = new UpdaterRun(Realtek(0), U2520D(), "-s -u -e 7");
            Assert.Equal(7, run.Code);
            Assert.Empty(Directory.GetFiles(run.Out));
        }

        [Fact]
        public void AfterTheRebootWaitAForcedRebootFailureIsReported()
        {
            UpdaterRun run = new UpdaterRun(Realtek(0), U2520D(), "-s -e 11");
            Assert.Equal(11, run.Code);
            Assert.Contains("UpdateResult: Pass", run.Report);
            Assert.Contains("ScalerRebootResult: Fail", run.Report);
        }

        /// <summary>
        /// Two monitors in one silent run, each with a NuMicro MCU of another function: the image
        /// of each function goes to its own MCU, plain and Microchip-secure.
        /// </summary>
        [Fact]
        public void SecondMonitorIsUpdatedToo()
        {
            UpgImage user = Scaler(0xE2, "MST9U31N", "AW5520QF", "M3B033", new byte[] { 1 }, 0, Mchs(At(0x1000, Pattern(4096, 1))), 0, 1);
            byte[] main = Pattern(6000, 2), sec = Pattern(5000, 3);
            UpgImage mainImage = new UpgImage { Type = 0xB3, Chip = "M841LGCAE", Data = main, InfoAddr = 0x1FF, Info = new byte[] { 1 }.Concat(Encoding.ASCII.GetBytes("V1.08")).ToArray(), InfoLengths = new byte[] { 1, 5 }, Hub = 3 };
            byte[] secWithInfo = Image(new UpgImage { Data = sec, InfoAddr = 0x1FF, Info = new byte[] { 2 }.Concat(Encoding.ASCII.GetBytes("V1.08")).ToArray() });
            byte[] container = Mchs(At(0, secWithInfo));
            UpgImage secImage = new UpgImage { Type = 0xB3, Chip = "M841LGCAE", Data = container, InfoAddr = 16 + 0x1FF, Info = new byte[] { 2 }.Concat(Encoding.ASCII.GetBytes("V1.08")).ToArray(), InfoLengths = new byte[] { 1, 5 }, Hub = 3, Secure = 1 };
            UpdaterRun run = new UpdaterRun(Build("M3B033", "AW5520QF", new[] { user, mainImage, secImage }), File.ReadAllText(Path.Combine(TestHelpers.Monitors, "AW5520QF-x2.txt")));
            Assert.Equal(0, run.Code);
            Assert.Equal(Image(mainImage), run.Flash("AW5520QF-A_mcu0", 0, main.Length));
            Assert.Equal(secWithInfo, run.Flash("AW5520QF-B_mcu0", 0, sec.Length));
            Assert.Equal(2, run.Report.Split('\n').Count(l => l.StartsWith("UpdateResult: Pass")));
        }

        /// <summary>A verify error on the first monitor doesn't stop the second one's update.</summary>
        [Fact]
        public void AfterAFailedMonitorTheNextIsUpdated()
        {
            byte[] data = Pattern(4096, 1);
            byte[] pkg = Build("M3B034", "AW5520QF", new[] { Scaler(0xE2, "MST9U31N", "AW5520QF", "M3B034", new byte[] { 1 }, 0, Mchs(At(0x1000, data)), 0, 1) });
            string two = File.ReadAllText(Path.Combine(TestHelpers.Monitors, "AW5520QF-x2.txt")).Replace("service_tag = 5RN2W88", "service_tag = 5RN2W88\nscaler_stuck = 0x1000");
            UpdaterRun run = new UpdaterRun(pkg, two, "-s");
            Assert.Equal(0, run.Code);
            Assert.Contains("Message: 9 Verify error", run.Report);
            Assert.Equal(data, run.Flash("AW5520QF-B_scaler0", 0x1000, data.Length));
        }
    }
}
