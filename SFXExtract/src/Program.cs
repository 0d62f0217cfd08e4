/*
 * Copies a model's package folder from the working directory into a firmware folder, starts the
 * updater from the copy with an argument string built from the command line, waits for it and
 * passes on its exit code, then deletes the source folder. Main parses the arguments into static
 * string fragments. DirectoryCopy then walks the source tree, using OverwriteOldVersion to decide
 * for each folder whether existing files are replaced, and records .UPG paths in pathParam and
 * param_BRISALIO. These shared statics are only complete after the copy, so the argument string is
 * built afterwards. DirectoryDelete removes the source, and LogLine appends diagnostics to a log
 * in the destination folder.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;

namespace SFXExtract
{
    static class Program
    {
        /// <summary>
        /// Exit code reported whenever the copy or the updater launch throws.
        /// </summary>
        static readonly int USER_ERR_ALREADYRUN = 10;
        /// <summary>
        /// Quoted destination path of a .UPG file without its extension, set by DirectoryCopy and
        /// passed after -p.
        /// </summary>
        static string pathParam = "";
        /// <summary>
        /// Either empty or a complete " -brisalio" fragment with a leading space; only
        /// DirectoryCopy in entry mode sets it.
        /// </summary>
        static string param_BRISALIO = "";
        static string Model = "";
        static string sfxPath = "";
        static string runAs = "-r invoker";                 //by default as invoker user
        /// <summary>
        /// silentMode, log, logDir and errorCode each hold either an empty string or an option
        /// starting with a space, so the format string in Main can join them without separators.
        /// </summary>
        static string silentMode = "";
        static string log = "";
        static string logDir = "";
        static string errorCode = "";
        static bool entryMode = false;
        /// <summary>
        /// Main always replaces this value before any use.
        /// </summary>
        static string desDir = @"C:\Temp";
        /// <summary>
        /// Each byte is formatted as a two-digit uppercase hex string and compared with folder
        /// names in a copied .UPG path, to choose which parameter that file fills.
        /// </summary>
        private const byte SI_Ralrivo = 0x62;
        private const byte SI_BRISALIO = 0x63;

        static void Main(string[] args)
        {
            string sourceDir;

            // Flags are matched exactly, and a flag whose value would lie past the end of args is
            // ignored; -r takes no value.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].Equals("-n") && i < args.Length - 1)
                {
                    Model = args[i + 1];
                }
                else if (args[i].Equals("-r"))
                { runAs = "-r admin"; }
                else if (args[i].Equals("-sfxname") && i < args.Length - 1)

                { sfxPath = args[i + 1]; }
                else if (args[i].Equals("-sfxpar") && i < args.Length - 1 && args[i + 1].Length != 0)
                {
                    // The value of -sfxpar is a single string of updater options. Each option is
                    // found by IndexOf, and the value after -e or -f runs up to the next other
                    // option found.
                    string strPar = args[i + 1];

                    {
                        int intNotiQuiet = strPar.IndexOf("-q");
                        int intNotiSilent = strPar.IndexOf("-s");
                        int intRunAs = strPar.IndexOf("-r");
                        int intLog = strPar.IndexOf("-l");
                        int intLogDir = strPar.IndexOf("-f ");
                        int intErrorCode = strPar.IndexOf("-e ");

                        // Quiet wins over silent when both appear.
                        if (intNotiQuiet >= 0)
                        { silentMode = " -q"; }
                        else if (intNotiSilent >= 0)
                        { silentMode = " -s"; }

                        // This decides runAs on its own, replacing whatever an earlier -r argument
                        // set.
                        if (intRunAs >= 0)
                        { runAs = "-r admin"; }
                        else
                        { runAs = "-r invoker"; }

                        if (intLog >= 0)
                        { log = " -l"; }

                        if (intErrorCode >= 0)
                        {
                            // Worked example: for "-e 5 -q", intErrorCode is 0 and intNotiQuiet is
                            // 5, so intStart is 3 and intEnd starts at 6. Min(3, 6, 3) gives 3,
                            // the absent options (index -1, giving -3) leave it, and Substring(3,
                            // 1) yields "5".
                            int intStart = intErrorCode + 3;
                            int intEnd = strPar.Length - 1;

                            if (intStart <= intEnd)
                            {
                                // Subtracting 2 from a later option's index steps back over the
                                // space before it; Min only accepts that end when it lies after
                                // intStart.
                                intEnd = Min(intStart, intEnd, intNotiQuiet - 2);
                                intEnd = Min(intStart, intEnd, intNotiSilent - 2);
                                intEnd = Min(intStart, intEnd, intRunAs - 2);
                                intEnd = Min(intStart, intEnd, intLog - 2);
                                intEnd = Min(intStart, intEnd, intLogDir - 2);
                                errorCode = " -e " + strPar.Substring(intStart, intEnd - intStart + 1);
                            }
                        }

                        if (intLogDir >= 0)
                        {
                            // Worked example: for "-f C:\Logs -l", intStart is 3 and intEnd starts
                            // at 12. intLog is 11, so Min gives 9 and Substring(3, 7) yields
                            // "C:\Logs".
                            int intStart = intLogDir + 3;
                            int intEnd = strPar.Length - 1;

                            if (intStart <= intEnd)
                            {
                                intEnd = Min(intStart, intEnd, intNotiQuiet - 2);
                                intEnd = Min(intStart, intEnd, intNotiSilent - 2);
                                intEnd = Min(intStart, intEnd, intRunAs - 2);
                                intEnd = Min(intStart, intEnd, intLog - 2);
                                intEnd = Min(intStart, intEnd, intErrorCode - 2);
                                logDir = strPar.Substring(intStart, intEnd - intStart + 1);
                                try
                                {
                                    // The folder is created up front; if that fails, the -f option
                                    // is dropped rather than passed to the updater.
                                    Directory.CreateDirectory(logDir);
                                    logDir = " -f \"" + logDir + "\"";

                                }
                                catch { logDir = ""; }
                            }
                        }
                        // Skips the value string so it is not examined as a flag.
                        i++;
                    }
                }

            }

            sourceDir = Path.Combine(Directory.GetCurrentDirectory(), Model);
            desDir = Path.Combine(@"C:" + Path.DirectorySeparatorChar + "Fabrikam"
                                   + Path.DirectorySeparatorChar + "firmware"
                                   + Path.DirectorySeparatorChar, Model);
            // In silent or quiet mode the updater runs from the package's own folder instead of
            // the fixed firmware folder; without the sfx name the fixed folder stays.
            if (silentMode.Length != 0 && sfxPath.Length != 0)
            {
                desDir = Path.GetDirectoryName(sfxPath);
            }

            try
            {
                // This must be set before DirectoryCopy, which reads entryMode to decide which
                // .UPG file fills pathParam and which fills param_BRISALIO.
                entryMode = File.Exists(Path.Combine(sourceDir, "Firmware Updater Launcher.exe"));

                // The copy also fills pathParam and param_BRISALIO, so it has to run before the
                // argument string is built.
                DirectoryCopy(sourceDir, desDir, false);

                // The launcher or the plain updater is chosen by the same entryMode test used
                // during the copy, but started from desDir.
                ProcessStartInfo startInfo = new ProcessStartInfo(entryMode ? Path.Combine(desDir, "Firmware Updater Launcher.exe") : Path.Combine(desDir, "Firmware Updater.exe"));
                StringBuilder args_builder = new StringBuilder();

                // Example: model "X1", a pathParam of "C:\...\fw" in quotes, "-r invoker" and "
                // -q" give: -n X1 -p "C:\...\fw" -r invoker -q, with empty fragments adding
                // nothing.
                args_builder.AppendFormat("-n {0} -p {1} {2}{3}{4}{5}{6}{7}", Model, pathParam, runAs, silentMode, errorCode, log, logDir, param_BRISALIO);

                LogLine(desDir, "args:" + args_builder.ToString());

                startInfo.Arguments = args_builder.ToString();

                // The runas verb requests elevation only when admin was asked for.
                if (runAs.Equals("-r admin")) { startInfo.Verb = "runas"; }

                Process updater = Process.Start(startInfo);

                updater.WaitForExit();

                // The updater's exit code becomes this process's exit code.
                Environment.ExitCode = updater.ExitCode;
            }
            catch (Exception e)
            {
                LogLine(desDir, e.ToString());
                Environment.ExitCode = USER_ERR_ALREADYRUN;
            }
            finally
            {
                // The extracted source is always removed, whether the updater succeeded or not. A
                // source that is missing or cannot be removed leaves the exit code as it is.
                // Without a model name the source is the current folder itself, which is kept.
                if (Model.Length != 0)
                {
                    try { DirectoryDelete(sourceDir); } catch { }
                }
                System.GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// Returns current only when start &lt;= current &lt; end and otherwise end, so an absent
        /// option or one before the value never shortens it. For example, Min(3, 12, 9) is 9 and
        /// Min(3, 12, -3) is 12.
        /// </summary>
        static int Min(int start, int end, int current)
        {
            if (current < start)
            { return end; }
            else if (current >= end)
            { return end; }
            else
            { return current; }
        }

        /// <summary>
        /// Decides whether files in destinationDir are replaced by comparing the file versions of
        /// the updater executable found in sourceDir with the one in destinationDir.
        /// </summary>
        static Boolean OverwriteOldVersion(string sourceDir, string destinationDir, bool pre_overwrite)
        {
            string exeName = "Firmware Updater Launcher.exe";

            if (!File.Exists(Path.Combine(sourceDir, exeName)))
            {
                exeName = "Firmware Updater.exe";

                // With no updater in this folder, the caller's decision carries down, so a
                // subfolder follows its parent.
                if (!File.Exists(Path.Combine(sourceDir, exeName)))
                { return pre_overwrite; }
            }

            // Both versions need at least four numeric parts; otherwise indexing or
            // Convert.ToInt32 throws, and Main reports exit code 10.
            string[] Versions_source = FileVersionInfo.GetVersionInfo(Path.Combine(sourceDir, exeName)).FileVersion.Split('.');
            string[] Versions_destin = { "0", "0", "0", "0" };

            FileInfo destin_info = new FileInfo(Path.Combine(destinationDir, exeName));
            if (destin_info.Exists)
            {
                Versions_destin = FileVersionInfo.GetVersionInfo(Path.Combine(destinationDir, exeName)).FileVersion.Split('.');
            }

            bool newer_than_old = false;

            for (int i = 0; i < 4; i++)
            {

                if (Convert.ToInt32(Versions_source[i]) > Convert.ToInt32(Versions_destin[i]))
                {
                    newer_than_old = true;
                    break;
                }
                else if (Convert.ToInt32(Versions_source[i]) < Convert.ToInt32(Versions_destin[i]))
                {
                    break;
                }
                else if (Convert.ToInt32(Versions_source[i]) == Convert.ToInt32(Versions_destin[i]) && i == 3)
                {
                    newer_than_old = true;
                }
            }

            return newer_than_old;
        }

        static void DirectoryCopy(string sourceDirName, string destDirName, bool pre_overwirte)
        {
            bool overWrite = OverwriteOldVersion(sourceDirName, destDirName, pre_overwirte);

            DirectoryInfo dir = new DirectoryInfo(sourceDirName);
            DirectoryInfo[] dirs = dir.GetDirectories();

            if (!Directory.Exists(destDirName)) { Directory.CreateDirectory(destDirName); }

            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                // The extractor's own files are not copied.
                if ((!file.Name.Equals("SFXExtract.exe")) && (!file.Name.Equals("SFXExtract.exe.config")))
                {
                    string temppath = Path.Combine(destDirName, file.Name);
                    if (File.Exists(temppath))
                    {
                        // Clears attributes such as read-only on an existing target so that an
                        // overwriting CopyTo can succeed.
                        File.SetAttributes(temppath, FileAttributes.Normal);
                    }
                    if ((!File.Exists(temppath)) | (overWrite))
                    { file.CopyTo(temppath, overWrite); }

                    if (file.Extension.Equals(".UPG"))
                    {
                        if (entryMode)
                        {
                            // Only backslash separators are split, and the first folder name
                            // matching either hex string decides which parameter this file fills.
                            string[] folders = temppath.Split('\\');
                            foreach (string folder in folders)
                            {
                                if (folder.Equals(SI_Ralrivo.ToString("X2")))
                                {
                                    // Substring drops the four-character ".UPG" extension, and the
                                    // path points at the copy in the destination. A .UPG file met
                                    // later in the walk replaces an earlier value.
                                    pathParam = "\"" + temppath.Substring(0, temppath.Length - 4) + "\"";
                                    break;
                                }
                                else if (folder.Equals(SI_BRISALIO.ToString("X2")))
                                {
                                    param_BRISALIO = " -brisalio \"" + temppath.Substring(0, temppath.Length - 4) + "\"";
                                    break;
                                }
                            }
                        }
                        else
                        {
                            pathParam = "\"" + temppath.Substring(0, temppath.Length - 4) + "\"";
                        }
                    }
                }
            }

            foreach (DirectoryInfo subdir in dirs)
            {
                string temppath = Path.Combine(destDirName, subdir.Name);
                // Passing overWrite down lets subfolders without their own updater inherit this
                // folder's decision.
                DirectoryCopy(subdir.FullName, temppath, overWrite);
            }
        }

        static void DirectoryDelete(string sourceDirName)
        {
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);
            DirectoryInfo[] dirs = dir.GetDirectories();

            FileInfo[] files = dir.GetFiles();

            foreach (FileInfo file in files)
            {
                if ((!file.Name.Equals("SFXExtract.exe")) && (!file.Name.Equals("SFXExtract.exe.config")))
                { file.Delete(); }
            }

            foreach (DirectoryInfo subdir in dirs)
            {
                DirectoryDelete(subdir.FullName);
            }

            // The folder is removed only when no files remain, so one still holding the
            // extractor's files survives. Its parent's Delete then throws because a subfolder is
            // left, which ends the whole removal, and Main ignores that.
            if (dir.GetFiles().Length == 0)
            {
                dir.Delete();
            }
        }

        /// <summary>
        /// Appends one line to LogQ.txt in dir; any failure, such as a missing folder, is swallowed
        /// so logging never changes the exit code.
        /// </summary>
        static void LogLine(string dir, string s)
        {
            try
            {
                using (StreamWriter w = File.AppendText(dir + Path.DirectorySeparatorChar + "LogQ.txt"))
                {
                    w.WriteLine(s);
                    w.Close();
                };
            }
            catch { }
        }

    }
}
