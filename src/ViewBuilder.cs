/*
 * Turns the launcher's Model into a ViewState of finished text, colours and flags, so a renderer
 * needs none of the rules. Build first fills the parts every screen shares: server line, version
 * line, news, links and account line. A model that is working then gets a phase-specific headline
 * and progress, and Build returns early. Otherwise Decide picks the main button's action: signed
 * out goes to BuildSignIn, and any other action fills the headline, sub line and button, which a
 * pending note may then override. Nothing is kept between calls, and each Build starts from a new
 * ViewState.
 */
using System.Globalization;

namespace CalteTo
{
    // ViewBuilder
    //  Turns the launcher's plain `Model` into a `ViewState` -- the flat, fully-labelled thing
    //  that a renderer can display without knowing any of the rules.
    internal static class ViewBuilder
    {
        // The line the store must show. Shared so renderers can paint it wherever they like.
        public const string CosmeticLine = "PURCHASES ARE PURELY COSMETIC AND GIVE NO COMPETITIVE ADVANTAGE.";

        // Help prompts shown under the email / code / username boxes.
        public const string HintEmail    = "We'll email you a 6-digit code. No password needed.";
        /// <summary>
        /// These hints are only a fallback; BuildSignIn shows one only when the current sign-in
        /// step carries no message of its own.
        /// </summary>
        public const string HintCode     = "Enter the 6-digit code from the email.";
        public const string HintUsername = "3 to 16 characters: letters, digits, _ - .";

        // What the main button does: sign in, install, update, play or retry. Pure -- here as a
        // named function so a test can check it on its own.
        public static MainAction Decide(Model m)
        {
            // The checks run in order. Being busy or checking the account blocks every action,
            // sign-in included. The signed-in test comes before the update check, so a signed-out
            // user gets SignIn even while Checking is still true.
            if (m.Working || m.AccountChecking) return MainAction.None;
            if (!m.SignedIn) return MainAction.SignIn;
            if (m.Checking) return MainAction.None;
            // Nothing is installed, so there is nothing to play. It is Install if a newest build
            // is known, otherwise Retry.
            if (m.Installed == null)
            {
                return m.Latest != null ? MainAction.Install : MainAction.Retry;
            }
            // The game is installed but the newest build is unknown, for example when the update
            // check failed. The installed build is still playable, so this gives Play rather than
            // blocking.
            if (m.Latest == null) return MainAction.Play;
            // Compares the installed name with the newest file name, ignoring case. "ABC" against
            // "abc" counts as current and gives Play; any other difference gives Update.
            if (!string.Equals(m.Installed, m.Latest.File, System.StringComparison.OrdinalIgnoreCase))
            {
                return MainAction.Update;
            }
            return MainAction.Play;
        }

        // What the news panel says before the server has answered: the headline patch notes.
        public static NewsInfo DefaultNews()
        {
            // Used by Build whenever m.News is null.
            return new NewsInfo
            {
                Title = "FREEZE TAG ACROSS DIMENSIONS",
                Lines =
                {
                    "Welcome to GalvoRa: freeze tag with a dimension-shifting twist.",
                    "This launcher keeps your game up to date. Hit the big button and you're in.",
                    "Purchases are purely cosmetic and give no competitive advantage.",
                    "News and patch notes will show up right here.",
                }
            };
        }

