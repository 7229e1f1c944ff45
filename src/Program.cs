/*
 * Sets up process-wide state and then runs the wizard. It reads the product name and version from
 * assembly metadata. It builds the Engine path fields under the user's documents folder and the
 * common application data folder, and creates those folders. It then reads the -configure switch
 * and runs WizardForm on this STA thread. If any folder cannot be created, Main returns before the
 * wizard opens and before anything is logged here.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Reflection;
using System.IO;

namespace Alvotra.FirmwareManager
{
    public static class Program
    {
        public static OsVersion Os;
        public static string ProductName;
        public static Version Version;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // ProductName must be set first, because every path below uses it as the folder name.
            Program.ProductName = Attribute.GetCustomAttributes(Assembly.GetExecutingAssembly(), typeof(AssemblyProductAttribute)).Cast<AssemblyProductAttribute>().FirstOrDefault().Product ?? "The application";
            Program.Version = Assembly.GetEntryAssembly().GetName().Version;

            Engine.UpdateShown = false;
            // detect application path
            Engine.StartupPath = Application.StartupPath;
            // LogPath and LicensePath resolve to the same folder, and so do FirmwarePath and
            // CfgPath.
            Engine.LogPath = Path.Combine(Environment
                                 .GetFolderPath(Environment.SpecialFolder.Personal), ProductName);
            Engine.FirmwarePath = Path.Combine(Environment
                                 .GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ProductName);
            Engine.LicensePath = Path.Combine(Environment
                                 .GetFolderPath(Environment.SpecialFolder.Personal), ProductName);
            Engine.CfgPath = Path.Combine(Environment
                                 .GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ProductName);
            Engine.ResourcesPath = Application.StartupPath;
            Engine.ReportFailureUrl = Alvotra.FirmwareManager.Properties.Settings.Default.reportFailureUrl;


            if (!Utils.CreateDirectory(Engine.LogPath)) return;
            if (!Utils.CreateDirectory(Engine.FirmwarePath)) return;
            if (!Utils.CreateDirectory(Engine.LicensePath)) return;
            if (!Utils.CreateDirectory(Engine.CfgPath)) return;

            // Arguments other than -configure are ignored, and repeating it has no further effect.
            foreach (var arg in args)
            {
                if (arg == "-configure")
                {
                    Engine.configure = true;
                }
               
            }

            Os = new OsVersion();

            Logger.InfoFormat(77744, "{0}, ver. {1} is starting", ProductName, Program.Version.ToString());
            Logger.InfoFormat(77745, "OS version: {0}.{1}", Os.MajorVersion, Os.MinorVersion);

            try
            {
                Application.EnableVisualStyles();
                // This must run before any window is created, so it comes before the WizardForm is
                // constructed.
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new WizardForm());

            }
            catch (Exception ex)
            {
                // An exception that escapes the message loop is logged rather than rethrown, and
                // the finally block still logs the exit.
                Logger.Error(77746, ex);
            }
            finally
            {
                Logger.InfoFormat(77747, "{0} has exited", ProductName);
            }

        }
    }
}
