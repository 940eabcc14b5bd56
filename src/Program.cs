/*
 * Entry point of the launcher. It reads the options, sets up TLS, the service address, the data
 * folder and the log in that order, and then either runs one console mode or opens the window.
 * Console modes print their result and return an exit code; the window path instead starts a
 * downloaded launcher installer once the form has closed. Every mode builds its own GameInstaller,
 * and Check and Update describe the game through the same Model and ViewBuilder that the window
 * uses.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace CalteTo
{
    static class Program
    {
        /// <summary>
        /// Null unless --as-version was given; Main sets it before anything reads LauncherVersion.
        /// </summary>
        static string asVersion;

        /// <summary>The assembly's three-part version, or --as-version when given.</summary>
        public static string LauncherVersion
        {
            get { return asVersion ?? Assembly.GetExecutingAssembly().GetName().Version.ToString(3); }
        }

        /// <summary>
        /// A processId of -1 asks for the console of the parent process; the returned bool is
        /// ignored.
        /// </summary>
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
        internal static int Main(string[] args)
        {
            Options options = Options.Parse(args);
            // Set this first, so every later use of LauncherVersion sees the override.
            asVersion = options.AsVersion;
            // TLS is set up before any step that could reach the network.
            Net.InitTls();
            // An unacceptable --service address stops the run before the data folder or the log is
            // touched.
            if (options.Service != null && !Net.UseLocalService(options.Service))
            {
                ConsoleReady();
                Console.WriteLine("REFUSED: --service must be a plain http:// address on this machine (127.0.0.1 or localhost).");
                return 2;
            }
            // --data takes precedence; the default root may be null, and that case is refused just
            // below.
            string root = options.Data ?? Paths.DefaultRoot();
            if (root == null)
            {
                ConsoleReady();
                Console.WriteLine("REFUSED: there is no folder for the launcher's data; name one with --data.");
                return 2;
            }
            Paths paths = new Paths(root);
            // The log opens before any mode is chosen, so the self-test, the console modes and the
            // window can all write to it.
            Log.Init(paths.LogFile);
            // The self-test returns before ConsoleReady is called here.
            if (options.SelfTest) return SelfTest.Run(options);
            // When several mode flags are given, only the first in this order runs: Cleanup,
            // Check, Update, SelfUpdateTest, Screenshot.
            if (options.Cleanup || options.Check || options.Update || options.SelfUpdateTest || options.Screenshot != null)
            {
                ConsoleReady();
                if (options.Cleanup) return Cleanup(paths);
                if (options.Check) return Check(options, paths);
                if (options.Update) return Update(options, paths);
                if (options.SelfUpdateTest) return SelfUpdateTest(options, paths);
                // Only --screenshot is left when this line is reached.
                return Screenshot(options, paths);
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MainForm form = new MainForm(options, paths);
            Application.Run(form);
            // Application.Run returns only after the window closes, so any installer the form
            // chose is started after the window is gone.
            if (form.UpdateInstaller != null)
            {
                // A failure to start the installer is only logged, and Main still returns 0.
                try { SelfUpdate.StartInstaller(form.UpdateInstaller, form.UpdateVersion, paths); }
                catch (Exception e) { Log.Write("The launcher installer could not be started: " + e.Message); }
            }
            return 0;
        }

        // ---- the command-line modes: 0 done, 1 failed, 2 bad or refused arguments

        static int Cleanup(Paths paths)
        {
            // A false result means the folder was refused and nothing was removed; that case
            // returns 1, not 2.
            if (!GameInstaller.Cleanup(paths.Root))
            {
                Console.WriteLine("REFUSED: " + paths.Root + " is not a folder the launcher may clean up; nothing was removed.");
                return 1;
            }
            Console.WriteLine("Removed the launcher's own files from " + paths.Root + ".");
            return 0;
        }

        /// <summary>Asks for the newest build as the window does; null (and a line saying so) when the service cannot be reached.</summary>
        static LatestInfo FetchLatest(GameInstaller installer)
        {
            try { return installer.FetchLatest(); }
            catch (Exception e)
            {
                Console.WriteLine("Can't reach " + Net.ServiceBase + ": " + e.Message);
                return null;
            }
        }

        /// <summary>The window's model for the installed game, the stored sign-in and the newest build.</summary>
        static Model ModelFor(GameInstaller installer, Paths paths, LatestInfo latest)
        {
            AccountInfo account = AccountStore.Load(paths.AccountFile);
            return new Model { Installed = installer.InstalledVersion(), Latest = latest, StatusKnown = true,
                               SignedIn = account != null, AccountName = account != null ? account.Name : null };
        }

        static int Check(Options options, Paths paths)
        {
            GameInstaller installer = new GameInstaller(paths, options.Source);
            LatestInfo latest = FetchLatest(installer);
            // FetchLatest has already printed the reason.
            if (latest == null) return 1;
            Model model = ModelFor(installer, paths, latest);
            // A failed estimate is reported but is not fatal, and model.Patch keeps its default.
            try { model.Patch = installer.EstimatePatch(latest); }
            catch (Exception e) { Console.WriteLine("The size of the update is not known: " + e.Message); }
            // The printed lines show the headline, subtitle and button that the window would show
            // for the same model.
            ViewState view = ViewBuilder.Build(model, LauncherVersion);
            Console.WriteLine("installed: " + (model.Installed ?? "nothing"));
            Console.WriteLine("offered  : " + latest.File + " (" + Fmt.Bytes(latest.Bytes) + ")");
            Console.WriteLine("window   : " + view.Headline + " - " + view.Sub);
            Console.WriteLine("button   : " + view.ButtonText + (view.ButtonTag != null ? " (" + view.ButtonTag + ")" : ""));
            return 0;
        }

        static int Update(Options options, Paths paths)
        {
            GameInstaller installer = new GameInstaller(paths, options.Source);
            // Any interrupted swap is recovered before the installed version is read, so the
            // decision below sees a consistent install.
            installer.RecoverInterruptedSwap();
            LatestInfo latest = FetchLatest(installer);
            if (latest == null) return 1;
            // Only SignIn and Play end the run here; every other action falls through to the
            // install.
            switch (ViewBuilder.Decide(ModelFor(installer, paths, latest)))
            {
                case MainAction.SignIn:
                    Console.WriteLine("REFUSED: nobody is signed in. Sign in in the launcher's window first.");
                    return 1;
                case MainAction.Play:
                    Console.WriteLine("Build " + Fmt.GameStamp(latest.File) + " is installed and up to date.");
                    return 0;
            }
            Console.WriteLine("Installing " + latest.File);
            // Holds the last printed progress line; it starts as null, so the first report is
            // always printed.
            string shown = null;
            try
            {
                installer.Install(latest, p =>
                {
                    // One line a phase and a tenth of the way, not one a report.
                    int tenth = p.Total > 0 ? (int)(p.Done * 10 / p.Total) : 0;
                    // With Done 37 and Total 100, tenth is 3 and the line is the phase name plus "
                    // 30%"; further reports up to 39 repeat that line and are skipped. With Total
                    // 0 only the phase name is printed, once for each phase.
                    string line = p.Phase + (p.Total > 0 ? " " + (tenth * 10) + "%" : "");
                    if (line != shown) Console.WriteLine("  " + (shown = line));
                }, CancellationToken.None);
            }
            catch (InstallException e)
            {
                Console.WriteLine("FAILED: " + e.Message);
                return 1;
            }
            Console.WriteLine("Build " + Fmt.GameStamp(installer.InstalledVersion()) + " is installed.");
            return 0;
        }

        static int SelfUpdateTest(Options options, Paths paths)
        {
            LatestInfo latest = FetchLatest(new GameInstaller(paths, options.Source));
            if (latest == null) return 1;
            // When no newer launcher is offered, the mode counts as failed and returns 1.
            if (!SelfUpdate.Wanted(latest, LauncherVersion, paths))
            {
                Console.WriteLine("No newer launcher than " + LauncherVersion + " is offered.");
                return 1;
            }
            Console.WriteLine("Launcher " + latest.LauncherVersion + " is offered (this is " + LauncherVersion + ").");
            string msi;
            // The installer is really downloaded, but it is never run in this mode.
            try { msi = SelfUpdate.Download(latest, paths, CancellationToken.None); }
            catch (Exception e)
            {
                Console.WriteLine("REFUSED: " + e.Message);
                return 1;
            }
            Console.WriteLine("Downloaded " + msi + " (" + latest.InstallerBytes + " bytes, SHA-256 " + latest.InstallerSha256 + ").");
            // Prints the command the window path would run after closing, without running it.
            Console.WriteLine("After the window closes this would run: cmd.exe " + SelfUpdate.InstallerCommand(msi, paths));
            return 0;
        }

        static int Screenshot(Options options, Paths paths)
        {
            // Unknown state names are refused with exit code 2, and the valid names are listed.
            if (Array.IndexOf(MainForm.States, options.State) < 0)
            {
                Console.WriteLine("Unknown --state " + options.State + ". The states are: " + string.Join(", ", MainForm.States));
                return 2;
            }
            using (MainForm form = new MainForm(options, paths))
            using (Bitmap bmp = new Bitmap(form.ClientSize.Width, form.ClientSize.Height))
            {
                // Reading Handle forces the handle to be created, so the form's controls exist
                // before they are changed and drawn.
                IntPtr handle = form.Handle;    // created, never shown
                form.ShowState(options.State);
                // Hover is applied after the state, so it acts on the controls of that state.
                form.Hover(options.Hover);
                form.DrawToBitmap(bmp, new Rectangle(Point.Empty, form.ClientSize));
                bmp.Save(options.Screenshot, ImageFormat.Png);
                Console.WriteLine("Wrote " + options.Screenshot + " (" + bmp.Width + "x" + bmp.Height + ", state " + options.State + ").");
            }
            return 0;
        }
    }
}
