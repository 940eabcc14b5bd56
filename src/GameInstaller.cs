/*
 * Installs, updates and repairs a game folder, either from one whole zip or file by file from a
 * per-file manifest published by the service. Install and the repairing Repair overload choose
 * through CanPatch. Patch fetches the manifest, Compare builds a plan, FetchFiles stages changed
 * files by hash, and Apply moves them in under a journal. Otherwise InstallFromZip resumes a .part
 * download, Unpack checks and hashes every entry, and Swap renames folders. Both entry points
 * reset LastStats and workIsRepair, and Report throttles progress through lastProgress.
 * RecoverInterruptedSwap runs before either route changes anything, and a record of sizes, times
 * and hashes written afterwards lets later comparisons skip rehashing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;

namespace CalteTo
{
    /// <summary>
    /// Working state lives in instance fields: lastProgress, workIsRepair, LastStats and the patch*
    /// fields. Install and Repair(LatestInfo, …) reset LastStats and the repair flag when they
    /// start, and FetchFiles sets and clears the patch* fields, so operations on one instance share
    /// this state. The public tuning fields are read at the moment they are used, so a change takes
    /// effect on the next use.
    /// </summary>
    internal sealed class GameInstaller
    {
        /// <summary>
        /// Reserve of 64 MiB (67,108,864 bytes), added to every free-space check: the zip download,
        /// unpacking and the staged changed files. Example: a 1,000,000,000-byte zip with nothing
        /// downloaded yet needs 1,000,000,000 + 1,500,000,000 + 67,108,864 bytes free.
        /// </summary>
        private const long SpaceMargin = 64L * 1024 * 1024;

        /// <summary>
        /// Download gives up once too many interruptions in a row bring no new bytes. A pass that
        /// adds bytes resets the count to one, so after it five more passes without progress throw
        /// DownloadFailed; with no progress at all, the sixth failure throws.
        /// </summary>
        public int MaxRetries = 5;
        /// <summary>
        /// The wait before a retry grows with the failure count, as RetryDelayMs × failures. With
        /// the defaults that is 2, 4, 6, 8 and then 10 seconds, and cancellation ends the wait at
        /// once.
        /// </summary>
        public int RetryDelayMs = 2000;
        /// <summary>
        /// Timeout passed to Net.Open and Net.GetString for the source HEAD probe, for each GET of
        /// a zip or changed file, and for the manifest. FetchLatest uses its own fixed 10,000 ms
        /// instead.
        /// </summary>
        public int NetTimeoutMs = 30000;
        /// <summary>
        /// Minimum gap between unforced progress reports, in Environment.TickCount milliseconds;
        /// zero or less turns the throttle off. Forced reports always pass, such as phase changes
        /// and the last byte of a file.
        /// </summary>
        public int ProgressIntervalMs = 100;
        /// <summary>
        /// Attempts for each folder rename in MoveWithRetry and each file move in MoveFile.
        /// Math.Max(1, …) makes zero or a negative value mean one attempt.
        /// </summary>
        public int SwapAttempts = 6;
        /// <summary>
        /// Pause after a failed move. MoveWithRetry also sleeps after its last failure, so the
        /// defaults spend 6 × 400 = 2,400 ms before a folder move is given up. MoveFile rethrows on
        /// the sixth failure after 5 × 400 = 2,000 ms.
        /// </summary>
        public int SwapRetryDelayMs = 400;
        // Tests replace this to pretend the disk is nearly full.
        public long FreeSpaceOverride = -1;
        // Counters of the last Install or Repair, read by the UI after the operation ends.
        // Set to a fresh object at the start of each operation and filled while it runs.
        public DownloadStats LastStats = new DownloadStats();
        // The build can change on the site while a patch is being read; the comparison is
        // then done again against the new build. That restart can happen this many times
        // at most; after that a clear message is shown and nothing is installed.
        public int BuildChangeRounds = 3;

        // Raised after the safety checks and just before the new files are put in place.
        // It is never raised if the install stops before that point.
        public Action BeforeSwap;

        /// <summary>
        /// TickCount of the last report that reached the callback. It is shared by every phase, so
        /// a forced report also restarts the throttle window for the next unforced one.
        /// </summary>
        private long lastProgress;
        // True while the running operation is a repair, so the progress numbers the UI
        // shows are marked as a repair.
        private bool workIsRepair;
        private readonly Paths paths;
        /// <summary>
        /// Null unless a --source value was given. When set, FetchFetchLatest reads it instead of
        /// the service, and Patch does not ask the service for a new build name.
        /// </summary>
        private readonly string sourceOverride;

        public GameInstaller(Paths paths, string sourceOverride)
        {
            this.paths = paths;
            // An empty value counts as none, so every later test is a plain null check.
            this.sourceOverride = string.IsNullOrEmpty(sourceOverride) ? null : sourceOverride;
        }

        /// <summary>
        /// Returns null when the game exe is missing, otherwise the first trimmed line of the
        /// version file. Install and Patch write the zip's file name there, and EstimatePatch
        /// compares that with the offered name. A missing, empty or unreadable version file beside
        /// an existing exe yields "unknown".
        /// </summary>
        public string InstalledVersion()
        {
            if (!File.Exists(paths.GameExe))
            {
                return null;
            }
            try
            {
                if (File.Exists(paths.VersionFile))
                {
                    string[] lines = File.ReadAllLines(paths.VersionFile);
                    if (lines.Length > 0 && lines[0].Trim().Length > 0)
                    {
                        return lines[0].Trim();
                    }
                }
            }
            catch
            {
            }
            return "unknown";
        }

        /// <summary>
        /// Looks for processes with the game's name and disposes each Process handle. A failure to
        /// list processes is reported as not running.
        /// </summary>
        public bool IsGameRunning()
        {
            try
            {
                Process[] procs = Process.GetProcessesByName("GalvoRa");
                bool running = procs.Length > 0;
                foreach (Process p in procs)
                {
                    p.Dispose();
                }
                return running;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Decides whether the exe is in use by opening it for read/write with no sharing. A
        /// running exe refuses that with IOException or UnauthorizedAccessException, and both are
        /// read as locked. A missing exe is not locked.
        /// </summary>
        public bool IsGameLocked()
        {
            if (!File.Exists(paths.GameExe))
            {
                return false;
            }
            try
            {
                // A read-only flag alone must not read as "game running".
                FileAttributes attrs = File.GetAttributes(paths.GameExe);
                // A read-only exe would fail the read/write open with UnauthorizedAccessException,
                // so the flag is cleared first and stays cleared. Failures here are ignored and
                // left to the open below.
                if ((attrs & FileAttributes.ReadOnly) != 0)
                {
                    File.SetAttributes(paths.GameExe, attrs & ~FileAttributes.ReadOnly);
                }
            }
            catch
            {
            }
            try
            {
                // The stream is closed at once; only whether the open succeeds matters.
                using (FileStream fs = new FileStream(paths.GameExe, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                }
                return false;
            }
            catch (IOException)
            {
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return true;
            }
        }

        /// <summary>
        /// A --source value wins. Otherwise the service's download endpoint is read with a
        /// 65,536-byte limit and a 10,000 ms timeout, and Net.ParseDownloadInfo turns the body into
        /// a LatestInfo.
        /// </summary>
        public LatestInfo FetchLatest()
        {
            if (sourceOverride != null)
            {
                return LatestFromSource(sourceOverride);
            }
            string body = Net.GetString(Net.ServiceBase + "/api/download", 65536, 10000, true);
            return Net.ParseDownloadInfo(body);
        }

        // What --source asks for: an http(s) URL, probed with HEAD, or a path to a local
        // file, which is copied instead. Either way the answer has the same shape as
        // FetchLatest's.
        public LatestInfo LatestFromSource(string source)
        {
            LatestInfo li = new LatestInfo();
            bool isUrl = source.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || source.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
            if (isUrl)
            {
                Uri uri = new Uri(source);
                li.Url = uri;
                li.File = Uri.UnescapeDataString(Path.GetFileName(uri.AbsolutePath));
                // A HEAD request from offset 0 with the site restriction off, and only status 200
                // is accepted. ContentLength is -1 when the server sends none, and Install then
                // rejects the info because Bytes is not positive.
                using (HttpCall probe = Net.Open(uri, "HEAD", 0, NetTimeoutMs, false, CancellationToken.None))
                {
                    int st = (int)probe.Response.StatusCode;
                    if (st != 200)
                    {
                        throw new WebException("HTTP " + st.ToString(CultureInfo.InvariantCulture) + " from " + source);
                    }
                    li.Bytes = probe.Response.ContentLength;
                }
            }
            else
            {
                string full = Path.GetFullPath(source);
                li.LocalPath = full;
                li.File = Path.GetFileName(full);
                // Size comes from the file as it is now. CopyLocal compares the length again while
                // copying, so a file that changed in between becomes a size mismatch.
                li.Bytes = new FileInfo(full).Length;
            }
            // Both branches end here, so a URL and a local path face the same file-name rule
            // before the name is used inside the download folder.
            if (!Net.IsSafeFileName(li.File))
            {
                throw new FormatException("--source must point at a .zip with a plain file name.");
            }
            return li;
        }

        /// <summary>
        /// Entry point for installing or updating. It resets LastStats and the repair flag,
        /// validates the info, then prefers Patch when CanPatch allows it. Patch returns false when
        /// there is no manifest or the changed set is larger than the zip, and the whole-zip route
        /// then runs.
        /// </summary>
        public void Install(LatestInfo latest, Action<ProgressInfo> progress, CancellationToken ct)
        {
            DownloadStats stats = new DownloadStats();
            LastStats = stats;
            workIsRepair = false;
            // A missing info, an unusable file name, or a size of zero or less stops everything
            // before any file is touched.
            if (latest == null || !Net.IsSafeFileName(latest.File) || latest.Bytes <= 0)
            {
                throw new InstallException(InstallError.Other,
                    "The download information from the site looks wrong. Try again later.", null);
            }

            // A game already installed and a per-file list present: fetch only what changed.
            // Otherwise, or when the changed files cost more than the zip, the zip is taken.
            if (CanPatch(latest))
            {
                if (Patch(latest, false, stats, progress, ct))
                {
                    return;
                }
                Log.Write("The changed files are bigger than the whole zip; downloading the zip instead.");
            }

            InstallFromZip(latest, stats, progress, ct);
        }

        // The zip path. It also takes over when a file-by-file sync turns out to cost
        // more than the zip itself.
        private void InstallFromZip(LatestInfo latest, DownloadStats stats, Action<ProgressInfo> progress, CancellationToken ct)
        {
            // The flag is set first, so an Install or Repair that falls back here reports the zip
            // route even when it fails later.
            stats.UsedZip = true;
            Log.Write("Install: " + latest.File + " (" + latest.Bytes.ToString(CultureInfo.InvariantCulture) + " bytes)");
            Report(progress, Phase.Preparing, 0, 0, 0, true);
            // Recovery runs before the lock test and before OldDir is deleted below. A game left
            // in OldDir by an interrupted swap is moved back first, so that deletion never removes
            // the only copy of the game.
            RecoverInterruptedSwap();
            if (IsGameLocked())
            {
                throw new InstallException(InstallError.GameRunning,
                    "GalvoRa is running. Close the game, then try again.", null);
            }

            // Leftovers of an earlier unpack are cleared, so the unpack starts from nothing.
            FileUtil.TryDeleteTree(paths.NewDir);
            // Any old backup left behind by an earlier swap is removed before starting.
            FileUtil.TryDeleteTree(paths.OldDir);

            string finalPath = Path.Combine(paths.DownloadDir, latest.File);
            string part = finalPath + ".part";
            string infoFile = part + ".info";

            try
            {
                Directory.CreateDirectory(paths.DownloadDir);
            }
            catch (Exception e)
            {
                throw new InstallException(InstallError.Other, "Cannot create the download folder: " + e.Message, e);
            }
            // Everything in the download folder whose name does not start with this zip's name
            // goes. The .part and .part.info of the same zip therefore stay for resuming.
            RemoveOtherDownloads(latest.File);

            // A finished zip of the exact expected length is reused without downloading. Only the
            // length is compared here; a damaged one fails in Unpack, which then deletes it as a
            // bad package.
            if (File.Exists(finalPath) && FileUtil.Length(finalPath) == latest.Bytes)
            {
                stats.ReusedZip = true;
                Log.Write("Using the already downloaded " + latest.File);
            }
            else
            {
                // A finished zip of the wrong length is removed, because File.Move below does not
                // overwrite an existing file.
                FileUtil.TryDeleteFile(finalPath);

                // Resuming needs the same remembered size and a partial no longer than it.
                // Example: a 300,000,000-byte partial whose .info says 800,000,000 resumes while
                // the site still offers 800,000,000 bytes, but is thrown away once it offers
                // 810,000,000. A partial without a readable .info gets -1 and is discarded.
                long have = FileUtil.Length(part);
                if (have > 0)
                {
                    long remembered = ReadRememberedSize(infoFile);
                    if (remembered != latest.Bytes || have > latest.Bytes)
                    {
                        Log.Write("Discarding an old partial download (expected size changed).");
                        FileUtil.TryDeleteFile(part);
                        have = 0;
                    }
                }

                try
                {
                    // Written before any byte is fetched, so an interrupted run leaves behind the
                    // size the partial belongs to for the next run to check.
                    File.WriteAllText(infoFile, latest.Bytes.ToString(NumberFormatInfo.InvariantInfo));
                }
                catch (Exception e)
                {
                    throw new InstallException(InstallError.Other, "Cannot write to the download folder: " + e.Message, e);
                }

                // The sum of the remaining download, the unpacked estimate and the reserve.
                // Example: a 1,000 MB zip with 400 MB already on disk needs 600 + 1,500 + 64 =
                // 2,164 MB free.
                long needed = latest.Bytes - have + EstimateUnpacked(latest.Bytes) + SpaceMargin;
                long free = FreeBytes();
                if (free < needed)
                {
                    throw new InstallException(InstallError.NoSpace,
                        "Not enough free disk space: needs about " + Fmt.Bytes(needed) +
                        ", only " + Fmt.Bytes(free) + " free.", null);
                }

                // Returns once the partial has exactly latest.Bytes bytes, or throws. Retries and
                // resuming happen inside.
                Download(latest, part, stats, progress, ct);

                Report(progress, Phase.Verifying, latest.Bytes, latest.Bytes, 0, true);
                // The length is read again from disk. A mismatch deletes both the partial and its
                // .info, so the next attempt starts from zero.
                long final = FileUtil.Length(part);
                if (final != latest.Bytes)
                {
                    FileUtil.TryDeleteFile(part);
                    FileUtil.TryDeleteFile(infoFile);
                    throw SizeMismatch(latest.Bytes, final);
                }

                try
                {
                    File.Move(part, finalPath);
                }
                catch (Exception e)
                {
                    throw new InstallException(InstallError.Other, "Could not finish the download: " + e.Message, e);
                }
                // The .info file has no use once the zip carries its final name.
                FileUtil.TryDeleteFile(infoFile);
            }

            // A cancel between download and unpack keeps the finished zip for the next run.
            ct.ThrowIfCancellationRequested();

            string contentRoot;
            List<RecordEntry> unpacked = new List<RecordEntry>();
            // Every failure removes the half-filled NewDir. The zip is deleted only when judged
            // bad (BadPackage or InvalidDataException), so a cancel, a full disk or another error
            // keeps it for reuse.
            try
            {
                contentRoot = Unpack(finalPath, unpacked, progress, ct);
            }
            catch (OperationCanceledException)
            {
                FileUtil.TryDeleteTree(paths.NewDir);
                throw;
            }
            catch (InstallException e)
            {
                FileUtil.TryDeleteTree(paths.NewDir);
                if (e.Kind == InstallError.BadPackage)
                {
                    FileUtil.TryDeleteFile(finalPath);
                }
                throw;
            }
            catch (InvalidDataException e)
            {
                FileUtil.TryDeleteTree(paths.NewDir);
                FileUtil.TryDeleteFile(finalPath);
                throw new InstallException(InstallError.BadPackage,
                    "The downloaded file is damaged. Try again to download it fresh.", e);
            }
            catch (Exception e)
            {
                FileUtil.TryDeleteTree(paths.NewDir);
                // A full disk becomes NoSpace. Any other error becomes Other, with the system
                // message appended.
                if (FileUtil.IsDiskFull(e))
                {
                    throw new InstallException(InstallError.NoSpace,
                        "The disk filled up while unpacking the game. Free some space and try again.", e);
                }
                throw new InstallException(InstallError.Other, "Could not unpack the game: " + e.Message, e);
            }

            Report(progress, Phase.Finishing, 1, 1, 0, true);
            // Raised only after a complete, checked unpack, and before the existing game folder is
            // touched.
            if (BeforeSwap != null)
            {
                BeforeSwap();
            }
            try
            {
                // On failure, Swap has already tried to put the previous folder back. Only the new
                // content still under NewDir is cleaned here.
                Swap(contentRoot);
            }
            catch (InstallException)
            {
                FileUtil.TryDeleteTree(paths.NewDir);
                throw;
            }

            try
            {
                // The version file and the record follow the swap. A failure to write the version
                // file is only logged, since the game is already in place.
                File.WriteAllText(paths.VersionFile, latest.File + "\r\n");
            }
            catch (Exception e)
            {
                Log.Write("Could not write version.txt: " + e.Message);
            }
            // Builds the record from the sizes and hashes gathered during Unpack, so a later
            // Compare can trust them without reading the files again.
            WriteRecordAfterUnpack(latest.Build, unpacked);
            // With the game in place, the zip, both swap folders and any patch sandbox are no
            // longer needed.
            FileUtil.TryDeleteFile(finalPath);
            FileUtil.TryDeleteTree(paths.NewDir);
            FileUtil.TryDeleteTree(paths.OldDir);
            // A leftover patch sandbox is never in the way; it is remade when needed.
            FileUtil.TryDeleteTree(paths.PatchStageDir);
            Log.Write("Installed " + latest.File);
        }

        /// <summary>
        /// Builds the exception for a size that differs from the announced one but does not throw
        /// it; every caller throws the result.
        /// </summary>
        private static InstallException SizeMismatch(long expected, long got)
        {
            return new InstallException(InstallError.SizeMismatch,
                "The download has the wrong size (expected " + expected.ToString(CultureInfo.InvariantCulture) +
                " bytes, got " + got.ToString(CultureInfo.InvariantCulture) + "). Try again in a few minutes.", null);
        }

        /// <summary>
        /// Returns one and a half times the zip size, using integer division. A 1,000,000,001-byte
        /// zip gives 1,000,000,001 + 500,000,000 = 1,500,000,001.
        /// </summary>
        private static long EstimateUnpacked(long zipBytes)
        {
            // The game folder is roughly the same size as the zip, often a bit larger.
            return zipBytes + zipBytes / 2;
        }

        // Worst case free space one install needs: the whole game zip plus the game
        // folder unpacked from it beside it, and a reserve.
        public static long SpaceNeededFor(long zipBytes)
        {
            // Unlike the check in InstallFromZip, nothing already downloaded is subtracted.
            // Example: a 2,000 MB zip needs 2,000 + 3,000 + 64 = 5,064 MB.
            return zipBytes + EstimateUnpacked(zipBytes) + SpaceMargin;
        }

        /// <summary>
        /// The test override wins when it is zero or more. Otherwise the result is the free space
        /// of the volume holding paths.Root. When the drive cannot be queried it is long.MaxValue,
        /// so every space check passes instead of blocking the install.
        /// </summary>
        private long FreeBytes()
        {
            if (FreeSpaceOverride >= 0)
            {
                return FreeSpaceOverride;
            }
            try
            {
                return new DriveInfo(Path.GetPathRoot(paths.Root)).AvailableFreeSpace;
            }
            catch
            {
                return long.MaxValue;
            }
        }

        /// <summary>
        /// Reads the size saved beside a partial download. It returns -1 when the file is missing,
        /// unreadable or not a plain integer. InstallFromZip treats -1 as a mismatch, because both
        /// entry points reject a size below one before reaching it.
        /// </summary>
        private static long ReadRememberedSize(string infoFile)
        {
            try
            {
                long v;
                if (File.Exists(infoFile) &&
                    long.TryParse(File.ReadAllText(infoFile).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                {
                    return v;
                }
            }
            catch
            {
            }
            return -1;
        }

        /// <summary>
        /// Deletes every file in the download folder whose name does not begin with keepFile,
        /// ignoring letter case. Example: keeping game.zip also keeps game.zip.part and
        /// game.zip.part.info, while old.zip is removed. A folder that cannot be listed is left as
        /// it is.
        /// </summary>
        private void RemoveOtherDownloads(string keepFile)
        {
            try
            {
                foreach (string f in Directory.GetFiles(paths.DownloadDir))
                {
                    string name = Path.GetFileName(f);
                    if (!name.StartsWith(keepFile, StringComparison.OrdinalIgnoreCase))
                    {
                        FileUtil.TryDeleteFile(f);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sends a fresh ProgressInfo to the callback, tagged with the repair flag. Unforced
        /// reports closer than ProgressIntervalMs to the previous delivered one are dropped. Forced
        /// ones always go and restart the window, and a null callback makes every report do
        /// nothing.
        /// </summary>
        private void Report(Action<ProgressInfo> progress, Phase phase, long done, long total, double speed, bool force)
        {
            if (progress == null)
            {
                return;
            }
            long now = Environment.TickCount;
            if (!force && ProgressIntervalMs > 0 && now - lastProgress < ProgressIntervalMs)
            {
                return;
            }
            lastProgress = now;
            ProgressInfo info = new ProgressInfo();
            info.Phase = phase;
            info.Done = done;
            info.Total = total;
            info.BytesPerSecond = speed;
            info.IsRepair = workIsRepair;
            progress(info);
        }

        /// <summary>
        /// A single download measures its speed with its own new meter.
        /// </summary>
        private void Download(LatestInfo latest, string part, DownloadStats stats, Action<ProgressInfo> progress, CancellationToken ct)
        {
            Download(latest, part, stats, new SpeedMeter(), progress, ct);
        }

        // One speed meter shared by a whole batch (the changed files), so the reported
        // speed is the batch's and not just the file that is currently open.
        private void Download(LatestInfo latest, string part, DownloadStats stats, SpeedMeter meter, Action<ProgressInfo> progress, CancellationToken ct)
        {
            // The length already on disk when this call starts. DownloadOnce sets it back to 0
            // when the server ignores the range.
            stats.ResumedFrom = FileUtil.Length(part);
            int failures = 0;
            // Each pass measures the partial on disk, so whatever an interrupted pass wrote is
            // kept and the next request resumes from there. The loop ends only by returning on an
            // exact length or by throwing.
            while (true)
            {
                ct.ThrowIfCancellationRequested();

                long have = FileUtil.Length(part);
                if (have == latest.Bytes)
                {
                    return;
                }
                // A partial longer than the announced size is deleted, since it cannot be cut back
                // to known-good bytes.
                if (have > latest.Bytes)
                {
                    FileUtil.TryDeleteFile(part);
                    throw SizeMismatch(latest.Bytes, have);
                }

                Exception last = null;
                try
                {
                    // A local --source is copied; a URL is fetched with a ranged GET.
                    if (latest.LocalPath != null)
                    {
                        CopyLocal(latest, part, have, stats, meter, progress, ct);
                    }
                    else
                    {
                        DownloadOnce(latest, part, have, stats, meter, progress, ct);
                    }
                }
                catch (OperationCanceledException)
                {
                    // These exceptions already carry their meaning and pass through unchanged: a
                    // cancel, a decided install error, and a patch file that vanished with a newer
                    // build.
                    throw;
                }
                catch (InstallException)
                {
                    throw;
                }
                catch (BuildChangedException)
                {
                    throw;
                }
                catch (UnauthorizedAccessException e)
                {
                    // Writing the destination is refused; retrying cannot help.
                    throw new InstallException(InstallError.Other,
                        "Cannot write to the download folder: " + e.Message, e);
                }
                catch (Exception e)
                {
                    // An exception caused by the request being aborted on cancel is reported as
                    // cancellation, not counted as a retry.
                    if (ct.IsCancellationRequested)
                    {
                        throw new OperationCanceledException();
                    }
                    // Retrying cannot cure a full disk, so it stops the download with NoSpace.
                    if (FileUtil.IsDiskFull(e))
                    {
                        throw new InstallException(InstallError.NoSpace,
                            "The disk filled up during the download. Free some space and try again.", e);
                    }
                    // Any other error (network, HTTP status, I/O) is kept for the log and the
                    // final message, and the pass counts as an interruption.
                    last = e;
                }

                if (ct.IsCancellationRequested)
                {
                    throw new OperationCanceledException();
                }

                // A complete file falls through to the top of the loop, which returns. A short one
                // counts as an interruption even when no exception was raised, as when a
                // connection closes early.
                long now = FileUtil.Length(part);
                if (now < latest.Bytes)
                {
                    // The count covers failures in a row without progress. A pass that added bytes
                    // resets it, and the increment below makes it 1, so passes that each add
                    // something never stop the download.
                    if (now > have)
                    {
                        failures = 0;
                    }
                    failures++;
                    stats.Retries++;
                    Log.Write("Download interrupted at " + now.ToString(CultureInfo.InvariantCulture) +
                              " bytes (try " + failures.ToString(CultureInfo.InvariantCulture) + "): " +
                              (last != null ? last.Message : "the server closed the connection early"));
                    if (failures > MaxRetries)
                    {
                        throw new InstallException(InstallError.DownloadFailed,
                            "The download kept dropping. Check your connection and try again - it continues where it stopped.", last);
                    }
                    Report(progress, Phase.Reconnecting, now, latest.Bytes, 0, true);
                    // WaitOne returns true when the token is cancelled during the pause. The break
                    // then leads to the OperationCanceledException after the loop.
                    if (ct.WaitHandle.WaitOne(RetryDelayMs * failures))
                    {
                        break;
                    }
                    continue;
                }
            }
            throw new OperationCanceledException();
        }

        /// <summary>
        /// One ranged request starting at offset, where the status decides what happens. 416 means
        /// nothing lies past offset, 200 means a full body, and 206 must resume exactly at offset.
        /// For a patch file, 404 or 410 means the build moved on. Size disagreements delete the
        /// partial.
        /// </summary>
        private void DownloadOnce(LatestInfo latest, string part, long offset, DownloadStats stats, SpeedMeter meter, Action<ProgressInfo> progress, CancellationToken ct)
        {
            using (HttpCall call = Net.Open(latest.Url, "GET", offset, NetTimeoutMs, latest.RestrictToSite, ct))
            {
                int status = (int)call.Response.StatusCode;
                // The server calls the requested start unsatisfiable, so the partial is at least
                // as long as the file it now serves; the partial is deleted.
                if (status == 416)
                {
                    FileUtil.TryDeleteFile(part);
                    throw SizeMismatch(latest.Bytes, offset);
                }
                else if (status == 200)
                {
                    // The server answered a resume request with a full body. Writing starts over
                    // at 0, and FileMode.Create below truncates the old partial.
                    if (offset > 0)
                    {
                        Log.Write("The server did not resume; starting the download from the beginning.");
                        stats.ServerIgnoredRange = true;
                        stats.ResumedFrom = 0;
                        offset = 0;
                    }
                    // ContentLength is -1 when the header is absent; only a declared length that
                    // differs is a mismatch.
                    long declared = call.Response.ContentLength;
                    if (declared >= 0 && declared != latest.Bytes)
                    {
                        FileUtil.TryDeleteFile(part);
                        throw SizeMismatch(latest.Bytes, declared);
                    }
                }
                else if (status == 206)
                {
                    stats.GotPartialContent = true;
                    long start;
                    long total;
                    // A missing or unreadable Content-Range, or a start other than offset, would
                    // put bytes in the wrong place. The IOException sends the request back to
                    // Download's retry loop.
                    if (!ParseContentRange(call.Response.Headers["Content-Range"], out start, out total) || start != offset)
                    {
                        throw new IOException("The server answered the resume request with an unexpected range.");
                    }
                    // A total of "*" is parsed as -1 and is not compared.
                    if (total >= 0 && total != latest.Bytes)
                    {
                        FileUtil.TryDeleteFile(part);
                        throw SizeMismatch(latest.Bytes, total);
                    }
                }
                else if (latest.IsPatchFile && (status == 404 || status == 410))
                {
                    // A file listed by a manifest that the site no longer has under that
                    // address: the build has moved on.
                    throw new BuildChangedException();
                }
                else if (status == 404 || status == 410 || status == 403)
                {
                    // On the zip path the file is all there is, and retrying cannot bring
                    // it back.
                    throw new InstallException(InstallError.DownloadFailed,
                        "The download is not available right now (HTTP " + status.ToString(CultureInfo.InvariantCulture) + "). Try again in a few minutes.", null);
                }
                else
                {
                    // Other statuses, such as a server error, become IOException and are retried
                    // by Download. A patch file answered with 403 ends the install through the
                    // DownloadFailed branch above instead.
                    throw new IOException("HTTP " + status.ToString(CultureInfo.InvariantCulture));
                }

                HttpWebRequest req = call.Request;
                // Cancelling aborts the request, which makes a read blocked inside Pump fail.
                // Download then sees the token and reports cancellation. Errors from Abort itself
                // are swallowed.
                using (ct.Register(delegate { try { req.Abort(); } catch { } }))
                {
                    using (Stream src = call.Response.GetResponseStream())
                    using (FileStream dst = new FileStream(part, offset == 0 ? FileMode.Create : FileMode.Open, FileAccess.Write, FileShare.Read, 65536))
                    {
                        // The partial is set to exactly offset bytes, and writing continues from
                        // there.
                        dst.SetLength(offset);
                        dst.Seek(offset, SeekOrigin.Begin);
                        Pump(src, dst, offset, latest.Bytes, part, stats, meter, progress, ct);
                    }
                }
            }
        }

        /// <summary>
        /// The local-file counterpart of DownloadOnce, with the same contract. The source must
        /// still have exactly the announced length, and copying resumes at offset.
        /// </summary>
        private void CopyLocal(LatestInfo latest, string part, long offset, DownloadStats stats, SpeedMeter meter, Action<ProgressInfo> progress, CancellationToken ct)
        {
            using (FileStream src = new FileStream(latest.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
            {
                if (src.Length != latest.Bytes)
                {
                    FileUtil.TryDeleteFile(part);
                    throw SizeMismatch(latest.Bytes, src.Length);
                }
                src.Seek(offset, SeekOrigin.Begin);
                using (FileStream dst = new FileStream(part, offset == 0 ? FileMode.Create : FileMode.Open, FileAccess.Write, FileShare.Read, 65536))
                {
                    dst.SetLength(offset);
                    dst.Seek(offset, SeekOrigin.Begin);
                    Pump(src, dst, offset, latest.Bytes, part, stats, meter, progress, ct);
                }
            }
        }

        /// <summary>
        /// Copies in 64 KiB chunks until the source ends, checking cancellation after each read and
        /// counting bytes into stats and the meter. A source that ends early just ends the loop;
        /// Download's next pass then sees the short length and retries.
        /// </summary>
        private void Pump(Stream src, FileStream dst, long position, long expected, string part, DownloadStats stats, SpeedMeter meter, Action<ProgressInfo> progress, CancellationToken ct)
        {
            // The meter may be shared by the whole batch this download belongs to.
            byte[] buf = new byte[65536];
            int n;
            while ((n = src.Read(buf, 0, buf.Length)) > 0)
            {
                if (ct.IsCancellationRequested)
                {
                    throw new OperationCanceledException();
                }
                // Bytes past the announced size are never written: the partial is closed, deleted
                // and reported. Example: expected 100, position 90 and a 20-byte read give 110, so
                // the error says it got 110.
                if (position + n > expected)
                {
                    dst.Dispose();
                    FileUtil.TryDeleteFile(part);
                    throw SizeMismatch(expected, position + n);
                }
                dst.Write(buf, 0, n);
                position += n;
                stats.BytesTransferred += n;
                meter.Add(n);
                // The report is forced on the final byte, so the bar reaches the end despite the
                // throttle.
                Report(progress, Phase.Downloading, position, expected, meter.BytesPerSecond, position == expected);
            }
        }

        private static bool ParseContentRange(string header, out long start, out long total)
        {
            start = -1;
            total = -1;
            if (string.IsNullOrEmpty(header))
            {
                return false;
            }
            string h = header.Trim();
            if (!h.StartsWith("bytes", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            h = h.Substring(5).Trim();
            int dash = h.IndexOf('-');
            int slash = h.IndexOf('/');
            // A dash at index 0 means the start is empty. A slash that is absent (-1) or placed
            // before the dash fails the second test.
            if (dash <= 0 || slash < dash)
            {
                return false;
            }
            if (!long.TryParse(h.Substring(0, dash).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out start))
            {
                return false;
            }
            string t = h.Substring(slash + 1).Trim();
            // A total that cannot be parsed is treated like "*" and does not fail the parse.
            if (t != "*" && !long.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out total))
            {
                total = -1;
            }
            return true;
        }

        // Returns the folder that holds GalvoRa.exe inside the new content.
        private string Unpack(string zip, List<RecordEntry> unpacked, Action<ProgressInfo> progress, CancellationToken ct)
        {
            // Extracts into an emptied NewDir. Each file is hashed while it is written, and one
            // RecordEntry is collected per file for the record.
            string newDir = paths.NewDir;
            FileUtil.TryDeleteTree(newDir);
            Directory.CreateDirectory(newDir);
            // The trailing separator stops a sibling folder whose name merely begins with NewDir's
            // name from passing the containment test below.
            string newDirPrefix = newDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

            using (ZipArchive za = ZipFile.OpenRead(zip))
            {
                // The sum of the declared uncompressed sizes of all entries. The space check needs
                // the whole total, because nothing has been written yet.
                long totalBytes = 0;
                foreach (ZipArchiveEntry e in za.Entries)
                {
                    totalBytes += e.Length;
                }
                long free = FreeBytes();
                if (free < totalBytes + SpaceMargin)
                {
                    throw new InstallException(InstallError.NoSpace,
                        "Not enough free disk space to unpack the game: needs " + Fmt.Bytes(totalBytes + SpaceMargin) +
                        ", only " + Fmt.Bytes(free) + " free.", null);
                }

                long done = 0;
                byte[] buf = new byte[81920];
                foreach (ZipArchiveEntry e in za.Entries)
                {
                    ct.ThrowIfCancellationRequested();

                    // Zip names use '/'. They are converted to Windows separators for the path
                    // work and for the record, and WriteRecordAfterUnpack converts them back.
                    string rel = e.FullName.Replace('/', '\\');
                    if (rel.Length == 0)
                    {
                        continue;
                    }

                    string target;
                    try
                    {
                        // GetFullPath resolves ".." and similar steps. Characters it rejects make
                        // the package bad.
                        target = Path.GetFullPath(Path.Combine(newDir, rel));
                    }
                    catch (Exception ex)
                    {
                        throw new InstallException(InstallError.BadPackage,
                            "The downloaded package contains an invalid file name and was rejected.", ex);
                    }
                    // Example: an entry named ../x.dll resolves outside NewDir and rejects the
                    // whole package, which InstallFromZip then deletes.
                    if (!target.StartsWith(newDirPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InstallException(InstallError.BadPackage,
                            "The downloaded package contains an unsafe path and was rejected.", null);
                    }

                    // A name ending in a separator is a folder entry; it is created and carries no
                    // data.
                    if (rel.EndsWith("\\", StringComparison.Ordinal))
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    long written = 0;
                    string sha;
                    // The SHA-256 is computed from the same buffer as it is written, so each file
                    // is read only once. TransformFinalBlock with no bytes closes the hash.
                    using (System.Security.Cryptography.HashAlgorithm hasher = Hashing.NewSha256())
                    {
                        using (Stream s = e.Open())
                        using (FileStream f = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 81920))
                        {
                            int n;
                            while ((n = s.Read(buf, 0, buf.Length)) > 0)
                            {
                                if (ct.IsCancellationRequested)
                                {
                                    throw new OperationCanceledException();
                                }
                                f.Write(buf, 0, n);
                                hasher.TransformBlock(buf, 0, n, null, 0);
                                written += n;
                                done += n;
                                Report(progress, Phase.Unpacking, done, totalBytes, 0, false);
                            }
                        }
                        hasher.TransformFinalBlock(buf, 0, 0);
                        sha = Hashing.Hex(hasher.Hash);
                    }
                    // A byte count other than the entry's declared length raises
                    // InvalidDataException, which InstallFromZip treats as a damaged download.
                    if (written != e.Length)
                    {
                        throw new InvalidDataException("A file in the package has the wrong length: " + e.FullName);
                    }
                    try
                    {
                        // The entry's time is applied when possible. The record later reads times
                        // from the installed files, not from here.
                        File.SetLastWriteTime(target, e.LastWriteTime.DateTime);
                    }
                    catch
                    {
                    }

                    RecordEntry record = new RecordEntry();
                    record.Path = rel;
                    record.Size = written;
                    record.Sha256 = sha;
                    unpacked.Add(record);
                }
                Report(progress, Phase.Unpacking, totalBytes, totalBytes, 0, true);
            }

            // The game zip is expected to hold a GalvoRa folder. Accept a package that
            // holds the game files directly as well.
            string inner = Path.Combine(newDir, "GalvoRa");
            if (File.Exists(Path.Combine(inner, "GalvoRa.exe")))
            {
                // The record must not keep a "GalvoRa\" prefix, so the entries are
                // re-rooted the same way; anything outside that folder is dropped.
                for (int i = unpacked.Count - 1; i >= 0; i--)
                {
                    // The loop runs backwards, so RemoveAt does not shift entries still to be
                    // visited. Example: data\a.pak inside the inner folder is kept as data\a.pak,
                    // while a file beside the inner folder is dropped, because Swap moves only the
                    // inner folder into place.
                    if (unpacked[i].Path.StartsWith("GalvoRa\\", StringComparison.OrdinalIgnoreCase))
                    {
                        unpacked[i].Path = unpacked[i].Path.Substring("GalvoRa\\".Length);
                    }
                    else
                    {
                        unpacked.RemoveAt(i);
                    }
                }
                return inner;
            }
            // A flat package, whose entries are already relative to the game folder.
            if (File.Exists(Path.Combine(newDir, "GalvoRa.exe")))
            {
                return newDir;
            }
            throw new InstallException(InstallError.BadPackage,
                "The downloaded package does not contain GalvoRa.exe. Try again later.", null);
        }

        /// <summary>
        /// Two folder renames: the installed game to OldDir, then the new content to GameDir. If
        /// the first fails, nothing has changed; if the second fails, the old folder is moved back.
        /// If even that fails, the game stays in OldDir, where RecoverInterruptedSwap finds it next
        /// run because GameDir is missing.
        /// </summary>
        private void Swap(string contentRoot)
        {
            bool hadOld = Directory.Exists(paths.GameDir);

            if (hadOld)
            {
                Exception e = MoveWithRetry(paths.GameDir, paths.OldDir);
                if (e != null)
                {
                    Log.Write("Swap: the installed game could not be moved aside: " + e.Message);
                    throw new InstallException(InstallError.GameRunning,
                        "The game files are in use. Close GalvoRa and any window showing the game folder, then try again. Your installed version was not changed.", e);
                }
            }

            Exception moveError = MoveWithRetry(contentRoot, paths.GameDir);
            if (moveError != null)
            {
                Log.Write("Swap: the new version could not be moved into place: " + moveError.Message);
                if (hadOld)
                {
                    Exception restore = MoveWithRetry(paths.OldDir, paths.GameDir);
                    if (restore != null)
                    {
                        Log.Write("Swap: could not restore the previous version: " + restore.Message);
                    }
                }
                throw new InstallException(InstallError.SwapFailed,
                    "Your previous version was kept. The new one could not be put in place: " + moveError.Message, moveError);
            }
        }

        /// <summary>
        /// Returns null on success, or the last error after SwapAttempts tries, so Swap can choose
        /// its own message. Only IOException and UnauthorizedAccessException are retried; other
        /// exceptions leave at once.
        /// </summary>
        private Exception MoveWithRetry(string from, string to)
        {
            Exception last = null;
            for (int i = 0; i < Math.Max(1, SwapAttempts); i++)
            {
                try
                {
                    Directory.Move(from, to);
                    return null;
                }
                catch (IOException e)
                {
                    last = e;
                }
                catch (UnauthorizedAccessException e)
                {
                    last = e;
                }
                Thread.Sleep(SwapRetryDelayMs);
            }
            return last;
        }

        // If the launcher was closed between the two renames of the swap, the folder holding
        // the game files is put back and the next run carries on from there.
        public void RecoverInterruptedSwap()
        {
            try
            {
                // Acts only when the game folder is gone and OldDir holds the exe; a game folder
                // that exists is left as it is, even when incomplete. Errors are logged and do not
                // stop the patch recovery below.
                if (!Directory.Exists(paths.GameDir) && File.Exists(Path.Combine(paths.OldDir, "GalvoRa.exe")))
                {
                    Directory.Move(paths.OldDir, paths.GameDir);
                    Log.Write("Recovered the game folder after an interrupted update.");
                }
            }
            catch (Exception e)
            {
                Log.Write("Could not recover an interrupted update: " + e.Message);
            }
            // The other place an update keeps its old bytes: mid-way through putting a
            // changed-file update in place, some files may already be the new ones.
            RecoverInterruptedPatch();
        }

        // Throws InstallException when the game files are in use.
        public void Repair()
        {
            // This is the wipe. After the lock test, the swap, patch and download folders go first
            // and the game folder last.
            if (IsGameLocked())
            {
                throw new InstallException(InstallError.GameRunning,
                    "GalvoRa is running. Close the game, then try REPAIR again.", null);
            }

            Log.Write("Repair: removing the installed game.");
            FileUtil.TryDeleteTree(paths.NewDir);
            FileUtil.TryDeleteTree(paths.OldDir);
            FileUtil.TryDeleteTree(paths.PatchDir);
            FileUtil.TryDeleteTree(paths.DownloadDir);
            // Only the game folder's removal is checked. The version file and the record are
            // deleted after it succeeds, so a failed wipe keeps both.
            if (!FileUtil.TryDeleteTree(paths.GameDir))
            {
                throw new InstallException(InstallError.Other,
                    "Some game files could not be removed. Close anything that uses the game folder and try again.", null);
            }
            FileUtil.TryDeleteFile(paths.VersionFile);
            // The record goes with the files it describes so the next install starts clean.
            FileUtil.TryDeleteFile(paths.RecordFile);
        }

        /// <summary>
        /// Static removal of everything kept under root, usable without an instance. A root that
        /// Paths.IsSafeRoot rejects gives false, and a missing root counts as done. Only the known
        /// folders and files are deleted; the root itself is deleted non-recursively, so it stays
        /// when anything else remains inside. Single deletion failures are ignored; only an
        /// exception outside them gives false.
        /// </summary>
        public static bool Cleanup(string root)
        {
            try
            {
                if (!Paths.IsSafeRoot(root))
                {
                    return false;
                }
                Paths paths = new Paths(root);
                if (!Directory.Exists(paths.Root))
                {
                    return true;
                }
                FileUtil.TryDeleteTree(paths.GameDir);
                FileUtil.TryDeleteTree(paths.NewDir);
                FileUtil.TryDeleteTree(paths.OldDir);
                FileUtil.TryDeleteTree(paths.DownloadDir);
                FileUtil.TryDeleteTree(paths.PatchDir);
                FileUtil.TryDeleteFile(paths.VersionFile);
                FileUtil.TryDeleteFile(paths.RecordFile);
                FileUtil.TryDeleteFile(paths.AccountFile);
                FileUtil.TryDeleteFile(paths.AccountFile + ".tmp");
                FileUtil.TryDeleteFile(paths.LogFile);
                try
                {
                    Directory.Delete(paths.Root, false);
                }
                catch
                {
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        // ---- Updating and repairing one changed file at a time ---------------------
        // The site's per-file manifest lets the launcher download only the files that
        // changed. When there is no manifest, no installed game, a local test source, or
        // a changed-file set that costs more than the whole zip, the zip is used instead.

        // Whether a per-file sync is even worth considering: a finished game to compare
        // against and an address that says where the file list is. A local test source
        // never qualifies.
        public bool CanPatch(LatestInfo latest)
        {
            return CanPatch(latest, true);
        }

        /// <summary>
        /// needExe true requires a finished game with the exe present, as Install and EstimatePatch
        /// use it. False accepts any game folder, so Repair can fix a folder whose exe is missing.
        /// A missing build, a missing manifest address or a local source always rules the route
        /// out.
        /// </summary>
        private bool CanPatch(LatestInfo latest, bool needExe)
        {
            if (latest == null || latest.Build == null || latest.ManifestUrl == null || latest.LocalPath != null)
            {
                return false;
            }
            return needExe ? File.Exists(paths.GameExe) : Directory.Exists(paths.GameDir);
        }

        // Repair's full work: bring the installed game back to exactly what the listing
        // offers, downloading only the files that are wrong or missing. Returns false
        // when there is nothing to compare against (plain wipe).
        public bool Repair(LatestInfo latest, Action<ProgressInfo> progress, CancellationToken ct)
        {
            // Fresh stats and the repair flag, which marks every progress report until the finally
            // clears it, however the repair ends.
            DownloadStats stats = new DownloadStats();
            LastStats = stats;
            workIsRepair = true;
            try
            {
                // The info is validated only on this route; the wipe below needs no download info.
                if (CanPatch(latest, false))
                {
                    if (!Net.IsSafeFileName(latest.File) || latest.Bytes <= 0)
                    {
                        throw new InstallException(InstallError.Other,
                            "The download information from the site looks wrong. Try again later.", null);
                    }
                    // Patch with repair true hashes every file on its first round instead of
                    // trusting the record. False (no file list, or more to fetch than the zip)
                    // falls back to a full zip install, and either way the result is true.
                    if (!Patch(latest, true, stats, progress, ct))
                    {
                        Log.Write("Repair: more is wrong than the zip holds; downloading the zip instead.");
                        InstallFromZip(latest, stats, progress, ct);
                    }
                    return true;
                }
                // Reported as a repair phase before the wipe, which throws GameRunning or Other
                // when it fails.
                Report(progress, Phase.Repairing, 0, 0, 0, true);
                Repair();
                return false;
            }
            finally
            {
                workIsRepair = false;
            }
        }

        // How big a file-by-file update would be, counted the same way Patch counts it.
        // Null when there is nothing usable to compare against or the installed version
        // is already the offered one. May ask the site for the file list.
        public PatchEstimate EstimatePatch(LatestInfo latest)
        {
            if (!CanPatch(latest))
            {
                return null;
            }
            // The set is already in place: nothing would download.
            if (string.Equals(InstalledVersion(), latest.File, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            // Fetch errors reach the caller unchanged; a list the site does not have gives null.
            GameManifest man = FetchManifest(latest, CancellationToken.None);
            if (man == null)
            {
                return null;
            }
            // With mayHash false, no file is read. Files whose record no longer vouches for them
            // are not counted and the estimate is marked inexact, so Files and Bytes can be lower
            // than a real update would fetch.
            PatchPlan plan = Compare(man, false, false, null, null, CancellationToken.None);
            PatchEstimate estimate = new PatchEstimate();
            estimate.Files = plan.Fetch.Count;
            estimate.Bytes = plan.FetchBytes;
            estimate.Exact = plan.Exact;
            // The same rule Patch applies: more to fetch than the zip's size means the zip.
            estimate.UseZip = plan.FetchBytes > latest.Bytes;
            return estimate;
        }

        // Returns false when the updated set is larger than the whole zip: the caller
        // downloads the zip instead, and nothing has been changed at that point.
        private bool Patch(LatestInfo latest, bool repair, DownloadStats stats, Action<ProgressInfo> progress, CancellationToken ct)
        {
            // The order is recover, check the lock, clear swap leftovers, then loop over manifest
            // rounds until the changed files are staged. Only then are the files put in place and
            // the record and version written. No game file changes before Apply, so a false return
            // or an earlier exception leaves the installed version as it was.
            Log.Write((repair ? "Repair" : "Update") + " file by file, build " + latest.Build);
            Report(progress, Phase.Preparing, 0, 0, 0, true);
            RecoverInterruptedSwap();
            if (IsGameLocked())
            {
                throw new InstallException(InstallError.GameRunning,
                    "GalvoRa is running. Close the game, then try again.", null);
            }

            FileUtil.TryDeleteTree(paths.NewDir);
            FileUtil.TryDeleteTree(paths.OldDir);

            // The official build can change on the site while we are still reading it:
            // the comparison then runs again from the fresh file list instead of mixing
            // two builds' files. A few rounds, then stop clearly.
            PatchPlan plan;
            int round = 0;
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                GameManifest man;
                try
                {
                    // A FormatException while reading the list means the site's data is bad. Other
                    // failures mean the list could not be fetched, unless the token was cancelled.
                    man = FetchManifest(latest, ct);
                }
                catch (FormatException e)
                {
                    throw new InstallException(InstallError.BadPackage,
                        "The update information from the site looks wrong (" + e.Message +
                        ") Nothing was changed. Try again later.", e);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    if (ct.IsCancellationRequested)
                    {
                        throw new OperationCanceledException();
                    }
                    throw new InstallException(InstallError.DownloadFailed,
                        "Could not get the list of game files from the site. Check your connection and try again.", e);
                }
                // No file list for this build, so the zip route is used.
                if (man == null)
                {
                    return false;
                }
                stats.ManifestFetches++;
                // Every file is hashed only on the first round of a repair. Later rounds trust the
                // record that the first round just refreshed.
                plan = Compare(man, repair && round == 0, true, stats, progress, ct);
                // When the changed files cost more than the whole zip, the zip wins.
                if (plan.FetchBytes > latest.Bytes)
                {
                    return false;
                }
                // A file that disappeared from the site (404 or 410 in DownloadOnce) means a newer
                // build, so the manifest is read again. With BuildChangeRounds 3, rounds 0, 1 and
                // 2 are tried, and the third BuildChangedException gives up.
                try
                {
                    FetchFiles(latest, plan, stats, progress, ct);
                    break;
                }
                catch (BuildChangedException)
                {
                    stats.BuildChanged = true;
                    Log.Write("The site moved on to a newer build while updating; starting the comparison over.");
                    if (round + 1 >= BuildChangeRounds)
                    {
                        throw new InstallException(InstallError.DownloadFailed,
                            "The game was updated on the site while it was downloading. Try again in a minute.", null);
                    }
                    round++;
                }
            }

            ct.ThrowIfCancellationRequested();
            Report(progress, Phase.Finishing, 1, 1, 0, true);
            // Raised here too, after every changed file is staged and checked and before any game
            // file changes.
            if (BeforeSwap != null)
            {
                BeforeSwap();
            }
            Apply(plan);

            // Stats are filled only after Apply succeeds. PatchFiles counts every path written,
            // including paths that shared one download.
            stats.UsedPatch = true;
            stats.PatchFiles = plan.Need.Count;
            stats.PatchBytes = plan.FetchBytes;
            stats.FilesDeleted = plan.Delete.Count;

            // A newer build may have arrived during the download; the record and the
            // build label then match the build that was applied.
            string label = latest.File;
            // A later round's manifest can carry a newer build than the one announced. The label
            // then comes from asking the service for its current zip name, used only if it names
            // the same build. Otherwise, or with a --source, the announced name is kept.
            if (!string.Equals(plan.Manifest.Build, latest.Build, StringComparison.Ordinal))
            {
                stats.BuildChanged = true;
                if (sourceOverride == null)
                {
                    try
                    {
                        LatestInfo now = FetchLatest();
                        if (string.Equals(now.Build, plan.Manifest.Build, StringComparison.Ordinal))
                        {
                            label = now.File;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Write("Could not ask for the new build's name: " + e.Message);
                    }
                }
            }

            WriteRecordAfterPatch(plan.Manifest, plan);
            try
            {
                File.WriteAllText(paths.VersionFile, label + "\r\n");
            }
            catch (Exception e)
            {
                Log.Write("Could not write version.txt: " + e.Message);
            }
            // The whole download folder goes, including any partial zip from an earlier attempt.
            FileUtil.TryDeleteTree(paths.DownloadDir);
            Log.Write((repair ? "Repaired" : "Updated") + " to build " + plan.Manifest.Build + ": " +
                      plan.Need.Count.ToString(CultureInfo.InvariantCulture) + " file(s) replaced or added (" +
                      plan.FetchBytes.ToString(CultureInfo.InvariantCulture) + " bytes), " +
                      plan.Delete.Count.ToString(CultureInfo.InvariantCulture) + " removed.");
            return true;
        }

        /// <summary>
        /// Reads the file list with a 32 MiB body limit. 404 or 410 gives null. Any other status
        /// except 200 throws WebException, which Patch turns into DownloadFailed and EstimatePatch
        /// passes on.
        /// </summary>
        private GameManifest FetchManifest(LatestInfo latest, CancellationToken ct)
        {
            string contentType;
            int status;
            string body = Net.GetString(latest.ManifestUrl, 32 * 1024 * 1024, NetTimeoutMs,
                latest.RestrictToSite, ct, out contentType, out status);
            if (status == 404 || status == 410)
            {
                return null; // the site has no file list for this build
            }
            if (status != 200)
            {
                throw new WebException("HTTP " + status.ToString(CultureInfo.InvariantCulture) + " for the file list");
            }
            return GameManifest.Parse(body);
        }

        // The one resolver for manifest paths: GameManifest.IsSafePath first, then the
        // final address must stay under the game folder and not pass through a link.
        private string GamePath(string listed)
        {
            // Example: data/a.pak becomes <GameDir>\data\a.pak. A path that fails IsSafePath,
            // GetFullPath, the containment test or the link test ends in the same BadPackage
            // error. Compare and Apply let that error through, while WriteRecordAfterPatch only
            // logs it.
            if (GameManifest.IsSafePath(listed))
            {
                string gameDir = paths.GameDir;
                string full = null;
                try
                {
                    full = Path.GetFullPath(Path.Combine(gameDir, listed.Replace('/', '\\')));
                }
                catch (Exception)
                {
                }
                // The trailing separator keeps a sibling such as "GameOld" from passing a prefix
                // test against "Game".
                if (full != null && full.StartsWith(gameDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    bool viaLink = false;
                    // Walks the file's parent folders upward and stops before the game folder
                    // itself. For <GameDir>\a\b\c.pak it tests <GameDir>\a\b, then <GameDir>\a. A
                    // folder that does not exist yet is not a link, so new folders pass.
                    for (string d = Path.GetDirectoryName(full); d != null && d.Length > gameDir.Length; d = Path.GetDirectoryName(d))
                    {
                        if (IsLink(d))
                        {
                            viaLink = true;
                            break;
                        }
                    }
                    if (!viaLink)
                    {
                        return full;
                    }
                }
            }
            throw new InstallException(InstallError.BadPackage,
                "The update information from the site contains a file path that is not allowed. Nothing was changed.", null);
        }

        // A folder that is a reparse point, or that cannot be inspected, counts as a link.
        private static bool IsLink(string dir)
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(dir);
                return di.Exists && (di.Attributes & FileAttributes.ReparsePoint) != 0;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Collects full file paths under dir, depth first. Linked subfolders are not entered, so
        /// nothing behind them is listed, compared or deleted.
        /// </summary>
        private static void ListFiles(string dir, List<string> into)
        {
            foreach (string f in Directory.GetFiles(dir))
            {
                into.Add(f);
            }
            foreach (string d in Directory.GetDirectories(dir))
            {
                if (!IsLink(d))
                {
                    ListFiles(d, into);
                }
            }
        }

        // What the installed game must be changed into. A file is kept when it matches
        // the announced size and hash; it is hashed again only when its recorded
        // identity (size, modification time) no longer holds.
        private PatchPlan Compare(GameManifest man, bool hashAll, bool mayHash,
            DownloadStats stats, Action<ProgressInfo> progress, CancellationToken ct)
        {
            // The plan collects Need (paths to write), Fetch and FetchBytes (one download per
            // distinct hash), Delete (unlisted files on disk) and Exact, along with the manifest
            // it came from.
            PatchPlan plan = new PatchPlan();
            plan.Manifest = man;
            LocalRecord rec = LocalRecord.Load(paths.RecordFile);
            HashSet<string> known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<ManifestFile> mustHash = new List<ManifestFile>();
            long hashBytes = 0;
            foreach (ManifestFile f in man.Files)
            {
                // Every listed path is resolved and remembered as a full path, ignoring letter
                // case, for the deletion pass at the end.
                string full = GamePath(f.Path);
                known.Add(full);
                FileInfo fi = new FileInfo(full);
                // A file that is missing or has another size is needed without being read.
                if (!fi.Exists || fi.Length != f.Size)
                {
                    plan.Need.Add(f);
                    continue;
                }
                RecordEntry remembered = rec.Find(f.Path);
                // The record vouches for a file only when its size and its UTC modification ticks
                // both still match, and hashAll skips this shortcut. Example: a file with the
                // right size whose time changed since the last check is hashed again.
                if (!hashAll && remembered != null && remembered.Size == fi.Length &&
                    remembered.Time == fi.LastWriteTimeUtc.Ticks)
                {
                    // Unchanged since it was last hashed; the recorded hash decides.
                    if (remembered.Sha256 != f.Sha256)
                    {
                        plan.Need.Add(f);
                    }
                    continue;
                }
                mustHash.Add(f);
                hashBytes += f.Size;
            }
            if (mustHash.Count > 0 && !mayHash)
            {
                // Not read now; the changed set below is an estimate until a real update.
                plan.Exact = false;
            }

            // Hashing reads each file fully and reports progress over the sum of their sizes.
            if (mustHash.Count > 0 && mayHash)
            {
                Report(progress, Phase.Checking, 0, hashBytes, 0, true);
                long done = 0;
                Action<int> bytesDone = delegate(int n)
                {
                    done += n;
                    Report(progress, Phase.Checking, done, hashBytes, 0, false);
                };
                foreach (ManifestFile f in mustHash)
                {
                    ct.ThrowIfCancellationRequested();
                    string full = GamePath(f.Path);
                    string sha;
                    long time;
                    try
                    {
                        // The time is taken before reading. A write during hashing then leaves a
                        // newer time, which the next comparison treats as changed.
                        time = File.GetLastWriteTimeUtc(full).Ticks;
                        sha = Hashing.OfFile(full, bytesDone, ct);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception e)
                    {
                        // An unreadable file is downloaded, and nothing about it is recorded.
                        Log.Write("Could not read " + f.Path + " (" + e.Message + "); it will be downloaded.");
                        plan.Need.Add(f);
                        continue;
                    }
                    if (stats != null)
                    {
                        stats.FilesHashed++;
                    }
                    // The record keeps what was found, even a hash that does not match. The next
                    // comparison then skips reading the file and still sees it as wrong from the
                    // stored hash.
                    rec.Set(f.Path, f.Size, time, sha);
                    if (sha != f.Sha256)
                    {
                        plan.Need.Add(f);
                    }
                }
                // A cancelled check never gets here, so nothing half-read is saved.
                Report(progress, Phase.Checking, hashBytes, hashBytes, 0, true);
                // Only this mayHash pass saves the record, so EstimatePatch never writes it.
                rec.Save(paths.RecordFile);
            }

            // Need keeps every path. Fetch keeps the first path for each hash, and FetchBytes
            // counts each hash once. Example: two 10 MB files with the same hash give two Need
            // entries, one Fetch entry and 10 MB. Hashes are compared exactly here, letter case
            // included.
            HashSet<string> taken = new HashSet<string>(StringComparer.Ordinal);
            foreach (ManifestFile n in plan.Need)
            {
                // Files with the same content are downloaded once.
                if (taken.Add(n.Sha256))
                {
                    plan.Fetch.Add(n);
                    plan.FetchBytes += n.Size;
                }
            }

            // Files in the game folder that the list does not name are removed.
            if (Directory.Exists(paths.GameDir))
            {
                // Files on disk are matched against the resolved full paths, ignoring letter case.
                // Files behind a linked folder are never listed, so they stay.
                List<string> onDisk = new List<string>();
                ListFiles(paths.GameDir, onDisk);
                foreach (string full in onDisk)
                {
                    if (!known.Contains(full))
                    {
                        plan.Delete.Add(full);
                    }
                }
            }
            return plan;
        }

        /// <summary>
        /// Every changed file comes from the service under its build, not from the zip's address.
        /// Example: build "b 1" and data/my file.pak give
        /// &lt;ServiceBase&gt;/download/files/b%201/data/my%20file.pak.
        /// </summary>
        private string FileUrl(string build, string listed)
        {
            StringBuilder url = new StringBuilder(Net.ServiceBase);
            url.Append("/download/files/").Append(Uri.EscapeDataString(build));
            // Escaped per segment; the '/' separators stay.
            foreach (string seg in listed.Split('/'))
            {
                url.Append('/').Append(Uri.EscapeDataString(seg));
            }
            return url.ToString();
        }

        /// <summary>
        /// Batch progress state, set by FetchFiles for its duration and read by PatchProgress.
        /// patchSink is null outside a batch.
        /// </summary>
        private Action<ProgressInfo> patchSink;
        /// <summary>
        /// Sum of the sizes of batch files already finished; it is added to each per-file Done.
        /// </summary>
        private long patchBase;
        private long patchTotal;
        private int patchFiles;

        // Download() reports per file (its own Done/Total); what the UI sees is the
        // batch: one line, starting at 0, never across the limit.
        private void PatchProgress(ProgressInfo p)
        {
            // Example: with patchTotal 50 MB and patchBase 30 MB, a file reporting 5 MB of its 10
            // shows the UI 35 of 50. Reports arrive here after Report's throttle, so they keep its
            // timing and its repair flag.
            Action<ProgressInfo> pg = patchSink;
            if (pg == null)
            {
                return;
            }
            // Min stops a file that reports more than expected from pushing the bar past the batch
            // total.
            p.Done = Math.Min(patchTotal, patchBase + p.Done);
            p.Total = patchTotal;
            p.IsPatch = true;
            p.Files = patchFiles;
            pg(p);
        }

        /// <summary>
        /// Stages every file of plan.Fetch under its hash name in the sandbox, reusing finished or
        /// partial files from earlier runs. A space check over what is still missing comes first.
        /// Progress is merged into one batch line, and all files share one speed meter.
        /// </summary>
        private void FetchFiles(LatestInfo latest, PatchPlan plan, DownloadStats stats, Action<ProgressInfo> progress, CancellationToken ct)
        {
            string stage = paths.PatchStageDir;
            try
            {
                Directory.CreateDirectory(stage);
            }
            catch (Exception e)
            {
                throw new InstallException(InstallError.Other, "Cannot create the download folder: " + e.Message, e);
            }
            // The sandbox is keyed by each file's announced final hash: another build with
            // the same hashes reuses it. Stale halves of other files are removed now.
            HashSet<string> keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ManifestFile f in plan.Fetch)
            {
                keep.Add(f.Sha256);
                keep.Add(f.Sha256 + ".part");
            }
            // Bytes already present for this batch, finished or partial, reduce the space needed.
            // Example: 300 MB to fetch with 120 MB staged needs 180 MB plus the 64 MB reserve
            // free.
            long have = 0;
            try
            {
                foreach (string name in Directory.GetFiles(stage))
                {
                    if (keep.Contains(Path.GetFileName(name)))
                    {
                        have += FileUtil.Length(name);
                    }
                    else
                    {
                        FileUtil.TryDeleteFile(name);
                    }
                }
            }
            catch (Exception)
            {
            }
            // Math.Max keeps the need from dropping below the reserve when the staged files
            // outweigh the plan.
            long needed = Math.Max(0, plan.FetchBytes - have) + SpaceMargin;
            long free = FreeBytes();
            if (free < needed)
            {
                throw new InstallException(InstallError.NoSpace,
                    "Not enough free disk space: needs about " + Fmt.Bytes(needed) +
                    ", only " + Fmt.Bytes(free) + " free.", null);
            }

            patchSink = progress;
            patchTotal = plan.FetchBytes;
            patchFiles = plan.Fetch.Count;
            patchBase = 0;
            SpeedMeter meter = new SpeedMeter();
            try
            {
                // A report at 0 starts the batch line. It is sent directly, so the throttle cannot
                // drop it.
                PatchProgress(NewProgress(Phase.Downloading, 0));
                foreach (ManifestFile f in plan.Fetch)
                {
                    ct.ThrowIfCancellationRequested();
                    string ready = Path.Combine(stage, f.Sha256);
                    string part = ready + ".part";
                    // A finished file is kept on its length alone, because it only got its hash
                    // name after FetchOne matched the hash.
                    if (!File.Exists(ready) || FileUtil.Length(ready) != f.Size)
                    {
                        // A leftover of a different length cannot be trusted.
                        FileUtil.TryDeleteFile(ready);
                        // Any partial left by an earlier run is resumed by Download.
                        FetchOne(latest, plan.Manifest.Build, f, part, ready, stats, meter, ct);
                        stats.FilesFetched++;
                    }
                    // Counted exactly once per file, whether it was downloaded now or
                    // reused from an earlier run.
                    patchBase += f.Size;
                }
                // Done 0 maps to patchBase, which is now the full total, so the line ends full.
                PatchProgress(NewProgress(Phase.Verifying, 0));
            }
            finally
            {
                // Cleared on every exit, so a later report is never mapped through a finished
                // batch.
                patchSink = null;
            }
        }

        /// <summary>
        /// A progress object built outside Report and carrying the repair flag. Batch reports use
        /// it to bypass the throttle.
        /// </summary>
        private ProgressInfo NewProgress(Phase phase, long done)
        {
            ProgressInfo p = new ProgressInfo();
            p.Phase = phase;
            p.Done = done;
            p.IsRepair = workIsRepair;
            return p;
        }

        // One file of the changed set, kept under its own final hash (the file's name
        // inside the sandbox). The hash and length decide whether it is accepted.
        private void FetchOne(LatestInfo latest, string build, ManifestFile f, string part, string ready,
            DownloadStats stats, SpeedMeter meter, CancellationToken ct)
        {
            // A LatestInfo for one file. IsPatchFile makes a 404 or 410 a BuildChangedException in
            // DownloadOnce, and the site restriction follows the announced download.
            LatestInfo li = new LatestInfo();
            li.Url = new Uri(FileUrl(build, f.Path));
            li.Bytes = f.Size;
            li.RestrictToSite = latest.RestrictToSite;
            li.IsPatchFile = true;

            int tries = 0;
            while (true)
            {
                DownloadStats one = new DownloadStats();
                try
                {
                    // An empty file is written directly, without a request.
                    if (f.Size == 0)
                    {
                        File.WriteAllBytes(part, new byte[0]);
                    }
                    else
                    {
                        // Progress goes through PatchProgress, which places the file's bytes
                        // inside the batch line.
                        Download(li, part, one, meter, PatchProgress, ct);
                    }
                }
                finally
                {
                    // Each attempt's counts are merged even when the attempt fails, so LastStats
                    // includes bytes of failed attempts.
                    stats.BytesTransferred += one.BytesTransferred;
                    stats.ResumedFrom += one.ResumedFrom;
                    stats.Retries += one.Retries;
                    if (one.GotPartialContent)
                    {
                        stats.GotPartialContent = true;
                    }
                    if (one.ServerIgnoredRange)
                    {
                        stats.ServerIgnoredRange = true;
                    }
                }

                string sha;
                try
                {
                    // The whole partial is hashed, including bytes resumed from an earlier run.
                    sha = Hashing.OfFile(part, null, ct);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    throw new InstallException(InstallError.Other, "Could not check a downloaded file: " + e.Message, e);
                }
                // Only a matching hash and length earn the final name, and that name is what
                // FetchFiles later trusts.
                if (sha == f.Sha256 && FileUtil.Length(part) == f.Size)
                {
                    try
                    {
                        File.Move(part, ready);
                    }
                    catch (Exception e)
                    {
                        throw new InstallException(InstallError.Other, "Could not finish a download: " + e.Message, e);
                    }
                    return;
                }

                // A damaged reused half, or a file that changed on the site after the list
                // was read: either way, take it once more, fresh, from its listed address.
                FileUtil.TryDeleteFile(part);
                // Two attempts in all. The first mismatch deletes the partial and fetches again
                // from zero, and a second mismatch ends with BadPackage. Trace: at tries 0 the
                // check fails and tries becomes 1; the next failure meets tries >= 1 and throws.
                Log.Write("Downloaded " + f.Path + " does not have the announced SHA-256 (try " +
                    (tries + 1).ToString(CultureInfo.InvariantCulture) + ").");
                if (tries >= 1)
                {
                    throw new InstallException(InstallError.BadPackage,
                        "A downloaded file (" + Path.GetFileName(f.Path.Replace('/', '\\')) + ") is not what the site announced. " +
                        "Nothing was changed. Try again in a few minutes.", null);
                }
                tries++;
            }
        }

        // ---- Putting the batch in place ---------------------------------------------

        private void Apply(PatchPlan plan)
        {
            // With nothing to write and nothing to remove, the game folder is left alone and the
            // lock is not tested.
            if (plan.Need.Count == 0 && plan.Delete.Count == 0)
            {
                return;
            }
            // Tested again, since the game may have started while the files were downloading.
            if (IsGameLocked())
            {
                throw new InstallException(InstallError.GameRunning,
                    "GalvoRa is running. Close the game, then try again. Your installed version was not changed.", null);
            }
            string root = paths.GameDir;
            string stage = paths.PatchStageDir;
            // Any earlier patch folder is cleared before PatchOldDir is made for this batch's
            // originals.
            FileUtil.TryDeleteTree(paths.PatchDir);
            List<Step> done = new List<Step>();
            Exception failure = null;
            try
            {
                Directory.CreateDirectory(paths.PatchOldDir);
                // The files this batch adds, so an interrupted run can remove them again.
                StringBuilder journal = new StringBuilder();
                // How many copies of each original this batch's downloads still need.
                Dictionary<string, int> pending = new Dictionary<string, int>(StringComparer.Ordinal);
                // Before any game file is touched: the journal lists paths that are new, pending
                // counts paths per hash, and a missing staged file aborts with nothing moved yet.
                foreach (ManifestFile f in plan.Need)
                {
                    if (!File.Exists(GamePath(f.Path)))
                    {
                        journal.Append("A\t").Append(f.Path).Append("\r\n");
                    }
                    int left;
                    pending.TryGetValue(f.Sha256, out left);
                    pending[f.Sha256] = left + 1;
                    if (!File.Exists(Path.Combine(stage, f.Sha256)))
                    {
                        throw new IOException("A downloaded file is missing: " + f.Path);
                    }
                }
                // Written under a .tmp name and then renamed, so the journal is either complete or
                // absent. Its presence is what makes RecoverInterruptedPatch roll the batch back.
                File.WriteAllText(paths.PatchJournal + ".tmp", journal.ToString(), new UTF8Encoding(false));
                File.Move(paths.PatchJournal + ".tmp", paths.PatchJournal);

                // Unlisted files are moved aside, not deleted, so a failure can bring them back.
                // The prefix test leaves anything outside the game folder untouched.
                foreach (string full in plan.Delete)
                {
                    if (full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && File.Exists(full))
                    {
                        MoveAside(full, root, done);
                    }
                }
                // Folders emptied by the moves go, and the game folder itself stays.
                RemoveEmptyFolders(root, false);

                foreach (ManifestFile f in plan.Need)
                {
                    string full = GamePath(f.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(full));
                    // An existing file is moved aside first, so the copy or move below never finds
                    // a file at its target.
                    if (File.Exists(full))
                    {
                        MoveAside(full, root, done);
                    }
                    string src = Path.Combine(stage, f.Sha256);
                    Step step = new Step();
                    step.From = src;
                    step.To = full;
                    // Example: two paths with hash H start with pending[H] = 2. The first is
                    // copied (Kind 2) and the count drops to 1; the second takes the staged file
                    // by a move (Kind 1).
                    if (pending[f.Sha256] > 1)
                    {
                        // Another file of this batch comes from the same original; the
                        // sandbox copy must survive for it.
                        pending[f.Sha256]--;
                        File.Copy(src, full, false);
                        step.Kind = 2;
                    }
                    else
                    {
                        MoveFile(src, full);
                        step.Kind = 1;
                    }
                    done.Add(step);
                }
            }
            catch (Exception e)
            {
                failure = e;
            }
            // Undo runs through the recorded steps in reverse. The journal and patch folder are
            // removed only when every step was undone; otherwise they stay for
            // RecoverInterruptedPatch on the next run. An InstallException is rethrown as it is, a
            // full disk becomes NoSpace, and anything else becomes GameRunning.
            if (failure != null)
            {
                Log.Write("Putting the update in place failed (" + failure.Message + "); restoring the previous files.");
                bool undone = Undo(done, root);
                if (undone)
                {
                    // Nothing from this batch is left anywhere; the sandbox can go too.
                    FileUtil.TryDeleteFile(paths.PatchJournal);
                    FileUtil.TryDeleteTree(paths.PatchDir);
                }
                if (failure is InstallException)
                {
                    throw failure;
                }
                if (FileUtil.IsDiskFull(failure))
                {
                    throw new InstallException(InstallError.NoSpace,
                        "The disk filled up while updating. Free some space and try again. Your installed version was not changed.", failure);
                }
                throw new InstallException(InstallError.GameRunning,
                    "The game files are in use. Close GalvoRa and any window showing the game folder, then try again. Your installed version was not changed.", failure);
            }
            // Nothing of the old set is used any more: the sandbox and the old copies go.
            // The record of the new set is written by the caller.
            FileUtil.TryDeleteFile(paths.PatchJournal);
            // The journal was deleted just before this, so an interruption here leaves nothing
            // that recovery would roll back.
            FileUtil.TryDeleteTree(paths.PatchDir);
        }

        /// <summary>
        /// Moves a game file to the same relative place under PatchOldDir, for example
        /// &lt;GameDir&gt;\data\a.pak to &lt;PatchOldDir&gt;\data\a.pak. Attributes are set to
        /// Normal first, so read-only files can be moved and moved back. The step is recorded only
        /// after the move succeeds, so Undo reverses only moves that happened.
        /// </summary>
        private void MoveAside(string full, string root, List<Step> done)
        {
            string aside = Path.Combine(paths.PatchOldDir, full.Substring(root.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(aside));
            try
            {
                File.SetAttributes(full, FileAttributes.Normal);
            }
            catch (Exception)
            {
            }
            MoveFile(full, aside);
            Step step = new Step();
            step.Kind = 0;
            step.From = full;
            step.To = aside;
            done.Add(step);
        }

        /// <summary>
        /// Moves one file, retrying IOException and UnauthorizedAccessException up to SwapAttempts
        /// times with a pause in between, and rethrows the last failure. File.Move does not
        /// overwrite, so the target must not exist.
        /// </summary>
        private void MoveFile(string from, string to)
        {
            // Antivirus and search indexers hold files for a moment; same as MoveWithRetry.
            for (int i = 0; ; i++)
            {
                try
                {
                    File.Move(from, to);
                    return;
                }
                catch (IOException)
                {
                    if (i + 1 >= Math.Max(1, SwapAttempts))
                    {
                        throw;
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    if (i + 1 >= Math.Max(1, SwapAttempts))
                    {
                        throw;
                    }
                }
                Thread.Sleep(SwapRetryDelayMs);
            }
        }

        /// <summary>
        /// Reverses steps from last to first, so a file put in place is taken out before its
        /// original returns. For a replaced file, the move-in step sends the file back to the
        /// sandbox when its staged copy is gone, otherwise deletes it; the move-aside step then
        /// returns the original. A failing step is logged, the rest still run, and any failure
        /// makes the result false.
        /// </summary>
        private bool Undo(List<Step> done, string root)
        {
            bool all = true;
            for (int i = done.Count - 1; i >= 0; i--)
            {
                Step s = done[i];
                try
                {
                    if (s.Kind == 0)
                    {
                        // A folder may now stand where the moved-aside file was; it is
                        // removed if empty before the file comes back.
                        if (Directory.Exists(s.From))
                        {
                            RemoveEmptyFolders(s.From, true);
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(s.From));
                        MoveFile(s.To, s.From);
                    }
                    else if (s.Kind == 1 && !File.Exists(s.From))
                    {
                        MoveFile(s.To, s.From);
                    }
                    else
                    {
                        // A copied file (Kind 2), or a moved-in file whose staged copy is still
                        // present, is deleted from the game folder.
                        FileUtil.TryDeleteFile(s.To);
                    }
                }
                catch (Exception e)
                {
                    all = false;
                    // The log shows the path relative to the game folder where possible, and
                    // Math.Min guards against a path shorter than the root.
                    Log.Write("Could not restore " + s.From.Substring(Math.Min(s.From.Length, root.Length)) + ": " + e.Message);
                }
            }
            // Folders created for new files are removed again once they are empty.
            RemoveEmptyFolders(root, false);
            return all;
        }

        // Removes empty folders below dir (and dir itself when asked). A linked folder
        // is never entered and keeps its parent from counting as empty.
        private static bool RemoveEmptyFolders(string dir, bool removeSelf)
        {
            // Returns true only when dir itself was deleted. Children are handled first, so a
            // chain of empty folders goes in one call: with root\a\b empty, b goes, then a, while
            // root stays when removeSelf is false. Any error counts as not empty.
            try
            {
                bool empty = Directory.GetFiles(dir).Length == 0;
                foreach (string d in Directory.GetDirectories(dir))
                {
                    if (IsLink(d))
                    {
                        empty = false;
                        continue;
                    }
                    if (!RemoveEmptyFolders(d, true))
                    {
                        empty = false;
                    }
                }
                if (empty && removeSelf)
                {
                    // A non-recursive delete fails if anything appeared meanwhile, and that
                    // failure is caught as not empty.
                    Directory.Delete(dir, false);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // A patch interrupted while its journal is present is put back: the files it
        // added are removed and the moved-aside originals are restored, so the game
        // never starts with a mix of old and new bytes. The patch folder then goes.
        public void RecoverInterruptedPatch()
        {
            try
            {
                // No patch folder means nothing was in progress.
                if (!Directory.Exists(paths.PatchDir))
                {
                    return;
                }
                string root = paths.GameDir;
                // Without a journal, no game file is waiting to be restored. Apply writes the
                // journal before its first move and deletes it before the patch folder, so a
                // missing journal means the batch had not started moving files or had finished.
                if (File.Exists(paths.PatchJournal))
                {
                    Log.Write("An update was interrupted while it was being put in place; restoring the previous files.");
                    foreach (string line in File.ReadAllLines(paths.PatchJournal))
                    {
                        if (line.StartsWith("A\t", StringComparison.Ordinal))
                        {
                            // Only what it says it added, and only inside the game folder.
                            string rel = line.Substring(2);
                            if (GameManifest.IsSafePath(rel))
                            {
                                string full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', '\\')));
                                if (full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                                {
                                    FileUtil.TryDeleteFile(full);
                                }
                            }
                        }
                    }
                    // Every moved-aside original goes back to its relative place and replaces
                    // whatever the batch left there. This covers replaced files that the journal
                    // does not list because they existed before.
                    if (Directory.Exists(paths.PatchOldDir))
                    {
                        string oldRoot = paths.PatchOldDir;
                        List<string> set = new List<string>();
                        ListFiles(oldRoot, set);
                        foreach (string f in set)
                        {
                            string full = Path.Combine(root, f.Substring(oldRoot.Length + 1));
                            Directory.CreateDirectory(Path.GetDirectoryName(full));
                            FileUtil.TryDeleteFile(full);
                            // A move that still fails throws to the catch below and skips the
                            // final delete, so the journal and the originals stay for another
                            // attempt.
                            MoveFile(f, full);
                        }
                    }
                    RemoveEmptyFolders(root, false);
                    // The journal is deleted only after everything has been restored.
                    File.Delete(paths.PatchJournal);
                    Log.Write("The previous game files were restored.");
                }

                FileUtil.TryDeleteTree(paths.PatchDir);
            }
            catch (Exception e)
            {
                Log.Write("Could not undo an interrupted update: " + e.Message);
            }
        }

        // ---- Local record of the installed files ------------------------------------

        private void WriteRecordAfterUnpack(string build, List<RecordEntry> unpacked)
        {
            // Each modification time is read from the installed file the way
            // verification will later read it.
            try
            {
                // A new record for the build, with an entry for each unpacked file that exists at
                // its unpacked size. Entries are keyed by '/' paths so they match manifest paths
                // in Compare. A file that fails this check gets no entry and is hashed at the next
                // comparison. Errors are only logged, since the install is already complete.
                LocalRecord rec = new LocalRecord();
                rec.Build = build;
                foreach (RecordEntry u in unpacked)
                {
                    FileInfo fi = new FileInfo(Path.Combine(paths.GameDir, u.Path));
                    if (fi.Exists && fi.Length == u.Size)
                    {
                        rec.Set(u.Path.Replace('\\', '/'), u.Size, fi.LastWriteTimeUtc.Ticks, u.Sha256);
                    }
                }
                rec.Save(paths.RecordFile);
            }
            catch (Exception e)
            {
                Log.Write("Could not record the installed files: " + e.Message);
            }
        }

        // Only the files the batch put in place are read again; every other entry is
        // carried over from the previous record.
        private void WriteRecordAfterPatch(GameManifest man, PatchPlan plan)
        {
            try
            {
                // Files the batch wrote get their new time with the manifest hash, which FetchOne
                // checked. Other listed files keep their previous entry if they had one, and files
                // the manifest no longer lists lose theirs. Paths compare ignoring letter case.
                LocalRecord previous = LocalRecord.Load(paths.RecordFile);
                HashSet<string> again = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ManifestFile f in plan.Need)
                {
                    again.Add(f.Path);
                }
                LocalRecord rec = new LocalRecord();
                rec.Build = man.Build;
                foreach (ManifestFile f in man.Files)
                {
                    if (again.Contains(f.Path))
                    {
                        // GamePath can throw here. The catch below then logs it and the previous
                        // record stays as it was, so changed files are hashed again at the next
                        // comparison.
                        FileInfo fi = new FileInfo(GamePath(f.Path));
                        if (fi.Exists && fi.Length == f.Size)
                        {
                            rec.Set(f.Path, f.Size, fi.LastWriteTimeUtc.Ticks, f.Sha256);
                        }
                        continue;
                    }
                    RecordEntry e = previous.Find(f.Path);
                    if (e != null)
                    {
                        rec.Set(f.Path, e.Size, e.Time, e.Sha256);
                    }
                }
                rec.Save(paths.RecordFile);
            }
            catch (Exception e)
            {
                Log.Write("Could not record the installed files: " + e.Message);
            }
        }

        /// <summary>
        /// One reversible action of Apply. For Kind 0, From is the game path and To is its place
        /// under PatchOldDir; for Kinds 1 and 2, From is the staged file and To is the game path.
        /// </summary>
        private sealed class Step
        {
            public int Kind; // 0 = moved aside, 1 = moved in from the sandbox, 2 = copied from the sandbox
            public string From;
            public string To;
        }
    }
}