        // Build the flat view model from everything we know.
        public static ViewState Build(Model m, string launcherVersion)
        {
            // Any field not set below keeps the ViewState default.
            var v = new ViewState();
            var inv = CultureInfo.InvariantCulture;

            // --- server line ---
            if (!m.StatusKnown)
            {
                // StatusKnown is false until the first status result arrives. After that, a null
                // Status means the check failed, which is a different case from a server reporting
                // itself offline.
                v.ServerText = "CONNECTING...";
                v.ServerColor = Palette.Cyan;
            }
            else if (m.Status == null)
            {
                // The status check failed: say so plainly, on its own.
                v.ServerText = "CAN'T REACH GAMEHOST.EXAMPLE";
                v.ServerColor = Palette.Orange;
            }
            else if (!m.Status.Online)
            {
                v.ServerText = "SERVERS OFFLINE";
                v.ServerColor = Palette.Pink;
            }
            else
            {
                // The player count is formatted with the invariant culture, so the text does not
                // change with the user's locale.
                v.ServerText = "SERVERS ONLINE - " + m.Status.Players.ToString(inv) + " PLAYING";
                v.ServerColor = Palette.Lime;
            }

            // --- small version line ---
            v.VersionLine = "LAUNCHER " + launcherVersion + " - GAME "
                + (m.Installed == null ? "NOT INSTALLED" : Fmt.GameStamp(m.Installed).ToUpperInvariant());
            NewsInfo news = m.News ?? DefaultNews();
            // A null title becomes an empty headline rather than throwing.
            v.NewsTitle = (news.Title ?? "").ToUpperInvariant();
            v.NewsLines = news.Lines;

            v.Dialog = m.Dialog;
            v.HoverId = m.HoverId;
            v.PressedId = m.PressedId;
            v.HeadlineColor = Palette.Cream;
            // The links work only when signed in, not working and not checking the account.
            v.LinksEnabled = !m.Working && m.SignedIn && !m.AccountChecking;
            // -1 means no progress bar. Percent is filled in only when a phase sets Progress to 0
            // or more.
            v.Progress = -1;

            if (m.SignedIn)
            {
                string name = (m.AccountName ?? "").Trim();
                // Long names are cut to 24 characters: a 30-character name shows its first 24,
                // upper-cased.
                if (name.Length > 24) name = name.Substring(0, 24);
                v.AccountLine = name.Length == 0 ? "SIGNED IN" : "SIGNED IN AS " + name.ToUpperInvariant();
                // Signing out is blocked while a job or the account check is running, matching the
                // link rule above.
                v.CanSignOut = !m.Working && !m.AccountChecking;
            }

            // --- working states: downloading / reconnecting / verifying / unpacking / finishing ---
            if (m.Working)
            {
                v.Working = true;
                // A missing progress record is replaced by a new empty one, so the phase switch
                // below still runs.
                ProgressInfo prog = m.Progress ?? new ProgressInfo();
                // The fraction is clamped to the range 0 to 1. Done 250 of Total 1000 gives 0.25,
                // and Done 1200 of 1000 gives 1.0. A Total of 0 or less gives -1, which means no
                // bar.
                double fraction = prog.Total > 0
                    ? System.Math.Max(0.0, System.Math.Min(1.0, (double)prog.Done / prog.Total))
                    : -1.0;

                switch (prog.Phase)
                {
                    case Phase.Downloading:
                        v.Headline = "DOWNLOADING";
                        v.Progress = fraction;
                        v.CanCancel = true;
                        v.Detail = Fmt.Bytes(prog.Done) + " / " + Fmt.Bytes(prog.Total);
                        // A patch download shows the file count and total size in place of done /
                        // total. One file reads "1 FILE, " and more read "N FILES, ".
                        if (prog.IsPatch)
                        {
                            v.Headline = prog.IsRepair ? "REPAIRING" : "UPDATING";
                            v.Detail = prog.Files.ToString(inv)
                                + (prog.Files == 1 ? " FILE, " : " FILES, ")
                                + Fmt.Bytes(prog.Total);
                        }
                        string speed = Fmt.Speed(prog.BytesPerSecond);
                        // Speed and time left are added only when Fmt.Speed returns text.
                        if (speed.Length > 0)
                        {
                            v.Detail += "  ·  " + speed;
                            // Time left is the remaining bytes divided by the current rate. For
                            // example, 3000 bytes left at 1000 per second gives 3.
                            string left = Fmt.TimeLeft((prog.Total - prog.Done) / prog.BytesPerSecond);
                            if (left.Length > 0) v.Detail += "  ·  " + left + " left";
                        }
                        break;

                    case Phase.Reconnecting:
                        v.Headline = "RECONNECTING";
                        v.Progress = fraction;
                        v.CanCancel = true;
                        v.Detail = "The connection dropped. Picking up where it stopped...";
                        break;

                    case Phase.Verifying:
                        v.Headline = "CHECKING DOWNLOAD";
                        // Verifying and Finishing pin the bar at full and do not set CanCancel, so
                        // these steps cannot be cancelled.
                        v.Progress = 1.0;
                        v.Detail = "Making sure the download is complete...";
                        break;

                    case Phase.Unpacking:
                        v.Headline = "UNPACKING";
                        v.Progress = fraction;
                        v.CanCancel = true;
                        v.Detail = Fmt.Bytes(prog.Done) + " / " + Fmt.Bytes(prog.Total);
                        break;

                    case Phase.Finishing:
                        v.Headline = "FINISHING UP";
                        v.Progress = 1.0;
                        v.Detail = "Putting the new version in place...";
                        break;

                    case Phase.Checking:   // scanning local files
                        v.Headline = prog.IsRepair ? "REPAIRING" : "CHECKING FILES";
                        v.Progress = fraction;
                        v.CanCancel = true;
                        // Without a known total, the counts are replaced by "...".
                        v.Detail = (prog.IsRepair ? "Checking every game file" : "Looking for changed files")
                            + (prog.Total > 0 ? "  ·  " + Fmt.Bytes(prog.Done) + " / " + Fmt.Bytes(prog.Total) : "...");
                        break;
                    // Repairing leaves Progress at -1, so it shows no bar and no percent, and it
                    // cannot be cancelled.
                    case Phase.Repairing:  // repair: removing the installed files
                        v.Headline = "REPAIRING";
                        v.Detail = "Removing the installed game files...";
                        break;

                    default:   // about to start
                        // Any other phase, including the default one, is treated as about to
                        // start.
                        v.Headline = prog.IsRepair ? "REPAIRING" : "GETTING READY";
                        v.Detail = "Checking files and disk space...";
                        break;
                }

                if (v.Progress >= 0)
                {
                    // The percent is rounded down, so 0.999 shows "99%" and only a full 1.0 shows
                    // "100%".
                    v.Percent = ((int)System.Math.Floor(v.Progress * 100)).ToString(inv) + "%";
                }
                // Returning here means the idle-state switch and pending notes never apply while
                // working.
                return v;
            }

            // --- idle states: the initial check, install, update, play or retry ---
            MainAction action = Decide(m);

            // Signed out: the action panel swaps to the email sign-in steps.
            if (action == MainAction.SignIn) {
                // Signed out replaces the whole action panel with the sign-in steps and skips the
                // notes below.
                BuildSignIn(m, v);
                return v;
            }

            // These are empty when no newest build is known. Only Install and Update use them, and
            // Decide picks either one only when Latest is set.
            string size = m.Latest != null ? Fmt.Bytes(m.Latest.Bytes) : "";
            string stamp = m.Latest != null ? Fmt.GameStamp(m.Latest.File) : "";
            // The button is enabled by default; only the None case turns it off.
            v.ButtonEnabled = true;

            switch (action)
            {
                case MainAction.Install:
                    v.Headline = "READY TO INSTALL";
                    // The space figure comes from GameInstaller.SpaceNeededFor applied to the
                    // download size, and it can differ from the download size itself.
                    v.Sub = "Download size " + size + ". Needs about "
                        + Fmt.Bytes(GameInstaller.SpaceNeededFor(m.Latest.Bytes))
                        + " of free disk space while installing.";
                    v.ButtonText = "INSTALL";
                    v.ButtonTag = size;
                    break;

                case MainAction.Update:
                    v.Headline = "UPDATE AVAILABLE";
                    v.ButtonText = "UPDATE";
                    // The full download size is shown when there is no build id, no manifest URL,
                    // or the patch is set to UseZip.
                    if (m.Latest.Build == null || m.Latest.ManifestUrl == null
                        || (m.Patch != null && m.Patch.UseZip))
                    {
                        // No manifest, or the patch is set to use the full bundle: show the full download size.
                        v.Sub = "Build " + stamp + " is out. The download is " + size + ".";
                        v.ButtonTag = size;
                    }
                    else if (m.Patch != null && m.Patch.Exact && m.Patch.Files > 0)
                    {
                        // An exact patch with at least one file shows its own size on the button
                        // tag in place of the full bundle size.
                        string patchSize = Fmt.Bytes(m.Patch.Bytes);
                        v.Sub = "Build " + stamp + " is out. Only what changed is downloaded: "
                            + m.Patch.Files.ToString(inv)
                            + (m.Patch.Files == 1 ? " file, " : " files, ") + patchSize + ".";
                        v.ButtonTag = patchSize;
                    }
                    else   // exact patch size not known yet
                    {
                        // The patch size is not yet known, so ButtonTag stays unset and no size is
                        // shown.
                        v.Sub = "Build " + stamp + " is out. Only the files that changed are downloaded.";
                    }
                    break;

                case MainAction.Play:
                    // Play with no newest build means the update check failed, so the headline
                    // warns in orange while still allowing play.
                    if (m.Latest == null)
                    {
                        v.Headline = "CAN'T CHECK FOR UPDATES";
                        v.HeadlineColor = Palette.Orange;
                        v.Sub = "Could not reach gamehost.example, so the launcher could not check for updates. "
                            + "You can still play the installed version.";
                    }
                    else
                    {
                        v.Headline = "YOU'RE UP TO DATE";
                        v.Sub = "Build " + Fmt.GameStamp(m.Installed) + " is installed and ready.";
                    }
                    v.ButtonText = "PLAY";
                    break;

                case MainAction.Retry:
                    v.Headline = "CAN'T REACH GAMEHOST.EXAMPLE";
                    v.HeadlineColor = Palette.Orange;
                    v.Sub = "Check your internet connection, then try again.";
                    v.ButtonText = "RETRY";
                    break;

                default:   // None: still checking (or busy with the account check)
                    // This is the None action. The text tells the account check apart from the
                    // update check, and the button stays disabled.
                    v.Headline = m.AccountChecking ? "SIGNING IN" : "CHECKING FOR UPDATES";
                    v.Sub = m.AccountChecking ? "Checking your account with gamehost.example..." : "Asking gamehost.example for the newest build...";
                    v.ButtonText = "ONE MOMENT";
                    v.ButtonEnabled = false;
                    break;
            }

            // A pending note replaces the normal line.
            if (m.NoteHeadline != null && action != MainAction.None)
            {
                // A note applies only when the action is not None, so it never hides the "still
                // checking" screens.
                v.Headline = m.NoteHeadline;
                v.Sub = m.NoteText;
                v.SubIsError = m.NoteIsError;
                v.HeadlineColor = m.NoteIsError ? Palette.Orange : Palette.Cream;
            }
            return v;
        }

