using System.Collections.Generic;
using System.Linq;
using Xunit;
using static Tests.Upg;

namespace Tests
{
    /// <summary>Each scaler family flashes its master scaler image in a silent -u run.</summary>
    public class ScalerUpdateTests
    {
        const string TI = "TI 0x0451 0x8044", PD = "pd_chip = TI TPS65987D\npart = pd 0 TPS65987D addr=0x20 version=00010203";

        static UpdaterRun Update(string monitor, string model, string version, params UpgImage[] images)
        {
            return new UpdaterRun(Build(version, model, images), monitor);
        }

        [Fact]
        public void RealtekPlain()
        {
            byte[] data = Pattern(100000, 2);
            UpdaterRun run = Update(UpdaterRun.Monitor("U2520D", TI, 0x0F, "RTD2717KDL-VDL-CG", PD), "U2520D", "M2B308",
                Scaler(0xE3, "RTD2717KDL-VDL-CG", "U2520D", "M2B308", new byte[] { 1 }, 1, data, flash: 0x3456));
            Assert.Equal(0, run.Code);
            Assert.Contains("Message: 0 Update successful", run.Report);
            Assert.Equal(data, run.Flash("U2520D_scaler0", 0x3456, data.Length));
        }

        [Fact]
        public void RealtekMicrochipSecureWithSlaveScaler()
        {
            byte[] user = Pattern(8192, 16), complete = Pattern(300, 17), slave = Pattern(50000, 18);
            UpdaterRun run = Update(System.IO.File.ReadAllText(System.IO.Path.Combine(TestHelpers.Monitors, "U2422HE.txt")), "U2422HE", "M2B308",
                Scaler(0xE2, "RTD2798KP-VDL-CG", "U2422HE", "M2B308", new byte[] { 4 }, 3, Mchs(At(0x30000, user)), 0, 1),
                Scaler(0xE2, "RTD2798KP-VDL-CG", "U2422HE", "M2B308", new byte[] { 4 }, 3, Mchs(At(0, complete)), 1, 1),
                Scaler(0xF3, "RTD2176-VDL-CG", "U2422HE", "M2B308", new byte[] { 4 }, 3, slave, 0, flash: 0x2000));
            Assert.Equal(0, run.Code);
            Assert.Equal(user, run.Flash("U2422HE_scaler0", 0x30000, user.Length));
            Assert.Equal(complete, run.Flash("U2422HE_scaler0", 0, complete.Length));
            Assert.Equal(slave, run.Flash("U2422HE_scaler1", 0x2000, slave.Length));
        }

        [Fact]
        public void RealtekRealtekSecure()
        {
            byte[] key = Pattern(64, 7), b0 = Pattern(65536, 8), b1 = Pattern(65536, 9);
            UpdaterRun run = Update(UpdaterRun.Monitor("S2722QC", "RTK 0x0BDA 0x1101", 0x1B, "RTD2775YT-VDL-CG"), "S2722QC", "M2B308",
                Scaler(0xE3, "RTD2775YT-VDL-CG", "S2722QC", "M2B308", new byte[] { 1 }, 0, RtkSecure(key, At(0x20000, b0), At(0, b1)), 0, 2));
            Assert.Equal(0, run.Code);
            Assert.Equal(b0, run.Flash("S2722QC_scaler0", 0x20000, b0.Length));
            Assert.Equal(b1, run.Flash("S2722QC_scaler0", 0, b1.Length));
        }

        [Fact]
        public void MStarPlain()
        {
            byte[] data = Pattern(70000, 10);
            UpdaterRun run = Update(UpdaterRun.Monitor("P2219HC", TI, 0x05, "TSUMOP38GUS-L", PD, 9), "P2219HC", "M3B308",
                Scaler(0xE2, "TSUMOP38GUS-L", "P2219HC", "M3B308", new byte[] { 1 }, 1, data, flash: 0x123));
            Assert.Equal(0, run.Code);
            Assert.Equal(data, run.Flash("P2219HC_scaler0", 0x123, data.Length));
        }

        /// <summary>The complete image's second firmware goes over its first, all-0xFF chunk included.</summary>
        [Fact]
        public void MStarMicrochipSecure()
        {
            byte[] user = Pattern(9000, 12), complete = Enumerable.Repeat((byte)0xFF, 4096).Concat(Pattern(100, 13)).ToArray();
            UpdaterRun run = Update(UpdaterRun.Monitor("AW5520QF", "MCHP_SEC 0x0424 0x2735", 0x08, "MST9U31N", "part = mcu 0 M841LGCAE function=1 version=V1.07", 9), "AW5520QF", "M3B308",
                Scaler(0xE2, "MST9U31N", "AW5520QF", "M3B308", new byte[] { 1 }, 0, Mchs(At(0x1000, user)), 0, 1),
                Scaler(0xE2, "MST9U31N", "AW5520QF", "M3B308", new byte[] { 1 }, 0, Mchs(At(0x700000, Pattern(4096, 13)), At(0x700000, complete)), 1, 1));
            Assert.Equal(0, run.Code);
            Assert.Equal(user, run.Flash("AW5520QF_scaler0", 0x1000, user.Length));
            Assert.Equal(complete, run.Flash("AW5520QF_scaler0", 0x700000, complete.Length));
        }

        [Fact]
        public void MStarRealtekSecure()
        {
            byte[] key = Pattern(64, 14), b0 = Pattern(65536, 15);
            UpdaterRun run = Update(UpdaterRun.Monitor("U2422H", "RTK 0x0BDA 0x1101", 0x15, "MST9U14V5", "", 9), "U2422H", "M3B308",
                Scaler(0xE2, "MST9U14V5", "U2422H", "M3B308", new byte[] { 1 }, 0, RtkSecure(key, At(0x7F0000, b0)), 0, 2));
            Assert.Equal(0, run.Code);
            Assert.Equal(b0, run.Flash("U2422H_scaler0", 0x7F0000, b0.Length));
        }
    }
}
