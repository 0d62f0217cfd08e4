using System.Collections.Generic;
using System.IO;
using Xunit;
using static Tests.Upg;

namespace Tests
{
    /// <summary>Runs in window mode: the auto-test count and the help page.</summary>
    public class WindowTests
    {
        /// <summary>-c N: the update starts by itself and the run closes after it.</summary>
        [Fact]
        public void AutoTestCountUpdatesAndCloses()
        {
            byte[] data = Pattern(8192, 3);
            byte[] pkg = Build("M2B308", "U2520D", new[] { Scaler(0xE3, "RTD2775TZ-VDL-CG", "U2520D", "M2B308", new byte[] { 1 }, 1, data) });
            UpdaterRun run = new UpdaterRun(pkg, File.ReadAllText(Path.Combine(TestHelpers.Monitors, "U2520D.txt")), "-c 1");
            Assert.Equal(0, run.Code);
            Assert.Equal(data, run.Flash("U2520D_scaler0", 0, data.Length));
        }

        /// <summary>
        /// A click on "?" in a display of its own asks the browser stand-in for the page of the
        /// user's language (LANG).
        /// </summary>
        [Fact]
        public void HelpOpensThePageOfTheUsersLanguage()
        {
            string dir = TestHelpers.TempDir(), output = Path.Combine(dir, "out.txt");
            string script = "mono \"" + TestHelpers.Updater + "\" -p /nonexistent -f \"" + dir + "\" > \"" + output + "\" & " +
                "id=$(xdotool search --sync --onlyvisible --name '^[?]$'); " +
                "for i in $(seq 30); do xdotool mousemove --window $id 3 3 click 1; sleep 2; grep -q iexplore \"" + output + "\" && break; done; kill $!";
            TestHelpers.Exec("xvfb-run", "-a sh -c \"" + script.Replace("\"", "\\\"") + "\"", TestHelpers.UpdaterDir,
                new Dictionary<string, string> { { "LANG", "de_DE.UTF-8" } }, 120000);
            Assert.Contains("iexplore: opening help page " + Path.Combine(TestHelpers.UpdaterDir, "help", "help_German.html"), File.ReadAllText(output));
        }
    }
}
