using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Firmware_Updater;
using Xunit;

namespace Tests
{
    /// <summary>The package reader and the version rule the first check rests on.</summary>
    public class PackageRuleTests
    {
        static FirmWareUpdateForm Form(out UpgInfo upg)
        {
            FirmWareUpdateForm f = (FirmWareUpdateForm)FormatterServices.GetUninitializedObject(typeof(FirmWareUpdateForm));
            upg = new UpgInfo();
            typeof(FirmWareUpdateForm).GetField("UPG", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(f, upg);
            return f;
        }

        static string Write(byte[] package)
        {
            string path = Path.Combine(TestHelpers.TempDir(), "p.UPG");
            File.WriteAllBytes(path, package);
            return path;
        }

        [Fact]
        public void EachInfoLayoutIsRead()
        {
            UpgImage scaler = Upg.Scaler(0xE3, "RTD2775TZ-VDL-CG", "UP2720Q", "M2B307", new byte[] { 0x01, 0x02 }, 0x01, Upg.Pattern(300, 1), BinFileInfo.SCALER_COMPLETE);
            UpgImage tbt = new UpgImage { Type = 0xA0, Chip = "JHL7540", Data = Upg.Pattern(200, 2), InfoAddr = 10, Info = new byte[] { 0x12, 0x34 }, InfoLengths = new byte[] { 2 } };
            UpgImage hub = new UpgImage { Type = 0xC0, Chip = "RTS5409E", Data = Upg.Pattern(100, 3), InfoAddr = 100, Info = new byte[] { 0x01, 0x23 }, InfoLengths = new byte[] { 2 } };
            UpgImage mcu = new UpgImage { Type = 0xB1, Chip = "MSP430FR5994", Data = Upg.Pattern(150, 4), InfoAddr = 20, Info = new byte[] { 0x02, 0x01, 0x0A, 0xBE, 0xEF }, InfoLengths = new byte[] { 1, 2, 2 } };
            UpgImage plain = Upg.Scaler(0xE2, "MST9U31N", "UP2720Q", "M2B307", new byte[] { 0x03 }, 0x00, Upg.Pattern(64, 5));
            FirmWareUpdateForm f = Form(out UpgInfo upg);

            Assert.Equal(FirmWareUpdateForm.SUCCESS, f.verifyUPGFile(Write(Upg.Build("M2B307", "UP2720Q", new[] { scaler, tbt, hub, mcu, plain }))));

            Assert.Equal("M2B307", upg.version);
            Assert.Equal("UP2720Q", upg.model);
            BinFileInfo s = upg.images[0];
            Assert.Equal(new object[] { "UP2720Q", "M2B307", (byte)0x01, BinFileInfo.SCALER_COMPLETE }, new object[] { s.model, s.version, s.pdChip, s.scalerBinType });
            Assert.Equal(new byte[] { 0x01, 0x02 }, s.panel);
            Assert.Equal("3412", upg.images[1].version);          // TBT/PD: bytes in reverse
            Assert.Equal("0123", upg.images[2].version);          // hub: bytes in order
            BinFileInfo m = upg.images[3];
            Assert.Equal((byte)0x02, m.mcuFunction);
            Assert.Equal("010A", m.version);
            Assert.Equal(new byte[] { 0xEF, 0xBE }, m.mcuCheckSum);
            Assert.Equal(BinFileInfo.SCALER_USER, upg.images[4].scalerBinType); // no bin-type byte
        }

        [Fact]
        public void FormatAboveTwoOrAnyChangedByteIsACorruptPackage()
        {
            UpgImage im = Upg.Scaler(0xE3, "RTD2775TZ-VDL-CG", "U2520D", "M2B101", new byte[] { 1 }, 1, Upg.Pattern(256, 7));
            byte[] good = Upg.Build("M2B101", "U2520D", new[] { im });
            FirmWareUpdateForm f = Form(out UpgInfo upg);
            Assert.Equal(FirmWareUpdateForm.SUCCESS, f.verifyUPGFile(Write(good)));
            Assert.Equal(FirmWareUpdateForm.ERR_CHECKSUM, f.verifyUPGFile(Write(Upg.Build("M2B101", "U2520D", new[] { im }, 3))));
            foreach (int at in new[] { 3, 40, 32 + 80 + 17 })   // header, block header, image
            {
                byte[] bad = (byte[])good.Clone();
                bad[at] ^= 0x01;
                Assert.Equal(FirmWareUpdateForm.ERR_CHECKSUM, f.verifyUPGFile(Write(bad)));
            }
        }

        [Theory]
        [InlineData("M2B307", "22B399", FirmWareUpdateForm.SUCCESS)]            // stage M above a digit
        [InlineData("12B399", "M2B307", FirmWareUpdateForm.WARN_VERSIONOLD)]
        [InlineData("M2B308", "M2B307", FirmWareUpdateForm.SUCCESS)]            // build number decides
        [InlineData("M2B307", "M2B307", FirmWareUpdateForm.WARN_VERSIONEQUAL)]
        [InlineData("M2B306", "M2B307", FirmWareUpdateForm.WARN_VERSIONOLD)]
        [InlineData("TM2B307", "M2B307", FirmWareUpdateForm.WARN_VERSIONEQUAL)] // "T" prefix ignored
        [InlineData("M2B307", "M2B3100", FirmWareUpdateForm.WARN_VERSIONOLD)]  // build byte of 100 or more
        public void CompareVersion(string package, string monitor, int expected)
        {
            FirmWareUpdateForm f = Form(out UpgInfo upg);
            Assert.Equal(expected, f.compareVersion(package, monitor));
        }
    }
}
