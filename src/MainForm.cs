/*
 * Runs the launcher window. A Model holds all state. ViewBuilder turns it into a ViewState on
 * every paint, hit test and key, and LauncherView draws that state and maps mouse points to area
 * ids. Every slow step (service checks, install, repair, sign-in requests, waiting on the game)
 * runs on its own background thread through Background, and the result is posted back with
 * BeginInvoke, so Model only changes on the UI thread. After each change, Changed syncs the one
 * real TextBox with the sign-in view and repaints. A click counts only when press and release land
 * on the same area. Questions park their yes action in dialogYes until Answer runs.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace CalteTo
{
    /// <summary>
    /// The launcher window. It keeps the Model, lets ViewBuilder decide what it says and LauncherView paint
    /// it, and runs every slow step (the service, the installer) off the UI thread, applying the results
    /// back on it.
    /// </summary>
    sealed class MainForm : Form
    {
        /// <summary>
        /// How long StartAccountCheck lets AccountClient.Me wait for the service, in milliseconds.
        /// </summary>
        const int AccountCheckTimeoutMs = 5000;

        readonly Paths paths;
        readonly GameInstaller installer;
        readonly Model model = new Model();
        readonly LauncherView view;
        /// <summary>
        /// The only real control; everything else on the window is painted.
        /// </summary>
        readonly TextBox field;
        /// <summary>
        /// Whether the field was shown after the last Changed. It is used to give focus only on
        /// entering sign-in, and to decide who gets Space and typed characters.
        /// </summary>
        bool fieldShown;
        /// <summary>
        /// Cancellation for the running install or repair; null when none runs. The cancel link and
        /// closing the window cancel it.
        /// </summary>
        CancellationTokenSource work;
        /// <summary>
        /// What a yes answer to the open question runs; cleared by every answer.
        /// </summary>
        Action dialogYes;
        /// <summary>
        /// The address is kept across steps for Verify and to refill the box on Back or an expired
        /// code. The signup token from a reply that needs a username is passed to Signup.
        /// </summary>
        string email, signup;
        /// <summary>
        /// Set once the splash failed, so PLAY starts the game directly for the rest of this
        /// window's life.
        /// </summary>
        bool skipSplash;

        /// <summary>A newer launcher's installer, downloaded and checked; Program starts it once the window has closed.</summary>
        public string UpdateInstaller, UpdateVersion;

        /// <summary>
        /// TestNoLaunch makes Play stop before starting any process. TestPlayStarts counts the Play
        /// calls that got past the sign-in check.
        /// </summary>
        public bool TestNoLaunch;
        public int TestPlayStarts;

        public MainForm(Options options, Paths paths)
        {
            this.paths = paths;
            installer = new GameInstaller(paths, options.Source);
            float dpi;
            // The screen's DPI, where 96 means 100 percent.
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) dpi = g.DpiX;
            view = new LauncherView(dpi / 96f * options.Scale);

            Text = "GalvoRa";
            // All scaling comes from view.Scale. WinForms autoscaling would scale the field a
            // second time.
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Palette.Ink;
            DoubleBuffered = true;
            ClientSize = new Size((int)Math.Round(LauncherView.DesignWidth * view.Scale), (int)Math.Round(LauncherView.DesignHeight * view.Scale));

            field = new TextBox();
            field.BorderStyle = BorderStyle.None;
            field.BackColor = Palette.Cream;
            field.ForeColor = Palette.Ink;
            // The field's font is sized in pixels by the same scale as the painted text.
            field.Font = new Font("Segoe UI", 17f * view.Scale, FontStyle.Regular, GraphicsUnit.Pixel);
            RectangleF fr = LauncherView.FieldFrame;
            // Ceiling for the left edge and Floor for the width keep the box inside the frame's
            // 12-unit margins. At scale 1.25 this gives left 765 and width 395.
            field.Left = (int)Math.Ceiling((fr.Left + 12) * view.Scale);
            field.Width = (int)Math.Floor((fr.Width - 24) * view.Scale);
            // Centred on the frame's middle at 354 units; at scale 1 a 30-pixel-high box gets top
            // 339.
            field.Top = (int)Math.Round((fr.Top + fr.Height / 2) * view.Scale - field.Height / 2f);
            field.TextChanged += FieldChanged;
            Controls.Add(field);

            // An update that a crash interrupted is put back before the installed version is read.
            installer.RecoverInterruptedSwap();
            // Checking stays true until SetLatest, so the first view says the newest build is
            // being looked up.
            model.Checking = true;
            model.Installed = installer.InstalledVersion();
            // The first sign-in state comes from the local file alone; StartAccountCheck asks the
            // service later.
            AccountInfo account = AccountStore.Load(paths.AccountFile);
            model.SignedIn = account != null;
            model.AccountName = account != null ? account.Name : null;
            // Runs before the window shows, so the field is already visible or hidden on first
            // paint.
            Changed();
        }

        ViewState View()
        {
            return ViewBuilder.Build(model, Program.LauncherVersion);
        }

        void Changed()
        {
            // Whether the box shows follows the built view, not a separate flag.
            bool show = View().SignIn;
            // Focus moves only on the change into sign-in, so later repaints do not take focus
            // back.
            if (show && !fieldShown) ActiveControl = field;
            fieldShown = show;
            field.Visible = show;
            // The box is locked while a sign-in call is in flight; OnKeyPress checks the same
            // lock.
            field.ReadOnly = model.SignIn.Busy;
            Invalidate();
        }

        /// <summary>Runs job on a worker thread, then done on the UI thread with the job's exception, or null.</summary>
        void Background(Action job, Action<Exception> done)
        {
            // One new thread per job. IsBackground lets the process end without waiting for it.
            Thread t = new Thread(() =>
            {
                Exception error = null;
                try { job(); }
                catch (Exception e) { error = e; }
                // done is always posted, error or not. Callers' closures read variables that job
                // assigned, and these are set before the post.
                Post(() => done(error));
            });
            t.IsBackground = true;
            t.Start();
        }

        void Post(Action a)
        {
            // A window that has closed meanwhile takes no more results.
            try { BeginInvoke(a); }
            catch (InvalidOperationException) { }
        }

        void Note(string headline, string text, bool isError)
        {
            model.NoteHeadline = headline;
            model.NoteText = text;
            model.NoteIsError = isError;
        }

        // ---------------------------------------------------------------- start checks

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Checks start after the window is shown, so there is a handle for their results to be
            // posted to.
            StartChecks();
        }

        /// <summary>What the shown window asks the service: the newest build, the server status, the news and the stored sign-in.</summary>
        void StartChecks()
        {
            // The four requests run side by side, and their results are applied in whatever order
            // they arrive.
            StartLatestCheck();
            ServerStatus status = null;
            Background(() => status = Net.ParseStatus(Net.GetString(Net.ServiceBase + "/api/status", 65536, 10000, true)), error =>
            {
                // StatusKnown is set even on failure, with a null status, so the view stops
                // waiting for it.
                model.StatusKnown = true;
                model.Status = status;
                Changed();
            });
            NewsInfo news = null;
            Background(() => news = Net.FetchNews(Net.ServiceBase + "/news.txt", true), error =>
            {
                // On any failure the built-in news stays.
                if (news != null) { model.News = news; Changed(); }
            });
            StartAccountCheck();
        }

        void StartLatestCheck()
        {
            model.Checking = true;
            // Clears any earlier note so it does not stay on screen over the new check.
            model.NoteHeadline = null;
            Changed();
            LatestInfo latest = null;
            Background(() => latest = installer.FetchLatest(), error =>
            {
                // On failure latest stays null, and SetLatest(null) records that no newest build
                // is known.
                if (error != null) Log.Write("Could not ask for the newest build: " + error.Message);
                SetLatest(latest);
            });
        }

        void SetLatest(LatestInfo latest)
        {
            model.Checking = false;
            model.Latest = latest;
            // An estimate belongs to one LatestInfo, so it is dropped whenever Latest is replaced.
            model.Patch = null;
            Changed();
            if (latest == null) return;
            if (installer.CanPatch(latest))
            {
                PatchEstimate estimate = null;
                Background(() => estimate = installer.EstimatePatch(latest), error =>
                {
                    if (error != null) Log.Write("Could not work out the size of the update: " + error.Message);
                    // The reference check drops an estimate that finishes after another SetLatest
                    // has replaced model.Latest, for example after RETRY.
                    if (model.Latest == latest) { model.Patch = estimate; Changed(); }
                });
            }
            if (SelfUpdate.Wanted(latest, Program.LauncherVersion, paths))
            {
                string msi = null;
                // The launcher download cannot be cancelled. Its result goes into the public
                // fields that Program reads after the window closes.
                Background(() => msi = SelfUpdate.Download(latest, paths, CancellationToken.None), error =>
                {
                    // On failure UpdateInstaller stays null, so nothing is installed on close.
                    if (error != null) { Log.Write("The launcher update could not be downloaded: " + error.Message); return; }
                    UpdateInstaller = msi;
                    UpdateVersion = latest.LauncherVersion;
                    Log.Write("Launcher " + latest.LauncherVersion + " was downloaded; it installs when this window closes.");
                });
            }
        }

        void StartAccountCheck()
        {
            // The stored sign-in is re-read from disk. With nothing stored there is nothing to
            // check and no busy state is set.
            AccountInfo a = AccountStore.Load(paths.AccountFile);
            if (a == null) return;
            model.AccountChecking = true;
            Changed();
            SignInReply reply = null;
            Background(() => reply = AccountClient.Me(a, AccountCheckTimeoutMs), error =>
            {
                model.AccountChecking = false;
                if (error != null)
                {
                    // No answer, or not the service's JSON: the stored sign-in is kept.
                    Log.Write("The stored sign-in could not be checked (" + error.GetType().Name + "); keeping it.");
                }
                else if (reply.SignedOut)
                {
                    // The file is removed before the model is reset, so a restart also starts
                    // signed out.
                    AccountStore.Delete(paths.AccountFile);
                    Log.Write("The service has ended the stored sign-in.");
                    SignedOut("You were signed out. Sign in again to play.");
                }
                else if (reply.Ok && reply.Name != null && reply.Name != a.Name)
                {
                    // A new name from the service replaces the stored one. If saving fails, the
                    // new name still shows for this session.
                    a.Name = reply.Name;
                    model.AccountName = a.Name;
                    try { AccountStore.Save(paths.AccountFile, a); }
                    catch (Exception e) { Log.Write("The new name could not be stored (" + e.GetType().Name + ")."); }
                }
                Changed();
            });
        }

        // ---------------------------------------------------------------- input

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Hover is recomputed from a freshly built view on each move; a repaint is requested
            // only when the id changes.
            string id = view.HitTest(View(), e.Location);
            Cursor = id != null ? Cursors.Hand : Cursors.Default;
            if (id != model.HoverId) { model.HoverId = id; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            model.HoverId = null;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            // A press that misses every area stores null, so no click can follow.
            model.PressedId = view.HitTest(View(), e.Location);
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            string pressed = model.PressedId;
            // PressedId is cleared on every release, whatever the button.
            model.PressedId = null;
            Invalidate();
            // The action fires only when the left button is released over the same area it went
            // down on; dragging off cancels the click.
            if (e.Button == MouseButtons.Left && pressed != null && pressed == view.HitTest(View(), e.Location)) Activate(pressed);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // ProcessCmdKey sees keys before the TextBox does, so Return submits even while
            // typing.
            return HandleKey(keyData) || base.ProcessCmdKey(ref msg, keyData);
        }

        bool HandleKey(Keys key)
        {
            // Escape answers an open question with no.
            if (key == Keys.Escape && model.Dialog != null) { Answer(false); return true; }
            // Space belongs to the text box while it is shown.
            if (key == Keys.Return || (key == Keys.Space && !fieldShown)) { PressMain(); return true; }
            return false;
        }

        /// <summary>Characters sent to the window itself go into the text box.</summary>
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            // Only characters sent to the window itself arrive here, when the box lacks focus. A
            // locked or hidden box takes none.
            if (e.Handled || !fieldShown || field.ReadOnly) return;
            // Backspace removes the last character and other printable characters are appended.
            // Any other control character is left unhandled.
            if (e.KeyChar == '\b') { if (field.Text.Length > 0) field.Text = field.Text.Substring(0, field.Text.Length - 1); }
            else if (!char.IsControl(e.KeyChar)) field.Text += e.KeyChar;
            else return;
            field.SelectionStart = field.Text.Length;
            e.Handled = true;
        }

        void FieldChanged(object sender, EventArgs e)
        {
            // Only the code step filters input; an address or username is left as typed.
            if (model.SignIn.Step != SignInStep.Code) return;
            // The code step keeps only digits, at most 6, so a pasted "731 946" becomes the code.
            var digits = new System.Text.StringBuilder();
            foreach (char c in field.Text)
                if (c >= '0' && c <= '9' && digits.Length < 6) digits.Append(c);
            // Setting Text raises TextChanged again. That second pass finds the digits equal to
            // the text and stops, so "731 946" settles as "731946".
            if (digits.ToString() != field.Text)
            {
                field.Text = digits.ToString();
                field.SelectionStart = field.Text.Length;
            }
        }

        void Activate(string id)
        {
            switch (id)
            {
                case "main": PressMain(); break;
                // Cancel does nothing when the work has already finished and work is null.
                case "cancel": if (work != null) work.Cancel(); break;
                case "repair": AskRepair(); break;
                case "signout": AskSignOut(); break;
                case "resend": Resend(); break;
                case "back": Back(); break;
                case "dlg-yes": Answer(true); break;
                case "dlg-no": Answer(false); break;
            }
        }

        void PressMain()
        {
            // Guards the keyboard path as well as clicks: nothing happens under an open question
            // or with the button off.
            if (model.Dialog != null || !View().ButtonEnabled) return;
            switch (ViewBuilder.Decide(model))
            {
                case MainAction.SignIn: SubmitSignIn(); break;
                case MainAction.Install:
                case MainAction.Update: StartInstall(); break;
                case MainAction.Play: Play(); break;
                case MainAction.Retry: StartLatestCheck(); break;
            }
        }

        void Ask(string title, string message, string yes, Action onYes)
        {
            // A new question replaces any open one and its action. The no button always reads
            // CANCEL.
            model.Dialog = new DialogView { Title = title, Message = message, YesText = yes, NoText = "CANCEL" };
            dialogYes = onYes;
            Changed();
        }

        void Answer(bool yes)
        {
            // The action is taken and cleared before it runs, so an action that opens a new
            // question is not wiped by this answer.
            Action onYes = dialogYes;
            model.Dialog = null;
            dialogYes = null;
            Changed();
            if (yes && onYes != null) onYes();
        }

        // ---------------------------------------------------------------- install, repair, play

        Action<ProgressInfo> ProgressSink()
        {
            // Reports come from the worker thread and are posted. A report that arrives after the
            // job ended is dropped because Working is false by then.
            return p => Post(() => { if (model.Working) { model.Progress = p; Changed(); } });
        }

        void StartWork(Action<CancellationToken> job, Action done)
        {
            CancellationTokenSource cts = new CancellationTokenSource();
            // A new source for each job; the one stored in work is the one the cancel link
            // reaches.
            work = cts;
            model.NoteHeadline = null;
            model.Working = true;
            // A fresh ProgressInfo so the bar starts from its default state.
            model.Progress = new ProgressInfo();
            Changed();
            Background(() => job(cts.Token), error =>
            {
                // The model is reset before the outcome is judged. Installed is re-read from disk
                // because a failed or cancelled job may still have changed the files.
                work = null;
                model.Working = false;
                model.Progress = null;
                model.Patch = null;
                model.Installed = installer.InstalledVersion();
                // A cancel is only logged. A running game gets its own note. Other errors are
                // logged and shown. done runs only on success.
                if (error is OperationCanceledException) Log.Write("Cancelled.");
                else if (error is InstallException && ((InstallException)error).Kind == InstallError.GameRunning)
                    Note("CLOSE THE GAME FIRST", error.Message, true);
                else if (error != null)
                {
                    Log.Write("Failed: " + error.Message);
                    Note("SOMETHING WENT WRONG", error.Message, true);
                }
                else done();
                Changed();
            });
        }

        void StartInstall()
        {
            // The build is captured at the start, so a later SetLatest does not change what this
            // job installs.
            LatestInfo latest = model.Latest;
            Action<ProgressInfo> progress = ProgressSink();
            StartWork(ct => installer.Install(latest, progress, ct), () =>
                Note("READY TO PLAY", "Build " + Fmt.GameStamp(model.Installed) + " is installed.", false));
        }

        void AskRepair()
        {
            if (model.Dialog != null || !View().LinksEnabled) return;
            LatestInfo latest = model.Latest;
            // With a manifest, REPAIR checks files one by one; without one it removes the game.
            // The question's text follows the same test.
            bool byFiles = latest != null && latest.ManifestUrl != null;
            Ask("REPAIR THE GAME?",
                byFiles ? "REPAIR checks every game file against the build and downloads only what is missing or damaged."
                        : "REPAIR removes the installed game files. Press INSTALL afterwards to download the game again.",
                "REPAIR", () => Repair(latest));
        }

        void Repair(LatestInfo latest)
        {
            Action<ProgressInfo> progress = ProgressSink();
            bool checkedFiles = false;
            // Repair reports whether files were checked, which picks the closing text.
            StartWork(ct => checkedFiles = installer.Repair(latest, progress, ct), () =>
            {
                DownloadStats st = installer.LastStats;
                string text;
                if (!checkedFiles) text = "The game files were removed. Press INSTALL to download the game again.";
                else if (!st.UsedPatch) text = "Build " + Fmt.GameStamp(model.Installed) + " is installed.";
                else
                {
                    // Patched and deleted files are counted together; 2 patched and 1 deleted
                    // reads "3 files were put right."
                    int n = st.PatchFiles + st.FilesDeleted;
                    text = "Every game file was checked. " + (n == 0 ? "Nothing was wrong."
                        : n == 1 ? "1 file was put right." : n + " files were put right.");
                }
                Note("REPAIRED", text, false);
            });
        }

        void Play()
        {
            // The stored sign-in is re-read right before launch; if it is missing, the player is
            // sent back to sign in.
            if (AccountStore.Load(paths.AccountFile) == null)
            {
                SignedOut("Your sign-in could not be read. Sign in again to play.");
                Changed();
                return;
            }
            // The splash is used when it exists and has not failed before in this window.
            bool splash = !skipSplash && File.Exists(paths.SplashExe);
            string exe = splash ? paths.SplashExe : paths.GameExe;
            model.NoteHeadline = null;
            // Counted before TestNoLaunch returns, so tests see the attempt without any process
            // starting.
            TestPlayStarts++;
            Changed();
            if (TestNoLaunch) return;
            Process p;
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(exe);
                psi.WorkingDirectory = paths.GameDir;
                // With UseShellExecute off, the exe is started directly, with GameDir as its
                // working directory.
                psi.UseShellExecute = false;
                p = Process.Start(psi);
                Log.Write("Started " + Path.GetFileName(exe) + ".");
            }
            catch (Exception e)
            {
                Log.Write("Could not start " + Path.GetFileName(exe) + ": " + e.Message);
                // A splash that cannot start falls back to skipping it from now on.
                if (splash) AfterSplashFailed();
                else { Note("THE GAME DID NOT START", e.Message, true); Changed(); }
                return;
            }
            // A game started directly is not watched.
            if (!splash) return;
            bool running = true;
            // After the splash exits, the installer is asked whether the game runs. If it does
            // not, the splash is treated as failed.
            Background(() => { p.WaitForExit(); running = installer.IsGameRunning(); }, error =>
            {
                if (!running) AfterSplashFailed();
            });
        }

        void AfterSplashFailed()
        {
            // skipSplash is never reset, so every later PLAY in this window skips the splash.
            skipSplash = true;
            Note("THE GAME DID NOT START", "Press PLAY to start the game without it.", true);
            Changed();
        }

        // ---------------------------------------------------------------- account

        void AskSignOut()
        {
            if (model.Dialog != null || !View().CanSignOut) return;
            Ask("SIGN OUT?", "To play again you sign in with a new code from your e-mail.", "SIGN OUT", () =>
            {
                // The file is deleted before the model is reset, matching the service's sign-out
                // path.
                AccountStore.Delete(paths.AccountFile);
                Log.Write("Signed out.");
                SignedOut(null);
                Changed();
            });
        }

        void SignedOut(string message)
        {
            // Resets the sign-in flow with an optional message shown as an error, and empties the
            // box. Callers run Changed themselves.
            model.SignedIn = false;
            model.AccountName = null;
            model.SignIn = new SignInModel { Message = message, MessageIsError = message != null };
            field.Text = "";
        }

        void SignInMessage(string text, bool isError)
        {
            model.SignIn.Message = text;
            model.SignIn.MessageIsError = isError;
            Changed();
        }

        void SubmitSignIn()
        {
            // Surrounding spaces are ignored at every step.
            string text = field.Text.Trim();
            switch (model.SignIn.Step)
            {
                case SignInStep.Email:
                    if (text.Length == 0) { SignInMessage("Type your email address first.", true); return; }
                    if (!AccountClient.LooksLikeEmail(text)) { SignInMessage("That does not look like an email address.", true); return; }
                    email = text;
                    RequestCode();
                    break;
                case SignInStep.Code:
                    if (!AccountClient.LooksLikeCode(text)) { SignInMessage(ViewBuilder.HintCode, true); return; }
                    // The address and token are copied to locals so the background request uses
                    // the values from submit time.
                    string address = email;
                    Call(() => AccountClient.Verify(address, text), Answered);
                    break;
                default:
                    if (!AccountClient.LooksLikeUsername(text)) { SignInMessage(ViewBuilder.HintUsername, true); return; }
                    string token = signup;
                    Call(() => AccountClient.Signup(token, text), Answered);
                    break;
            }
        }

        void RequestCode()
        {
            string address = email;
            Call(() => AccountClient.Start(address), r =>
            {
                // A refusal keeps the email step. Acceptance moves to the code step with the
                // service's message, and Call's Changed repaints afterwards.
                if (!r.Ok) { Refused(r); return; }
                Log.Write("Sign-in: a code was requested.");
                model.SignIn.Step = SignInStep.Code;
                model.SignIn.Message = r.Message;
                model.SignIn.MessageIsError = false;
                field.Text = "";
            });
        }

        void Resend()
        {
            // Resend works only at the code step and not while a request runs.
            if (model.SignIn.Step == SignInStep.Code && !model.SignIn.Busy) RequestCode();
        }

        void Back()
        {
            // Ignored while a request runs. Otherwise the sign-in state resets and the kept
            // address goes back in the box.
            if (model.SignIn.Busy) return;
            model.SignIn = new SignInModel();
            signup = null;
            field.Text = email ?? "";
            Changed();
        }

        /// <summary>One call to the service with the button off and the box locked; onReply runs on the UI thread.</summary>
        void Call(Func<SignInReply> request, Action<SignInReply> onReply)
        {
            // Busy turns the button off and locks the box until the reply is handled.
            model.SignIn.Busy = true;
            Changed();
            SignInReply reply = null;
            Background(() => reply = request(), error =>
            {
                model.SignIn.Busy = false;
                if (error != null)
                {
                    Log.Write("Sign-in: the service could not be asked (" + error.GetType().Name + ").");
                    // A FormatException's own message is shown; any other error gets the
                    // connection text.
                    SignInMessage(error is FormatException ? error.Message : "Could not reach the service. Check your connection and try again.", true);
                }
                else onReply(reply);
                Changed();
            });
        }

        void Refused(SignInReply r)
        {
            SignInMessage(r.Message ?? "The service did not accept that. Try again.", true);
        }

        void Answered(SignInReply r)
        {
            // Checked in order: a full account is stored, an expired code starts over, a needed
            // username moves on, and anything else is shown as refused.
            if (r.HasAccount)
            {
                // A missing name is stored as an empty string.
                AccountInfo a = new AccountInfo { Id = r.Id, Secret = r.Secret, Name = r.Name ?? "" };
                try { AccountStore.Save(paths.AccountFile, a); }
                catch (Exception e) { SignInMessage("Your sign-in could not be stored: " + e.Message, true); return; }
                Log.Write("Signed in as " + a.Name + ".");
                model.SignedIn = true;
                model.AccountName = a.Name;
                model.SignIn = new SignInModel();
                signup = null;
                field.Text = "";
            }
            else if (r.Expired)
            {
                // An expired code resets the sign-in state with the service's message as an error
                // and puts the address back.
                model.SignIn = new SignInModel { Message = r.Message, MessageIsError = true };
                signup = null;
                field.Text = email ?? "";
            }
            else if (r.Ok && r.NeedsUsername)
            {
                // The signup token is kept for the username step's Signup call.
                signup = r.Signup;
                model.SignIn.Step = SignInStep.Username;
                model.SignIn.Message = r.Message;
                model.SignIn.MessageIsError = false;
                field.Text = "";
            }
            else Refused(r);
        }

        // ---------------------------------------------------------------- painting and closing

        protected override void OnPaint(PaintEventArgs e)
        {
            // Every paint builds a fresh ViewState from the model.
            view.Paint(e.Graphics, View());
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing cancels a running job. Its completion is then dropped by Post once the
            // handle is gone.
            if (work != null) work.Cancel();
            base.OnFormClosing(e);
        }

        // ---------------------------------------------------------------- --screenshot

        /// <summary>The mouse at the middle of the hit area id, moved there as a player would; null when the view has no such area.</summary>
        MouseEventArgs MouseOver(string id)
        {
            foreach (HitArea a in view.Areas(View()))
                if (a.Id == id)
                {
                    // The middle of the area's pixel bounds; a 340x90 area at (600,330) and scale
                    // 1 gives (770,375).
                    var at = new MouseEventArgs(MouseButtons.Left, 1, (int)(a.Bounds.X + a.Bounds.Width / 2), (int)(a.Bounds.Y + a.Bounds.Height / 2), 0);
                    // The move goes through OnMouseMove, so the hover and cursor update as they
                    // would for a real mouse.
                    OnMouseMove(at);
                    return at;
                }
            return null;
        }

        /// <summary>
        /// Leaves the area hovered for a screenshot.
        /// </summary>
        public void Hover(string id) { MouseOver(id); }

        /// <summary>One name for each view ViewBuilder builds, for --screenshot --state.</summary>
        public static readonly string[] States = { "signin-email", "signin-code", "signin-username", "checking", "install", "update",
            "update-patch", "play", "cant-check", "retry", "downloading", "updating", "repairing", "reconnecting", "checking-files",
            "unpacking", "finishing", "ask-repair", "ask-signout" };

        /// <summary>Puts the window into one of the States, signed in as Speedy with a sample build on offer.</summary>
        public void ShowState(string state)
        {
            // Every state starts signed in, with the offered build already installed, so with no
            // change the view offers PLAY.
            LatestInfo latest = new LatestInfo { File = "GalvoRa-win64-20261129-1611.zip", Bytes = 855251498 };
            model.Checking = false;
            model.StatusKnown = true;
            model.Status = new ServerStatus { Online = true, Players = 1234, Matches = 98, Servers = 12 };
            model.SignedIn = true;
            model.AccountName = "Speedy";
            model.Latest = latest;
            model.Installed = latest.File;
            // Preparing marks that no work is shown. Only states that change the phase turn
            // Working on.
            ProgressInfo p = new ProgressInfo { Phase = Phase.Preparing, Done = 436207616, Total = latest.Bytes, BytesPerSecond = 12268339.2 };
            switch (state)
            {
                case "signin-email": model.SignedIn = false; break;
                case "signin-code": model.SignedIn = false; model.SignIn.Step = SignInStep.Code; break;
                case "signin-username": model.SignedIn = false; model.SignIn.Step = SignInStep.Username; break;
                // Checking with no status known, as on the first start.
                case "checking": model.Checking = true; model.StatusKnown = false; break;
                case "install": model.Installed = null; break;
                case "update": model.Installed = "GalvoRa-win64-20261122-0934.zip"; break;
                case "update-patch":
                    model.Installed = "GalvoRa-win64-20261122-0934.zip";
                    latest.Build = "20261129-1611";
                    latest.ManifestUrl = new Uri(Net.ServiceBase + "/download/manifest.json");
                    model.Patch = new PatchEstimate { Files = 3, Bytes = 48234496, Exact = true };
                    break;
                case "cant-check": model.Latest = null; model.Status = null; break;
                case "retry": model.Latest = null; model.Status = null; model.Installed = null; break;
                case "downloading": p.Phase = Phase.Downloading; break;
                case "updating": p.Phase = Phase.Downloading; p.IsPatch = true; p.Files = 3; break;
                case "repairing": p.Phase = Phase.Checking; p.IsRepair = true; break;
                case "reconnecting": p.Phase = Phase.Reconnecting; break;
                case "checking-files": p.Phase = Phase.Checking; break;
                case "unpacking": p.Phase = Phase.Unpacking; break;
                case "finishing": p.Phase = Phase.Finishing; break;
                // The two question states go through the real Ask paths, including their guards.
                case "ask-repair": AskRepair(); break;
                case "ask-signout": AskSignOut(); break;
            }
            // Because Preparing is the marker, a preparing phase itself cannot be shown this way.
            if (p.Phase != Phase.Preparing) { model.Working = true; model.Progress = p; }
            Changed();
        }

        // ---------------------------------------------------------------- the self-test's hands

        public ViewState TestView() { return View(); }
        /// <summary>
        /// Applies a build as if the service had answered, including the patch estimate and
        /// launcher checks.
        /// </summary>
        public void TestSetLatest(LatestInfo latest) { SetLatest(latest); }
        public void TestClick(string id)
        {
            MouseEventArgs at = MouseOver(id);
            // Down and up at the same point follow the full click path: hit test, press, release
            // and Activate.
            if (at != null) { OnMouseDown(at); OnMouseUp(at); }
        }
        /// <summary>
        /// Calls HandleKey directly, without ProcessCmdKey.
        /// </summary>
        public void TestKey(Keys key) { HandleKey(key); }
        /// <summary>
        /// Setting Text raises FieldChanged, so the code step's digit filter applies.
        /// </summary>
        public void TestType(string text) { field.Text = text; }
        /// <summary>
        /// Goes through OnKeyPress as a character sent to the window.
        /// </summary>
        public void TestPostedChar(char c) { OnKeyPress(new KeyPressEventArgs(c)); }
        public TextBox TestField { get { return field; } }
        public string TestFieldText { get { return field.Text; } }
        public bool TestFieldShown { get { return fieldShown; } }
        public bool TestFieldLocked { get { return field.ReadOnly; } }
        public bool TestBusy { get { return model.Working; } }
        /// <summary>
        /// A stored sign-in still being checked counts as busy too.
        /// </summary>
        public bool TestSignInBusy { get { return model.SignIn.Busy || model.AccountChecking; } }
        public void TestStartAccountCheck() { StartAccountCheck(); }
        public void TestStartChecks() { StartChecks(); }
        public void TestAfterSplashFailed() { AfterSplashFailed(); }
    }
}
