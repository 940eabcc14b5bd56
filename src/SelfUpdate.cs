using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;

namespace CalteTo
{
    /// <summary>
    /// Updates the launcher itself: decides whether the service offers a newer build, downloads and checks its
    /// installer, and runs it once this window has closed.
    /// </summary>
    static class SelfUpdate
    {
        const string InstallerName = "GalvoRaSetup-";

        /// <summary>Three whole numbers read from a dotted version, or null when the text is not one.</summary>
        public static int[] ParseVersion(string v)
        {
            // Caps the input at 20 characters and each part at 4 digits, so int.Parse cannot
            // overflow and signs and spaces are rejected.
            if (string.IsNullOrEmpty(v) || v.Length > 20) return null;
            string[] parts = v.Split('.');
            if (parts.Length != 3) return null;
            int[] n = new int[3];
            for (int i = 0; i < 3; i++)
            {
                if (parts[i].Length == 0 || parts[i].Length > 4) return null;
                foreach (char k in parts[i]) if (k < '0' || k > '9') return null;
                n[i] = int.Parse(parts[i], CultureInfo.InvariantCulture);
            }
            return n;
        }

        public static bool IsNewer(string offered, string mine)
        {
            int[] a = ParseVersion(offered), b = ParseVersion(mine);
            if (a == null || b == null) return false;
            for (int i = 0; i < 3; i++)
                if (a[i] != b[i]) return a[i] > b[i];
            // An equal version is not newer, and neither is unparsable text on either side.
            return false;
        }

        static string Folder(Paths paths) { return Path.Combine(paths.Root, "launcher-update"); }
        static string AttemptFile(Paths paths) { return Path.Combine(Folder(paths), "last-attempt.txt"); }

        /// <summary>
        /// True when the service points at a build of this launcher that is newer and has not already been tried
        /// within the last day.
        /// </summary>
        public static bool Wanted(LatestInfo latest, string mine, Paths paths)
        {
            if (latest == null || latest.LauncherVersion == null || latest.InstallerUrl == null) return false;
            if (!IsNewer(latest.LauncherVersion, mine)) return false;
            try
            {
                string[] parts = File.ReadAllText(AttemptFile(paths)).Split('|');
                long then;
                // The file holds "version|UTC ticks". Only a same-version attempt under 24 hours
                // old blocks a retry. A newer version is tried at once.
                if (parts.Length == 2 && parts[0] == latest.LauncherVersion
                    && long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out then)
                    && DateTime.UtcNow - new DateTime(then, DateTimeKind.Utc) < TimeSpan.FromDays(1))
                { Log.Write("Launcher " + latest.LauncherVersion + " was already tried today and did not install; not trying again yet."); return false; }
            }
            catch (Exception) { }
            return true;
        }

        /// <summary>Downloads the installer and refuses anything the service's recorded fingerprint does not match.</summary>
        public static string Download(LatestInfo latest, Paths paths, CancellationToken ct)
        {
            string folder = Folder(paths);
            Directory.CreateDirectory(folder);
            // Clears installers left by earlier runs. A file that cannot be deleted is left in
            // place.
            foreach (string old in Directory.GetFiles(folder, "*.msi"))
                try { File.Delete(old); } catch (Exception) { }
            string file = Path.Combine(folder, InstallerName + latest.LauncherVersion + ".msi");
            string partial = file + ".partial";
            // Writes to ".partial" first so a half-finished or rejected download never has the
            // installer's name.
            using (HttpCall call = Net.Open(latest.InstallerUrl, "GET", 0, 30000, true, ct))
            {
                int code = (int)call.Response.StatusCode;
                if (code != 200) throw new IOException("The site answered " + code.ToString(CultureInfo.InvariantCulture) + " for the launcher installer.");
                using (Stream input = call.Response.GetResponseStream())
                using (FileStream output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] buf = new byte[65536];
                    long total = 0; int n;
                    while ((n = input.Read(buf, 0, buf.Length)) > 0)
                    {
                        if (ct.IsCancellationRequested) throw new OperationCanceledException();
                        total += n;
                        // Stops as soon as the stream passes the advertised size, rather than
                        // filling the disk first.
                        if (total > latest.InstallerBytes) throw new IOException("The launcher installer is bigger than the site said.");
                        output.Write(buf, 0, n);
                    }
                }
            }
            long gotBytes = new FileInfo(partial).Length;
            string gotHash = Hashing.OfFile(partial, null, ct);
            // Size and hash must both match exactly, and the hash text is compared ordinally, so
            // its case has to match Hashing's output.
            if (gotBytes != latest.InstallerBytes || gotHash != latest.InstallerSha256)
            {
                try { File.Delete(partial); } catch (Exception) { }
                throw new IOException("The downloaded launcher installer does not match the site's fingerprint; it was thrown away.");
            }
            // File.Move fails if the target exists, so any leftover installer is deleted first.
            if (File.Exists(file)) File.Delete(file);
            File.Move(partial, file);
            return file;
        }

        /// <summary>
        /// The command run after this window has closed: a few seconds' pause so the running launcher's files are
        /// released, then the installer without prompts with a log beside it.
        /// </summary>
        public static string InstallerCommand(string msi, Paths paths)
        {
            string log = Path.Combine(Folder(paths), "install.log");
            // Three pings about one second apart give a pause of roughly two seconds before
            // msiexec starts. /l*v writes a verbose log beside the update folder.
            return "/c ping -n 3 127.0.0.1 >nul & msiexec.exe /i \"" + msi + "\" /passive /norestart /l*v \"" + log + "\"";
        }

        public static void StartInstaller(string msi, string version, Paths paths)
        {
            // The attempt is recorded before the installer starts. If the install fails, Wanted
            // skips this version for a day.
            File.WriteAllText(AttemptFile(paths), version + "|" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
            // cmd.exe is taken from the system directory by full path rather than looked up on
            // PATH.
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), InstallerCommand(msi, paths));
            psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.WorkingDirectory = Folder(paths);
            Process.Start(psi);
            Log.Write("Updating the launcher to " + version + ": the installer starts once this window has closed.");
        }
    }
}
