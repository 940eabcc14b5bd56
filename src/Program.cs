using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CalteTo
{
    static class Program
    {
        static string asVersion;

        /// <summary>The assembly's three-part version, or --as-version when given.</summary>
        public static string LauncherVersion
        {
            get { return asVersion ?? Assembly.GetExecutingAssembly().GetName().Version.ToString(3); }
        }

        [DllImport("kernel32.dll")]
        static extern bool AttachConsole(int processId);

        /// <summary>Lets this windowed program print to the console that started it.</summary>
        public static void ConsoleReady()
        {
            // Where the call does not exist (not Windows) the output already reaches the console.
            try { AttachConsole(-1); }
            catch (Exception) { }
        }

        [STAThread]
        static int Main(string[] args)
        {
            Options options = Options.Parse(args);
            asVersion = options.AsVersion;
            Net.InitTls();
            if (options.Service != null && !Net.UseLocalService(options.Service))
            {
                ConsoleReady();
                Console.WriteLine("REFUSED: --service must be a plain http:// address on this machine (127.0.0.1 or localhost).");
                return 2;
            }
            string root = options.Data ?? Paths.DefaultRoot();
            if (root == null)
            {
                ConsoleReady();
                Console.WriteLine("REFUSED: there is no folder for the launcher's data; name one with --data.");
                return 2;
            }
            Paths paths = new Paths(root);
            Log.Init(paths.LogFile);
            if (options.SelfTest) return SelfTest.Run(options);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MainForm form = new MainForm(options, paths);
            Application.Run(form);
            if (form.UpdateInstaller != null)
            {
                try { SelfUpdate.StartInstaller(form.UpdateInstaller, form.UpdateVersion, paths); }
                catch (Exception e) { Log.Write("The launcher installer could not be started: " + e.Message); }
            }
            return 0;
        }
    }
}
