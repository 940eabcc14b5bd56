using System;
using System.IO;

namespace CalteTo {
	/// <summary>Where everything lives, so the rest of the code never joins path strings by hand. Always named from the folder given, never a listing.</summary>
	internal sealed class Paths {
		public readonly string Root;

		public Paths(string root) {
			// Trailing separators are removed so "C:\GalvoRa\" and "C:\GalvoRa" give the same Root
			// and paths.
			Root = Path.GetFullPath(root).TrimEnd('\\', '/');
		}

		public string GameDir { get { return Path.Combine(Root, "game"); } }
		public string GameExe { get { return Path.Combine(GameDir, "GalvoRa.exe"); } }
		public string SplashExe { get { return Path.Combine(GameDir, "obscurity_launcher.exe"); } }
		public string SplashIni { get { return Path.Combine(GameDir, "obscurity_launcher.ini"); } }

		public string NewDir { get { return Path.Combine(Root, "game.new"); } }
		public string OldDir { get { return Path.Combine(Root, "game.old"); } }
		public string VersionFile { get { return Path.Combine(Root, "version.txt"); } }
		public string DownloadDir { get { return Path.Combine(Root, "download"); } }
		public string LogFile { get { return Path.Combine(Root, "launcher.log"); } }
		public string AccountFile { get { return Path.Combine(Root, "account.dat"); } }

		/// <summary>Which build is in game/.</summary>
		public string RecordFile { get { return Path.Combine(Root, "installed.json"); } }

		/// <summary>Where a patch's files are written, before they are allowed near game/.</summary>
		public string PatchStageDir { get { return Path.Combine(DownloadDir, "patch"); } }
		public string PatchDir { get { return Path.Combine(Root, "game.patch"); } }
		public string PatchOldDir { get { return Path.Combine(PatchDir, "old"); } }
		public string PatchJournal { get { return Path.Combine(PatchDir, "apply.txt"); } }

		/// <summary>The default Root, or null when there is no sensible base folder to build per-user paths from.</summary>
		public static string DefaultRoot() {
			string baseFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			if (String.IsNullOrEmpty(baseFolder) || !Path.IsPathRooted(baseFolder)) return null;
			return Path.Combine(baseFolder, "GalvoRa");
		}

		/// <summary>True when root is somewhere this launcher may delete a folder under: an absolute path on a drive, well below its root, with the expected folder name.</summary>
		public static bool IsSafeRoot(string root) {
			try {
				if (root == null || root.Trim().Length == 0) return false;
				if (!Path.IsPathRooted(root)) return false;
				// Any ".." is refused outright, even inside a name, so GetFullPath can never move
				// the folder somewhere else.
				if (root.IndexOf("..", StringComparison.Ordinal) >= 0) return false;
				string full = Path.GetFullPath(root).TrimEnd('\\', '/');
				// Only a path that starts with a drive letter is accepted, or, where the system has
				// no drive letters, one that starts with '/'.
				if (Path.DirectorySeparatorChar == '/' ? root[0] != '/'
					: root.Length < 3 || root[1] != ':' || (root[2] != '\\' && root[2] != '/')) return false;
				string drive = Path.GetPathRoot(full);
				if (drive == null) return false;
				drive = drive.TrimEnd('\\', '/');
				// At least two folders below the drive (e.g. C:\Users\X), so a whole drive tree is never a candidate.
				if (full.Length <= drive.Length) return false;
				string parent = Path.GetDirectoryName(full);
				if (parent == null) return false;
				// The parent must also be below the drive, so "C:\GalvoRa" is refused and
				// "C:\Games\GalvoRa" is accepted.
				if (parent.TrimEnd('\\', '/').Length <= drive.Length) return false;
				// The folder name must start with GalvoRa; anything else is refused.
				string leaf = Path.GetFileName(full);
				// Prefix match, ignoring case: "GalvoRa", "galvora2" and "GalvoRaBeta" all pass.
				if (!leaf.StartsWith("GalvoRa", StringComparison.OrdinalIgnoreCase)) return false;
				return true;
			} catch {
				return false;
			}
		}
	}
}
