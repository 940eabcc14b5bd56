using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace CalteTo {
	/// <summary>Small log. One writer at a time, size capped.</summary>
	internal static class Log {
		private const int MaxBytes = 200 * 1024;
		private const int KeepBytes = 100 * 1024; // what is left after a trim
		private static readonly object Gate = new object();
		private static string file;

		public static void Init(string path) {
			file = path;
		}

		public static void Write(string message) {
			var f = file;
			if (f == null) return;
			try {
				lock (Gate) {
					Directory.CreateDirectory(Path.GetDirectoryName(f));
					var fi = new FileInfo(f);
					// The size check runs before appending, so the file can go past MaxBytes by
					// one line before the next write trims it.
					if (fi.Exists && fi.Length > MaxBytes) Trim(f);
					// Invariant culture so the stamp looks the same on every locale.
					string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + message + "\r\n";
					File.AppendAllText(f, line, new UTF8Encoding(false));
				}
			} catch { /* a log that cannot be written must not take the launcher down */ }
		}

		/// <summary>Keeps only the last KeepBytes, starting at a whole line.</summary>
		private static void Trim(string path) {
			byte[] all = File.ReadAllBytes(path);
			// Start KeepBytes from the end, then skip forward past the next newline so the kept
			// text never opens mid-line or mid UTF-8 character.
			int start = Math.Max(0, all.Length - KeepBytes);
			while (start < all.Length && all[start] != (byte) '\n') start++;
			// If no newline is found, start equals the length and the file is emptied.
			if (start < all.Length) start++;
			using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read)) {
				fs.Write(all, start, all.Length - start);
			}
		}
	}
}
