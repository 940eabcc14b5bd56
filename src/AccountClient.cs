/*
 * Talks to the site's launcher sign-in endpoints and turns each answer into a SignInReply. Each
 * public call builds a small dictionary body, serializes it to JSON and posts it to
 * Net.ServiceBase plus a fixed path, using TimeoutMs unless Me passes its own timeout. The reply
 * then goes through SignInReply.Parse. The LooksLike checks are local pre-checks on user input.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace CalteTo {
	internal sealed class SignInReply {
		public bool Ok;
		public string Message;
		public bool NeedsUsername;
		public string Signup;          // sign-up token when NeedsUsername
		public bool Expired;
		public bool SignedOut;
		public string Id;              // on a successful sign-in
		public string Secret;
		public string Name;
		public string Code;
		public int Level;

		public bool HasAccount {
			// Ok alone is not enough: a reply must also carry both an id and a secret to count as
			// a usable account.
			get { return Ok && !String.IsNullOrEmpty(Id) && !String.IsNullOrEmpty(Secret); }
		}

		/// <summary>Reads the site's answer. Text meant for display is cleaned and cut to size; the level is clamped.</summary>
		public static SignInReply Parse(string json) {
			var d = Net.ParseObject(json);
			object ok;
			// A missing "ok", or one that is not a JSON boolean (for example the string "true"),
			// makes the whole reply a FormatException.
			if (!d.TryGetValue("ok", out ok) || !(ok is bool)) throw new FormatException("The site answered with something unexpected.");
			long lv = Net.Num(d, "level");
			return new SignInReply {
				Ok = (bool) ok,
				Message = Net.CleanText(Net.Str(d, "message"), 200),
				NeedsUsername = Net.Flag(d, "needsUsername"),
				Signup = Net.Str(d, "signup"),
				Expired = Net.Flag(d, "expired"),
				SignedOut = Net.Flag(d, "signedOut"),
				Id = Net.Str(d, "id"),
				Secret = Net.Str(d, "secret"),
				Name = Net.CleanText(Net.Str(d, "name"), 40),
				Code = Net.CleanText(Net.Str(d, "code"), 40),
				Level = (int) Math.Max(0, Math.Min(100000, lv)),
			};
		}
	}

	internal static class AccountClient {
		public static int TimeoutMs = 15000;

		private static SignInReply Call(string path, Dictionary<string, object> body) {
			return Call(path, body, TimeoutMs);
		}

		private static SignInReply Call(string path, Dictionary<string, object> body, int timeoutMs) {
			int status;
			string reply = Net.PostJson(Net.ServiceBase + path, new JavaScriptSerializer().Serialize(body), timeoutMs, out status);
			return SignInReply.Parse(reply);
		}

		public static SignInReply Start(string email) {
			var b = new Dictionary<string, object>();
			b["email"] = email;
			return Call("/api/launcher/start", b);
		}

		public static SignInReply Verify(string email, string code) {
			var b = new Dictionary<string, object>();
			b["email"] = email;
			b["code"] = code;
			return Call("/api/launcher/verify", b);
		}

		public static SignInReply Signup(string signupToken, string name) {
			var b = new Dictionary<string, object>();
			b["signup"] = signupToken;
			b["name"] = name;
			return Call("/api/launcher/signup", b);
		}

		public static SignInReply Me(AccountInfo a, int timeoutMs) {
			var b = new Dictionary<string, object>();
			b["id"] = a.Id;
			b["secret"] = a.Secret;
			return Call("/api/launcher/me", b, timeoutMs);
		}

		/// <summary>Basic check only; the site checks the address properly.</summary>
		public static bool LooksLikeEmail(string s) {
			if (s == null || s.Length < 3 || s.Length > 254) return false;
			int at = s.IndexOf('@');
			// Exactly one '@', neither first nor last: "a@b" passes; "@b", "a@" and "a@b@c" fail.
			if (at <= 0 || at != s.LastIndexOf('@') || at == s.Length - 1) return false;
			foreach (char c in s) if (Char.IsWhiteSpace(c) || Char.IsControl(c)) return false;
			return true;
		}

		public static bool LooksLikeCode(string s) {
			if (s == null || s.Length != 6) return false;
			// Only the ASCII digits '0' to '9' count, so digits from other scripts fail.
			foreach (char c in s) if (c < '0' || c > '9') return false;
			return true;
		}

		public static bool LooksLikeUsername(string s) {
			if (s == null || s.Length < 3 || s.Length > 16) return false;
			foreach (char c in s) {
				// Char.IsLetterOrDigit accepts non-ASCII letters, so "Zoë_1" passes while "a b" or
				// "a!" fail.
				if (!Char.IsLetterOrDigit(c) && c != '_' && c != '-' && c != '.') return false;
			}
			return true;
		}
	}
}
