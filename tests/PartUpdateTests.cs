/*
 * Tests that a silent "-s -u" updater run writes the non-scaler parts of a package: MCU, USB hubs,
 * Thunderbolt, codec, camera and PD controllers, each read back from its own saved .bin file. Each
 * test builds UpgImage lists with the Part and Scaler helpers and packs them with Upg.Build. It
 * hands the bytes and a monitor description to UpdaterRun, which runs the updater to completion in
 * its constructor. Assertions then compare run.Code, the ISP report text and the saved flash
 * against Image(...), which gives the bytes expected once the info is placed. A null from Flash
 * means the part has no saved file, so it was never written.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using static Tests.Upg;

namespace Tests
{
    /// <summary>The other parts of a monitor, each flashed by its own class in a silent -u run.</summary>
    public class PartUpdateTests
    {
        static string Monitor(string name)
        {
            // Reads a monitor description from the shared monitors folder by model name; for
            // example, "UP2720Q" reads UP2720Q.txt.
            return File.ReadAllText(Path.Combine(TestHelpers.Monitors, name + ".txt"));
        }

        /// <summary>A part image whose version (info) sits at the offset the part reports it from.</summary>
        static UpgImage Part(byte type, string chip, byte[] data, int infoAddr, byte[] info, byte[] lengths, byte hub = 0, int flash = 0, byte secure = 0)
        {
            // Every caller in this class passes an InfoAddr inside data. Image therefore writes
            // the info over those bytes, instead of Build appending it after the image.
            return new UpgImage { Type = type, Chip = chip, Data = data, InfoAddr = infoAddr, Info = info, InfoLengths = lengths, Hub = hub, FlashStart = flash, Secure = secure };
        }

        static byte[] Ascii(byte function, string version)
        {
            // Puts the function byte before the ASCII version, so Ascii(1, "M2B106") is 7 bytes
            // and matches the InfoLengths {1, 6} passed with it.
            return new[] { function }.Concat(Encoding.ASCII.GetBytes(version)).ToArray();
        }

        static UpgImage[] UP2720Q(string firmware, string mcu, byte[] hub0, byte[] hub1, byte[] tbt)
        {
            // Builds a five-image package: scaler, MCU, two hubs and Thunderbolt. Hub and
            // Thunderbolt info come in as arguments, so one test can raise the versions and
            // another can keep them lower. Seeds 1 to 5 give each image distinct bytes, so a part
            // written with another part's data fails its comparison.
            return new[]
            {
                Scaler(0xE3, "RTD2797KP-VDL-CG", "UP2720Q", firmware, new byte[] { 3 }, 2, Pattern(20000, 1)),
                Part(0xB0, "STM32F401VDT6", Pattern(40000, 2), 0x1FF, Ascii(1, mcu), new byte[] { 1, 6 }, 3, 0x08000000),
                Part(0xC0, "RTS5409E", Pattern(9000, 3), 0x200, hub0, new byte[] { 2 }, 3),
                Part(0xC0, "RTS5488", Pattern(30000, 4), 0x200, hub1, new byte[] { 2 }),
                Part(0xA0, "JHL7540", Pattern(50000, 5), 0x10, tbt, new byte[] { 2 })
            };
        }

        [Fact]
        public void McuHubsAndThunderboltInOneRun()
        {
            // Every version here is higher than its counterpart in
            // PartsAtThePackagesVersionAreSkipped (M2B206 vs M2B205, 0x0116 vs 0x0115, 0x0144 vs
            // 0x0043), so every part is expected to be written.
            UpgImage[] images = UP2720Q("M2B206", "M2B106", new byte[] { 0x01, 0x16 }, new byte[] { 0x02, 0x04 }, new byte[] { 0x01, 0x44 });
            UpdaterRun run = new UpdaterRun(Build("M2B206", "UP2720Q", images), Monitor("UP2720Q"));
            Assert.Equal(0, run.Code);
            // The scaler is compared with raw Data rather than Image, because its info lies past
            // the data and Build appends it instead of patching it in.
            Assert.Equal(images[0].Data, run.Flash("UP2720Q_scaler0", 0, 20000));
            Assert.Equal(Image(images[1]), run.Flash("UP2720Q_mcu0", 0, 40000));
            Assert.Equal(Image(images[2]), run.Flash("UP2720Q_hub0", 0, 9000));
            Assert.Equal(Image(images[3]), run.Flash("UP2720Q_hub1", 0, 30000));
            Assert.Equal(Image(images[4]), run.Flash("UP2720Q_tbt0", 0, 50000));
        }

        [Fact]
        public void SecureHubImageThatCannotBeUnwrappedIsAnUpdateError()
        {
            // The hub image is wrapped in the secure layout with a 64-byte key. Its info address,
            // 4 + 0x200, skips the 4-byte block target that comes before the wrapped data.
            byte[] hub = RtkSecure(Pattern(64, 15), At(0x10000, Pattern(65536, 16)));  // block past the image
            UpgImage[] images =
            {
                Scaler(0xE3, "RTD2797KP-VDL-CG", "UP2720Q", "M2B205", new byte[] { 3 }, 2, Pattern(20000, 1)),
                Part(0xC0, "RTS5409E", hub, 4 + 0x200, new byte[] { 0x01, 0x16 }, new byte[] { 2 }, 3, secure: 2)
            };
            UpdaterRun run = new UpdaterRun(Build("M2B205", "UP2720Q", images), Monitor("UP2720Q"));
            // The test expects exit code 6 and no hub0 file, so an image that fails to unwrap
            // leaves the hub unwritten.
            Assert.Equal(6, run.Code);
            Assert.Null(run.Flash("UP2720Q_hub0", 0, 1));
        }

        [Fact]
        public void PartsAtThePackagesVersionAreSkipped()
        {
            UpgImage[] images = UP2720Q("M2B205", "M2B105", new byte[] { 0x01, 0x15 }, new byte[] { 0x02, 0x03 }, new byte[] { 0x00, 0x43 });
            UpdaterRun run = new UpdaterRun(Build("M2B205", "UP2720Q", images), Monitor("UP2720Q"));
            Assert.Equal(0, run.Code);
            // With every part at the same version, the test expects report message 101 and only
            // the scaler's file saved. That file must still be all 0xFF, meaning it was never
            // written.
            Assert.Contains("Message: 101 Package equals the firmware", run.Report);
            Assert.Equal(new[] { "UP2720Q_scaler0.bin" }, Directory.GetFiles(run.Out).Select(Path.GetFileName));
            Assert.All(run.Flash("UP2720Q_scaler0", 0, 20000), b => Assert.Equal(0xFF, b));
        }

        [Fact]
        public void CodecCameraAndHidHub()
        {
            UpgImage[] images =
            {
                Scaler(0xE3, "RTD2788AR-VDL-CG", "C2423H", "M2B008", new byte[] { 1 }, 0, Pattern(4096, 1)),
                Part(0x80, "CX20889", Pattern(20000, 6), 0x200, Encoding.ASCII.GetBytes("1.0.23"), new byte[] { 6 }),
                Part(0x90, "0BF502M3", Pattern(60000, 7), 0x200, Encoding.ASCII.GetBytes("1.2.6"), new byte[] { 5 }),
                Part(0xC0, "RTS5409S", Pattern(30000, 8), 0x200, new byte[] { 0x01, 0x21 }, new byte[] { 2 })
            };
            UpdaterRun run = new UpdaterRun(Build("M2B008", "C2423H", images), Monitor("C2423H"));
            Assert.Equal(0, run.Code);
            Assert.Null(run.Flash("C2423H_scaler0", 0, 1));                // same version: skipped
            Assert.Equal(Image(images[1]), run.Flash("C2423H_codec0", 0, 20000));
            Assert.Equal(Image(images[2]), run.Flash("C2423H_camera0", 0, 60000));
            Assert.Equal(Image(images[3]), run.Flash("C2423H_hub0", 0, 30000));
        }

        [Fact]
        public void PdPlain()
        {
            // The PD version bytes {4, 2, 1, 0} sit at 0x10 inside the image, with a 4-byte info
            // length.
            UpgImage pd = Part(0xD0, "TI TPS65987D", Pattern(30000, 9), 0x10, new byte[] { 4, 2, 1, 0 }, new byte[] { 4 });
            UpdaterRun run = new UpdaterRun(Build("M2B307", "U2520D", new[] { Scaler(0xE3, "RTD2775TZ-VDL-CG", "U2520D", "M2B307", new byte[] { 1 }, 1, Pattern(4096, 1)), pd }), Monitor("U2520D"));
            Assert.Equal(0, run.Code);
            // The saved PD file is read from 0x2000, so the test expects the image to start there
            // in the part's flash.
            Assert.Equal(Image(pd), run.Flash("U2520D_pd0", 0x2000, 30000));
        }

        [Fact]
        public void PdSecureTypesPickTheirClass()
        {
            byte[] version = { 2, 0, 3, 0 };                             // 00030002, at 0x10 of the plain image
            byte[] plain = Pattern(20000, 10);
            version.CopyTo(plain, 0x10);
            // The container puts 16 bytes (magic, count, address, length) before plain, which is
            // why the info address is 16 + 0x10. Since plain already holds the version at 0x10,
            // Image rewrites the same bytes and the stored CRC-32 still matches.
            UpgImage[] mchp =
            {
                Scaler(0xE2, "RTD2798KP-VDL-CG", "U2422HE", "M2B016", new byte[] { 4 }, 3, Mchs(At(0, Pattern(4096, 11))), 0, 1),
                Part(0xD0, "TI TPS65987DDJ", Mchs(At(0, plain)), 16 + 0x10, version, new byte[] { 4 }, secure: 1)
            };
            UpdaterRun m = new UpdaterRun(Build("M2B016", "U2422HE", mchp), Monitor("U2422HE"));
            Assert.Equal(0, m.Code);
            // The saved flash is expected to hold the unwrapped plain bytes, not the container.
            Assert.Equal(plain, m.Flash("U2422HE_pd0", 0x2000, plain.Length));

            byte[] block = Pattern(65536, 12);
            version = new byte[] { 4, 2, 1, 0 };
            version.CopyTo(block, 0x10);
            // Uses an inline description whose PD part is at 00010203. The package's bytes {4, 2,
            // 1, 0}, read low byte first like 00030002 above, give 00010204, one above it.
            string p2223hc = UpdaterRun.Monitor("P2223HC", "RTK 0x0BDA 0x1100", 0x1E, "RTD2775TZ-VDL-CG", "pd_chip = TI TPS65987D\npart = pd 0 TPS65987D addr=0x23 version=00010203");
            UpgImage[] rtk =
            {
                Scaler(0xE3, "RTD2775TZ-VDL-CG", "P2223HC", "M2B307", new byte[] { 1 }, 1, Pattern(4096, 13)),
                Part(0xD0, "TI TPS65987D", RtkSecure(Pattern(64, 14), At(0, block)), 4 + 0x10, version, new byte[] { 4 }, secure: 2)
            };
            UpdaterRun r = new UpdaterRun(Build("M2B307", "P2223HC", rtk), p2223hc);
            Assert.Equal(0, r.Code);
            // As in the container case, the flash is expected to hold only the 64 KiB block,
            // without its target, CRC-32s or key.
            Assert.Equal(block, r.Flash("P2223HC_pd0", 0x2000, block.Length));
        }
    }
}