        // The action panel while signed out: the current step's copy, field and button.
        private static void BuildSignIn(Model m, ViewState v)
        {
            // A missing sign-in model is replaced by a default one. Any step other than Code or
            // Username falls to the email step below.
            SignInModel s = m.SignIn ?? new SignInModel();
            v.SignIn = true;
            v.SignInStep = s.Step;
            v.FieldSample = s.Sample;
            v.ButtonEnabled = !s.Busy;
            // A message from the step replaces the hint; without one the hint is shown.
            v.Sub = s.Message;
            // SubIsError is true only when a message is present, so a fallback hint is never shown
            // as an error.
            v.SubIsError = s.Message != null && s.MessageIsError;
            switch (s.Step)
            {
                case SignInStep.Code:
                    v.Headline = "ENTER YOUR CODE";
                    v.ButtonText = "SIGN IN";
                    if (v.Sub == null) v.Sub = HintCode;
                    // Only the code step offers the resend link; the username step offers START
                    // OVER as its back link.
                    v.LinkResend = "SEND A NEW CODE";
                    v.LinkBack = "CHANGE EMAIL";
                    break;
                case SignInStep.Username:
                    v.Headline = "PICK A USERNAME";
                    v.ButtonText = "CREATE ACCOUNT";
                    if (v.Sub == null) v.Sub = HintUsername;
                    v.LinkBack = "START OVER";
                    break;
                default:
                    v.Headline = "SIGN IN TO PLAY";
                    v.ButtonText = "SEND CODE";
                    if (v.Sub == null) v.Sub = HintEmail;
                    break;
            }
            // This runs after the switch, so while busy "ONE MOMENT" replaces the label of
            // whichever step is showing.
            if (s.Busy) v.ButtonText = "ONE MOMENT";
        }
    }
}
