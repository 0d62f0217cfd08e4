/*
 * Tests the self-extracting launcher, which copies a model's package folder beside the -sfxname
 * path, starts the "Firmware Updater.exe" found there with the -sfxpar options, and returns its
 * exit code. Each test first prepares folders and, where needed, a minimal compiled updater on
 * disk. It then runs the launcher under mono through TestHelpers.Run. Results are read from the
 * exit code, the files left behind and the "args:" line of LogQ.txt.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class SfxExtractTests
    {
        /// <summary>
        /// Copies files first, then recurses into subfolders. File.Copy does not overwrite, so the
        /// target must not already hold files of the same names.
        /// </summary>
        static void CopyDir(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (string d in Directory.GetDirectories(from)) CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
        }

        /// <summary>A tiny stand-in updater of a given file version that answers with exit code 3.</summary>
        static void ChildExe(string dir, string version)
        {
            Directory.CreateDirectory(dir);
            string src = Path.Combine(dir, "child.cs");
            // The program only sets its file version and returns 3, so an exit code of 3 shows
            // that this copy, or the installed one, was started.
            File.WriteAllText(src, "[assembly: System.Reflection.AssemblyFileVersion(\"" + version + "\")]\n" +
                "class P { static int Main() { return 3; } }\n");
            // Compiles with mono's mcs into "Firmware Updater.exe", the name the launcher starts.
            // A nonzero compiler exit code fails the test here.
            Assert.Equal(0, TestHelpers.Run("/usr/lib/mono/4.5/mcs.exe", "-out:\"" + Path.Combine(dir, "Firmware Updater.exe") + "\" \"" + src + "\"", dir));
            File.Delete(src);
        }

        [Fact]
        public void SilentRunCopiesLaunchesTheUpdaterAndHandsBackItsExitCode()
        {
            string work = TestHelpers.TempDir();
            string pkg = Path.Combine(work, "U2520D");
            // The whole built updater folder becomes the package folder named after the model, and
            // a one-image U2520D package is added to it.
            CopyDir(TestHelpers.UpdaterDir, pkg);
            File.WriteAllBytes(Path.Combine(pkg, "U2520D.UPG"), Upg.Build("M2B101", "U2520D",
                new[] { Upg.Scaler(0xE3, "RTD2775TZ-VDL-CG", "U2520D", "M2B101", new byte[] { 1 }, 1, Upg.Pattern(4096, 1)) }));
            string logs = Path.Combine(work, "logs");

            int code = TestHelpers.Run(TestHelpers.Sfx, "-n U2520D -sfxname \"" + Path.Combine(work, "U2520D.exe") +
                "\" -sfxpar \"-s -e 5 -l -f " + logs + "\"", work);

            Assert.Equal(4, code); // no monitor: USER_ERR_NOTDETECTED from the updater
            // The test expects the package folder to be removed and the updater to be installed in
            // the folder of the -sfxname path.
            Assert.False(Directory.Exists(pkg));
            Assert.True(File.Exists(Path.Combine(work, "Firmware Updater.exe")));
            string args = File.ReadAllLines(Path.Combine(work, "LogQ.txt")).Single(l => l.StartsWith("args:"));
            // The expected argument line starts with -n, -p and -r invoker; -p is the install
            // folder plus the model, which with .UPG names the package. After these come the
            // -sfxpar options in order, with the -f value quoted.
            Assert.Equal("args:-n U2520D -p \"" + Path.Combine(work, "U2520D") + "\" -r invoker -s -e 5 -l -f \"" + logs + "\"", args);
            Assert.True(Directory.GetFiles(logs).Length > 0);
        }

        [Fact]
        public void UnstartableUpdaterGivesTenAndOptionValuesEndAtTheNextOption()
        {
            string work = TestHelpers.TempDir();
            // Only a one-byte package is present, with no updater beside it, so no updater can
            // start and the test expects 10.
            Directory.CreateDirectory(Path.Combine(work, "S2722QC"));
            File.WriteAllBytes(Path.Combine(work, "S2722QC", "S2722QC.UPG"), new byte[] { 1 });
            // A log folder with spaces checks that the -f value runs up to the next option rather
            // than stopping at the first space.
            string logs = Path.Combine(work, "l o g");

            int code = TestHelpers.Run(TestHelpers.Sfx, "-n S2722QC -sfxname x -sfxpar \"-f " + logs + " -e 12 -l\"", work);

            Assert.Equal(10, code);
            // With -sfxname x, which has no folder, the test expects the copy under a C:-rooted
            // firmware folder, which appears inside the working folder here.
            string dest = Path.Combine(work, "C:", "Fabrikam", "firmware", "S2722QC");
            Assert.True(File.Exists(Path.Combine(dest, "S2722QC.UPG")));
            Assert.True(Directory.Exists(logs));
            string args = File.ReadAllLines(Path.Combine(dest, "LogQ.txt")).Single(l => l.StartsWith("args:"));
            // -f was given first in -sfxpar but is expected last, after -e 12 -l, with its spaced
            // value kept whole in quotes.
            Assert.Equal("args:-n S2722QC -p \"C:/Fabrikam/firmware/S2722QC/S2722QC\" -r invoker -e 12 -l -f \"" + logs + "\"", args);

            // a model with no folder: the failed copy's code, not a crash in the cleanup
            Assert.Equal(10, TestHelpers.Run(TestHelpers.Sfx, "-n S2722QD -sfxname x", work));
            // no model name: the current folder is not removed
            string bare = TestHelpers.TempDir();
            File.WriteAllText(Path.Combine(bare, "keep.txt"), "");
            Assert.Equal(10, TestHelpers.Run(TestHelpers.Sfx, "-sfxname x", bare));
            Assert.True(File.Exists(Path.Combine(bare, "keep.txt")));
        }

        [Theory]
        [InlineData("2.0.0.0", false)]
        [InlineData("1.0.0.0", true)]
        [InlineData("0.9.9.9", true)]
        public void InstalledUpdaterIsKeptOnlyWhenNewer_SilentRunInstallsBesideThePackage(string installed, bool replaced)
        {
            string work = TestHelpers.TempDir();
            string src = Path.Combine(work, "P2223HC");
            string dest = Path.Combine(work, "installed");
            ChildExe(src, "1.0.0.0");
            ChildExe(dest, installed);
            File.WriteAllText(Path.Combine(src, "note.txt"), "new");
            File.WriteAllText(Path.Combine(dest, "note.txt"), "old");

            int code = TestHelpers.Run(TestHelpers.Sfx, "-n P2223HC -sfxname \"" + Path.Combine(dest, "P2223HC.exe") + "\" -sfxpar -s", work);

            Assert.Equal(3, code);
            Assert.Equal(replaced ? "new" : "old", File.ReadAllText(Path.Combine(dest, "note.txt")));
        }
    }
}
