using System;
using System.Security.Principal;
using System.Windows.Forms;

namespace Firmware_Updater
{
    /// <summary>
    /// Options: -n Model -p "package path without .UPG" -r admin|invoker [-q|-s|-u] [-e N] [-l]
    /// [-f "log dir"] [-c N] [-brisalio "path"]. The exit code is the one the form sets.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                int number;
                switch (args[i])
                {
                    case "-p":
                        FirmWareUpdateForm.pathParam = value;
                        i++;
                        break;
                    case "-s":
                        FirmWareUpdateForm.mode = Modes.Silent;
                        break;
                    case "-q":
                        FirmWareUpdateForm.mode = Modes.TotalSilent;
                        break;
                    case "-u":
                        FirmWareUpdateForm.mode = Modes.UPDATE;
                        break;
                    case "-l":
                        FirmWareUpdateForm.logDetail = true;
                        break;
                    case "-e":
                        if (int.TryParse(value, out number))
                            FirmWareUpdateForm.force_error_code = number;
                        i++;
                        break;
                    case "-c":
                        if (int.TryParse(value, out number))
                            FirmWareUpdateForm.count = number;
                        i++;
                        break;
                    case "-f":
                        Logger.Folder = value;
                        i++;
                        break;
                    case "-n":
                    case "-r":
                    case "-brisalio":
                        i++;
                        break;
                }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FormMain());
            return Environment.ExitCode;
        }

        public static bool IsRunAsAdmin()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
