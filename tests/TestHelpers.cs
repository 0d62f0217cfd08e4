/*
 * Runs the built updater and launcher under mono with a fixed environment, and builds .UPG package
 * bytes for tests to feed them. TestHelpers finds the repository root once and derives every
 * program path from it. Exec starts a process with the stubs folder first on PATH and waits for
 * its exit code. UpdaterRun wraps one updater run: it writes the package and description into a
 * fresh temporary folder, points FWSIM and FWSIM_OUT at them, and exposes the exit code, the ISP
 * report and the saved flash. Upg lays out a header, 80-byte block headers and images, with sum,
 * CRC-32 and secure-container helpers, and UpgImage carries one image's fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace Tests
{
    /// <summary>Runs the built programs as their users do and builds .UPG packages.</summary>
    static class TestHelpers
    {
        /// <summary>
        /// Static fields initialize in textual order, so Root is set before the paths below are
        /// built from it.
        /// </summary>
        public static readonly string Root = FindRoot();
        public static readonly string UpdaterDir = Path.Combine(Root, "FirmwareUpdater", "bin", "Debug", "net48");
        public static readonly string Updater = Path.Combine(UpdaterDir, "Firmware Updater.exe");
        public static readonly string Sfx = Path.Combine(Root, "SFXExtract", "bin", "Debug", "net48", "SFXExtract.exe");
        public static readonly string Monitors = Path.Combine(Root, "stubs", "monitors");

        static string FindRoot()
        {
            // Walks up from the test binaries' folder until it reaches the folder holding
            // FirmwareUpdater.slnx.
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "FirmwareUpdater.slnx")))
                d = Path.GetDirectoryName(d);
            return d;
        }

        public static string TempDir()
        {
            // Eight hex characters of a new GUID keep tests that run at the same time in separate
            // folders.
            string d = Path.Combine(Path.GetTempPath(), "fwtest-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>Runs a managed exe with mono, as the README's start command does.</summary>
        public static int Run(string exe, string args, string workDir, IDictionary<string, string> env = null, int timeoutMs = 240000)
        {
            // The exe path is quoted so that paths with spaces, like "Firmware Updater.exe", reach
            // mono as one argument. args are passed as given, so callers quote their own values.
            return Exec("mono", "\"" + exe + "\" " + args, workDir, env, timeoutMs);
        }

        /// <summary>Runs a program with the stand-ins' environment.</summary>
        public static int Exec(string program, string args, string workDir, IDictionary<string, string> env, int timeoutMs)
        {
            ProcessStartInfo si = new ProcessStartInfo(program, args);
            si.WorkingDirectory = workDir;
            si.UseShellExecute = false;
            si.RedirectStandardOutput = true;
            si.RedirectStandardError = true;
            // MONO_IOMAP=all lets mono resolve Windows-style paths, ignoring case and accepting
            // backslashes and drive letters.
            si.EnvironmentVariables["MONO_IOMAP"] = "all";
            // The stubs folder goes first on the ':'-separated PATH, so programs found there win
            // over system programs of the same name.
            si.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            // An inherited FWSIM is removed so that only callers who pass it in env get a
            // simulated monitor. env is applied after this, so its values override every default
            // above.
            si.EnvironmentVariables.Remove("FWSIM");
            if (env != null)
                foreach (var kv in env) si.EnvironmentVariables[kv.Key] = kv.Value;
            using (Process p = Process.Start(si))
            {
                // Both redirected streams are drained asynchronously and discarded. Without a
                // reader, a child that writes enough output would block on a full pipe and never
                // exit.
                p.OutputDataReceived += (s, e) => { };
                p.ErrorDataReceived += (s, e) => { };
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // On timeout (240 s by default), the process is killed and the full command line
                // is thrown, so a hung run fails the test instead of stalling it.
                if (!p.WaitForExit(timeoutMs))
                {
                    p.Kill();
                    throw new TimeoutException(program + " " + args);
                }
                return p.ExitCode;
            }
        }
    }

    /// <summary>One silent run of the updater on a package and a simulated monitor.</summary>
    class UpdaterRun
    {
        /// <summary>
        /// Code is the updater's exit code. Report stays empty when no ISP report file was written.
        /// </summary>
        public int Code;
        public string Report = "";
        public string Out;

        /// <summary>
        /// Writes the package and the monitor description into a new folder and runs the updater
        /// with -l -f there; Report is the ISP report, Out the folder of the saved flash.
        /// </summary>
        public UpdaterRun(byte[] package, string description, string args = "-s -u")
        {
            string dir = TestHelpers.TempDir();
            Out = Path.Combine(dir, "out");
            Directory.CreateDirectory(Out);
            string pkg = Path.Combine(dir, "pkg");
            // A null package writes no file, so the updater is pointed at a missing .UPG. -p
            // always gets the path without the extension.
            if (package != null) File.WriteAllBytes(pkg + ".UPG", package);
            var env = new Dictionary<string, string> { { "FWSIM_OUT", Out } };
            if (description != null)
            {
                File.WriteAllText(Path.Combine(dir, "monitor.txt"), description);
                // FWSIM is set only when there is a description, since Exec removes any inherited
                // value.
                env["FWSIM"] = Path.Combine(dir, "monitor.txt");
            }
            string logs = Path.Combine(dir, "logs");
            // The fixed "-n X -p ... -r invoker" comes first and "-l -f" comes last, with args
            // between them. The working folder is the updater's own build folder.
            Code = TestHelpers.Run(TestHelpers.Updater, "-n X -p \"" + pkg + "\" -r invoker " + args + " -l -f \"" + logs + "\"", TestHelpers.UpdaterDir, env);
            string report = Path.Combine(logs, "ISPReport.txt");
            if (File.Exists(report)) Report = File.ReadAllText(report);
        }

        /// <summary>Bytes of a part's saved flash.</summary>
        public byte[] Flash(string name, int offset, int length)
        {
            string path = Path.Combine(Out, name + ".bin");
            // Returns null when the part has no saved file, which tests use to assert that a part
            // was never written. A file shorter than offset + length yields fewer bytes.
            return File.Exists(path) ? File.ReadAllBytes(path).Skip(offset).Take(length).ToArray() : null;
        }

        /// <summary>A [monitor] block of the simulated monitor's description.</summary>
        public static string Monitor(string name, string bridge, int modelId, string scaler, string extra = "", int controller = 5)
        {
            // The extra text is appended after service_tag, so callers can add keys or part lines
            // to the block.
            return "[monitor]\nname = " + name + "\nbridge = " + bridge + "\nmodel_id = " + modelId + "\ncontroller = " + controller +
                "\nfirmware = 0x43 0x07\nscaler = " + scaler + "\npanel = 0x01\nservice_tag = ABC1234\n" + extra + "\n";
        }
    }

    /// <summary>One image of a package: block header fields and the info bytes it carries.</summary>
    class UpgImage
    {
        public byte Type;
        public string Chip;
        public byte[] Data;
        public int InfoAddr;          // relative to the image start; Data.Length puts the info after it
        public byte[] Info = new byte[0];
        public byte[] InfoLengths;    // the nibbles of the info-length field, in order
        public int FlashStart;
        /// <summary>
        /// BusSpeed defaults to 0xFF, while Secure and Hub default to 0.
        /// </summary>
        public byte Secure, Hub, BusSpeed = 0xFF;
    }

    static class Upg
    {
        /// <summary>Lays out header, block headers and images as verifyUPGFile reads them.</summary>
        public static byte[] Build(string version, string model, IList<UpgImage> images, byte format = 2)
        {
            // The header is an 8-byte version, the first 8 model characters, format, image count,
            // the rest of the model in 4 bytes, 8 zero bytes and a 2-byte sum: 32 bytes in all. A
            // model longer than 12 characters makes Text throw.
            List<byte> f = new List<byte>();
            f.AddRange(Text(version, 8));
            f.AddRange(Text(model.Length > 8 ? model.Substring(0, 8) : model, 8));
            f.Add(format);
            f.Add((byte)images.Count);
            f.AddRange(Text(model.Length > 8 ? model.Substring(8) : "", 4));
            f.AddRange(new byte[8]);
            AddSum(f, 0);
            // Each block header is 80 bytes, so images begin right after the headers. For five
            // images, the first starts at 32 + 5 × 80 = 432.
            int pos = f.Count + images.Count * 80;
            List<int> starts = new List<int>();
            foreach (UpgImage im in images)
            {
                starts.Add(pos);
                // Info lying past the data is stored right after it, so the next start also moves
                // by the info's length. For example, the UP2720Q scaler's 20000 bytes plus 15 info
                // bytes put the MCU at 432 + 20015 = 20447.
                pos += im.Data.Length + (im.InfoAddr >= im.Data.Length ? im.Info.Length : 0);
            }
            for (int i = 0; i < images.Count; i++)
            {
                UpgImage im = images[i];
                int h = f.Count;
                f.Add(im.Type);
                f.AddRange(Text(im.Chip, 24));
                f.Add(0);
                f.AddRange(BitConverter.GetBytes(starts[i]));
                f.AddRange(BitConverter.GetBytes(im.Data.Length));
                f.AddRange(BitConverter.GetBytes(im.InfoAddr));
                // Info lengths are packed two per byte, high nibble first, so {7, 6, 1, 1} becomes
                // 0x76 0x11. Each length must fit in 4 bits, and at most 32 lengths fit.
                byte[] nib = new byte[16];
                for (int n = 0; n < im.InfoLengths.Length; n++)
                    nib[n / 2] |= (byte)(n % 2 == 0 ? im.InfoLengths[n] << 4 : im.InfoLengths[n]);
                f.AddRange(nib);
                f.AddRange(BitConverter.GetBytes(im.FlashStart));
                f.AddRange(BitConverter.GetBytes(0));
                // The image sum covers Image(im) only, not any appended info. Only its low 16 bits
                // are stored, low byte first.
                int sum = Image(im).Sum(b => (int)b);
                f.Add((byte)sum);
                f.Add((byte)(sum >> 8));
                f.Add(im.Secure);
                f.Add(im.Hub);
                f.Add(im.BusSpeed);
                f.AddRange(new byte[11]);
                // The header sum covers this block header's 78 bytes from h, bringing it to 80.
                AddSum(f, h);
            }
            foreach (UpgImage im in images)
            {
                f.AddRange(Image(im));
                // Images are written in the same order and with the same sizes used to compute
                // starts, so the offsets in the headers match.
                if (im.InfoAddr >= im.Data.Length) f.AddRange(im.Info);
            }
            return f.ToArray();
        }

        /// <summary>The image bytes with the info written in place when it lies inside.</summary>
        public static byte[] Image(UpgImage im)
        {
            byte[] d = (byte[])im.Data.Clone();
            // Info inside the data is written over a copy, leaving im.Data unchanged. Info at or
            // past the end is left for Build to append.
            if (im.InfoAddr < d.Length) Array.Copy(im.Info, 0, d, im.InfoAddr, im.Info.Length);
            return d;
        }

        static void AddSum(List<byte> f, int from)
        {
            // Sums every byte from 'from' to the end and appends the low 16 bits, low byte first.
            int sum = 0;
            for (int i = from; i < f.Count; i++) sum += f[i];
            f.Add((byte)sum);
            f.Add((byte)(sum >> 8));
        }

        public static byte[] Text(string s, int len)
        {
            // Unused bytes stay 0xFF. A string longer than len makes CopyTo throw.
            byte[] b = Enumerable.Repeat((byte)0xFF, len).ToArray();
            Encoding.ASCII.GetBytes(s).CopyTo(b, 0);
            return b;
        }

        /// <summary>Scaler info: model, version, panels, PD byte and, if given, the bin type.</summary>
        public static UpgImage Scaler(byte type, string chip, string model, string version, byte[] panels, byte pd, byte[] data, int binType = -1, byte secure = 0, int flash = 0)
        {
            List<byte> info = new List<byte>();
            info.AddRange(Encoding.ASCII.GetBytes(model));
            info.AddRange(Encoding.ASCII.GetBytes(version));
            info.AddRange(panels);
            info.Add(pd);
            // The four length entries follow the info order: model, version, panel count, and 1
            // for the PD byte. A bin type adds one more byte and one more length.
            List<byte> lens = new List<byte> { (byte)model.Length, (byte)version.Length, (byte)panels.Length, 1 };
            if (binType >= 0) { info.Add((byte)binType); lens.Add(1); }
            // An InfoAddr equal to the data length places the info after the image, so Build
            // appends it and the stored image sum excludes it.
            return new UpgImage { Type = type, Chip = chip, Data = data, InfoAddr = data.Length, Info = info.ToArray(), InfoLengths = lens.ToArray(), Secure = secure, FlashStart = flash };
        }

        public static uint Crc32(IEnumerable<byte> data)
        {
            // Computes a bitwise reflected CRC-32 with an all-ones start and a final inversion.
            // Negating the low bit gives a mask of all ones or zero, so the polynomial is XORed in
            // only when the shifted-out bit was 1.
            uint c = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                c ^= b;
                for (int k = 0; k < 8; k++) c = (c >> 1) ^ (0xEDB88320 & (uint)-(int)(c & 1));
            }
            return ~c;
        }

        /// <summary>The Microchip-secure container: "MCHS", count, then address, length, data, CRC-32.</summary>
        public static byte[] Mchs(params KeyValuePair<int, byte[]>[] firmwares)
        {
            List<byte> b = new List<byte>(Encoding.ASCII.GetBytes("MCHS"));
            // Count, address, length and CRC are 4-byte BitConverter values in host byte order.
            b.AddRange(BitConverter.GetBytes(firmwares.Length));
            foreach (var fw in firmwares)
            {
                b.AddRange(BitConverter.GetBytes(fw.Key));
                b.AddRange(BitConverter.GetBytes(fw.Value.Length));
                b.AddRange(fw.Value);
                b.AddRange(BitConverter.GetBytes(Crc32(fw.Value)));
            }
            return b.ToArray();
        }

        /// <summary>
        /// The Realtek-secure layout: 64 KiB blocks with their target and a signature of CRC-32s
        /// over key, target and each 4 KiB piece, then the 64-byte key.
        /// </summary>
        public static byte[] RtkSecure(byte[] key, params KeyValuePair<int, byte[]>[] blocks)
        {
            List<byte> b = new List<byte>();
            foreach (var blk in blocks)
            {
                b.AddRange(BitConverter.GetBytes(blk.Key));
                b.AddRange(blk.Value);
                // Sixteen checksums of 4096-byte pieces cover 64 KiB. A shorter block still gets
                // 16, with the later ones computed over key and target alone.
                for (int i = 0; i < 16; i++)
                    b.AddRange(BitConverter.GetBytes(Crc32(key.Concat(BitConverter.GetBytes(blk.Key)).Concat(blk.Value.Skip(4096 * i).Take(4096)))));
            }
            // The key is written once after all blocks. One 64 KiB block with a 64-byte key
            // therefore totals 4 + 65536 + 64 + 64 bytes.
            b.AddRange(key);
            return b.ToArray();
        }

        public static KeyValuePair<int, byte[]> At(int address, byte[] data)
        {
            return new KeyValuePair<int, byte[]>(address, data);
        }

        public static byte[] Pattern(int length, int seed)
        {
            byte[] b = new byte[length];
            // A seeded Random repeats its bytes for a given seed, so images are reproducible and
            // different seeds tell parts apart.
            Random r = new Random(seed);
            r.NextBytes(b);
            return b;
        }
    }
}
