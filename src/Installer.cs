using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace CalteTo {
	internal sealed class LatestInfo {
		public string File;             // patch file name, or whole-game zip name
		public long Bytes;
		public Uri Url;                 // where that file comes from
		public string LocalPath;
		public bool RestrictToSite;
		public string Updated;
		public string Build;            // build directory on the site
		public Uri ManifestUrl;         // what is in the build right now
		public string LauncherVersion;
		public Uri InstallerUrl;
		public long InstallerBytes;
		public string InstallerSha256;
		public bool IsPatchFile;
	}

	internal sealed class ServerStatus {
		public bool Online;
		public int Players, Matches, Servers;
	}

	internal sealed class NewsInfo {
		public string Title;
		public List<string> Lines = new List<string>();
	}

	/// <summary>A failure already explained to the user, carrying its type for logs and tests.</summary>
	internal sealed class InstallException : Exception {
		public readonly InstallError Kind;
		/// <summary>
		/// The message is shown to the user as is; Kind is the thing to branch on, not the text.
		/// </summary>
		public InstallException(InstallError kind, string userMessage, Exception inner) : base(userMessage, inner) { Kind = kind; }
	}

	internal sealed class ProgressInfo {
		public Phase Phase;
		public long Done, Total;        // bytes
		public double BytesPerSecond;
		public bool IsPatch;            // a patch, not the whole game
		public bool IsRepair;           // restoring exactly what was installed, not applying an update
		public int Files;               // how many files are being fixed, 0 if not known
	}

	internal sealed class DownloadStats {
		public long ResumedFrom;          // 0 if the file was new, or a full copy was asked for
		public long BytesTransferred;     // what actually crossed the wire
		public int Retries;
		public bool ServerIgnoredRange;   // asked the site to pick up, got everything from the start instead
		public bool GotPartialContent;    // a partial copy was actually used, which is the point
		public bool ReusedZip;            // a finished copy already on disk was used
		public bool UsedPatch;            // the update moved one file at a time
		public bool UsedZip;              // the whole game came down as one file
		public int PatchFiles;            // downloaded for the patch
		public long PatchBytes;
		public int FilesFetched;          // downloaded to replace a changed file
		public int FilesDeleted;          // files that were not wanted and were removed
		public int FilesHashed;           // verified against the build by content, not size and date
		public int ManifestFetches;       // 1, or 2 when the build changed while putting it together
		public bool BuildChanged;         // a patch was worked out against a build that is no longer current
	}

	/// <summary>The build on the site changed while a patch was being worked out. Not an error: the answer just cannot be applied.</summary>
	internal sealed class BuildChangedException : Exception {
		public BuildChangedException() : base("The build on the site changed.") { }
	}

	internal static class Fmt {
		static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
		/// <summary>1437825097 -> "1.3 GB"; kilobytes and megabytes are rounded, gigabytes keep one decimal</summary>
		public static string Bytes(long b) {
			// Negative sizes are shown as zero rather than with a minus sign.
			if (b < 0) b = 0;
			double mb = b / 1048576.0;
			// Under 1 MB the value is at least "1 KB", so 0 bytes also shows as "1 KB".
			if (mb < 1.0) return Math.Max(1L, (long) Math.Round(b / 1024.0)).ToString(Inv) + " KB";
			// The switch to GB is at 1000 MB, not 1024, so "1000 MB" to "1023 MB" never show; 1000
			// MB shows as "1.0 GB".
			if (mb < 1000.0) { double r = Math.Round(mb); return r.ToString("0", Inv) + " MB"; }
			return (mb / 1024.0).ToString("0.0", Inv) + " GB";
		}

		/// <summary>36 891 bytes a second -> "36 KB/s". Empty when there is nothing to show yet.</summary>
		public static string Speed(double bytesPerSecond) {
			if (bytesPerSecond <= 0) return "";
			double mb = bytesPerSecond / 1048576.0;
			if (mb >= 1.0) return mb.ToString("0.0", Inv) + " MB/s";
			// Sub-megabyte speeds round to whole KB with a floor of 1, so 200 bytes/s shows "1
			// KB/s".
			return Math.Max(1.0, Math.Round(bytesPerSecond / 1024.0)).ToString("0", Inv) + " KB/s";
		}

		/// <summary>Seconds to "0:04" or "1:23:45"; "" when it cannot be known yet.</summary>
		public static string TimeLeft(double seconds) {
			// 359999 is 99:59:59, the longest that fits the format; longer, negative or NaN
			// estimates show nothing.
			if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0 || seconds > 359999) return "";
			// Rounded up so the display never reaches 0:00 while time remains; 3.2 seconds shows
			// "0:04".
			long s = (long) Math.Ceiling(seconds);
			long h = s / 3600, m = s % 3600 / 60, sec = s % 60;
			if (h > 0) return h.ToString(Inv) + ":" + m.ToString("00", Inv) + ":" + sec.ToString("00", Inv);
			return m.ToString(Inv) + ":" + sec.ToString("00", Inv);
		}

		/// <summary>"GalvoRa-win64-2026.sna.ta53f3q.zip" -> the part people care about. A name the site did not make passes through, nothing fabricated.</summary>
		public static string GameStamp(string zipName) {
			if (String.IsNullOrEmpty(zipName)) return "";
			string s = zipName;
			if (s.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) s = s.Substring(0, s.Length - 4);
			// The prefix is stripped only when something follows it, so the result is never empty
			// for a non-empty name.
			if (s.StartsWith("GalvoRa-win64-", StringComparison.OrdinalIgnoreCase) && s.Length > "GalvoRa-win64-".Length) s = s.Substring("GalvoRa-win64-".Length);
			// Capped at 40 characters so an odd name cannot stretch the window.
			if (s.Length > 40) s = s.Substring(0, 40);
			return s;
		}
	}

	/// <summary>A request and its response; disposing closes the response.</summary>
	internal sealed class HttpCall : IDisposable {
		public HttpWebRequest Request;
		public HttpWebResponse Response;
		public void Dispose() {
			// Close errors are swallowed so disposing inside a finally cannot hide the original
			// failure.
			if (Response != null) { try { Response.Close(); } catch { } }
		}
	}
}
