/*
 * Drives the launcher's real installer, parsers, window and command-line modes against a
 * throw-away data folder and counts each check as passed, failed or skipped. Run refuses any
 * folder it did not create, loads the test zips named next to --source, then calls Test for every
 * case in a fixed order; each case works on the shared Paths P and source, and signals failure by
 * letting Expect throw. The later cases run inside WithService, which starts a fake launcher
 * service, points Net at it and collects every secret it hands out so the final check can look for
 * them in the log, the report and the data folder. Many cases build on what the one before left on
 * disk, so the order in Run and RunServiceTests matters. Every printed line also goes into
 * transcript, which Finish writes into the data folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace CalteTo
{
    // The launcher's self test. Run with: --selftest --source <input> --data <test folder>
    // It does everything the real launcher does, against a test folder: fresh install,
    // each kind of "up to date", update, resume, wrong size, exe missing in the zip,
    // a bad zip (zip-slip), a running game, cancel + resume, a failed swap + retry,
    // an interrupted swap at startup, no disk space, repair, sign-in, updates by changed
    // files, and the real window (never shown): painting, clicking every button.
    //
    // <input> is either a real zip on disk (file tests), or the http:// address of a zip
    // under /files on a local test server (HTTP tests).
    internal static class SelfTest
    {
        /// <summary>
        /// Names of the extra test zips. Sibling looks for them beside the --source zip on a file
        /// run, or under a route of the same host on an HTTP run.
        /// </summary>
        const string V2Name = "GalvoRa-win64-test-0002.zip";
        const string NoExeName = "GalvoRa-win64-test-noexe.zip";
        const string FlatName = "GalvoRa-win64-test-flat.zip";
        const string SlipName = "GalvoRa-win64-test-slip.zip";
        const string TestEmail = "speedy.tester@example.com";
        const string NewEmail = "brand.new@example.com";
        const string WrongCode = "135790";

        /// <summary>
        /// Counters that Test and Skip raise and Finish prints; any non-zero failed count makes Run
        /// return 1.
        /// </summary>
        static int passed, failed, skipped;
        /// <summary>
        /// Paths of the test data folder. Run sets it once, before any test runs, and every test
        /// and helper reads it, so all the tests share one folder and its state.
        /// </summary>
        static Paths P;
        static bool http;
        static string source;
        /// <summary>
        /// The test builds read from the source once in Run. The tests only read them; WrongSize
        /// and ButtonStates work on copies made by Clone.
        /// </summary>
        static LatestInfo V1, V2, NoExe, Flat, Slip;
        static readonly StringBuilder transcript = new StringBuilder();
        // Windows: drive letters, cmd.exe, Segoe UI, and files that cannot be moved while open.
        static readonly bool windows = Path.DirectorySeparatorChar == '\\';
        /// <summary>
        /// Reason given by Skip for the tests that need a file held open to block a move; they only
        /// run when windows is true.
        /// </summary>
        const string NoMoveLock = "this system lets a file that is open be moved, so the move cannot be made to fail";

        /// <summary>
        /// Returns 2 for bad usage or a refused folder, 1 when setup or any test failed, and 0 when
        /// everything passed or was skipped.
        /// </summary>
        public static int Run(Options o)
        {
            Program.ConsoleReady();
            // Both paths are required; nothing is created or deleted before this check and the
            // folder checks below pass.
            if (o.Source == null || o.Data == null)
            {
                Out("USAGE: --selftest --source <zip path or http://127.0.0.1:PORT/files/NAME.zip> --data <test folder named GalvoRa...>");
                return 2;
            }
            string data;
            // The path is made absolute and a trailing backslash is trimmed, so a path given with
            // or without its last backslash compares equal with the default root below.
            try { data = Path.GetFullPath(o.Data).TrimEnd('\\'); }
            catch { Out("REFUSED: --data is not a valid folder path."); return 2; }
            string real = Paths.DefaultRoot();
            // The folder must pass the launcher's own safe-root rule and must not be the real
            // default data folder, compared without regard to case.
            if (!Paths.IsSafeRoot(data) ||
                (real != null && string.Equals(Path.GetFullPath(real).TrimEnd('\\'), data, StringComparison.OrdinalIgnoreCase)))
            {
                Out("REFUSED: --data must be a test folder whose name starts with 'GalvoRa' (and never the real data folder).");
                return 2;
            }
            string marker = Path.Combine(data, "selftest.marker");
            // A folder that already has entries is only accepted when it holds the marker an
            // earlier self-test wrote, because the tests delete trees inside it.
            if (Directory.Exists(data) && Directory.GetFileSystemEntries(data).Length > 0 && !File.Exists(marker))
            {
                Out("REFUSED: " + data + " is not empty and was not created by the self-test.");
                return 2;
            }
            Directory.CreateDirectory(data);
            // The marker is written before any test runs, so a run that stops half-way can still
            // be started again on the same folder.
            File.WriteAllText(marker, "This folder belongs to the CalteTo self-test and is wiped on every run.");
            P = new Paths(data);
            source = o.Source;
            http = source.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                   source.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
            Log.Init(P.LogFile);

            Out("CalteTo " + Program.LauncherVersion + " self-test");
            Out("source: " + source + (http ? "  (over HTTP)" : "  (file on disk)"));
            Out("data  : " + data);
            Out("");
            try
            {
                // This installer is only used to read the offers; LatestFromSource gives the file
                // name, size and location of each test zip.
                GameInstaller ignored = NewInstaller();
                V1 = ignored.LatestFromSource(source);
                V2 = ignored.LatestFromSource(Sibling(V2Name, "files"));
                NoExe = ignored.LatestFromSource(Sibling(NoExeName, "files"));
                Flat = ignored.LatestFromSource(Sibling(FlatName, "files"));
                Slip = ignored.LatestFromSource(Sibling(SlipName, "files"));
            }
            catch (Exception e)
            {
                // Without all five offers no test can run, so setup failure ends the run with exit
                // code 1 after printing the totals.
                Out("FAIL  setup: could not find the test zips next to --source (" + e.Message + ")");
                return Finish(data, 1);
            }

            // The order matters: several tests expect the game state the test before them left,
            // and EnsureInstalled only reinstalls when the installed build differs.
            Test("fresh install", FreshInstall);
            Test("already up to date -> PLAY, nothing to download", AlreadyUpToDate);
            Test("update to a different file name", UpdateToNewName);
            Test("resume of a half-downloaded .part", ResumeHalf);
            Test("partial download for a different size is discarded, starts over", StalePartRestarts);
            Test("cancel keeps the .part, next try continues from it", CancelThenResume);
            // The Range and dropped-connection cases need the test server's special routes, so a
            // file run only records them as skipped.
            if (http)
            {
                Test("server ignores Range -> restarts cleanly from zero", ServerIgnoresRange);
                Test("dropped connection is retried and continued", DroppedConnection);
            }
            else { Skip("server ignores Range -> restarts cleanly from zero", "needs the HTTP run"); Skip("dropped connection is retried and continued", "needs the HTTP run"); }
            // Each call offers V2 with a size 5 bytes off; with a 1000-byte zip, +5 claims 1005
            // and -5 claims 995, and both must fail as SizeMismatch.
            Test("wrong size rejected (site says bigger than the file)", () => WrongSize(+5));
            Test("wrong size rejected (site says smaller than the file)", () => WrongSize(-5));
            Test("zip without GalvoRa.exe rejected, old version kept", ZipWithoutExe);
            Test("zip with a path that escapes the folder rejected", ZipSlip);
            Test("zip with GalvoRa.exe at the top level installs", FlatZip);
            Test("game running: update refused before downloading", GameRunningPrecheck);
            // The swap failure is made by holding the exe open, which only blocks a move where
            // windows is true.
            if (windows) Test("old version kept when the swap fails, retry needs no new download", SwapFails);
            else Skip("old version kept when the swap fails, retry needs no new download", NoMoveLock);
            Test("interrupted swap is repaired on next start", InterruptedSwap);
            Test("not enough disk space is reported, nothing changed", NoDiskSpace);
            Test("repair removes game, version.txt and downloads", RepairRemoves);
            Test("the real window, created but never shown: paint, install, update, game-running message, repair", WindowWithoutShowing);
            Test("cleanup removes only the launcher's own items", CleanupOnlyOwnItems);
            Test("cleanup refuses odd paths (empty, drive root, relative...)", CleanupGuards);
            Test("site answers are parsed and validated", Parsing);
            Test("button and texts for every state", ButtonStates);
            Test("news text is cut down safely", NewsParsing);
            if (http) Test("news.txt over HTTP (good, HTML page, missing, huge)", NewsOverHttp);
            else Skip("news.txt over HTTP (good, HTML page, missing, huge)", "needs the HTTP run");
            // The patch and sign-in cases come after the zip cases because they wipe and reinstall
            // the game from the fake service.
            RunServiceTests();
            Test("log file stays under 200 KB", LogStaysSmall);
            // The exit code is 1 when at least one test failed; skipped tests do not count as
            // failures.
            return Finish(data, failed > 0 ? 1 : 0);
        }

        /// <summary>
        /// Prints the totals, then saves the transcript as selftest-results.txt in root; a failed
        /// write is ignored, and the code passed in is returned unchanged.
        /// </summary>
        static int Finish(string root, int code)
        {
            Out("");
            Out("RESULT: " + passed + " passed, " + failed + " failed, " + skipped + " skipped");
            // The log is re-pointed with a null path before the results file is written.
            Log.Init(null);
            try { File.WriteAllText(Path.Combine(root, "selftest-results.txt"), transcript.ToString()); }
            catch { }
            return code;
        }

        // ------------------------------------------------------------- the tests

        static void FreshInstall()
        {
            // Starts from an empty game folder, so InstalledVersion must be null and the button
            // INSTALL before anything is downloaded.
            Wipe();
            GameInstaller g = NewInstaller();
            Expect(g.InstalledVersion() == null, "nothing installed at the start");
            Expect(ViewBuilder.Decide(ModelFor(g, V1)) == MainAction.Install, "button is INSTALL");
            g.Install(V1, null, CancellationToken.None);
            ExpectGame("build=0001", V1);
            Expect(File.Exists(Path.Combine(P.GameDir, "UnityPlayer.dll")), "UnityPlayer.dll unpacked next to the exe");
            // The 150000-byte size shows the data file was unpacked completely, not cut short.
            Expect(FileUtil.Length(Path.Combine(P.GameDir, "GalvoRa_Data", "level0")) == 150000, "data file has its full size");
            // A fresh install must transfer exactly the offered size: no resume and no second
            // attempt.
            Expect(g.LastStats.BytesTransferred == V1.Bytes, "whole zip transferred");
            GameInstaller g2 = NewInstaller();
            // A new installer reads the state back from disk only, so PLAY here proves the install
            // was recorded, not just remembered in memory.
            Expect(ViewBuilder.Decide(ModelFor(g2, V1)) == MainAction.Play, "after a restart the button is PLAY");
        }

        static void AlreadyUpToDate()
        {
            // EnsureInstalled empties the download folder first, so any zip or .part found
            // afterwards would have been created by the up-to-date check.
            EnsureInstalled(V1);
            GameInstaller g = NewInstaller();
            Model m = ModelFor(g, V1);
            Expect(ViewBuilder.Decide(m) == MainAction.Play, "decision is Play");
            Expect(ViewBuilder.Build(m, "1.0.0").ButtonText == "PLAY", "button text is PLAY");
            // Being up to date must not download anything: the folder is either absent or has no
            // files.
            Expect(!Directory.Exists(P.DownloadDir) || Directory.GetFiles(P.DownloadDir).Length == 0, "download folder is empty");
        }

        static void UpdateToNewName()
        {
            // V1 is installed and V2 has a different file name, which is what makes the decision
            // Update.
            EnsureInstalled(V1);
            GameInstaller g = NewInstaller();
            Model m = ModelFor(g, V2);
            Expect(ViewBuilder.Decide(m) == MainAction.Update, "decision is Update");
            Expect(ViewBuilder.Build(m, "1.0.0").ButtonText == "UPDATE", "button text is UPDATE");
            g.Install(V2, null, CancellationToken.None);
            ExpectGame("build=0002", V2);
            // The old build's own file must be gone, proving the whole folder was replaced rather
            // than overlaid.
            Expect(!File.Exists(Path.Combine(P.GameDir, "only_in_0001.txt")), "files of the old build are gone");
            Expect(File.Exists(Path.Combine(P.GameDir, "only_in_0002.txt")), "files of the new build are there");
            Expect(ViewBuilder.Decide(ModelFor(NewInstaller(), V2)) == MainAction.Play, "after a restart the button is PLAY");
        }

        static void ResumeHalf()
        {
            Wipe();
            // The first half of the real zip is written as the .part; for a zip of 1001 bytes,
            // half is 500 and only the last 501 must be fetched.
            byte[] whole = FetchAll(V2);
            long half = whole.Length / 2;
            Directory.CreateDirectory(P.DownloadDir);
            string part = Path.Combine(P.DownloadDir, V2.File + ".part");
            // The cast is fine for the small test zips; Write takes an int count.
            using (FileStream fs = new FileStream(part, FileMode.Create)) fs.Write(whole, 0, (int)half);
            // The .info file holds the total size the .part belongs to; it matches V2 here, so the
            // installer is expected to continue rather than restart.
            File.WriteAllText(part + ".info", V2.Bytes.ToString());

            GameInstaller g = NewInstaller();
            g.Install(V2, null, CancellationToken.None);
            Expect(g.LastStats.ResumedFrom == half, "continued from byte " + half + " (was " + g.LastStats.ResumedFrom + ")");
            Expect(g.LastStats.BytesTransferred == V2.Bytes - half, "only the missing " + (V2.Bytes - half) + " bytes were fetched (was " + g.LastStats.BytesTransferred + ")");
            // Only an HTTP run can see the 206 answer; on a file run the resume is judged by the
            // counters alone.
            if (http) Expect(g.LastStats.GotPartialContent && !g.LastStats.ServerIgnoredRange, "server answered 206 Partial Content");
            ExpectGame("build=0002", V2);
        }

        static void StalePartRestarts()
        {
            Wipe();
            Directory.CreateDirectory(P.DownloadDir);
            string part = Path.Combine(P.DownloadDir, V2.File + ".part");
            // 70000 bytes of filler stand in for a partial download of a different offer; the
            // .info size below does not match V2, so the whole zip must be fetched again.
            File.WriteAllBytes(part, Encoding.ASCII.GetBytes(new string('x', 70000)));
            File.WriteAllText(part + ".info", (V2.Bytes + 1234).ToString());   // wrong size for the file on offer

            GameInstaller g = NewInstaller();
            g.Install(V2, null, CancellationToken.None);
            // ResumedFrom 0 and a full BytesTransferred together show the stale .part was thrown
            // away instead of being appended to.
            Expect(g.LastStats.ResumedFrom == 0, "started from zero");
            Expect(g.LastStats.BytesTransferred == V2.Bytes, "whole zip transferred");
            ExpectGame("build=0002", V2);
        }

        static void CancelThenResume()
        {
            Wipe();
            GameInstaller g = NewInstaller();
            CancellationTokenSource cts = new CancellationTokenSource();
            bool cancelled = false;
            try
            {
                // The callback cancels at the first Downloading report that is neither empty nor
                // complete, so the stop lands in the middle of the zip.
                g.Install(V2, p => { if (p.Phase == Phase.Downloading && p.Done > 0 && p.Done < p.Total) cts.Cancel(); }, cts.Token);
            }
            catch (OperationCanceledException) { cancelled = true; }
            Expect(cancelled, "install stopped with a cancel");

            string part = Path.Combine(P.DownloadDir, V2.File + ".part");
            long kept = FileUtil.Length(part);
            // The kept .part must be strictly between empty and complete; a full file would mean
            // the cancel came too late to test resuming.
            Expect(kept > 0 && kept < V2.Bytes, "a partial file was kept (" + kept + " of " + V2.Bytes + " bytes)");
            Expect(NewInstaller().InstalledVersion() == null, "nothing installed yet");

            GameInstaller g2 = NewInstaller();
            g2.Install(V2, null, CancellationToken.None);
            // The second installer starts from what the first one kept, so ResumedFrom equals the
            // kept length and only V2.Bytes minus kept arrive.
            Expect(g2.LastStats.ResumedFrom == kept, "continued from byte " + kept + " (was " + g2.LastStats.ResumedFrom + ")");
            Expect(g2.LastStats.BytesTransferred == V2.Bytes - kept, "only the rest was fetched");
            ExpectGame("build=0002", V2);
        }

        static void ServerIgnoresRange()
        {
            Wipe();
            // The norange route serves the same zip but without honouring Range, so a resume
            // request gets the whole file back.
            LatestInfo v2n = NewInstaller().LatestFromSource(Sibling(V2Name, "norange"));
            byte[] whole = FetchAll(V2);
            long half = whole.Length / 2;
            Directory.CreateDirectory(P.DownloadDir);
            string part = Path.Combine(P.DownloadDir, v2n.File + ".part");
            // Half of the zip is planted as the .part under the norange offer's file name with a
            // matching .info, so the installer does try to resume.
            using (FileStream fs = new FileStream(part, FileMode.Create)) fs.Write(whole, 0, (int)half);
            File.WriteAllText(part + ".info", v2n.Bytes.ToString());

            GameInstaller g = NewInstaller();
            g.Install(v2n, null, CancellationToken.None);
            // ServerIgnoredRange must be set and the transfer must restart from byte 0, otherwise
            // the full body would be appended after the planted half.
            Expect(g.LastStats.ServerIgnoredRange, "noticed that the server sent the whole file");
            Expect(g.LastStats.ResumedFrom == 0 && g.LastStats.BytesTransferred == v2n.Bytes, "restarted from zero and fetched everything");
            ExpectGame("build=0002", V2);
        }

        static void DroppedConnection()
        {
            Wipe();
            // The drop route cuts the connection during the transfer, so the installer has to
            // reconnect and continue.
            LatestInfo v2d = NewInstaller().LatestFromSource(Sibling(V2Name, "drop"));
            GameInstaller g = NewInstaller();
            g.Install(v2d, null, CancellationToken.None);
            // At least two reconnects are expected from the drop route.
            Expect(g.LastStats.Retries >= 2, "reconnected at least twice (was " + g.LastStats.Retries + ")");
            Expect(g.LastStats.GotPartialContent, "continued with a 206 answer instead of starting over");
            // A transfer equal to the size shows every retry continued where it stopped, never
            // fetching a byte twice.
            Expect(g.LastStats.BytesTransferred == v2d.Bytes, "no byte fetched twice (" + g.LastStats.BytesTransferred + " of " + v2d.Bytes + ")");
            ExpectGame("build=0002", V2);
        }

        static void WrongSize(int delta)
        {
            // EnsureInstalled puts V1 in place so the checks afterwards can prove a rejected
            // update left it untouched.
            EnsureInstalled(V1);
            // Same file and location as V2, only the claimed size differs, so the installer can
            // only notice the mismatch by counting bytes.
            LatestInfo bad = Clone(V2, V2.Bytes + delta);
            GameInstaller g = NewInstaller();
            ExpectFailure(g, bad, InstallError.SizeMismatch);
            ExpectGame("build=0001", V1);
            // A .info file may stay after a rejected download; any other file in the download
            // folder counts as a leftover.
            ExpectNoLeftovers(downloadMustBeEmpty: false);
        }

        static void ZipWithoutExe()
        {
            EnsureInstalled(V1);
            GameInstaller g = NewInstaller();
            // NoExe is a real zip without the game exe; it must be refused as BadPackage and V1
            // must stay.
            ExpectFailure(g, NoExe, InstallError.BadPackage);
            ExpectGame("build=0001", V1);
            ExpectNoLeftovers(downloadMustBeEmpty: false);
        }

        static void ZipSlip()
        {
            EnsureInstalled(V1);
            GameInstaller g = NewInstaller();
            ExpectFailure(g, Slip, InstallError.BadPackage);
            // The slip zip holds an entry whose path climbs out of the unpack folder; the file it
            // names must not appear in the data root.
            Expect(!File.Exists(Path.Combine(P.Root, "escaped.txt")), "nothing was written outside game.new");
            ExpectGame("build=0001", V1);
            ExpectNoLeftovers(downloadMustBeEmpty: false);
        }

        static void FlatZip()
        {
            EnsureInstalled(V1);
            GameInstaller g = NewInstaller();
            g.Install(Flat, null, CancellationToken.None);
            ExpectGame("build=flat", Flat);
            // The flat zip has the exe at its top level; it must still end up directly in the game
            // folder, with no extra folder level.
            Expect(!Directory.Exists(Path.Combine(P.GameDir, "GalvoRa")), "no nested GalvoRa folder");
        }

        static void GameRunningPrecheck()
        {
            EnsureInstalled(V1);
            GameInstaller g = NewInstaller();
            // Opening the exe with FileShare.Read stands in for a running game, and the check must
            // happen before any download starts.
            using (new FileStream(P.GameExe, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                ExpectFailure(g, V2, InstallError.GameRunning);
                // Zero bytes transferred shows the refusal came from the check before downloading.
                Expect(g.LastStats.BytesTransferred == 0, "nothing was downloaded");
            }
            ExpectGame("build=0001", V1);
        }

        static void SwapFails()
        {
            EnsureInstalled(V1);
            GameInstaller g = NewInstaller();
            FileStream hold = null;
            // BeforeSwap opens the exe only after the download and unpacking, so the early
            // game-running check passes and the folder swap itself fails.
            g.BeforeSwap = () => hold = new FileStream(P.GameExe, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                ExpectFailure(g, V2, InstallError.GameRunning);
                ExpectGame("build=0001", V1);
                // After the failed swap only the original game folder may exist, without game.old
                // or game.new.
                Expect(Directory.Exists(P.GameDir) && !Directory.Exists(P.OldDir) && !Directory.Exists(P.NewDir), "no game.old / game.new left behind");
                // The finished zip must stay in the download folder at full size so the retry
                // below does not download again.
                Expect(FileUtil.Length(Path.Combine(P.DownloadDir, V2.File)) == V2.Bytes, "the finished download was kept for the retry");
            }
            finally { if (hold != null) hold.Dispose(); }

            GameInstaller g2 = NewInstaller();
            Expect(ViewBuilder.Decide(ModelFor(g2, V2)) == MainAction.Update, "button still says UPDATE");
            g2.Install(V2, null, CancellationToken.None);
            // ReusedZip with zero bytes transferred shows the retry took the kept zip.
            Expect(g2.LastStats.ReusedZip && g2.LastStats.BytesTransferred == 0, "second try used the kept zip, no new download");
            ExpectGame("build=0002", V2);
            // After the successful retry even .info files count as leftovers.
            ExpectNoLeftovers(downloadMustBeEmpty: true);
        }

        static void InterruptedSwap()
        {
            EnsureInstalled(V1);
            Directory.Move(P.GameDir, P.OldDir);          // simulate a crash between the two renames
            GameInstaller g = NewInstaller();
            // With only game.old on disk the installer sees no game until the recovery runs.
            Expect(g.InstalledVersion() == null, "game looks missing before the repair");
            // RecoverInterruptedSwap is expected to move game.old back to game, because there is
            // no game folder.
            g.RecoverInterruptedSwap();
            ExpectGame("build=0001", V1);
            Expect(!Directory.Exists(P.OldDir), "game.old is gone");
        }

        static void NoDiskSpace()
        {
            EnsureInstalled(V1);
            GameInstaller g = NewInstaller();
            g.FreeSpaceOverride = 1000;                   // pretend the drive is nearly full
            ExpectFailure(g, V2, InstallError.NoSpace);
            // The space check must come before downloading, so nothing was transferred.
            Expect(g.LastStats.BytesTransferred == 0, "nothing was downloaded");
            ExpectGame("build=0001", V1);
        }

        static void RepairRemoves()
        {
            EnsureInstalled(V1);
            Directory.CreateDirectory(P.DownloadDir);
            // A stray .part file proves Repair clears the whole download folder, not just known
            // names.
            File.WriteAllText(Path.Combine(P.DownloadDir, "junk.zip.part"), "junk");
            GameInstaller g = NewInstaller();
            using (new FileStream(P.GameExe, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                bool refused = false;
                // Repair must throw InstallException of kind GameRunning while the exe is held
                // open; any other outcome leaves refused false and the test fails.
                try { g.Repair(); }
                catch (InstallException e) { refused = e.Kind == InstallError.GameRunning; }
                Expect(refused, "repair refuses while the game is running");
            }
            // The exe is released at the end of the using block, so this second Repair is expected
            // to succeed.
            g.Repair();
            Expect(!Directory.Exists(P.GameDir) && !File.Exists(P.VersionFile) && !Directory.Exists(P.DownloadDir),
                   "game, version.txt and download folder are gone");
            Expect(ViewBuilder.Decide(ModelFor(NewInstaller(), V1)) == MainAction.Install, "button is INSTALL again");
        }

        static void WindowWithoutShowing()
        {
            Wipe();
            // Somebody already signed in, so the sign-in panel does not get in the way
            // of the game buttons this test checks.
            AccountStore.Save(P.AccountFile, TestAccount("u-window", "sek-" + Guid.NewGuid().ToString("N"), "Speedy"));
            // The window is created with the test source and the test data folder, so its installs
            // go to the same place as the installer tests.
            using (MainForm f = new MainForm(new Options { Source = source, Data = P.Root }, P))
            {
                IntPtr handle = f.Handle;                  // create the window without ever showing it
                // Reading Handle above created the window; Visible stays false because Show is
                // never called.
                Expect(handle != IntPtr.Zero && !f.Visible, "the window object exists and is not visible");
                float scale = f.ClientSize.Width / 980f;
                // Width over 980 gives the display scale; at 1.5 the client area should be 1470 by
                // 840, and the height may be off by less than 2 pixels.
                Expect(scale > 0.55f && Math.Abs(f.ClientSize.Height - 560f * scale) < 2f,
                       "window is 980x560 times the screen scale (" + f.ClientSize.Width + "x" + f.ClientSize.Height + ")");

                // Before TestSetLatest the window is still checking, so the big button at base
                // point 664,398 must be grey.
                Expect(Near(PixelAt(f, 664, 398, scale), Palette.Slate), "while still checking, the big button is painted grey");

                // Hands the window the V1 offer as if the site had answered; with nothing
                // installed this turns the button to INSTALL.
                f.TestSetLatest(V1);
                Expect(f.TestView().ButtonText == "INSTALL", "button says INSTALL");
                Expect(Near(PixelAt(f, 664, 398, scale), Palette.Yellow), "and is painted yellow");
                Expect(Near(PixelAt(f, 300, 414, scale), Palette.Panel), "the news panel is painted");

                f.TestClick("repair");                     // asks first, cancel does nothing
                // REPAIR opens a question dialog first; no repair runs until it is answered.
                Expect(f.TestView().Dialog != null, "REPAIR asks before doing anything");
                f.TestClick("dlg-no");
                Expect(f.TestView().Dialog == null && !f.TestBusy, "CANCEL closes the question and nothing happens");

                // Start an install: the window gets busy and shows progress.
                f.TestClick("main");
                // The click must set the busy flag and progress at once, before any message
                // pumping.
                Expect(f.TestBusy && f.TestView().Working, "clicking INSTALL starts working and shows progress");
                // The install runs while WaitUntilIdle pumps messages, so updates from the
                // background reach the window.
                WaitUntilIdle(f);
                ViewState after = f.TestView();
                Expect(after.ButtonText == "PLAY" && after.Headline == "READY TO PLAY", "after installing: " + after.Headline + " / " + after.ButtonText);
                ExpectGame("build=0001", V1);

                // update, then game-running refusal, then repair - all from the window
                f.TestSetLatest(V2);
                Expect(f.TestView().ButtonText == "UPDATE", "button says UPDATE");
                f.TestClick("main");
                WaitUntilIdle(f);
                Expect(f.TestView().ButtonText == "PLAY", "after updating the button says PLAY");
                ExpectGame("build=0002", V2);

                // Flat is a different offer, so the button says UPDATE; holding the exe open makes
                // that update fail as game running.
                f.TestSetLatest(Flat);
                using (FileStream hold = new FileStream(P.GameExe, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    f.TestClick("main");
                    WaitUntilIdle(f);
                    ViewState running = f.TestView();
                    // The failure is shown as a headline with an error sub-line, and the button
                    // keeps offering UPDATE so the player can try again.
                    Expect(running.Headline == "CLOSE THE GAME FIRST" && running.SubIsError && running.ButtonText == "UPDATE",
                           "game running: plain message, button stays UPDATE (" + running.Headline + ")");
                }
                ExpectGame("build=0002", V2);

                // REPAIR then YES: the dialog is answered, so the repair runs and removes the
                // game.
                f.TestClick("repair");
                f.TestClick("dlg-yes");
                WaitUntilIdle(f);
                ViewState rep = f.TestView();
                Expect(rep.Headline == "REPAIRED" && rep.ButtonText == "INSTALL", "after REPAIR: " + rep.Headline + " / " + rep.ButtonText);
                Expect(!Directory.Exists(P.GameDir) && !File.Exists(P.VersionFile), "game folder and version.txt are gone");
                // Repair removes the game, not the sign-in; the account saved at the start is
                // still shown.
                Expect(f.TestView().AccountLine == "SIGNED IN AS SPEEDY", "the stored sign-in is shown");
                Expect(!f.Visible, "the window was never shown");
            }
            // The account file is removed afterwards so later tests start signed out.
            AccountStore.Delete(P.AccountFile);
        }

        /// <summary>
        /// Pumps window messages every 5 ms while the window reports busy, and fails the test with
        /// an exception after 60 seconds.
        /// </summary>
        static void WaitUntilIdle(MainForm f)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (f.TestBusy)
            {
                Application.DoEvents();
                Thread.Sleep(5);
                if (sw.Elapsed.TotalSeconds > 60) throw new Exception("the window was still busy after 60 seconds");
            }
            // One more pump after the busy flag clears lets the last queued updates reach the
            // window before the test reads its state.
            Application.DoEvents();
        }

        /// <summary>
        /// Paints the whole client area into a bitmap and reads one pixel; coordinates are given at
        /// the 980x560 base size and scaled, so 664,398 at scale 1.5 reads pixel 996,597.
        /// </summary>
        static Color PixelAt(MainForm f, float baseX, float baseY, float scale)
        {
            using (Bitmap bmp = new Bitmap(f.ClientSize.Width, f.ClientSize.Height))
            {
                f.DrawToBitmap(bmp, new Rectangle(Point.Empty, f.ClientSize));
                return bmp.GetPixel((int)(baseX * scale), (int)(baseY * scale));
            }
        }

        /// <summary>
        /// Colours count as equal when each channel differs by 6 or less, which allows for
        /// smoothing at edges; alpha is ignored.
        /// </summary>
        static bool Near(Color a, Color b) { return Math.Abs(a.R - b.R) <= 6 && Math.Abs(a.G - b.G) <= 6 && Math.Abs(a.B - b.B) <= 6; }

        /// <summary>
        /// Builds every kind of item the launcher owns, plus one foreign file, in a separate
        /// GalvoRa-named folder under the test root.
        /// </summary>
        static void CleanupOnlyOwnItems()
        {
            // A separate folder keeps this test away from the main test game; it is removed first
            // so earlier runs leave nothing behind.
            string root = Path.Combine(P.Root, "GalvoRa-cleanup-test");
            FileUtil.TryDeleteTree(root);
            Paths p = new Paths(root);
            Directory.CreateDirectory(Path.Combine(p.GameDir, "GalvoRa_Data"));
            File.WriteAllText(p.GameExe, "fake");
            File.WriteAllText(Path.Combine(p.GameDir, "GalvoRa_Data", "readonly.bin"), "x");
            // A read-only file checks that cleanup also removes files that a plain delete could
            // refuse.
            File.SetAttributes(Path.Combine(p.GameDir, "GalvoRa_Data", "readonly.bin"), FileAttributes.ReadOnly);
            Directory.CreateDirectory(p.DownloadDir);
            File.WriteAllText(Path.Combine(p.DownloadDir, "a.zip.part"), "x");
            File.WriteAllText(p.VersionFile, "v");
            File.WriteAllText(p.LogFile, "log");
            File.WriteAllText(p.RecordFile, "{}");
            File.WriteAllText(p.AccountFile, "sign-in");
            Directory.CreateDirectory(p.PatchStageDir);
            File.WriteAllText(Path.Combine(p.PatchStageDir, "abc.part"), "x");
            Directory.CreateDirectory(p.PatchOldDir);
            File.WriteAllText(Path.Combine(p.PatchOldDir, "old.bin"), "x");
            // One file the launcher never creates; it must survive and keep the root folder in
            // place.
            File.WriteAllText(Path.Combine(root, "something-else.txt"), "not ours");

            // Cleanup returns true when it did its work, even though the foreign file keeps the
            // folder.
            Expect(GameInstaller.Cleanup(root), "cleanup ran");
            Expect(!Directory.Exists(p.GameDir) && !Directory.Exists(p.DownloadDir) && !File.Exists(p.VersionFile) && !File.Exists(p.LogFile),
                   "game, download, version.txt and log are gone");
            Expect(!File.Exists(p.RecordFile) && !File.Exists(p.AccountFile) && !Directory.Exists(p.PatchDir),
                   "installed.json, the stored sign-in and game.patch are gone");
            Expect(File.Exists(Path.Combine(root, "something-else.txt")), "a file the launcher did not create is still there");
            File.Delete(Path.Combine(root, "something-else.txt"));
            // With the foreign file gone, the second run also removes the now empty root.
            Expect(GameInstaller.Cleanup(root) && !Directory.Exists(root), "the empty data folder itself is removed");
            // A third run on a folder that no longer exists must still report success.
            Expect(GameInstaller.Cleanup(root), "cleaning a folder that does not exist is fine");
        }

        static void CleanupGuards()
        {
            // The list covers null and blank input, drive roots, relative and drive-relative
            // paths, UNC paths, system folders, a parent folder, a wrongly named sibling, and a
            // GalvoRa path that uses ".." to climb back out.
            string[] bad = { null, "", "   ", "C:", "C:\\", "D:\\", "\\", "\\GalvoRa", "GalvoRa",
                             "..\\GalvoRa", "C:GalvoRa", "C:\\GalvoRa", "C:\\Users", "C:\\Windows\\System32",
                             "\\\\server\\share", "\\\\server\\share\\GalvoRa",
                             "C:\\Users\\someone\\AppData\\Local", "C:\\Users\\someone\\AppData\\Local\\Other",
                             "C:\\Users\\someone\\AppData\\Local\\GalvoRa\\..\\..\\Local" };
            // Every bad path must fail both the rule and Cleanup itself, so Cleanup cannot be
            // reached with a path the rule would refuse.
            foreach (string b in bad)
            {
                Expect(!Paths.IsSafeRoot(b), "refuses '" + (b ?? "(null)") + "'");
                Expect(!GameInstaller.Cleanup(b), "Cleanup does nothing for '" + (b ?? "(null)") + "'");
            }
            // Only a folder named GalvoRa, at a normal absolute location, is accepted: on a drive
            // where the system has drive letters, under '/' where it has none.
            if (windows) Expect(Paths.IsSafeRoot("C:\\Users\\someone\\AppData\\Local\\GalvoRa"), "accepts a normal %LOCALAPPDATA%\\GalvoRa");
            else Expect(Paths.IsSafeRoot("/home/someone/.local/share/GalvoRa"), "accepts a normal ~/.local/share/GalvoRa");
            string real = Paths.DefaultRoot();                 // the one active data folder, wherever it is
            // The real default folder must pass the rule; only IsSafeRoot is called here, nothing
            // is deleted.
            Expect(real != null && Paths.IsSafeRoot(real), "accepts this PC's real default folder (" + real + ")");
        }

        static void Parsing()
        {
            // A full site answer with a relative url, the kind the launcher gets before a
            // download.
            LatestInfo info = Net.ParseDownloadInfo(
                "{\"ok\":true,\"url\":\"/download/GalvoRa-win64-20261129-1611.zip\"," +
                "\"file\":\"GalvoRa-win64-20261129-1611.zip\",\"bytes\":855251498," +
                "\"updated\":\"2026-11-29T19:42:09.243Z\"}");
            Expect(info.File == "GalvoRa-win64-20261129-1611.zip" && info.Bytes == 855251498, "file name and size read");
            // The relative url must be turned into an absolute address on the site base.
            Expect(info.Url.ToString() == Net.SiteBase + "/download/GalvoRa-win64-20261129-1611.zip",
                   "relative link resolved against " + Net.SiteBase + " (" + info.Url + ")");
            Expect(info.RestrictToSite, "download is pinned to " + Net.SiteHost);
            // 855251498 bytes divided by 1048576 is about 815.6, so the expected text shows it
            // rounded to 816 MB.
            Expect(Fmt.Bytes(info.Bytes) == "816 MB", "855251498 bytes shown as 816 MB (was " + Fmt.Bytes(info.Bytes) + ")");
            Expect(Fmt.GameStamp(info.File) == "20261129-1611", "stamp taken from the file name");
            // Worked values: 1288490189 bytes is 1.2 GB, 36 seconds shows as 0:36, 3723 seconds as
            // 1:02:03, and 12268339.2 bytes per second as 11.7 MB/s.
            Expect(Fmt.Bytes(1288490189L) == "1.2 GB" && Fmt.TimeLeft(36) == "0:36" && Fmt.TimeLeft(3600 + 120 + 3) == "1:02:03"
                   && Fmt.Speed(12268339.2) == "11.7 MB/s", "sizes, times and speeds are formatted");

            // Each of these answers must make ParseDownloadInfo throw FormatException;
            // ExpectBadInfo fails the test when it does not.
            ExpectBadInfo("{\"ok\":true,\"url\":\"https://evil.example/GalvoRa.zip\",\"file\":\"GalvoRa.zip\",\"bytes\":5}", "a link to another site");
            ExpectBadInfo("{\"ok\":true,\"url\":\"http://" + Net.SiteHost + "/download/a.zip\",\"file\":\"a.zip\",\"bytes\":5}", "a link without https");
            ExpectBadInfo("{\"ok\":true,\"url\":\"//evil.example/a.zip\",\"file\":\"a.zip\",\"bytes\":5}", "a protocol-relative link to another site");
            // The file name holds backslash folders that would climb out of the download folder,
            // so it must be refused.
            ExpectBadInfo("{\"ok\":true,\"url\":\"/download/a.zip\",\"file\":\"..\\\\..\\\\a.zip\",\"bytes\":5}", "a file name with folders in it");
            ExpectBadInfo("{\"ok\":true,\"url\":\"/download/a.exe\",\"file\":\"a.exe\",\"bytes\":5}", "a file that is not a zip");
            ExpectBadInfo("{\"ok\":true,\"url\":\"/download/a.zip\",\"file\":\"a.zip\",\"bytes\":0}", "a missing size");
            ExpectBadInfo("{\"ok\":false}", "ok=false");
            ExpectBadInfo("<html>502 Bad Gateway</html>", "an error page");
            ExpectBadInfo("[1,2,3]", "a JSON list");

            // Versions are compared part by part as numbers, so 1.10.0 is newer than 1.9.9, which
            // a text comparison would get wrong.
            Expect(SelfUpdate.IsNewer("1.2.0", "1.1.1") && SelfUpdate.IsNewer("1.10.0", "1.9.9") && SelfUpdate.IsNewer("2.0.0", "1.99.99"),
                   "newer launcher versions are recognised");
            // Equal, older and malformed versions never count as newer; two- and four-part
            // versions are treated as malformed.
            Expect(!SelfUpdate.IsNewer("1.2.0", "1.2.0") && !SelfUpdate.IsNewer("1.1.9", "1.2.0") &&
                   !SelfUpdate.IsNewer("x", "1.0.0") && !SelfUpdate.IsNewer("1.2", "1.0.0") && !SelfUpdate.IsNewer("1.2.0.1", "1.0.0"),
                   "same, older or odd versions are never an update");
            // 64 hex digits, the length of a SHA-256 value written in hex; used as the installer
            // fingerprint in the offers below.
            string fp = new string('a', 64);
            LatestInfo offer = Net.ParseDownloadInfo(
                "{\"ok\":true,\"url\":\"/download/GalvoRa-win64-20261129-1611.zip\"," +
                "\"file\":\"GalvoRa-win64-20261129-1611.zip\",\"bytes\":855251498," +
                "\"installer\":\"/download/GalvoRaSetup.msi\",\"installerBytes\":913408," +
                "\"launcherVersion\":\"1.2.0\",\"installerSha256\":\"" + fp + "\"}");
            // A complete offer fills the launcher version, installer size, fingerprint and
            // absolute installer address.
            Expect(offer.LauncherVersion == "1.2.0" && offer.InstallerBytes == 913408 && offer.InstallerSha256 == fp &&
                   offer.InstallerUrl.ToString() == Net.SiteBase + "/download/GalvoRaSetup.msi", "a launcher update offer is read");
            // An offer with a bad part still parses, but LauncherVersion stays null, so no
            // launcher update is offered.
            Expect(Net.ParseDownloadInfo("{\"ok\":true,\"url\":\"/download/GalvoRa-win64-20261129-1611.zip\"," +
                "\"file\":\"GalvoRa-win64-20261129-1611.zip\",\"bytes\":855251498," +
                "\"installer\":\"https://evil.example/GalvoRaSetup.msi\",\"installerBytes\":913408,\"launcherVersion\":\"1.2.0\",\"installerSha256\":\"" + fp + "\"}")
                .LauncherVersion == null, "an installer on another site is never taken");
            Expect(Net.ParseDownloadInfo("{\"ok\":true,\"url\":\"/download/GalvoRa-win64-20261129-1611.zip\"," +
                "\"file\":\"GalvoRa-win64-20261129-1611.zip\",\"bytes\":855251498," +
                "\"installer\":\"/download/GalvoRaSetup.msi\",\"installerBytes\":913408,\"launcherVersion\":\"1.2.0\",\"installerSha256\":\"nothex\"}")
                .LauncherVersion == null, "an offer without a proper fingerprint is never taken");
            Expect(Net.ParseDownloadInfo("{\"ok\":true,\"url\":\"/download/GalvoRa-win64-20261129-1611.zip\"," +
                "\"file\":\"GalvoRa-win64-20261129-1611.zip\",\"bytes\":855251498," +
                "\"installer\":\"/download/evil.exe\",\"installerBytes\":913408,\"launcherVersion\":\"1.2.0\",\"installerSha256\":\"" + fp + "\"}")
                .LauncherVersion == null, "only an .msi is ever taken as the launcher installer");
            Expect(Net.ParseDownloadInfo("{\"ok\":true,\"url\":\"/download/GalvoRa-win64-20261129-1611.zip\"," +
                "\"file\":\"GalvoRa-win64-20261129-1611.zip\",\"bytes\":855251498," +
                "\"installer\":\"/download/GalvoRaSetup.msi\",\"installerBytes\":913408}")
                .LauncherVersion == null, "an older site (no launcher version) offers no launcher update");

            // The server status is read from its own small JSON answer.
            ServerStatus st = Net.ParseStatus("{\"online\":true,\"players\":3,\"matches\":1,\"servers\":2}");
            Expect(st.Online && st.Players == 3 && st.Matches == 1 && st.Servers == 2, "status read");
            Expect(!Net.ParseStatus("{\"online\":false}").Online, "offline status read");
            // A negative player count is clamped to 0.
            Expect(Net.ParseStatus("{\"online\":true,\"players\":-4}").Players == 0, "negative player count clamped");
            // The host must be exactly the site's, on https, on the default port. A look-alike
            // host, a different port, or the site's name appearing in the path all fail.
            Expect(Net.IsSiteUrl(new Uri(Net.SiteBase + "/x")) && !Net.IsSiteUrl(new Uri(Net.SiteBase + ".evil.example/x")) &&
                   !Net.IsSiteUrl(new Uri(Net.SiteBase + ":8443/x")) && !Net.IsSiteUrl(new Uri("https://www.evil.example/" + Net.SiteHost)),
                   "only " + Net.SiteBase + " counts as the site");
        }

        static void ButtonStates()
        {
            // A copy of V1 with a real-looking size and file name, so the texts show 816 MB and
            // the stamp from the name.
            LatestInfo v1 = Clone(V1, 855251498);
            v1.File = "GalvoRa-win64-20261129-1611.zip";
            // Signed out while still checking: the sign-in panel wins even before the update check
            // has an answer.
            Model m = new Model { Checking = true };
            ViewState vs = ViewBuilder.Build(m, "1.0.0");
            Expect(vs.SignIn && vs.ButtonText == "SEND CODE" && ViewBuilder.Decide(m) == MainAction.SignIn,
                   "nobody signed in: the sign-in panel, even while still checking for updates");
            // Signed in but still checking: no action is possible, the button is off and the
            // server tag says CONNECTING.
            m.SignedIn = true;
            vs = ViewBuilder.Build(m, "1.0.0");
            Expect(!vs.ButtonEnabled && ViewBuilder.Decide(m) == MainAction.None, "while checking the button is off");
            Expect(vs.ServerText == "CONNECTING...", "server tag says connecting");

            // Three install states times two site answers gives six signed-out models, each
            // carrying a leftover note; every one must show only the sign-in panel.
            foreach (string installed in new[] { null, "GalvoRa-win64-20261122-0934.zip", v1.File })
                foreach (LatestInfo latest in new[] { null, v1 })
                {
                    // Signing in comes first: whatever is installed and whether the site
                    // answers or not, only the sign-in panel is shown - no game buttons at all.
                    Model off = new Model { StatusKnown = true, Installed = installed, Latest = latest,
                                            NoteHeadline = "THE GAME DID NOT START", NoteText = "Press PLAY to start the game without it." };
                    ViewState sp = ViewBuilder.Build(off, "1.0.0");
                    Expect(ViewBuilder.Decide(off) == MainAction.SignIn && sp.SignIn && sp.ButtonText == "SEND CODE"
                           && sp.AccountLine == null && !sp.LinksEnabled,
                           "signed out (" + (installed ?? "no game") + ", site " + (latest == null ? "unreachable" : "reachable") + "): only the sign-in panel");
                }
            // A stored sign-in being checked with the service: busy, button off.
            m = new Model { SignedIn = true, AccountName = "Speedy", AccountChecking = true,
                            Installed = v1.File, Latest = v1, StatusKnown = true };
            // While the stored sign-in is being checked, the headline says SIGNING IN and nothing
            // can be clicked, sign-out included.
            vs = ViewBuilder.Build(m, "1.0.0");
            Expect(ViewBuilder.Decide(m) == MainAction.None && !vs.ButtonEnabled && vs.Headline == "SIGNING IN" && !vs.CanSignOut,
                   "while the stored sign-in is being checked the button is off");
            // Signed in, status known, nothing installed and servers online with 3 players: the
            // base case for the texts checked next.
            m = new Model { SignedIn = true, AccountName = "Speedy", StatusKnown = true, Latest = v1, Status = new ServerStatus
                            { Online = true, Players = 3 } };
            vs = ViewBuilder.Build(m, "1.0.0");
            Expect(vs.ButtonText == "INSTALL" && vs.ButtonTag == "816 MB", "nothing installed: INSTALL with the size 816 MB");
            Expect(vs.ServerText == "SERVERS ONLINE - 3 PLAYING", "server tag: " + vs.ServerText);
            Expect(vs.VersionLine == "LAUNCHER 1.0.0 - GAME NOT INSTALLED", "version line: " + vs.VersionLine);
            Expect(vs.AccountLine == "SIGNED IN AS SPEEDY" && vs.CanSignOut && vs.LinksEnabled,
                   "account line: " + vs.AccountLine);
            // An older build name than the offer turns the button to UPDATE; the name of the
            // newest build turns it to PLAY.
            m.Installed = "GalvoRa-win64-20261122-0934.zip";
            vs = ViewBuilder.Build(m, "1.0.0");
            Expect(vs.ButtonText == "UPDATE", "older build installed: UPDATE");
            m.Installed = v1.File;
            vs = ViewBuilder.Build(m, "1.0.0");
            Expect(vs.ButtonText == "PLAY" && vs.Headline == "YOU'RE UP TO DATE", "newest build installed: PLAY");
            Expect(vs.VersionLine == "LAUNCHER 1.0.0 - GAME 20261129-1611", "version line: " + vs.VersionLine);
            // With no site answer and no status, an installed game can still be played, and the
            // sub-line says updates could not be checked.
            m.Latest = null; m.Status = null;
            vs = ViewBuilder.Build(m, "1.0.0");
            Expect(vs.ButtonText == "PLAY" && vs.Sub.IndexOf("could not check for updates", StringComparison.OrdinalIgnoreCase) >= 0,
                   "site unreachable + game installed: PLAY and says it could not check");
            Expect(vs.ServerText == "CAN'T REACH GAMEHOST.EXAMPLE", "server tag: " + vs.ServerText);
            // With no site answer and nothing installed there is nothing to play, so the button
            // offers RETRY.
            m.Installed = null;
            vs = ViewBuilder.Build(m, "1.0.0");
            Expect(vs.ButtonText == "RETRY", "site unreachable + nothing installed: RETRY");
            // An empty status counts as offline.
            m.Status = new ServerStatus();
            Expect(ViewBuilder.Build(m, "1.0.0").ServerText == "SERVERS OFFLINE", "server tag for offline servers");

            // while working
            m.Latest = v1; m.Working = true;
            // Worked numbers: 436207616 of 855251498 bytes is 51 percent, 416 MB of 816 MB, and
            // 419043882 bytes left at 12268339.2 per second is about 34.2 seconds, which the
            // expected text shows as 0:35.
            m.Progress = new ProgressInfo { Phase = Phase.Downloading, Total = 855251498, Done = 436207616, BytesPerSecond = 12268339.2 };
            vs = ViewBuilder.Build(m, "1.0.0");
            Expect(vs.Working && vs.CanCancel && vs.Percent == "51%", "downloading: progress with CANCEL, " + vs.Percent);
            Expect(vs.Detail == "416 MB / 816 MB  ·  11.7 MB/s  ·  0:35 left", "progress line: " + vs.Detail);
        }

        static void NewsParsing()
        {
            // A leading byte-order mark, CRLF line ends and a blank line: the title is the first
            // line and only the two non-blank lines follow.
            NewsInfo n = Net.ParseNews("\uFEFFPatch 3 is live\r\n\r\nNew map\r\nFaster rifts\r\n");
            Expect(n != null && n.Title == "Patch 3 is live" && n.Lines.Count == 2 && n.Lines[1] == "Faster rifts",
                   "title and lines read, blank lines skipped");

            Expect(Net.ParseNews("<!doctype html><html><body>Not found</body></html>") == null, "an HTML page is not news");
            // Empty, whitespace-only and null text all give null, so the caller can fall back to
            // other news.
            Expect(Net.ParseNews("") == null && Net.ParseNews("\n \n\t\n") == null && Net.ParseNews(null) == null, "empty text is not news");

            // A 506-character title and 500 lines of over 900 characters each; the expected result
            // keeps a title of at most 44 characters and 6 lines of at most 170.
            StringBuilder big = new StringBuilder("Title " + new string('T', 500) + "\n");
            for (int i = 0; i < 500; i++) big.Append("line ").Append(i).Append(' ').Append(new string('z', 900)).Append('\n');
            n = Net.ParseNews(big.ToString());
            Expect(n.Title.Length <= 44 && n.Lines.Count == 6, "long title cut, at most " + 6 + " lines kept");
            foreach (string line in n.Lines) Expect(line.Length <= 170, "long line cut");

            n = Net.ParseNews("Odd\0 \u0007title\u001B[31m\nTab\there  and \u0001 control\u0085chars\n😀 emoji line");
            // The expected strings show the control characters removed and runs of spaces and tabs
            // reduced to one space.
            Expect(n.Title == "Odd title [31m" && n.Lines[0] == "Tab here and control chars", "control characters removed: '" + n.Title + "' / '" + n.Lines[0] + "'");
            // A line made of an emoji and text is kept, so two lines remain.
            Expect(n.Lines.Count == 2, "emoji line kept");
        }

        static void NewsOverHttp()
        {
            // Each news route of the test server serves one case: a good file, an HTML page, a
            // missing file and a huge file.
            NewsInfo n = Net.FetchNews(Sibling("ok.txt", "news"), false);
            Expect(n != null && n.Title == "Test news title" && n.Lines.Count == 3, "plain news.txt read");
            Expect(Net.FetchNews(Sibling("html.txt", "news"), false) == null, "an HTML answer is ignored");
            bool error = false;
            try { Net.FetchNews(Sibling("missing.txt", "news"), false); }
            catch (System.Net.WebException) { error = true; }
            // A missing file is expected as WebException, not as null, so the caller can tell a
            // fetch error from empty news.
            Expect(error, "a missing news.txt is reported as an error (the window then shows the built-in text)");
            n = Net.FetchNews(Sibling("huge.txt", "news"), false);
            Expect(n != null && n.Lines.Count <= 6, "a huge file is read only partly and cut down");
            // With the site lock on, a news address that is not galvora.io is refused
            // before anything is sent (the fake test server is only 127.0.0.1).
            bool refused = false;
            // The second argument turns the site lock on; the local test address must then fail
            // with IOException before any request.
            try { Net.FetchNews(Sibling("ok.txt", "news"), true); }
            catch (IOException) { refused = true; }
            Expect(refused, "with the site lock on, a non-galvora.io address is refused before any request");
        }

        static void LogStaysSmall()
        {
            // 3000 lines of 150 characters is 450000 characters, more than twice the 200 KB limit,
            // so the log has to trim itself.
            string long_line = new string('L', 150);
            for (int i = 0; i < 3000; i++) Log.Write(long_line);
            long size = FileUtil.Length(P.LogFile);
            // Over 50 KB shows old lines were kept rather than everything being dropped; the upper
            // bound allows 1 KB over 200 KB.
            Expect(size > 50 * 1024 && size <= 201 * 1024, "log is " + size + " bytes");
            string text = File.ReadAllText(P.LogFile);
            // The check relies on each log line starting with "20", so a trim that cut a line in
            // half would fail it.
            Expect(text.StartsWith("20", StringComparison.Ordinal), "the trimmed log still starts at a line beginning");
        }

        // --------------------------------------------------------------- helpers

        static GameInstaller NewInstaller()
        {
            // Short delays keep the tests fast; a progress interval of 0 reports every step, which
            // the cancel tests need to stop mid-download.
            return new GameInstaller(P, source)
            {
                RetryDelayMs = 30,
                ProgressIntervalMs = 0,
                SwapAttempts = 2,
                SwapRetryDelayMs = 20,
                NetTimeoutMs = 10000,
            };
        }

        static string Sibling(string name, string route)
        {
            if (!http) return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(source)), name);
            Uri u = new Uri(source);
            return u.GetLeftPart(UriPartial.Authority) + "/" + route + "/" + name;
        }

        /// <summary>
        /// Copies file, url, local path and site lock but replaces the size, so only the claimed
        /// size differs from the original offer.
        /// </summary>
        static LatestInfo Clone(LatestInfo from, long bytes)
        {
            return new LatestInfo { File = from.File, Url = from.Url, LocalPath = from.LocalPath, RestrictToSite = from.RestrictToSite, Bytes = bytes };
        }

        /// <summary>
        /// Reads the whole zip, from disk when the offer has a local path, otherwise over HTTP, so
        /// tests can plant part of it as a .part file.
        /// </summary>
        static byte[] FetchAll(LatestInfo li)
        {
            if (li.LocalPath != null) return File.ReadAllBytes(li.LocalPath);
            using (System.Net.WebClient wc = new System.Net.WebClient()) return wc.DownloadData(li.Url);
        }

        /// <summary>
        /// SignedIn is always true so the sign-in panel never hides the game decision these tests
        /// check.
        /// </summary>
        static Model ModelFor(GameInstaller g, LatestInfo latest)
        {
            return new Model { Installed = g.InstalledVersion(), Latest = latest, StatusKnown = true, SignedIn = true };
        }

        /// <summary>
        /// Removes every game-related folder and file but not the log, the marker or the account
        /// file; each delete ignores failure, so the check at the end is the only proof.
        /// </summary>
        static void Wipe()
        {
            FileUtil.TryDeleteTree(P.GameDir);
            FileUtil.TryDeleteTree(P.NewDir);
            FileUtil.TryDeleteTree(P.OldDir);
            FileUtil.TryDeleteTree(P.DownloadDir);
            FileUtil.TryDeleteTree(P.PatchDir);
            FileUtil.TryDeleteFile(P.VersionFile);
            FileUtil.TryDeleteFile(P.RecordFile);
            // A game folder still present means a delete failed quietly, and later tests would
            // then start from a wrong state.
            if (Directory.Exists(P.GameDir)) throw new Exception("could not empty the test folder");
        }

        /// <summary>
        /// Skips the reinstall when the wanted build is already recorded and no swap folder is
        /// left; otherwise wipes and installs it from scratch.
        /// </summary>
        static void EnsureInstalled(LatestInfo v)
        {
            GameInstaller g = NewInstaller();
            FileUtil.TryDeleteTree(P.DownloadDir);          // never reuse a leftover zip from another build
            // A leftover game.new or game.old means an earlier test stopped mid-swap, so even a
            // matching version is not trusted.
            if (g.InstalledVersion() == v.File && !Directory.Exists(P.NewDir) && !Directory.Exists(P.OldDir)) return;
            Wipe();
            g.Install(v, null, CancellationToken.None);
        }

        static void ExpectGame(string marker, LatestInfo version)
        {
            Expect(File.Exists(P.GameExe), "game\\GalvoRa.exe exists");
            // The test zips hold a text file as the exe, with a marker such as build=0001 that
            // names the build.
            string exe = File.ReadAllText(P.GameExe);
            Expect(exe.IndexOf(marker, StringComparison.Ordinal) >= 0, "installed exe is the '" + marker + "' one");
            string vfile = File.Exists(P.VersionFile) ? File.ReadAllText(P.VersionFile).Trim() : "(no version.txt)";
            Expect(vfile == version.File, "version.txt says " + version.File + " (was " + vfile + ")");
            // A new installer must read the same version back, showing version.txt is what decides
            // the installed build.
            Expect(NewInstaller().InstalledVersion() == version.File, "installed version is read back as " + version.File);
        }

        static void ExpectNoLeftovers(bool downloadMustBeEmpty)
        {
            Expect(!Directory.Exists(P.NewDir), "no game.new left behind");
            Expect(!Directory.Exists(P.OldDir), "no game.old left behind");
            if (Directory.Exists(P.DownloadDir))
                foreach (string f in Directory.GetFiles(P.DownloadDir))
                {
                    string name = Path.GetFileName(f);
                    // With downloadMustBeEmpty false, .info files are allowed; any other file, or
                    // any file at all when it is true, fails the test.
                    bool allowed = name.EndsWith(".info", StringComparison.OrdinalIgnoreCase) && !downloadMustBeEmpty;
                    Expect(allowed, "no download left behind (found " + name + ")");
                }
        }

        static void ExpectFailure(GameInstaller g, LatestInfo target, InstallError kind)
        {
            try { g.Install(target, null, CancellationToken.None); }
            catch (InstallException e)
            {
                Expect(e.Kind == kind, "fails as " + kind + " (was " + e.Kind + ": " + e.Message + ")");
                Expect(!string.IsNullOrEmpty(e.Message), "has a message for the player");
                return;
            }
            // A successful install is itself a failure here, so the test stops with a message
            // naming the expected kind.
            throw new Exception("expected the install to fail as " + kind + ", but it succeeded");
        }

        static void ExpectBadInfo(string json, string what)
        {
            try { Net.ParseDownloadInfo(json); }
            catch (FormatException) { return; }
            // Any other exception from ParseDownloadInfo passes through and fails the test with
            // its own message.
            throw new Exception("download info with " + what + " should be rejected");
        }

        static void Expect(bool condition, string what)
        {
            // Failing throws instead of returning, so one failed check ends the current test and
            // the checks after it do not run.
            if (!condition) throw new Exception("expected: " + what);
        }

        static void Test(string name, Action body)
        {
            // Every exception from a test is caught and counted, so a failing test never stops the
            // ones after it.
            try { body(); passed++; Out("PASS  " + name); }
            catch (Exception e) { failed++; Out("FAIL  " + name + "  --  " + e.GetType().Name + ": " + e.Message); }
        }

        /// <summary>
        /// A skipped test is counted apart and does not change the exit code.
        /// </summary>
        static void Skip(string name, string why) { skipped++; Out("SKIP  " + name + "  (" + why + ")"); }

        /// <summary>
        /// Every line goes into the transcript first, so the saved report is complete even when
        /// writing to the console fails.
        /// </summary>
        static void Out(string line)
        {
            transcript.AppendLine(line);
            try { Console.Out.WriteLine(line); Console.Out.Flush(); }
            catch { /* no console window: the transcript file is the record */ }
        }

        // ---------------------------------------------------- patch + sign-in tests ---

        static void RunServiceTests()
        {
            // These cases share the fake service, the account file and the game folder they leave
            // behind, so their order matters as much as in Run.
            Test("account.dat: encrypted for this Windows user, exact format, round trip", AccountFileRoundTrip);
            Test("sign-in answers and typed values are checked", SignInParsing);
            Test("signed out: sign-in panel instead of the big button; existing account signs in by code (wrong code first)", SignInExisting);
            Test("new address: username step (short and taken names stay on it), then the account is stored", SignInNewAccount);
            Test("expired signup goes back to the email step; SEND A NEW CODE and CHANGE EMAIL work", SignInExpiredAndLinks);
            Test("stored sign-in that the service has ended: file deleted, sign-in panel says so", SignedOutByService);
            Test("stored sign-in, service unreachable or answering rubbish at start: stays signed in", ServiceUnreachableAtStart);
            Test("stored sign-in confirmed at start; a changed name is taken over into the file", NameRefreshedAtStart);
            Test("the shown window's start check shows the service's server status and news", WindowStartCheck);
            Test("SIGN OUT asks first; signed out there is no PLAY by button, Enter, Space or the retry path", SignOutAndNoPlay);
            Test("first install from the service takes the zip and records every file", FirstInstallRecords);
            Test("update fetches only what changed: 2 changed, 1 added, 1 removed; nothing else is read or downloaded", PatchChangedFiles);
            Test("a file whose time no longer matches its record is hashed again", RehashWhenTouched);
            Test("REPAIR hashes everything and fetches only what is wrong", RepairByFiles);
            Test("hash mismatch from the service: update refused, game untouched; the next try keeps what was good", HashMismatch);
            Test("build changes mid-update (404): file list fetched again, comparison starts over", BuildChangesMidUpdate);
            Test("cancel mid-patch keeps the partial file; the next try resumes it with a Range request", PatchCancelAndResume);
            Test("file list with paths outside the game folder is refused, nothing is written or deleted", PathSafety);
            Test("a folder link inside the game folder is never written through or deleted through", FolderLinkSafety);
            Test("older service without build/manifest: update still works with the whole zip", OldServiceUsesZip);
            Test("changed files bigger than the zip: the zip is used", PatchBiggerThanZipUsesZip);
            if (windows) Test("putting files in place fails half-way: everything is moved back, the retry downloads nothing", ApplyFailsAndRollsBack);
            else Skip("putting files in place fails half-way: everything is moved back, the retry downloads nothing", NoMoveLock);
            Test("launcher killed while putting an update in place: undone at the next start", InterruptedApplyIsUndone);
            Test("the window (never shown): UPDATE by patch with patch wording, REPAIR by files", WindowPatchAndRepair);
            Test("--cleanup removes the launcher's folder and refuses an odd one", CleanupMode);
            Test("--check reports the window's decision and changes nothing; unreachable service: exit 1", CheckMode);
            Test("--update installs, is up to date the second time, and is refused while signed out", UpdateMode);
            Test("--self-update-test downloads a matching installer and refuses one that does not match", SelfUpdateMode);
            Test("--screenshot paints the state at the scale; an unknown state is refused", ScreenshotMode);
            // Kept last so it sees the log and data folder after every service test has run.
            Test("no code, token, e-mail or account secret in the log, the report or any launcher file", NoSecretsAnywhere);
        }

        // Every secret the self-test handed out or the test service gave out: none of
        // them may end up anywhere the launcher writes (log, transcript, launcher folder).
        static readonly List<string> sensitive = new List<string>();

        /// <summary>
        /// Random with a fixed seed is deterministic, so each call gives the same bytes and BuildA
        /// stays identical every time it is built.
        /// </summary>
        static byte[] Noise(int seed, int size)
        {
            byte[] data = new byte[size];
            new Random(seed).NextBytes(data);
            return data;
        }

        /// <summary>
        /// ASCII text as bytes, for small game files whose content the tests compare byte for byte.
        /// </summary>
        static byte[] Text(string s) { return Encoding.ASCII.GetBytes(s); }

        // Two builds that overlap a lot: build B changes two files of build A, adds one
        // and removes another - the case a patch exists for.
        static FakeBuild BuildA()
        {
            // Seven files: the exe, a library, three data files, one file only in this build and a
            // config file; the content depends only on the fixed seeds and texts.
            return new FakeBuild("t1-0001")
                .Set("GalvoRa.exe", Text("FAKE GalvoRa.exe for the launcher self-test - not a program. build=A\r\n"))
                .Set("UnityPlayer.dll", Noise(11, 90000))
                .Set("GalvoRa_Data/level0", Noise(12, 300000))
                .Set("GalvoRa_Data/level1", Noise(13, 200000))
                .Set("GalvoRa_Data/Managed/Assembly-CSharp.dll", Noise(14, 60000))
                .Set("Extras/old notes.txt", Text("this file exists only in build A"))
                .Set("MonoBleedingEdge/etc/config", Text("fake config"));
        }
        static FakeBuild BuildB()
        {
            // Starts from a copy of build A, then changes the exe and level1, adds level2 and
            // removes the notes file: 2 changed, 1 added, 1 removed.
            return BuildA().CopyAs("t1-0002")
                .Set("GalvoRa.exe", Text("FAKE GalvoRa.exe for the launcher self-test - not a program. build=B\r\n"))
                .Set("GalvoRa_Data/level1", Noise(23, 420000))
                .Set("GalvoRa_Data/level2", Noise(24, 150000))
                .Remove("Extras/old notes.txt");
        }
        /// <summary>
        /// Bytes a patch from A to B must fetch: the new exe plus the 420000-byte level1 and the
        /// 150000-byte level2, i.e. 570000 plus the exe text.
        /// </summary>
        static long PatchBytesAtoB(FakeBuild b) { return b.Data["GalvoRa.exe"].Length + b.Data["GalvoRa_Data/level1"].Length + b.Data["GalvoRa_Data/level2"].Length; }

        // Starts the launcher service test server and points the launcher at it.
        // Afterwards the secrets the server gave out are added to the ones to look for.
        static void WithService(Action<FakeService> body)
        {
            // The service is disposed when the body ends, whether it passed or failed.
            using (FakeService s = FakeService.Start())
            {
                // The local address must be accepted or every request would go to the real site;
                // the test stops at once otherwise.
                if (!Net.UseLocalService(s.Base)) throw new Exception("the test service address was refused");
                try { body(s); }
                finally
                {
                    // The site is restored and the service's secrets collected even when the body
                    // fails, so later tests never talk to a stopped service.
                    Net.UseSite();
                    lock (sensitive) sensitive.AddRange(s.Sensitive);
                }
            }
        }

        /// <summary>
        /// No source is given, so the installer asks the service for offers instead of reading a
        /// zip path.
        /// </summary>
        static GameInstaller OnlineInstaller()
        {
            return new GameInstaller(P, null)
            {
                RetryDelayMs = 30, ProgressIntervalMs = 0, SwapAttempts = 2, SwapRetryDelayMs = 20, NetTimeoutMs = 10000,
            };
        }

        /// <summary>
        /// Wipes the game, publishes the build, installs it from the service's zip and checks that
        /// exactly its files are on disk; returns the offer it installed.
        /// </summary>
        static LatestInfo InstallFresh(FakeService s, FakeBuild b)
        {
            Wipe();
            s.SetBuild(b);
            GameInstaller g = OnlineInstaller();
            LatestInfo li = g.FetchLatest();
            g.Install(li, null, CancellationToken.None);
            ExpectFiles(b);
            return li;
        }

        /// <summary>
        /// File lists use forward slashes; on disk they become backslashes under the game folder.
        /// </summary>
        static string GameFile(string listed) { return Path.Combine(P.GameDir, listed.Replace('/', '\\')); }

        /// <summary>
        /// Lists files recursively but does not enter folders that are reparse points, so files
        /// behind a link never count as game files.
        /// </summary>
        static void AllFiles(string dir, List<string> into) { if (!Directory.Exists(dir)) return; foreach (string f in Directory.GetFiles(dir)) into.Add(f); foreach (string d in Directory.GetDirectories(dir)) if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) == 0) AllFiles(d, into); }

        /// <summary>
        /// Lengths first, then byte by byte; two empty arrays count as equal.
        /// </summary>
        static bool SameBytes(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        // Exactly this build is on disk: its files with its contents, and nothing else.
        static void ExpectFiles(FakeBuild b)
        {
            // First direction: every file of the build exists with exactly its bytes.
            foreach (string p in b.Paths)
            {
                string file = GameFile(p);
                Expect(File.Exists(file), "game file " + p + " exists (build " + b.Name + ")");
                Expect(SameBytes(File.ReadAllBytes(file), b.Data[p]), "game file " + p + " is the one of build " + b.Name);
            }
            List<string> all = new List<string>();
            AllFiles(P.GameDir, all);
            foreach (string file in all)
            {
                // The relative name is cut after the game folder and its separator, and turned
                // back into the list's forward-slash form.
                string listed = file.Substring(P.GameDir.Length + 1).Replace('\\', '/');
                Expect(b.Data.ContainsKey(listed), "no file that build " + b.Name + " does not have (found " + listed + ")");
            }
            // Third check: no real folder may be empty, which catches folders left after their
            // files were removed; linked folders are skipped.
            foreach (string dir in Directory.GetDirectories(P.GameDir, "*", SearchOption.AllDirectories))
                if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) == 0)
                    Expect(Directory.GetFileSystemEntries(dir).Length > 0, "no empty folder left behind (" + dir.Substring(P.GameDir.Length + 1) + ")");
        }

        /// <summary>
        /// Returns a placeholder text when version.txt is absent, so a failed check message shows
        /// what was found.
        /// </summary>
        static string VersionOnDisk() { return File.Exists(P.VersionFile) ? File.ReadAllText(P.VersionFile).Trim() : "(no version.txt)"; }

        /// <summary>
        /// A finished or failed patch must leave no game.patch folder and no zip-swap folders.
        /// </summary>
        static void ExpectNoPatchLeftovers()
        {
            Expect(!Directory.Exists(P.PatchDir), "no game.patch folder left behind");
            Expect(!Directory.Exists(P.NewDir) && !Directory.Exists(P.OldDir), "no game.new / game.old left behind");
        }

        /// <summary>
        /// Like ExpectFailure but returns the exception, so callers can also check the wording of
        /// its message.
        /// </summary>
        static InstallException ExpectInstallFails(GameInstaller g, LatestInfo latest, InstallError kind)
        {
            try { g.Install(latest, null, CancellationToken.None); }
            catch (InstallException e)
            {
                Expect(e.Kind == kind, "fails as " + kind + " (was " + e.Kind + ": " + e.Message + ")");
                Expect(!string.IsNullOrEmpty(e.Message), "has a message for the player");
                return e;
            }
            throw new Exception("expected the update to fail as " + kind + ", but it succeeded");
        }

        static AccountInfo TestAccount(string id, string secret, string name)
        {
            AccountInfo a = new AccountInfo { Id = id, Secret = secret, Name = name };
            lock (sensitive) sensitive.Add(secret);
            return a;
        }

        static void AccountFileRoundTrip()
        {
            // The test starts without a file, where Load must give null, meaning signed out.
            AccountStore.Delete(P.AccountFile);
            Expect(AccountStore.Load(P.AccountFile) == null, "no file: nobody is signed in");
            string secret = "sek-" + Guid.NewGuid().ToString("N");
            AccountInfo a = TestAccount("u-1234", secret, "Speedy");
            AccountStore.Save(P.AccountFile, a);
            // The account file sits in the data folder, so --data moves it like every other
            // launcher file.
            Expect(File.Exists(P.AccountFile) && Path.GetFileName(P.AccountFile) == "account.dat"
                   && Path.GetDirectoryName(P.AccountFile) == P.Root,
                   "written as account.dat in the data folder (which --data moves, like every other path)");
            Expect(!File.Exists(P.AccountFile + ".tmp"), "no temporary file left behind");
            byte[] raw = File.ReadAllBytes(P.AccountFile);
            // The secret must appear neither as UTF-8 nor as UTF-16 bytes, so plain storage in
            // either encoding would fail.
            Expect(IndexOf(raw, Encoding.UTF8.GetBytes(secret)) < 0 && IndexOf(raw, Encoding.Unicode.GetBytes(secret)) < 0,
                   "the secret is not readable in the file");
            Expect(IndexOf(raw, Encoding.UTF8.GetBytes("Speedy")) < 0, "nor is the name");
            // Decrypting with the current user's scope and the fixed entropy must give exactly
            // this JSON text, field order included.
            string plain = Encoding.UTF8.GetString(ProtectedData.Unprotect(raw, DocumentedEntropy, DataProtectionScope.CurrentUser));
            Expect(plain == "{\"id\":\"u-1234\",\"secret\":\"" + secret + "\",\"name\":\"Speedy\"}", "decrypts to exactly {\"id\":...,\"secret\":...,\"name\":...}");
            bool foreign = false;
            // A different entropy must make Unprotect throw CryptographicException; otherwise the
            // entropy would not be part of the protection.
            try { ProtectedData.Unprotect(raw, Encoding.UTF8.GetBytes("something else"), DataProtectionScope.CurrentUser); }
            catch (CryptographicException) { foreign = true; }
            Expect(foreign, "cannot be decrypted without the right entropy");

            AccountInfo back = AccountStore.Load(P.AccountFile);
            Expect(back != null && back.Id == "u-1234" && back.Secret == secret && back.Name == "Speedy", "read back unchanged");
            // Quotes, a backslash and non-ASCII letters in every field check that the JSON written
            // and read back escapes them correctly.
            AccountInfo tricky = TestAccount("u \"quoted\" \\ id", "sek-" + Guid.NewGuid().ToString("N") + "\"\\", "Näme.中_-");
            AccountStore.Save(P.AccountFile, tricky);
            back = AccountStore.Load(P.AccountFile);
            Expect(back != null && back.Id == tricky.Id && back.Secret == tricky.Secret && back.Name == tricky.Name,
                   "quotes, backslashes and non-English letters survive");
            // A damaged ciphertext counts as not signed in (never as a crash).
            raw = File.ReadAllBytes(P.AccountFile);
            // Flipping bits in one byte halfway through damages the ciphertext; Load must then
            // return null instead of throwing.
            raw[raw.Length / 2] ^= 0x33;
            File.WriteAllBytes(P.AccountFile, raw);
            Expect(AccountStore.Load(P.AccountFile) == null, "a damaged file counts as not signed in");
            // A plain (unencrypted) file is not read either: it could have been written by anyone.
            File.WriteAllText(P.AccountFile, "{\"id\":\"plain\",\"secret\":\"plain\",\"name\":\"plain\"}");
            Expect(AccountStore.Load(P.AccountFile) == null, "an unencrypted file is not accepted");
            Expect(AccountStore.Delete(P.AccountFile) && !File.Exists(P.AccountFile), "delete removes it");
        }

        /// <summary>
        /// Plain search for a byte sequence; returns the first offset or -1, and an empty needle
        /// matches at 0.
        /// </summary>
        static int IndexOf(byte[] hay, byte[] needle)
        {
            for (int i = 0; i + needle.Length <= hay.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && hay[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }

        /// <summary>
        /// The entropy the account file is expected to be protected with; the round-trip test
        /// decrypts with it directly.
        /// </summary>
        static readonly byte[] DocumentedEntropy = Encoding.UTF8.GetBytes("GalvoRa account v1");

        static void SignInParsing()
        {
            // A full account answer carries id, secret, name and code, and HasAccount is true.
            SignInReply r = SignInReply.Parse("{\"ok\":true,\"id\":\"u1\",\"secret\":\"s1\",\"name\":\"Speedy\",\"code\":\"RT-ABCDE\"}");
            Expect(r.Ok && r.HasAccount && r.Id == "u1" && r.Secret == "s1" && r.Name == "Speedy" && r.Code == "RT-ABCDE", "an account answer is read");
            r = SignInReply.Parse("{\"ok\":true,\"needsUsername\":true,\"signup\":\"tok\",\"message\":\"Almost there: pick your username.\"}");
            Expect(r.Ok && !r.HasAccount && r.NeedsUsername && r.Signup == "tok" && r.Message == "Almost there: pick your username.", "a pick-a-username answer is read");
            r = SignInReply.Parse("{\"ok\":false,\"expired\":true,\"message\":\"Too slow.\"}");
            Expect(!r.Ok && r.Expired && r.Message == "Too slow.", "an expired answer is read");
            r = SignInReply.Parse("{\"ok\":false,\"signedOut\":true}");
            Expect(!r.Ok && r.SignedOut && r.Message == null, "a signed-out answer is read");
            r = SignInReply.Parse("{\"ok\":true,\"name\":\"Speedy\",\"code\":\"RT-ABCDE\",\"level\":7}");
            Expect(r.Ok && !r.HasAccount && r.Level == 7, "a /me answer is read");
            // A message is one clean line, never more than 200 characters.
            r = SignInReply.Parse("{\"ok\":false,\"message\":\"Line one\\r\\nline\\u0007 two " + new string('x', 400) + "\"}");
            // The raw message holds CRLF, a bell character and 400 extra characters; the expected
            // result is one line of at most 200 characters.
            Expect(r.Message.StartsWith("Line one line two", StringComparison.Ordinal) && r.Message.Length <= 200, "a message is shown as one clean line of limited length");
            // Answers that are not the service's JSON are rejected.
            foreach (string bad in new[] { "<html>502</html>", "[1]", "{}", "{\"ok\":\"yes\"}", "" })
            {
                // Each of these inputs must make Parse throw FormatException, including an empty
                // object and an ok field that is not a boolean.
                bool rejected = false;
                try { SignInReply.Parse(bad); } catch (FormatException) { rejected = true; }
                Expect(rejected, "an answer that is not the service's JSON is not accepted");
            }
            // Examples of the e-mail rule: one @ with text on both sides and no spaces.
            Expect(AccountClient.LooksLikeEmail("a@b.c") && !AccountClient.LooksLikeEmail("a@") && !AccountClient.LooksLikeEmail("@b")
                   && !AccountClient.LooksLikeEmail("a b@c.d") && !AccountClient.LooksLikeEmail("abc") && !AccountClient.LooksLikeEmail("a@b@c"), "e-mail check");
            // A code must be exactly six digits: five, seven or a letter fail.
            Expect(AccountClient.LooksLikeCode("123456") && !AccountClient.LooksLikeCode("12345") && !AccountClient.LooksLikeCode("1234567") && !AccountClient.LooksLikeCode("12a456"), "code check: six digits");
            // Usernames are 3 to 16 characters from letters, digits, underscore, hyphen and dot;
            // 16 passes and 17 fails.
            Expect(AccountClient.LooksLikeUsername("abc") && AccountClient.LooksLikeUsername("Speedy_01-x.y") && AccountClient.LooksLikeUsername("abcdefghijklmnop")
                   && !AccountClient.LooksLikeUsername("ab") && !AccountClient.LooksLikeUsername("abcdefghijklmnopq") && !AccountClient.LooksLikeUsername("a b c") && !AccountClient.LooksLikeUsername("a/b"), "username check: 3 to 16 of letters, digits, _ - .");
            // A sign-in request to any address but the one service address is refused
            // before it is sent.
            bool refused = false;
            // PostJson must refuse an address that is not the service before sending; the 2000 is
            // passed as the timeout argument.
            try { Net.PostJson("https://example.com/api/launcher/start", "{}", 2000, out int _); } catch (IOException) { refused = true; }
            Expect(refused, "a sign-in request to any address but the service is refused before it is sent");
            Expect(!Net.UseLocalService("http://example.com:8080") && !Net.UseLocalService("https://127.0.0.1:1") && !Net.UseLocalService("http://127.0.0.1.evil.example:80") && Net.ServiceIsSite && Net.ServiceBase == Net.SiteBase, "--service accepts only http://127.0.0.1 or http://localhost");
        }

        static MainForm NewForm()
        {
            // No source is given, so the window works with the service set by WithService.
            MainForm form = new MainForm(new Options { Data = P.Root }, P);
            IntPtr handle = form.Handle;                  // created, never shown
            if (handle == IntPtr.Zero) throw new Exception("no window handle");
            // TestNoLaunch makes PLAY count in TestPlayStarts instead of starting a game.
            form.TestNoLaunch = true;
            return form;
        }

        // The sign-in call from the window must end before the test goes on.
        static void WaitSignIn(MainForm f)
        {
            // The do-while pumps messages at least once before reading the busy flag, so a request
            // that has only just been started is still waited for.
            Stopwatch sw = Stopwatch.StartNew();
            do
            {
                Application.DoEvents();
                Thread.Sleep(5);
                if (sw.Elapsed.TotalSeconds > 30) throw new Exception("the sign-in was still busy after 30 seconds");
            }
            while (f.TestSignInBusy);
            Application.DoEvents();
        }

        // One step: the text is typed, the main button is clicked and the request runs
        // to an answer.
        static void Submit(MainForm f, string text) { f.TestType(text); f.TestClick("main"); WaitSignIn(f); }

        /// <summary>
        /// A fresh install of build A, so the window has an installed, current game.
        /// </summary>
        static LatestInfo InstalledAndCurrent(FakeService s) { return InstallFresh(s, BuildA()); }

        static void SignInExisting()
        {
            WithService(s =>
            {
                LatestInfo li = InstalledAndCurrent(s);
                // AddAccount makes the address an existing account on the fake service, so a right
                // code signs straight in.
                string id = s.AddAccount(TestEmail, "Speedy", 7);
                AccountStore.Delete(P.AccountFile);
                using (MainForm f = NewForm())
                {
                    f.TestSetLatest(li);
                    ViewState vs = f.TestView();
                    Expect(vs.SignIn && vs.Headline == "SIGN IN TO PLAY" && vs.ButtonText == "SEND CODE" && vs.ButtonEnabled,
                           "the panel shows: " + vs.Headline + " / " + vs.ButtonText);
                    Expect(vs.AccountLine == null && !vs.LinksEnabled, "nobody is signed in; REPAIR is off");
                    Expect(vs.Sub == "We'll email you a 6-digit code. No password needed." && !vs.SubIsError, "with a line of help under the field");
                    Expect(f.TestFieldShown && f.TestFieldText == "", "the text box is there and empty");
                    // The scale is taken from the window width again, so the pixel and box checks
                    // match any display scale.
                    float scale = f.ClientSize.Width / 980f;
                    // Where the big button was: the field, cream inside.
                    Expect(Near(PixelAt(f, 625, 342, scale), Palette.Cream), "the field is painted where the big button used to be");
                    Expect(!Near(PixelAt(f, 664, 398, scale), Palette.Yellow), "and there is no big yellow PLAY button");

                    // With an empty field none of the three triggers may send a request or start
                    // the game.
                    f.TestClick("main");          // empty field: nothing is sent, nothing starts
                    f.TestKey(Keys.Return);
                    f.TestKey(Keys.Space);
                    Expect(f.TestPlayStarts == 0 && s.StartRequests == 0, "an empty field: nothing is sent, nothing starts");
                    Expect(f.TestView().Sub == "Type your email address first." && f.TestView().SubIsError, "it asks for the address");

                    // Text the window receives (not its own box) still ends up in the box.
                    f.TestPostedChar('x'); f.TestPostedChar('y'); f.TestPostedChar('\b');
                    // Of x, y and a backspace sent to the window, the backspace removes y, leaving
                    // x.
                    Expect(f.TestFieldText == "x", "characters sent to the window itself end up in the text box (was '" + f.TestFieldText + "')");
                    // The text box lies inside the painted field.
                    TextBox tb = f.TestField;
                    RectangleF fr = LauncherView.FieldFrame;
                    // The box must stay 3 base pixels inside the painted frame on each side,
                    // scaled; at scale 1.5 that is 4.5 pixels.
                    Expect(tb.Left >= (fr.Left + 3) * scale && tb.Right <= (fr.Right - 3) * scale && tb.Top >= (fr.Top + 3) * scale && tb.Bottom <= (fr.Bottom - 3) * scale,
                           "the text box lies inside the painted field (" + tb.Bounds + " at scale " + scale.ToString("0.##", CultureInfo.InvariantCulture) + ")");
                    // At least 18 base pixels tall and its centre within 2 pixels of the frame's
                    // centre.
                    Expect(tb.Height >= 18 * scale && Math.Abs((tb.Top + tb.Bottom) / 2f - (fr.Top + fr.Height / 2) * scale) <= 2, "tall enough for its text and centred in the field");
                    Expect(tb.BorderStyle == BorderStyle.None && tb.BackColor.ToArgb() == Palette.Cream.ToArgb() && tb.ForeColor.ToArgb() == Palette.Ink.ToArgb() && !tb.Multiline,
                           "border-less, cream background, ink text, one line");
                    // Segoe UI comes with Windows; elsewhere the system's fallback font stands in.
                    Expect((!windows || tb.Font.Name.StartsWith("Segoe UI", StringComparison.Ordinal)) && Math.Abs(tb.Font.Size - 17f * scale) < 0.5f,
                           "in the launcher's text font (" + tb.Font.Name + " " + tb.Font.Size + ")");

                    // Type the address, send it: the answer says a code is on its way.
                    f.TestType(TestEmail);
                    f.TestClick("main");
                    vs = f.TestView();
                    // While the request runs, the button is off and the box cannot be typed into.
                    Expect(!vs.ButtonEnabled && f.TestFieldLocked, "while the request runs the button is off and the box is locked");
                    f.TestClick("main");          // busy: this click does nothing
                    WaitSignIn(f);
                    // Exactly one start request shows the second click during the busy state was
                    // ignored.
                    Expect(s.StartRequests == 1, "one request was sent (was " + s.StartRequests + ")");
                    vs = f.TestView();
                    Expect(vs.SignIn && vs.Headline == "ENTER YOUR CODE" && vs.ButtonText == "SIGN IN" && vs.ButtonEnabled, "code step: " + vs.Headline + " / " + vs.ButtonText);
                    Expect(vs.Sub == "Code sent. Check your inbox." && !vs.SubIsError, "the service's message is shown as it is");
                    Expect(vs.LinkResend == "SEND A NEW CODE" && vs.LinkBack == "CHANGE EMAIL", "with a new-code link and a way back");
                    Expect(f.TestFieldText == "" && !f.TestFieldLocked, "the box is empty and usable again");

                    // A wrong length is not sent; a wrong code is, and the step stays.
                    Submit(f, "12345");
                    // A five-digit code is refused locally: no verify request, and the sub-line
                    // becomes an error.
                    Expect(s.VerifyRequests == 0 && f.TestView().SubIsError, "five digits are not sent");
                    Submit(f, WrongCode);
                    vs = f.TestView();
                    Expect(s.VerifyRequests == 1 && vs.Headline == "ENTER YOUR CODE" && vs.Sub == "That code is not right." && vs.SubIsError,
                           "wrong code: stays on the step with the service's message");
                    Expect(!File.Exists(P.AccountFile), "nothing is stored for a wrong code");

                    // Six digits, with spaces in them: verified, account stored, panel gone.
                    f.TestType("code: 731 946 !");
                    // Typed text is cut down to digits, so the field holds just the six digits of
                    // the pasted text.
                    Expect(f.TestFieldText == "731946", "a pasted code is reduced to its six digits");
                    f.TestKey(Keys.Return);       // Enter sends it
                    WaitSignIn(f);
                    vs = f.TestView();
                    Expect(!vs.SignIn && vs.AccountLine == "SIGNED IN AS SPEEDY" && vs.CanSignOut, "signed in: " + (vs.AccountLine ?? "(no account line)"));
                    Expect(vs.ButtonText == "PLAY" && vs.LinksEnabled && !f.TestFieldShown, "the big button is back (PLAY) and the text box is gone");
                    AccountInfo acc = AccountStore.Load(P.AccountFile);
                    // The stored account must match one the fake service knows, with the same id,
                    // secret and name.
                    Expect(acc != null && acc.Secret == id && acc.Name == "Speedy" && s.HasAccount(acc.Id, acc.Secret, acc.Name), "account.dat holds the id, secret and name the service gave");
                    // And the big button now plays.
                    f.TestClick("main");
                    Expect(f.TestPlayStarts == 1, "now PLAY starts the game");
                    Expect(!f.Visible, "the window was never shown");
                }
            });
        }

        /// <summary>
        /// The new address has no account yet, so a right code leads to the username step.
        /// </summary>
        static void SignInNewAccount()
        {
            WithService(s =>
            {
                s.AddAccount(TestEmail, "Speedy", 7);
                AccountStore.Delete(P.AccountFile);
                using (MainForm f = NewForm())
                {
                    f.TestSetLatest(null);
                    // The fake service refuses this address; its message is shown and the step
                    // stays the same.
                    Submit(f, "blocked@example.com");              // refused by the service: stays
                    ViewState vs = f.TestView();
                    Expect(vs.Headline == "SIGN IN TO PLAY" && vs.Sub == "Too many codes. Wait a minute." && vs.SubIsError,
                           "a refusal from the service is shown as it is, on the same step");

                    Submit(f, NewEmail);
                    Submit(f, "731946");          // correct: this address is not an account yet
                    vs = f.TestView();
                    Expect(vs.SignIn && vs.Headline == "PICK A USERNAME" && vs.ButtonText == "CREATE ACCOUNT", "username step: " + vs.Headline);
                    Expect(vs.Sub == "Almost there: pick your username." && !vs.SubIsError
                           && vs.LinkBack == "START OVER" && vs.LinkResend == null, "with the service's message");
                    Expect(!File.Exists(P.AccountFile), "nothing is stored yet");

                    // A two-character name breaks the local rule, so no signup request is sent.
                    Submit(f, "ab");              // the launcher knows the name rules: not sent at all
                    Expect(s.SignupRequests == 0 && f.TestView().Sub == "3 to 16 characters: letters, digits, _ - ." && f.TestView().SubIsError, "a name that is too short is not sent");
                    // The name is taken on the fake service, so one signup request is sent and the
                    // step stays with the service's message.
                    Submit(f, "speedy");          // taken: reported, and still on the username step
                    vs = f.TestView();
                    Expect(s.SignupRequests == 1 && vs.Headline == "PICK A USERNAME" && vs.Sub == "That username is taken." && vs.SubIsError,
                           "taken name: stays on the step with the service's message");
                    Submit(f, "Rifty_01");
                    vs = f.TestView();
                    Expect(!vs.SignIn && vs.AccountLine == "SIGNED IN AS RIFTY_01", "signed in with the new account: " + (vs.AccountLine ?? "(none)"));
                    AccountInfo acc = AccountStore.Load(P.AccountFile);
                    Expect(acc != null && acc.Name == "Rifty_01" && s.HasAccount(acc.Id, acc.Secret, "Rifty_01"), "account.dat holds the new account");
                }
            });
        }

        static void SignInExpiredAndLinks()
        {
            WithService(s =>
            {
                AccountStore.Delete(P.AccountFile);
                using (MainForm f = NewForm())
                {
                    f.TestSetLatest(null);

                    // SEND A NEW CODE and CHANGE EMAIL from the code step.
                    Submit(f, NewEmail);
                    Expect(f.TestView().Headline == "ENTER YOUR CODE", "on the code step");
                    // A half-typed code checks that SEND A NEW CODE empties the box.
                    f.TestType("12");                 // half typed, then asked again
                    f.TestClick("resend");            // SEND A NEW CODE asks again
                    WaitSignIn(f);
                    ViewState vs = f.TestView();
                    Expect(s.StartRequests == 2 && vs.Headline == "ENTER YOUR CODE" && vs.Sub == "Code sent. Check your inbox." && f.TestFieldText == "",
                           "SEND A NEW CODE asks again and stays on the code step");
                    // CHANGE EMAIL goes back one step and puts the earlier address back in the
                    // box.
                    f.TestClick("back");              // CHANGE EMAIL: back, address still filled in
                    vs = f.TestView();
                    Expect(vs.Headline == "SIGN IN TO PLAY" && f.TestFieldText == NewEmail && vs.Sub == "We'll email you a 6-digit code. No password needed.",
                           "CHANGE EMAIL goes back with the address still filled in");

                    // A signup that ran out while a username was asked for: back on the
                    // email step with the service's message.
                    s.ExpireSignups = true;
                    // The address is still in the box, so clicking the main button sends it again
                    // for a fresh code.
                    f.TestClick("main");
                    WaitSignIn(f);
                    Submit(f, "731946");
                    Expect(f.TestView().Headline == "PICK A USERNAME", "on the username step");
                    Submit(f, "Latecomer");
                    vs = f.TestView();
                    Expect(vs.SignIn && vs.Headline == "SIGN IN TO PLAY" && vs.Sub == "That took too long. Start again with your email." && vs.SubIsError,
                           "expired signup: back on the email step with the service's message (" + vs.Headline + ")");
                    Expect(f.TestFieldText == NewEmail && !File.Exists(P.AccountFile), "the address is still there; nothing was stored");
                }
            });
        }

        static void SignedOutByService()
        {
            WithService(s =>
            {
                LatestInfo li = InstalledAndCurrent(s);
                AccountStore.Save(P.AccountFile, TestAccount("u-gone", "sek-" + Guid.NewGuid().ToString("N"), "Ghost"));
                using (MainForm f = NewForm())
                {
                    f.TestSetLatest(li);
                    Expect(f.TestView().AccountLine == "SIGNED IN AS GHOST", "the stored sign-in is used at first");
                    // Starts the check of the stored sign-in; the view must show the busy state at
                    // once.
                    f.TestStartAccountCheck();
                    ViewState vs = f.TestView();
                    Expect(!vs.ButtonEnabled && vs.Headline == "SIGNING IN" && !vs.CanSignOut, "while the service is asked nothing can be clicked (" + vs.Headline + ")");
                    // Clicking during the check does nothing; afterwards the service has said this
                    // sign-in is over.
                    f.TestClick("main");
                    WaitSignIn(f);
                    vs = f.TestView();
                    Expect(s.MeRequests == 1 && vs.SignIn && vs.Headline == "SIGN IN TO PLAY", "the sign-in panel is shown");
                    Expect(vs.Sub == "You were signed out. Sign in again to play." && vs.SubIsError && vs.AccountLine == null,
                           "with a line saying they were signed out");
                    Expect(!File.Exists(P.AccountFile), "account.dat was deleted");
                    f.TestClick("main");          // SEND CODE is on offer: it asks for the address first
                    f.TestKey(Keys.Return);
                    Expect(f.TestPlayStarts == 0, "PLAY never started");
                }
            });
        }

        /// <summary>
        /// Two service instances in a row: the second reuses the account file the first one saved,
        /// so the order of the two blocks matters.
        /// </summary>
        static void ServiceUnreachableAtStart()
        {
            // No answer at all: stays signed in, PLAY works.
            WithService(s =>
            {
                InstalledAndCurrent(s);
                // Disposing the service early leaves its address refusing connections, which is
                // how an unreachable service is staged.
                s.Dispose();      // the address now refuses connections
                AccountStore.Save(P.AccountFile, TestAccount("u-offline", "sek-" + Guid.NewGuid().ToString("N"), "Offliner"));
                using (MainForm f = NewForm())
                {
                    f.TestSetLatest(null);
                    f.TestStartAccountCheck();
                    WaitSignIn(f);
                    ViewState vs = f.TestView();
                    Expect(!vs.SignIn && vs.AccountLine == "SIGNED IN AS OFFLINER" && vs.ButtonText == "PLAY",
                           "still signed in, PLAY offered (" + vs.Headline + ")");
                    Expect(AccountStore.Load(P.AccountFile) != null, "account.dat is still there");
                    f.TestClick("main");
                    Expect(f.TestPlayStarts == 1, "and PLAY works (bots, offline)");
                }
            });
            // An answer that is not the service's JSON (an error page): keeps the sign-in.
            WithService(s =>
            {
                // The second service answers the account check with a non-JSON body; the sign-in
                // saved in the first block must survive it.
                s.MeAnswersGarbage = true;
                using (MainForm f = NewForm())
                {
                    f.TestSetLatest(null);
                    f.TestStartAccountCheck();
                    WaitSignIn(f);
                    Expect(s.MeRequests == 1 && !f.TestView().SignIn && f.TestView().AccountLine == "SIGNED IN AS OFFLINER"
                           && File.Exists(P.AccountFile), "an error page instead of an answer: still signed in");
                }
            });
        }

        // A name changed on the service is taken over at the next start.
        static void NameRefreshedAtStart()
        {
            // Signs in through the window so the account file holds the name the service gave at
            // that time.
            WithService(s =>
            {
                AccountStore.Delete(P.AccountFile);
                s.AddAccount(TestEmail, "Speedy", 7);
                using (MainForm f = NewForm())
                {
                    f.TestSetLatest(null);
                    Submit(f, TestEmail);
                    Submit(f, "731946");
                    Expect(f.TestView().AccountLine == "SIGNED IN AS SPEEDY", "signed in");
                }
                // Only the service's record changes; the account file still says Speedy until the
                // next start checks it.
                s.Rename(TestEmail, "Speedier");             // changed on the service, not here
                using (MainForm f = NewForm())
                {
                    f.TestSetLatest(null);
                    Expect(f.TestView().AccountLine == "SIGNED IN AS SPEEDY" && !f.TestFieldShown, "started signed in, no sign-in panel");
                    f.TestStartAccountCheck();
                    WaitSignIn(f);
                    Expect(s.MeRequests == 1 && f.TestView().AccountLine == "SIGNED IN AS SPEEDIER",
                           "the name the service has now is shown");
                    AccountInfo acc = AccountStore.Load(P.AccountFile);
                    Expect(acc != null && acc.Name == "Speedier" && s.HasAccount(acc.Id, acc.Secret, "Speedier"), "and stored; id and secret are unchanged");
                }
            });
        }

        static void WindowStartCheck()
        {
            WithService(s =>
            {
                InstalledAndCurrent(s);
                s.Status = new ServerStatus { Online = true, Players = 12, Matches = 3, Servers = 2 };
                s.News = "News from the service\nA line of it.";
                using (MainForm f = NewForm())
                {
                    // Starts the window's own start-up checks, which ask the service for status
                    // and news.
                    f.TestStartChecks();
                    ViewState vs = f.TestView();
                    // The answers arrive on the UI thread, so messages are pumped until both are in.
                    for (Stopwatch sw = Stopwatch.StartNew(); (vs.ServerText == "CONNECTING..." || vs.NewsTitle != "NEWS FROM THE SERVICE") && sw.Elapsed.TotalSeconds < 10; vs = f.TestView())
                    { Application.DoEvents(); Thread.Sleep(5); }
                    Expect(vs.ServerText == "SERVERS ONLINE - 12 PLAYING", "the server line comes from the service (" + vs.ServerText + ")");
                    Expect(vs.NewsTitle == "NEWS FROM THE SERVICE" && vs.NewsLines.Count == 1, "the news comes from the service (" + vs.NewsTitle + ")");
                }
            });
        }

        static void SignOutAndNoPlay()
        {
            WithService(s =>
            {
                LatestInfo li = InstalledAndCurrent(s);
                s.AddAccount(TestEmail, "Speedy", 7);
                AccountStore.Delete(P.AccountFile);
                using (MainForm f = NewForm())
                {
                    f.TestSetLatest(li);
                    Submit(f, TestEmail);
                    Submit(f, "731946");
                    f.TestClick("main");
                    f.TestKey(Keys.Return); f.TestKey(Keys.Space);
                    // Signed in, the button, Enter and Space each start the game once, giving 3.
                    Expect(f.TestPlayStarts == 3, "signed in: the button, Enter and Space all start the game");
                    // Puts the window into the state after a start that failed, where PLAY starts
                    // a retry.
                    f.TestAfterSplashFailed();                       // PLAY again -> retry path
                    f.TestClick("signout");
                    ViewState vs = f.TestView();
                    Expect(vs.Dialog != null && vs.Dialog.Title == "SIGN OUT?" && vs.Dialog.NoText == "CANCEL", "SIGN OUT asks first");
                    Expect(File.Exists(P.AccountFile), "nothing is deleted before the answer");
                    f.TestKey(Keys.Escape);
                    vs = f.TestView();
                    Expect(vs.Dialog == null && vs.AccountLine == "SIGNED IN AS SPEEDY" && File.Exists(P.AccountFile), "CANCEL keeps the sign-in");
                    f.TestClick("signout");
                    f.TestClick("dlg-yes");
                    vs = f.TestView();
                    Expect(vs.Dialog == null && vs.SignIn && vs.Headline == "SIGN IN TO PLAY" && vs.AccountLine == null && f.TestFieldShown, "after YES the sign-in panel is back");
                    Expect(!File.Exists(P.AccountFile), "account.dat was deleted");
                    // Signed out after an earlier PLAY: neither the button, nor Enter nor
                    // Space starts the game, and REPAIR is refused too.
                    f.TestClick("main"); f.TestKey(Keys.Return); f.TestKey(Keys.Space);
                    f.TestClick("repair");
                    // Still 3: none of the triggers, the retry path included, started the game
                    // after signing out.
                    Expect(f.TestPlayStarts == 3, "signed out: no PLAY by button, Enter, Space or the did-not-start retry");
                    Expect(f.TestView().Dialog == null && !f.TestBusy, "and REPAIR does nothing");
                    // Signing in again works; with account.dat gone the button does not start the game.
                    Submit(f, TestEmail);
                    Submit(f, "731946");
                    Expect(f.TestView().AccountLine == "SIGNED IN AS SPEEDY", "signed in again");
                    AccountStore.Delete(P.AccountFile);
                    f.TestClick("main");
                    vs = f.TestView();
                    // The window sees on PLAY that the account file is gone and goes back to the
                    // sign-in panel with an error instead of starting.
                    Expect(f.TestPlayStarts == 3 && vs.SignIn && vs.SubIsError, "without account.dat PLAY does not start and the sign-in panel comes back");
                }
            });
        }

        static void FirstInstallRecords()
        {
            WithService(s =>
            {
                Wipe();
                FakeBuild build = BuildA();
                s.SetBuild(build);
                GameInstaller g = OnlineInstaller();
                LatestInfo li = g.FetchLatest();
                // The service's download answer names the build and the address of its file list.
                Expect(li.Build == build.Name && li.ManifestUrl != null
                       && li.ManifestUrl.ToString() == s.Base + "/download/manifest.json", "/api/download names the build and the file list");
                Expect(!g.CanPatch(li), "no game yet: nothing to patch");
                g.Install(li, null, CancellationToken.None);
                // With no game on disk the whole zip is used, and exactly its bytes are
                // transferred.
                Expect(g.LastStats.UsedZip && !g.LastStats.UsedPatch && g.LastStats.BytesTransferred == s.ZipBytes, "the zip was downloaded");
                Expect(s.ZipRequests == 1 && s.FileRequests == 0 && s.ManifestRequests == 0, "and nothing else");
                ExpectFiles(build);
                Expect(VersionOnDisk() == build.ZipName, "version.txt names the zip");
                Expect(File.Exists(P.RecordFile), "installed.json was written");
                LocalRecord rec = LocalRecord.Load(P.RecordFile);
                Expect(rec.Build == build.Name && rec.Files.Count == build.Paths.Count,
                       "it lists every file (" + rec.Files.Count + " of " + build.Paths.Count + ")");
                foreach (string p in build.Paths)
                {
                    RecordEntry e = rec.Find(p);
                    FileInfo fi = new FileInfo(GameFile(p));
                    // Each record entry must hold the file's size, SHA-256 and last write time in
                    // ticks, the values a later update compares against.
                    Expect(e != null && e.Size == build.Data[p].Length && e.Sha256 == Hashing.OfBytes(build.Data[p]) && e.Time == fi.LastWriteTimeUtc.Ticks,
                           "with size, time and SHA-256 of " + p);
                }
                Expect(ViewBuilder.Decide(ModelFor(OnlineInstaller(), li)) == MainAction.Play, "button is PLAY");
            });
        }

        static void PatchChangedFiles()
        {
            WithService(s =>
            {
                InstallFresh(s, BuildA());
                FakeBuild b = BuildB();
                s.SetBuild(b);
                s.ZipRequests = 0;
                long patchBytes = PatchBytesAtoB(b);
                GameInstaller g = OnlineInstaller();
                LatestInfo li = g.FetchLatest();
                Model model = ModelFor(g, li);
                Expect(ViewBuilder.Decide(model) == MainAction.Update, "button is UPDATE");
                PatchEstimate est = g.EstimatePatch(li);
                // The estimate must be exact and match the counted patch: 3 files and
                // PatchBytesAtoB bytes, and the zip not chosen.
                Expect(est != null && est.Exact && est.Files == 3 && est.Bytes == patchBytes && !est.UseZip,
                       "the patch is known in advance: 3 files, " + patchBytes + " bytes");
                Expect(s.FileRequests == 0, "working that out downloaded no file");
                // The button shows the patch's size once it is known.
                ViewState vs = ViewBuilder.Build(model, "1.1.0");
                // Before the estimate is set, the text promises a patch but shows neither a size
                // tag nor the whole zip's size.
                Expect(vs.Sub.IndexOf("Only the files that changed", StringComparison.Ordinal) >= 0
                       && vs.ButtonTag == null && vs.Sub.IndexOf(Fmt.Bytes(li.Bytes), StringComparison.Ordinal) < 0, "before the size is known the text promises a patch and does not show the whole game's size");
                model.Patch = est;
                vs = ViewBuilder.Build(model, "1.1.0");
                Expect(vs.ButtonText == "UPDATE" && vs.ButtonTag == Fmt.Bytes(patchBytes)
                       && vs.Sub.IndexOf("3 files, " + Fmt.Bytes(patchBytes), StringComparison.Ordinal) >= 0,
                       "then it shows the patch: " + vs.Sub + " [" + vs.ButtonTag + "]");

                ProgressInfo seen = null;
                s.ManifestRequests = 0;
                g.Install(li, p => { if (p.Phase == Phase.Downloading && p.Done > 0) seen = p; }, CancellationToken.None);
                DownloadStats st = g.LastStats;
                Expect(st.UsedPatch && !st.UsedZip, "updated file by file");
                Expect(st.PatchFiles == 3 && st.FilesFetched == 3 && st.PatchBytes == patchBytes && st.BytesTransferred == patchBytes,
                       "3 files, " + patchBytes + " bytes fetched (was " + st.FilesFetched + " files, " + st.BytesTransferred + " bytes)");
                // One file removed, and none of the unchanged files read, because their recorded
                // size and time still match.
                Expect(st.FilesDeleted == 1 && st.FilesHashed == 0, "1 file removed; no installed file had to be read (hashed " + st.FilesHashed + ")");
                Expect(s.FileRequests == 3 && s.ZipRequests == 0 && s.ManifestRequests == 1,
                       "the service was asked for the list once, 3 files and no zip");
                Expect(s.FilesServed.Contains("GalvoRa.exe") && s.FilesServed.Contains("GalvoRa_Data/level1") && s.FilesServed.Contains("GalvoRa_Data/level2"),
                       "exactly the changed and the new file");
                ExpectFiles(b);
                Expect(!Directory.Exists(Path.Combine(P.GameDir, "Extras")), "the removed file's folder is gone too");
                Expect(VersionOnDisk() == b.ZipName, "version.txt names the new build");
                ExpectNoPatchLeftovers();
                Expect(!Directory.Exists(P.DownloadDir), "the download folder is gone");
                Expect(ViewBuilder.Decide(ModelFor(OnlineInstaller(), li)) == MainAction.Play, "after a restart the button is PLAY");
                Expect(seen != null && seen.IsPatch && seen.Files == 3 && seen.Total == patchBytes,
                       "progress counts the patch's files and bytes");
                ViewState wording = ViewBuilder.Build(new Model { SignedIn = true, Working = true, Progress = seen }, "1.1.0");
                Expect(wording.Headline == "UPDATING" && wording.Detail.StartsWith("3 FILES, " + Fmt.Bytes(patchBytes), StringComparison.Ordinal) && wording.CanCancel,
                       "wording: " + wording.Headline + ": " + wording.Detail);

                // A second run when already current: nothing is fetched again.
                GameInstaller g2 = OnlineInstaller();
                // Deleting version.txt makes the game look outdated although its files already
                // match build B.
                File.Delete(P.VersionFile);                  // make the check look stale
                g2.Install(li, null, CancellationToken.None);
                // The patch is worked out again but finds nothing to fetch or hash; the service
                // file count stays at 3.
                Expect(g2.LastStats.UsedPatch && g2.LastStats.PatchFiles == 0 && g2.LastStats.FilesHashed == 0 && g2.LastStats.BytesTransferred == 0 && s.FileRequests == 3,
                       "nothing to fetch, nothing hashed the second time");
                Expect(VersionOnDisk() == b.ZipName, "version.txt was written again");
            });
        }

        static void RehashWhenTouched()
        {
            WithService(s =>
            {
                FakeBuild a = BuildA();
                InstallFresh(s, a);
                // level0: a new time, same bytes.
                File.SetLastWriteTimeUtc(GameFile("GalvoRa_Data/level0"), new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc));
                // UnityPlayer.dll: new bytes and a new time.
                byte[] changed = Noise(99, a.Data["UnityPlayer.dll"].Length);
                File.WriteAllBytes(GameFile("UnityPlayer.dll"), changed);
                File.SetLastWriteTimeUtc(GameFile("UnityPlayer.dll"), new DateTime(2020, 1, 2, 3, 4, 6, DateTimeKind.Utc));

                FakeBuild b = BuildB();
                s.SetBuild(b);
                GameInstaller g = OnlineInstaller();
                LatestInfo li = g.FetchLatest();
                PatchEstimate est = g.EstimatePatch(li);
                Expect(est != null && !est.Exact, "the size of the update is not claimed to be known while files need a second look");
                // Four fetched: the three files of the A-to-B patch plus UnityPlayer.dll, whose
                // content changed; level0 only had a new time and matched after hashing.
                g.Install(li, null, CancellationToken.None);
                // Only the two files whose times no longer match their records are hashed.
                Expect(g.LastStats.FilesHashed == 2, "exactly the two touched files were hashed again (was " + g.LastStats.FilesHashed + ")");
                // level0 kept: same bytes, new record. UnityPlayer.dll fetched: changed bytes.
                Expect(g.LastStats.FilesFetched == 4 && s.FilesServed.Contains("UnityPlayer.dll") && !s.FilesServed.Contains("GalvoRa_Data/level0"),
                       "the one with other content was fetched, the one with the same content was not (fetched " + g.LastStats.FilesFetched + ")");
                ExpectFiles(b);
            });
        }

        static void RepairByFiles()
        {
            WithService(s =>
            {
                FakeBuild a = BuildA();
                LatestInfo li = InstallFresh(s, a);
                // Damage a file whose time and size the record remembers, and delete another.
                string corrupted = GameFile("GalvoRa_Data/level0");
                DateTime t = File.GetLastWriteTimeUtc(corrupted);
                // A copy is damaged so the build's own bytes stay intact for the checks later.
                byte[] bad = (byte[])a.Data["GalvoRa_Data/level0"].Clone();
                bad[1000] ^= 0xFF;
                File.WriteAllBytes(corrupted, bad);
                // The original time is put back, so size and time still match the record and only
                // hashing can find the damage.
                File.SetLastWriteTimeUtc(corrupted, t);
                File.Delete(GameFile("UnityPlayer.dll"));
                // And a file this build does not have at all.
                Directory.CreateDirectory(Path.Combine(P.GameDir, "junk"));
                File.WriteAllText(Path.Combine(P.GameDir, "junk", "stray.txt"), "not part of the game");

                GameInstaller g = OnlineInstaller();
                Expect(ViewBuilder.Decide(ModelFor(g, li)) == MainAction.Play, "the launcher thinks all is well (PLAY)");
                ProgressInfo seen = null;
                bool normal = g.Repair(li, p => { if (p.Phase == Phase.Checking) seen = p; }, CancellationToken.None);
                DownloadStats st = g.LastStats;
                Expect(normal && st.UsedPatch && !st.UsedZip, "repaired in place, without the zip");
                // Repair hashes every present file whatever its record says: 6 of build A's 7
                // files, since one was deleted.
                Expect(st.FilesHashed == a.Paths.Count - 1, "every installed file was hashed (" + st.FilesHashed + " of " + (a.Paths.Count - 1) + " present)");
                Expect(st.FilesFetched == 2 && st.BytesTransferred == a.Data["GalvoRa_Data/level0"].Length + a.Data["UnityPlayer.dll"].Length,
                       "only the damaged and the missing file were fetched (" + st.FilesFetched + ")");
                // The stray file is deleted, and the only zip request is the one from the first
                // install.
                Expect(st.FilesDeleted == 1 && s.ZipRequests == 1, "the stray file was removed; the zip was not downloaded again");
                ExpectFiles(a);
                ExpectNoPatchLeftovers();
                Expect(seen != null && seen.IsRepair, "progress says it is a repair");
                Expect(ViewBuilder.Build(new Model { SignedIn = true, Working = true, Progress = seen }, "1.1.0").Headline == "REPAIRING", "wording: REPAIRING");

                // A healthy game: everything is hashed, nothing is fetched.
                GameInstaller g2 = OnlineInstaller();
                Expect(g2.Repair(li, null, CancellationToken.None) && g2.LastStats.FilesFetched == 0 && g2.LastStats.PatchFiles == 0
                       && g2.LastStats.FilesHashed == a.Paths.Count, "a healthy game: all hashed, nothing fetched");

                // A service build that has no file list (the older site) still repairs by removing the game.
                s.OldService = true;
                // A service marked old sends no build and no file list, so repair cannot work file
                // by file.
                GameInstaller g3 = OnlineInstaller();
                LatestInfo offline = g3.FetchLatest();
                Expect(offline.Build == null && offline.ManifestUrl == null, "the older service sends no build and no file list");
                // Repair returns false when it fell back to removing the game, and everything it
                // installed is gone.
                Expect(!g3.Repair(offline, null, CancellationToken.None) && !Directory.Exists(P.GameDir) && !File.Exists(P.VersionFile) && !File.Exists(P.RecordFile),
                       "without a file list REPAIR removes the game as before");
                Expect(ViewBuilder.Decide(ModelFor(OnlineInstaller(), offline)) == MainAction.Install, "button is INSTALL");
            });
        }

        static void HashMismatch()
        {
            WithService(s =>
            {
                FakeBuild a = BuildA(), b = BuildB();
                InstallFresh(s, a);
                s.SetBuild(b);
                s.CorruptPath = "GalvoRa_Data/level1";        // the service is serving a bad copy
                GameInstaller g = OnlineInstaller();
                LatestInfo li = g.FetchLatest();
                InstallException e = ExpectInstallFails(g, li, InstallError.BadPackage);
                Expect(e.Message.IndexOf("Nothing was changed", StringComparison.Ordinal) >= 0, "the message says nothing was changed");
                int attempts = 0;
                foreach (string served in s.FilesServed) if (served == "GalvoRa_Data/level1") attempts++;
                // The bad file is expected to be fetched twice, one retry, before the update gives
                // up.
                Expect(attempts == 2, "the bad file was fetched a second time before giving up (" + attempts + ")");
                ExpectFiles(a);                               // untouched, not even the file that updated fine
                Expect(VersionOnDisk() == a.ZipName, "version.txt still names the old build");
                ExpectNoPatchLeftovers();
                string badKey = Hashing.OfBytes(b.Data["GalvoRa_Data/level1"]);
                Expect(!File.Exists(Path.Combine(P.PatchStageDir, badKey)) && !File.Exists(Path.Combine(P.PatchStageDir, badKey + ".part")),
                       "the bad download was thrown away");
                Expect(ViewBuilder.Decide(ModelFor(OnlineInstaller(), li)) == MainAction.Update, "button still says UPDATE");

                s.CorruptPath = null;                          // the service serves the real file again
                s.FilesServed.Clear();
                GameInstaller g2 = OnlineInstaller();
                g2.Install(li, null, CancellationToken.None);
                // The retry fetches level1 and level2; the exe already downloaded and checked in
                // the failed run is taken from the stage and not fetched again.
                Expect(g2.LastStats.FilesFetched == 2 && s.FilesServed.Count == 2 && !s.FilesServed.Contains("GalvoRa.exe"),
                       "the retry fetched the bad file and the one after it, not the one that was already there (" + g2.LastStats.FilesFetched + ")");
                ExpectFiles(b);
            });
        }

        static void BuildChangesMidUpdate()
        {
            WithService(s =>
            {
                FakeBuild a = BuildA();
                InstallFresh(s, a);
                FakeBuild b = BuildB();
                FakeBuild c = b.CopyAs("t1-0003")
                    .Set("GalvoRa.exe", Text("FAKE GalvoRa.exe for the launcher self-test - not a program. build=C\r\n"))
                    .Set("GalvoRa_Data/level2", Noise(34, 170000))
                    .Set("GalvoRa_Data/level3", Noise(35, 40000));
                s.SetBuild(b);
                GameInstaller g = OnlineInstaller();
                LatestInfo li = g.FetchLatest();
                Expect(li.Build == b.Name, "the launcher was told about build " + b.Name);
                // After the first file is fetched the server publishes build C instead of build B.
                bool switched = false;
                // The service switches to build C once, right after the first file is served, so
                // the next file of build B is no longer there.
                s.AfterFile = file => { if (!switched) { switched = true; s.SetBuild(c); } };
                s.ManifestRequests = 0;
                g.Install(li, null, CancellationToken.None);
                DownloadStats st = g.LastStats;
                Expect(s.NotFound >= 1, "the old build's files answered 404");
                // The file list is fetched twice, once for B and once for C, and the stats say the
                // build changed.
                Expect(st.BuildChanged && st.ManifestFetches == 2 && s.ManifestRequests == 2, "the file list was fetched again (" + st.ManifestFetches + " times)");
                ExpectFiles(c);
                Expect(VersionOnDisk() == c.ZipName, "version.txt names the build that was really installed (" + VersionOnDisk() + ")");
                ExpectNoPatchLeftovers();
                LocalRecord rec = LocalRecord.Load(P.RecordFile);
                Expect(rec.Build == c.Name && rec.Files.Count == c.Paths.Count, "installed.json describes that build");

                // And when the build never stands still: the launcher gives up, game untouched.
                InstallFresh(s, a);                            // back to build A
                s.SetBuild(b);
                int n = 0;
                // After each file the build changes again, named t1-1001, t1-1002 and so on, so
                // every new file list goes stale at once.
                s.AfterFile = file => { n++; s.SetBuild(b.CopyAs("t1-1" + n.ToString("000", CultureInfo.InvariantCulture)).Set("GalvoRa.exe", SelfTest.Text("build=moving " + n))); };
                GameInstaller g2 = OnlineInstaller();
                LatestInfo li2 = g2.FetchLatest();
                // With the build never standing still the update fails as DownloadFailed and build
                // A stays as it was.
                ExpectInstallFails(g2, li2, InstallError.DownloadFailed);
                s.AfterFile = null;
                ExpectFiles(a);
                Expect(VersionOnDisk() == a.ZipName, "after giving up the old build is still complete");
            });
        }

        static void PatchCancelAndResume()
        {
            WithService(s =>
            {
                FakeBuild a = BuildA();
                InstallFresh(s, a);
                FakeBuild b = BuildB();
                s.SetBuild(b);
                long exe = b.Data["GalvoRa.exe"].Length, level1 = b.Data["GalvoRa_Data/level1"].Length;
                long patchBytes = PatchBytesAtoB(b);
                GameInstaller g = OnlineInstaller();
                LatestInfo li = g.FetchLatest();
                CancellationTokenSource cts = new CancellationTokenSource();
                bool cancelled = false;
                try
                {
                    // The cancel only fires while Done lies beyond the exe and inside level1, so
                    // the test expects the exe to be fetched first.
                    g.Install(li, p =>
                    {
                        // cancel in the middle of the second file, which is the bigger one
                        if (p.Phase == Phase.Downloading && p.Done > exe && p.Done < exe + level1) cts.Cancel();
                    }, cts.Token);
                }
                catch (OperationCanceledException) { cancelled = true; }
                Expect(cancelled, "the update stopped with a cancel");
                ExpectFiles(a);                                // still the complete old build
                Expect(VersionOnDisk() == a.ZipName, "the game is still the complete old build");
                string part = Path.Combine(P.PatchStageDir, Hashing.OfBytes(b.Data["GalvoRa_Data/level1"]) + ".part");
                long kept = FileUtil.Length(part);
                // The partial level1 must be kept in the stage, named by its SHA-256 plus .part.
                Expect(kept > 0 && kept < level1, "a partly downloaded file was kept (" + kept + " of " + level1 + " bytes)");
                Expect(File.Exists(Path.Combine(P.PatchStageDir, Hashing.OfBytes(b.Data["GalvoRa.exe"]))), "the file that was already complete was kept too");

                Model model = ModelFor(OnlineInstaller(), li);
                Expect(ViewBuilder.Decide(model) == MainAction.Update, "button still says UPDATE");
                s.FilesServed.Clear();
                GameInstaller g2 = OnlineInstaller();
                g2.Install(li, null, CancellationToken.None);
                DownloadStats st = g2.LastStats;
                // Exactly one Range request, starting at the kept length, shows the partial file
                // was continued.
                Expect(s.RangeRequests == 1 && s.LastRangeFrom == kept, "the rest was asked for with Range: bytes=" + kept + "- (was " + s.LastRangeFrom + ")");
                Expect(st.GotPartialContent && st.ResumedFrom == kept, "continued from byte " + kept + " (was " + st.ResumedFrom + ")");
                // Transferred bytes are the patch minus the finished exe minus the kept part, i.e.
                // the rest of level1 plus level2, in 2 files.
                Expect(st.BytesTransferred == patchBytes - exe - kept && st.FilesFetched == 2,
                       "only the missing bytes were fetched (" + st.BytesTransferred + " of " + (patchBytes - exe - kept) + ")");
                Expect(!s.FilesServed.Contains("GalvoRa.exe"), "the complete file was not fetched again");
                ExpectFiles(b);
                ExpectNoPatchLeftovers();
            });
        }

        /// <summary>
        /// First the path and build-name rules on their own, then a full update through a manifest
        /// with a bad entry.
        /// </summary>
        static void PathSafety()
        {
            // The rules, on their own.
            string[] unsafeOnes = { "../escaped.txt", "..", "a/../../escaped.txt", "GalvoRa_Data/../../escaped.txt", "a/..", "a..b/c",
                "/GalvoRa.exe", "/etc/passwd", "C:/Windows/evil.dll", "C:\\Windows\\evil.dll", "c:evil.dll",
                "\\\\server\\share\\evil.dll", "//server/share/evil.dll", "a\\b", "..\\escaped.txt", "a//b", "a/", "",
                "a/./b", "./a", "a:stream", "a/b:stream", "CON", "a/nul.txt", "COM1", "lpt9.bin", "a/b ", "a/b.",
                " a/b", "a?b", "a*b", "a<b", "a|b", "a\"b", "a\tb", "a\0b", new string('x', 300) };
            // Refused shapes include parent steps, absolute, drive and UNC paths, backslashes,
            // empty parts, dot parts, streams, reserved device names, trailing spaces or dots,
            // wildcard and control characters, and a 300-character name.
            foreach (string p in unsafeOnes)
                Expect(!GameManifest.IsSafePath(p), "path refused: '" + p.Replace('\0', '?').Replace('\t', '?') + "'");
            Expect(!GameManifest.IsSafePath(null), "path refused: (none)");
            string[] safeOnes = { "GalvoRa.exe", "GalvoRa_Data/level0", "MonoBleedingEdge/etc/config", "Extras/old notes.txt",
                "a b/c-d_e.f", "GalvoRa_Data/Managed/Assembly-CSharp.dll", "D3D12/D3D12Core.dll", "console.txt" };
            foreach (string p in safeOnes) Expect(GameManifest.IsSafePath(p), "path accepted: '" + p + "'");
            // Build names must be a single plain word: no empty name, dots at the start, slashes,
            // spaces or 80-character names.
            string[] badBuilds = { "", "..", "a/b", "a\\b", "a b", "../x", ".hidden", new string('b', 80) };
            foreach (string b in badBuilds) Expect(!GameManifest.IsSafeBuild(b), "build name refused: '" + b + "'");
            Expect(GameManifest.IsSafeBuild("20261129-2210") && GameManifest.IsSafeBuild("t1-0001"), "build name accepted");

            string sha = new string('a', 64);
            string one = "{\"path\":\"GalvoRa.exe\",\"size\":5,\"sha256\":\"" + sha + "\"}";
            // The second entry's hash is in capitals; the expected result is lower case, so
            // parsing is expected to normalise it.
            GameManifest good = GameManifest.Parse("{\"build\":\"b1\",\"bytes\":9,\"files\":[" + one + ",{\"path\":\"Data/x\",\"size\":4,\"sha256\":\"" + sha.ToUpperInvariant() + "\"}]}");
            Expect(good.Build == "b1" && good.Files.Count == 2 && good.Files[1].Sha256 == sha && good.Files[1].Size == 4, "a good file list is read (SHA-256 in capitals is accepted)");
            // Each list must throw FormatException: a bad path, a name differing only in case, a
            // file and folder clash, a bad or missing size or hash, no exe, no files, a bad or
            // missing build, or the wrong JSON shape.
            string[] badLists = { "{\"build\":\"b1\",\"files\":[" + one + ",{\"path\":\"../x\",\"size\":1,\"sha256\":\"" + sha + "\"}]}",
                "{\"build\":\"b1\",\"files\":[" + one + ",{\"path\":\"C:/x\",\"size\":1,\"sha256\":\"" + sha + "\"}]}",
                "{\"build\":\"b1\",\"files\":[" + one + ",{\"path\":\"/x\",\"size\":1,\"sha256\":\"" + sha + "\"}]}",
                "{\"build\":\"b1\",\"files\":[" + one + ",{\"path\":\"galvoRa.exe\",\"size\":1,\"sha256\":\"" + sha + "\"}]}",
                "{\"build\":\"b1\",\"files\":[" + one + ",{\"path\":\"Data\",\"size\":1,\"sha256\":\"" + sha + "\"},{\"path\":\"data/x\",\"size\":1,\"sha256\":\"" + sha + "\"}]}",
                "{\"build\":\"b1\",\"files\":[" + one + ",{\"path\":\"x\",\"size\":-1,\"sha256\":\"" + sha + "\"}]}",
                "{\"build\":\"b1\",\"files\":[" + one + ",{\"path\":\"x\",\"sha256\":\"" + sha + "\"}]}",
                "{\"build\":\"b1\",\"files\":[" + one + ",{\"path\":\"x\",\"size\":1,\"sha256\":\"abc\"}]}",
                "{\"build\":\"b1\",\"files\":[" + one + ",{\"path\":\"x\",\"size\":1}]}",
                "{\"build\":\"b1\",\"files\":[{\"path\":\"x\",\"size\":1,\"sha256\":\"" + sha + "\"}]}",
                "{\"build\":\"b1\",\"files\":[]}",
                "{\"build\":\"b1\"}",
                "{\"build\":\"../b\",\"files\":[" + one + "]}",
                "{\"files\":[" + one + "]}",
                "{\"build\":\"b1\",\"files\":[\"GalvoRa.exe\"]}",
                "[]",
                "<html>not found</html>" };
            foreach (string bad in badLists)
            {
                bool rejected = false;
                try { GameManifest.Parse(bad); } catch (FormatException) { rejected = true; }
                Expect(rejected, "file list refused: " + (bad.Length > 90 ? bad.Substring(bad.Length - 90) : bad));
            }

            // And through the whole installer: the list names a file outside the game
            // folder - the estimate refuses it too (the button only shows a size for a list it will accept).
            WithService(s =>
            {
                FakeBuild a = BuildA();
                InstallFresh(s, a);
                s.SetBuild(BuildB());
                File.WriteAllText(Path.Combine(P.Root, "neighbour.txt"), "a file next to the game folder");
                // Each path is added in turn as an extra entry of build B's file list; every one
                // must stop the update before any file is downloaded.
                string[] attacks = { "../escaped-by-manifest.txt", "../neighbour.txt", "C:/escaped-by-manifest.txt", "/escaped-by-manifest.txt",
                    "GalvoRa_Data/../../escaped-by-manifest.txt" };
                foreach (string path in attacks)
                {
                    s.ExtraManifestEntry = "{\"path\":" + Json.Quote(path) + ",\"size\":3,\"sha256\":\"" + sha + "\"}";
                    s.FileRequests = 0;
                    GameInstaller g = OnlineInstaller();
                    LatestInfo li = g.FetchLatest();
                    InstallException e = ExpectInstallFails(g, li, InstallError.BadPackage);
                    Expect(e.Message.IndexOf("Nothing was changed", StringComparison.Ordinal) >= 0, "the message says nothing was changed");
                    // The check of the list must come before any download: the service's file
                    // counter was reset and must still be 0.
                    Expect(s.FileRequests == 0, "not a single file was downloaded for a list with '" + path + "'");
                    ExpectFiles(a);
                    Expect(!File.Exists(Path.Combine(P.Root, "escaped-by-manifest.txt")) && !File.Exists("C:\\escaped-by-manifest.txt"),
                           "nothing was written outside the game folder");
                    Expect(File.ReadAllText(Path.Combine(P.Root, "neighbour.txt")) == "a file next to the game folder",
                           "the file next to the game folder was not touched");
                    bool sized = false;
                    // EstimatePatch on the same list must also throw FormatException, so the
                    // button never shows a size for a list the update would refuse.
                    try { g.EstimatePatch(li); } catch (FormatException) { sized = true; }
                    Expect(sized, "and the UPDATE button gets no size from such a list");
                }
                s.ExtraManifestEntry = null;
                File.Delete(Path.Combine(P.Root, "neighbour.txt"));
            });
        }

        static void FolderLinkSafety()
        {
            WithService(s =>
            {
                FakeBuild a = BuildA();
                InstallFresh(s, a);
                // A folder inside the game folder that is in fact a link to somewhere else:
                // the launcher must neither delete through it nor write into it.
                string outside = Path.Combine(P.Root, "GalvoRa-outside");
                FileUtil.TryDeleteTree(outside);
                Directory.CreateDirectory(outside);
                File.WriteAllText(Path.Combine(outside, "precious.txt"), "must survive");
                // The link is placed inside the game folder but points to a folder beside it that
                // holds a file to protect.
                string link = Path.Combine(P.GameDir, "Linked");
                // The link needs mklink, or ln -s. If it cannot be made, the test fails rather than
                // passing without checking anything.
                if (!MakeJunction(link, outside))
                {
                    FileUtil.TryDeleteTree(outside);
                    // Without a link the test would check nothing, so it fails and removes the
                    // target folder first.
                    throw new Exception("could not create a folder link (mklink /J or ln -s) for this test");
                }
                try
                {
                    // The next build does not contain the link: the removal step must
                    // ignore it instead of deleting the files behind it.
                    FakeBuild b = BuildB();
                    s.SetBuild(b);
                    GameInstaller g = OnlineInstaller();
                    LatestInfo li = g.FetchLatest();
                    g.Install(li, null, CancellationToken.None);
                    // Build B lacks the link, so removing files not in the build must leave the
                    // linked folder's content alone.
                    Expect(File.Exists(Path.Combine(outside, "precious.txt")), "a file behind the link was not deleted as 'not in the build'");
                    Expect(Directory.Exists(link), "the link itself was left alone");
                    // And a build that writes a file into the link: refused, nothing lands there.
                    FakeBuild c = b.CopyAs("t1-0004").Set("Linked/planted.txt", Text("should never arrive"));
                    s.SetBuild(c);
                    GameInstaller g2 = OnlineInstaller();
                    LatestInfo li2 = g2.FetchLatest();
                    // Build C names a file under the linked folder; the update must fail as
                    // BadPackage rather than write through the link.
                    ExpectInstallFails(g2, li2, InstallError.BadPackage);
                    Expect(!File.Exists(Path.Combine(outside, "planted.txt")), "nothing was written through the link");
                    Expect(File.ReadAllText(Path.Combine(outside, "precious.txt")) == "must survive", "the file behind the link is unchanged");
                }
                finally
                {
                    // Non-recursive delete, so removing the link entry does not walk into the
                    // target; the target is removed separately.
                    try { Directory.Delete(link, false); } catch (Exception) { }
                    FileUtil.TryDeleteTree(outside);
                }
            });
        }

        /// <summary>
        /// Creates a junction with "mklink /J", or where there is no cmd.exe a symbolic link with
        /// "ln -s". Success is judged by a reparse-point folder existing afterwards, not by the
        /// exit code.
        /// </summary>
        static bool MakeJunction(string link, string target)
        {
            try
            {
                // mklink takes the link before the target and ln -s takes the target first, so the
                // two argument orders differ.
                ProcessStartInfo si = windows ? new ProcessStartInfo("cmd.exe", "/c mklink /J \"" + link + "\" \"" + target + "\"")
                                              : new ProcessStartInfo("ln", "-s \"" + target + "\" \"" + link + "\"");
                si.UseShellExecute = false;
                si.CreateNoWindow = true;
                si.RedirectStandardOutput = true;
                si.RedirectStandardError = true;
                using (Process p = Process.Start(si))
                {
                    // Both streams are read to the end before waiting, so a full output pipe
                    // cannot stall the child; the wait is capped at 10 seconds.
                    p.StandardOutput.ReadToEnd();
                    p.StandardError.ReadToEnd();
                    p.WaitForExit(10000);
                }
                // The result is judged on disk: the link must exist and be a reparse point.
                return Directory.Exists(link) && (File.GetAttributes(link) & FileAttributes.ReparsePoint) != 0;
            }
            catch (Exception) { return false; }
        }

        static void OldServiceUsesZip()
        {
            WithService(s =>
            {
                s.OldService = true;
                FakeBuild a = BuildA();
                LatestInfo li = InstallFresh(s, a);
                Expect(li.Build == null && li.ManifestUrl == null, "the older service sends no build and no file list");
                FakeBuild b = BuildB();
                s.SetBuild(b);
                s.ZipRequests = 0;
                GameInstaller g = OnlineInstaller();
                LatestInfo next = g.FetchLatest();
                Model model = ModelFor(g, next);
                ViewState vs = ViewBuilder.Build(model, "1.1.0");
                // With no file list the button shows the zip's size and the text names the
                // download, as the older site gave.
                Expect(vs.ButtonText == "UPDATE" && vs.ButtonTag == Fmt.Bytes(next.Bytes)
                       && vs.Sub.IndexOf("The download is " + Fmt.Bytes(next.Bytes), StringComparison.Ordinal) >= 0,
                       "UPDATE shows the zip's size, as before");
                // Without a build name or file list, CanPatch is false and EstimatePatch returns
                // null.
                Expect(!g.CanPatch(next) && g.EstimatePatch(next) == null, "no patch possible");
                g.Install(next, null, CancellationToken.None);
                Expect(g.LastStats.UsedZip && !g.LastStats.UsedPatch && g.LastStats.BytesTransferred == s.ZipBytes, "the whole zip was downloaded");
                Expect(s.ZipRequests == 1 && s.FileRequests == 0 && s.ManifestRequests == 0, "no file list and no single file was asked for");
                ExpectFiles(b);
                Expect(VersionOnDisk() == b.ZipName, "version.txt names the new zip");
            });
        }

        static void PatchBiggerThanZipUsesZip()
        {
            WithService(s =>
            {
                // A single changed file bigger than the whole zip: fetching it alone
                // would cost more than the zip, so the launcher takes the zip.
                byte[] big = new byte[1500000];
                byte[] changed = new byte[1500000];
                // Each file is 1.5 MB of a single repeated byte, which compresses far smaller in a
                // zip, so the whole zip is smaller than the one changed file.
                for (int i = 0; i < big.Length; i++) { big[i] = (byte)'a'; changed[i] = (byte)'b'; }
                FakeBuild a = new FakeBuild("t2-0001").Set("GalvoRa.exe", Text("build=Z1")).Set("GalvoRa_Data/big.bin", big);
                FakeBuild b = a.CopyAs("t2-0002").Set("GalvoRa_Data/big.bin", changed);
                InstallFresh(s, a);
                s.SetBuild(b);
                s.ZipRequests = 0;
                GameInstaller g = OnlineInstaller();
                LatestInfo li = g.FetchLatest();
                // The offered zip must be smaller than the changed file for this case to prove
                // anything.
                Expect(li.Bytes < changed.Length, "the zip (" + li.Bytes + " bytes) is smaller than the changed file");
                PatchEstimate est = g.EstimatePatch(li);
                Expect(est != null && est.UseZip, "the launcher knows in advance that the zip is the smaller download");
                Model model = ModelFor(g, li);
                model.Patch = est;
                Expect(ViewBuilder.Build(model, "1.1.0").ButtonTag == Fmt.Bytes(li.Bytes), "UPDATE shows the zip's size");
                g.Install(li, null, CancellationToken.None);
                Expect(g.LastStats.UsedZip && !g.LastStats.UsedPatch && s.ZipRequests == 1 && s.FileRequests == 0, "the zip was used, no single file was fetched");
                Expect(g.LastStats.BytesTransferred == li.Bytes, "only the zip's bytes were downloaded");
                ExpectFiles(b);
                Expect(LocalRecord.Load(P.RecordFile).Build == b.Name, "installed.json describes the new build");
            });
        }

        static void ApplyFailsAndRollsBack()
        {
            WithService(s =>
            {
                FakeBuild a = BuildA();
                InstallFresh(s, a);
                FakeBuild b = BuildB();
                s.SetBuild(b);
                GameInstaller g = OnlineInstaller();
                LatestInfo li = g.FetchLatest();
                FileStream hold = null;
                // Holding level1 open just before files are moved in makes the apply fail
                // half-way, after the new files are downloaded.
                g.BeforeSwap = () => hold = new FileStream(GameFile("GalvoRa_Data/level1"), FileMode.Open, FileAccess.Read, FileShare.Read);
                InstallException e;
                try
                {
                    e = ExpectInstallFails(g, li, InstallError.GameRunning);
                    Expect(e.Message.IndexOf("was not changed", StringComparison.Ordinal) >= 0, "the message says the installed version was not changed");
                    Expect(hold != null, "(the file really was held)");
                }
                finally { if (hold != null) hold.Dispose(); }
                ExpectFiles(a);                               // every file was put back, not a half-updated game
                Expect(VersionOnDisk() == a.ZipName, "version.txt still names the old build");
                ExpectNoPatchLeftovers();
                LocalRecord rec = LocalRecord.Load(P.RecordFile);
                Expect(rec.Find("GalvoRa.exe") != null && rec.Find("GalvoRa.exe").Sha256 == Hashing.OfBytes(a.Data["GalvoRa.exe"]),
                       "installed.json still describes the old build");

                // Nothing was lost: the retry finishes with no new download.
                s.FileRequests = 0;
                GameInstaller g2 = OnlineInstaller();
                g2.Install(li, null, CancellationToken.None);
                // The staged files survived the rollback, so the retry fetches nothing and makes
                // no file request.
                Expect(g2.LastStats.FilesFetched == 0 && g2.LastStats.BytesTransferred == 0 && s.FileRequests == 0, "the retry used the files that were already downloaded");
                ExpectFiles(b);
                ExpectNoPatchLeftovers();
            });
        }

        static void InterruptedApplyIsUndone()
        {
            WithService(s =>
            {
                FakeBuild a = BuildA();
                InstallFresh(s, a);
                // Simulate a crash in the middle of putting a half-applied build in place:
                // files taken out and replaced, one removed, one added.
                Directory.CreateDirectory(Path.Combine(P.PatchOldDir, "Extras"));
                File.Move(GameFile("GalvoRa.exe"), Path.Combine(P.PatchOldDir, "GalvoRa.exe"));
                File.WriteAllText(GameFile("GalvoRa.exe"), "half-way exe");
                File.Move(GameFile("Extras/old notes.txt"), Path.Combine(P.PatchOldDir, "Extras", "old notes.txt"));
                Directory.Delete(Path.Combine(P.GameDir, "Extras"));
                Directory.CreateDirectory(Path.Combine(P.GameDir, "NewStuff"));
                File.WriteAllText(GameFile("NewStuff/added.bin"), "new in the half-applied build");
                // The journal lists the added file and one line pointing outside the game folder;
                // recovery must ignore that line and leave never.txt alone.
                File.WriteAllText(P.PatchJournal, "A\tNewStuff/added.bin\r\nA\t../never.txt\r\n");    // one bad line: must be ignored
                File.WriteAllText(Path.Combine(P.Root, "never.txt"), "must not be deleted by a bad journal line");

                GameInstaller g = OnlineInstaller();
                // Recovery is expected to put back the files in game.patch's old folder and remove
                // the journal's added file, giving build A again.
                g.RecoverInterruptedSwap();
                ExpectFiles(a);                                // the launcher's last set again, all files
                ExpectNoPatchLeftovers();
                Expect(File.Exists(Path.Combine(P.Root, "never.txt")), "a journal line pointing outside the game folder is ignored");
                File.Delete(Path.Combine(P.Root, "never.txt"));
                Expect(g.InstalledVersion() == a.ZipName, "the installed version is the old build");
            });
        }

        /// <summary>
        /// Runs the program with these arguments as a user does, through Program.Main, and returns
        /// its exit code; printed gets what it wrote. The log goes back to the test folder.
        /// </summary>
        static int RunMain(out string printed, params string[] args)
        {
            // Program.Main writes to Console.Out, so the output is captured by swapping the writer
            // for the duration of the call.
            TextWriter console = Console.Out;
            StringWriter captured = new StringWriter();
            Console.SetOut(captured);
            int code;
            try { code = Program.Main(args); }
            finally { Console.SetOut(console); Log.Init(P.LogFile); }
            printed = captured.ToString();
            return code;
        }

        static void CleanupMode()
        {
            string root = Path.Combine(P.Root, "GalvoRa-cleanup-mode");
            Directory.CreateDirectory(Path.Combine(root, "game"));
            File.WriteAllText(Path.Combine(root, "version.txt"), "v");
            string text;
            Expect(RunMain(out text, "--cleanup", "--data", root) == 0 && !Directory.Exists(root), "the launcher's folder is removed, exit 0: " + text);
            string odd = Path.Combine(P.Root, "NotTheLaunchersFolder");
            Directory.CreateDirectory(odd);
            // A folder not named with the launcher's prefix is refused with exit 1 and stays on
            // disk.
            Expect(RunMain(out text, "--cleanup", "--data", odd) == 1 && text.Contains("REFUSED") && Directory.Exists(odd), "a folder not named GalvoRa is refused, exit 1: " + text);
            Directory.Delete(odd);
        }

        static void CheckMode()
        {
            WithService(s =>
            {
                LatestInfo li = InstalledAndCurrent(s);
                AccountStore.Save(P.AccountFile, TestAccount("u-check", "sek-" + Guid.NewGuid().ToString("N"), "Speedy"));
                string text;
                Expect(RunMain(out text, "--check", "--service", s.Base, "--data", P.Root) == 0 && text.Contains("YOU'RE UP TO DATE") && text.Contains("button   : PLAY"),
                       "installed and current: " + text);
                FakeBuild b = BuildB();
                s.SetBuild(b);
                s.ZipRequests = 0;
                // With build B published the check reports UPDATE AVAILABLE with the patch size,
                // worked out from the file list alone.
                Expect(RunMain(out text, "--check", "--service", s.Base, "--data", P.Root) == 0 && text.Contains("UPDATE AVAILABLE")
                       && text.Contains("button   : UPDATE (" + Fmt.Bytes(PatchBytesAtoB(b)) + ")"), "a patch on offer: " + text);
                Expect(s.ZipRequests == 0 && s.FileRequests == 0 && VersionOnDisk() == li.File, "nothing was downloaded or changed");
                AccountStore.Delete(P.AccountFile);
                // The service is stopped, so the third check cannot reach it and must say so with
                // exit 1.
                s.Dispose();
                Expect(RunMain(out text, "--check", "--service", s.Base, "--data", P.Root) == 1 && text.Contains("Can't reach"), "service unreachable: says so, exit 1: " + text);
            });
        }

        static void UpdateMode()
        {
            WithService(s =>
            {
                Wipe();
                FakeBuild a = BuildA();
                s.SetBuild(a);
                AccountStore.Save(P.AccountFile, TestAccount("u-update", "sek-" + Guid.NewGuid().ToString("N"), "Speedy"));
                string text;
                Expect(RunMain(out text, "--update", "--service", s.Base, "--data", P.Root) == 0 && text.Contains("Downloading 100%")
                       && text.Contains("Build " + Fmt.GameStamp(a.ZipName) + " is installed."), "installs with progress lines: " + text);
                ExpectFiles(a);
                Expect(RunMain(out text, "--update", "--service", s.Base, "--data", P.Root) == 0 && text.Contains("up to date"), "the second time it is up to date: " + text);
                s.SetBuild(BuildB());
                AccountStore.Delete(P.AccountFile);
                // Signed out, --update is refused with exit 1 even though build B is on offer, and
                // build A stays.
                Expect(RunMain(out text, "--update", "--service", s.Base, "--data", P.Root) == 1 && text.Contains("REFUSED"), "signed out: refused, exit 1: " + text);
                ExpectFiles(a);
            });
        }

        static void SelfUpdateMode()
        {
            WithService(s =>
            {
                s.SetBuild(BuildA());
                s.LauncherVersion = "1.2.0";
                s.LauncherInstaller = Noise(77, 50000);
                string text, msi = Path.Combine(P.Root, "launcher-update", "GalvoRaSetup-1.2.0.msi");
                // Run as version 1.2.0 the offered 1.2.0 is not newer, so exit 1 and no download.
                Expect(RunMain(out text, "--self-update-test", "--as-version", "1.2.0", "--service", s.Base, "--data", P.Root) == 1
                       && text.Contains("No newer launcher"), "as version 1.2.0 nothing newer is offered, exit 1: " + text);
                Expect(RunMain(out text, "--self-update-test", "--service", s.Base, "--data", P.Root) == 0 && File.Exists(msi)
                       && SameBytes(File.ReadAllBytes(msi), s.LauncherInstaller) && text.Contains("msiexec.exe /i \"" + msi + "\""), "1.0.0 downloads 1.2.0's installer and names its command: " + text);
                // The service then serves a damaged installer, whose bytes no longer match the
                // offered fingerprint.
                s.CorruptPath = "GalvoRaSetup-1.2.0.msi";
                Expect(RunMain(out text, "--self-update-test", "--service", s.Base, "--data", P.Root) == 1 && text.Contains("REFUSED") && !File.Exists(msi),
                       "an installer that does not match is thrown away, exit 1: " + text);
                FileUtil.TryDeleteTree(Path.Combine(P.Root, "launcher-update"));
            });
        }

        static void ScreenshotMode()
        {
            string png = Path.Combine(P.Root, "shot.png"), text;
            float dpi;
            // The screen's horizontal dpi; the picture is expected at dpi/96 times the requested
            // scale.
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) dpi = g.DpiX;
            foreach (string state in new[] { "checking", "install" })
            {
                Expect(RunMain(out text, "--screenshot", png, "--state", state, "--scale", "1.5", "--data", P.Root) == 0, "state " + state + " painted: " + text);
                using (Bitmap bmp = new Bitmap(png))
                {
                    // At 96 dpi and --scale 1.5 the factor is 1.5, so the picture is 1470 by 840
                    // and the button pixel is read at 996,597.
                    float scale = dpi / 96f * 1.5f;
                    Expect(bmp.Width == (int)Math.Round(980 * scale) && bmp.Height == (int)Math.Round(560 * scale), "the picture is 980x560 times the scale (" + bmp.Width + "x" + bmp.Height + ")");
                    Expect(Near(bmp.GetPixel((int)(664 * scale), (int)(398 * scale)), state == "install" ? Palette.Yellow : Palette.Slate), "the big button has the colour of " + state);
                }
            }
            File.Delete(png);
            // An unknown state returns 2, writes no picture and lists the known states,
            // signin-email among them.
            Expect(RunMain(out text, "--screenshot", png, "--state", "nonsense", "--data", P.Root) == 2 && text.Contains("signin-email") && !File.Exists(png),
                   "an unknown state lists the states, exit 2: " + text);
        }

        static void WindowPatchAndRepair()
        {
            WithService(s =>
            {
                FakeBuild a = BuildA();
                InstallFresh(s, a);
                FakeBuild b = BuildB();
                s.SetBuild(b);
                LatestInfo li = OnlineInstaller().FetchLatest();
                AccountStore.Save(P.AccountFile, TestAccount("u-window", "sek-" + Guid.NewGuid().ToString("N"), "Speedy"));
                using (MainForm f = NewForm())
                {
                    f.TestSetLatest(li);
                    ViewState vs = f.TestView();
                    Expect(vs.ButtonText == "UPDATE" && vs.Sub.IndexOf("Only the files that changed", StringComparison.Ordinal) >= 0, "UPDATE, announced as a patch: " + vs.Sub);
                    f.TestClick("main");
                    // While the update runs, SIGN OUT is off so the account cannot go away
                    // mid-update.
                    Expect(f.TestBusy && !f.TestView().CanSignOut, "updating; SIGN OUT is off meanwhile");
                    WaitUntilIdle(f);
                    vs = f.TestView();
                    Expect(vs.Headline == "READY TO PLAY" && vs.ButtonText == "PLAY" && vs.Sub == "Build " + Fmt.GameStamp(b.ZipName) + " is installed.", "after the update: " + vs.Headline + " / " + vs.Sub);
                    ExpectFiles(b);
                    Expect(s.ZipRequests == 1, "the zip was only downloaded for the first install");

                    f.TestClick("repair");
                    vs = f.TestView();
                    Expect(vs.Dialog != null && vs.Dialog.Message.IndexOf("checks every game file", StringComparison.Ordinal) >= 0, "REPAIR explains that it checks the files");
                    f.TestClick("dlg-yes");
                    WaitUntilIdle(f);
                    vs = f.TestView();
                    Expect(vs.Headline == "REPAIRED" && vs.Sub == "Every game file was checked. Nothing was wrong." && vs.ButtonText == "PLAY", "healthy game: " + vs.Headline + " / " + vs.Sub);

                    // One file of build B is removed, so the next repair must put exactly one file
                    // right.
                    File.Delete(GameFile("GalvoRa_Data/level2"));
                    f.TestClick("repair");
                    f.TestClick("dlg-yes");
                    WaitUntilIdle(f);
                    vs = f.TestView();
                    Expect(vs.Headline == "REPAIRED" && vs.Sub == "Every game file was checked. 1 file was put right." && vs.ButtonText == "PLAY",
                           "one file missing: " + vs.Sub);
                    ExpectFiles(b);
                    Expect(s.ZipRequests == 1, "REPAIR did not download the zip");
                    Expect(!f.Visible, "the window was never shown");
                }
                AccountStore.Delete(P.AccountFile);
            });
        }

        // No code, token or secret turns up in the log, the test transcript or
        // anything else the launcher folder holds after the tests.
        static void NoSecretsAnywhere()
        {
            // Copies the list under the lock, then adds the fixed e-mail addresses and wrong code
            // typed in the sign-in tests.
            List<string> secrets;
            lock (sensitive) secrets = new List<string>(sensitive);
            secrets.Add(TestEmail);
            secrets.Add(NewEmail);
            secrets.Add(WrongCode);
            // At least 10 strings to look for shows the earlier tests really handed out secrets.
            Expect(secrets.Count >= 10, "there are secrets to look for (" + secrets.Count + ")");
            Expect(File.Exists(P.LogFile) && new FileInfo(P.LogFile).Length > 2000, "the launcher wrote a log during these tests");
            string log = File.ReadAllText(P.LogFile);
            Expect(log.IndexOf("Signed in as Speedy.", StringComparison.Ordinal) >= 0 && log.IndexOf("Sign-in: a code was requested.", StringComparison.Ordinal) >= 0,
                   "the log does say that someone signed in");
            List<string> all = new List<string>();
            AllFiles(P.Root, all);
            int checked_files = 0;
            foreach (string file in all)
            {
                if (file.StartsWith(P.GameDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;   // the test game files are not the launcher's own
                byte[] raw = File.ReadAllBytes(file);
                checked_files++;
                // Each secret is searched as UTF-8 and as UTF-16 bytes in every file outside the
                // game folder, the account file included.
                foreach (string s in secrets)
                    Expect(IndexOf(raw, Encoding.UTF8.GetBytes(s)) < 0 && IndexOf(raw, Encoding.Unicode.GetBytes(s)) < 0,
                           "no code, token, e-mail or secret in " + file.Substring(P.Root.Length + 1));
            }
            Expect(checked_files >= 2, "looked into the launcher's files (" + checked_files + ")");
            // The report so far must not hold any secret either, since Finish saves it into the
            // data folder.
            string transcript_text = transcript.ToString();
            foreach (string s in secrets)
                Expect(transcript_text.IndexOf(s, StringComparison.Ordinal) < 0, "no code, token, e-mail or secret in the test report");
        }
    }
}
