using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CalteTo {
	internal sealed class AccountInfo {
		public string Id;
		public string Secret;
		public string Name;
	}

	internal static class AccountStore {
		/// <summary>
		/// Fixed extra entropy for DPAPI; changing this text makes every existing account.dat
		/// unreadable, so Load returns null and the user must sign in again.
		/// </summary>
		private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GalvoRa account v1");

		/// <summary>Reads the stored sign-in. Null if there is nothing stored, it lacks an id or secret, or it cannot be read.</summary>
		public static AccountInfo Load(string file) {
			try {
				if (!File.Exists(file)) return null;
				// CurrentUser scope: a file copied to another Windows account or machine fails
				// here and lands in the catch below.
				byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(file), Entropy, DataProtectionScope.CurrentUser);
				var d = Net.ParseObject(Encoding.UTF8.GetString(plain));
				var a = new AccountInfo();
				a.Id = Net.Str(d, "id");
				a.Secret = Net.Str(d, "secret");
				a.Name = Net.Str(d, "name") ?? "";
				// A record without id or secret is treated as no sign-in at all, not as a partial
				// one.
				if (String.IsNullOrEmpty(a.Id) || String.IsNullOrEmpty(a.Secret)) return null;
				return a;
			} catch (Exception e) {
				// Only the exception type is logged, so neither the secret nor file contents reach
				// the log.
				Log.Write("The stored sign-in could not be read (" + e.GetType().Name + ").");
				return null;
			}
		}

		/// <summary>The stored sign-in as JSON.</summary>
		public static string ToJson(AccountInfo a) {
			return "{"
				+ "\"id\":" + Json.Quote(a.Id ?? "") + ","
				+ "\"secret\":" + Json.Quote(a.Secret ?? "") + ","
				+ "\"name\":" + Json.Quote(a.Name ?? "")
				+ "}";
		}

		/// <summary>Writes the sign-in through a temporary file that then replaces the old one. Throws on disk trouble.</summary>
		public static void Save(string file, AccountInfo a) {
			byte[] cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(ToJson(a)), Entropy, DataProtectionScope.CurrentUser);
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			string tmp = file + ".tmp";
			File.WriteAllBytes(tmp, cipher);
			// File.Move on this framework throws if the target exists, so the old file goes first;
			// if the move then fails, the .tmp copy is left behind.
			FileUtil.TryDeleteFile(file);
			File.Move(tmp, file);
		}

		/// <summary>Removes the stored sign-in.</summary>
		public static bool Delete(string file) {
			// A leftover .tmp from an interrupted Save also holds the secret, so it is removed
			// too.
			FileUtil.TryDeleteFile(file + ".tmp");
			FileUtil.TryDeleteFile(file);
			// True only when the file is really gone; a failed delete is reported here rather than
			// thrown.
			return !File.Exists(file);
		}
	}
}
