using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace CalteTo
{
    /// <summary>The two places the launcher talks to: the website (API routes and the service that authorises
    /// a download) and the download host that serves the archives.</summary>
    internal static class Net
    {
        public const string SiteHost = "galvora.example";
        public const string SiteBase = "https://galvora.example";
        public const string DownloadHost = "dl.galvora.example";

        /// <summary>The longest news bulletin the launcher will lay out, in lines after the title. Everything
        /// past this is cut before it reaches the window.</summary>
        public const int NewsMaxLines = 6;

        /// <summary>Which server the launcher talks to. Normally the website, but the launcher can be pointed
        /// at a service running on this machine. Only a plain HTTP service on this machine is accepted for that:
        /// anything else would be a way to redirect the launcher to an attacker's server.</summary>
        public static string ServiceBase = "https://galvora.example";
        public static bool ServiceIsSite = true;
        public static string UserAgent = "CalteTo";

        /// <summary>Trusts a base URL only when it is this machine's own HTTP service.</summary>
        public static bool UseLocalService(string baseUrl)
        {
            Uri u;
            if (string.IsNullOrEmpty(baseUrl) || !Uri.TryCreate(baseUrl, UriKind.Absolute, out u)) return false;
            if (!string.Equals(u.Scheme, "http", StringComparison.OrdinalIgnoreCase)) return false;
            if (u.Host != "127.0.0.1" && !string.Equals(u.Host, "localhost", StringComparison.OrdinalIgnoreCase)) return false;
            ServiceBase = u.GetLeftPart(UriPartial.Authority);
            ServiceIsSite = false;
            return true;
        }

        public static void UseSite()
        {
            ServiceBase = SiteBase;
            ServiceIsSite = true;
        }

        /// <summary>True when a link may be followed: only on the site's own hosts, or on the local service
        /// when one is in use.</summary>
        public static bool IsAllowedUrl(Uri u)
        {
            if (ServiceIsSite) return IsSiteUrl(u) || IsDownloadUrl(u);
            if (u == null || !u.IsAbsoluteUri) return false;
            Uri b = new Uri(ServiceBase);
            return string.Equals(u.Scheme, b.Scheme, StringComparison.OrdinalIgnoreCase)
                && string.Equals(u.Host, b.Host, StringComparison.OrdinalIgnoreCase) && u.Port == b.Port;
        }

        /// <summary>Offer TLS 1.3 and 1.2, skip the 100-continue round trip and allow a larger connection
        /// pool than the default.</summary>
        public static void InitTls()
        {
            // A system that cannot offer TLS 1.3 falls back to TLS 1.2.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls13 | SecurityProtocolType.Tls12; }
            catch (NotSupportedException) { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.DefaultConnectionLimit = 8;
        }

        /// <summary>When a secure handshake fails while TLS 1.3 is offered, fall back to TLS 1.2 only; false
        /// means TLS 1.3 was not offered, so the error is real and ought to be shown as it is.</summary>
        private static bool DowngradeTls()
        {
            // Returns false once TLS 1.3 is no longer offered, so a second handshake failure is
            // thrown, not retried.
            if ((ServicePointManager.SecurityProtocol & SecurityProtocolType.Tls13) == 0) return false;
            // This setting is process-wide: every later request in the launcher uses TLS 1.2 only.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Log.Write("TLS 1.3 handshake failed; using TLS 1.2 only from now on.");
            return true;
        }

        public static bool IsSiteUrl(Uri u)
        {
            return u != null && u.IsAbsoluteUri && string.Equals(u.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                && string.Equals(u.Host, SiteHost, StringComparison.OrdinalIgnoreCase) && u.IsDefaultPort;
        }

        public static bool IsDownloadUrl(Uri u)
        {
            return u != null && u.IsAbsoluteUri && string.Equals(u.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                && string.Equals(u.Host, DownloadHost, StringComparison.OrdinalIgnoreCase) && u.IsDefaultPort;
        }

        /// <summary>Only plain archive names like "galvora-nightly-2026-06-11.zip" are accepted, so a mangled or
        /// hostile answer cannot point the launcher at a path outside its folder.</summary>
        public static bool IsSafeFileName(string name)
        {
            // The name must be 1 to 120 characters, must not start with a dot, and must end in
            // ".zip".
            if (string.IsNullOrEmpty(name) || name.Length > 120) return false;
            if (name[0] == '.' || !name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) return false;
            foreach (char c in name)
            {
                bool ok = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
                    || c == '.' || c == '_' || c == '-';
                if (!ok) return false;
            }
            // A ".." anywhere is refused even though slashes already are, which rules out names
            // such as "a..zip".
            return name.IndexOf("..", StringComparison.Ordinal) < 0;
        }

        /// <summary>Open a request, following redirects by hand so that every hop can be checked before the
        /// launcher goes there.</summary>
        public static HttpCall Open(Uri uri, string method, long rangeFrom, int timeoutMs, bool restrictToSite, CancellationToken ct)
        {
            bool tlsFallen = false;
            for (int hop = 0; hop < 6; hop++)
            {
                if (restrictToSite && !IsAllowedUrl(uri))
                    throw new IOException("Refusing to contact " + uri.Host + ": the launcher only talks to galvora.example.");

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
                req.Method = method;
                req.UserAgent = UserAgent;
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                req.AllowAutoRedirect = false;    // redirects are checked and followed below
                if (rangeFrom > 0) req.AddRange(rangeFrom);

                HttpWebResponse response;
                try
                {
                    // Cancelling aborts the request, so a wait for the response returns at once.
                    using (ct.Register(delegate { try { req.Abort(); } catch { } }))
                        response = (HttpWebResponse)req.GetResponse();
                }
                catch (WebException we)
                {
                    // An abort from the cancellation token surfaces as a WebException; it is
                    // reported as a cancellation, not as a network error.
                    if (ct.IsCancellationRequested) throw new OperationCanceledException();
                    // On a 4xx or 5xx the framework throws but still carries the response. Keeping
                    // it lets redirects and error statuses go through the same path as a success.
                    response = we.Response as HttpWebResponse;       // an error status still comes with a response
                    if (response == null)
                    {
                        // A failed handshake while TLS 1.3 is offered is retried once over TLS 1.2.
                        if (we.Status == WebExceptionStatus.SecureChannelFailure && !tlsFallen && DowngradeTls())
                        {
                            tlsFallen = true;
                            // Undoing the increment keeps the TLS retry from using up one of the
                            // six hops. The tlsFallen flag limits this to one retry per call.
                            hop--;                      // the same hop, retried over TLS 1.2
                            continue;
                        }
                        throw;
                    }
                }

                int code = (int)response.StatusCode;
                if (code == 301 || code == 302 || code == 303 || code == 307 || code == 308)
                {
                    string location = response.Headers["Location"];
                    response.Close();
                    if (string.IsNullOrEmpty(location)) throw new IOException("The server sent a redirect without a destination.");
                    uri = new Uri(uri, location);
                    continue;
                }
                return new HttpCall { Request = req, Response = response };
            }
            throw new IOException("Too many redirects.");
        }

        public static string GetString(string url, int maxBytes, int timeoutMs, bool restrictToSite)
        {
            string type;
            return GetString(url, maxBytes, timeoutMs, restrictToSite, out type);
        }

        public static string GetString(string url, int maxBytes, int timeoutMs, bool restrictToSite, out string contentType)
        {
            int status;
            string body = GetString(new Uri(url), maxBytes, timeoutMs, restrictToSite, CancellationToken.None, out contentType, out status);
            // This overload turns every status other than 200 into an exception, so callers never
            // see a null body from it.
            if (status != 200) throw new WebException("HTTP " + status.ToString(CultureInfo.InvariantCulture) + " from " + url);
            return body;
        }

        /// <param name="status">Reported for every outcome, errors included; the body is null unless the
        /// status is 200.</param>
        public static string GetString(Uri uri, int maxBytes, int timeoutMs, bool restrictToSite, CancellationToken ct, out string contentType, out int status)
        {
            using (HttpCall call = Open(uri, "GET", 0, timeoutMs, restrictToSite, ct))
            {
                status = (int)call.Response.StatusCode;
                contentType = call.Response.ContentType;
                // A non-200 answer returns a null body without reading the stream; the status
                // still tells the caller what happened.
                if (status != 200) return null;
                using (Stream src = call.Response.GetResponseStream())
                using (MemoryStream ms = new MemoryStream())
                {
                    byte[] buf = new byte[8192];
                    int n;
                    // Reading stops at maxBytes and anything beyond is dropped without an error.
                    // With maxBytes 16384 and an 8192 buffer, at most two full reads are kept.
                    while (ms.Length < maxBytes && (n = src.Read(buf, 0, (int)Math.Min(buf.Length, maxBytes - ms.Length))) > 0)
                        ms.Write(buf, 0, n);
                    byte[] all = ms.ToArray();
                    // A leading UTF-8 byte order mark (EF BB BF) is skipped so it does not end up
                    // as the first character of the text.
                    int off = all.Length >= 3 && all[0] == 0xEF && all[1] == 0xBB && all[2] == 0xBF ? 3 : 0;
                    return Encoding.UTF8.GetString(all, off, all.Length - off);
                }
            }
        }

        public static string PostJson(string url, string json, int timeoutMs, out int status)
        {
            Uri uri = new Uri(url);
            if (!IsAllowedUrl(uri)) throw new IOException("Refusing to contact " + uri.Host + ": the launcher only talks to galvora.example.");
            byte[] body = Encoding.UTF8.GetBytes(json);
            bool tlsFallen = false;

            HttpWebRequest req;
            HttpWebResponse response;
            // A failed handshake while TLS 1.3 is offered is retried once over TLS 1.2.
            while (true)
            {
                req = (HttpWebRequest)WebRequest.Create(uri);
                req.Method = "POST";
                req.UserAgent = UserAgent;
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                // Redirects are never followed for a POST; a 3xx comes back to the caller as its
                // status.
                req.AllowAutoRedirect = false;
                req.ContentType = "application/json";
                req.Accept = "application/json";
                req.ContentLength = body.Length;
                try
                {
                    using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                    response = (HttpWebResponse)req.GetResponse();
                    break;
                }
                catch (WebException we)
                {
                    // Unlike GetString, an error status keeps its body, which is read below so the
                    // caller can show the site's message.
                    response = we.Response as HttpWebResponse;
                    if (response == null)
                    {
                        if (we.Status == WebExceptionStatus.SecureChannelFailure && !tlsFallen && DowngradeTls())
                        {
                            tlsFallen = true;
                            continue;
                        }
                        throw;
                    }
                    break;
                }
            }

            using (response)
            {
                status = (int)response.StatusCode;
                using (Stream s = response.GetResponseStream())
                using (MemoryStream ms = new MemoryStream())
                {
                    byte[] buf = new byte[8192];
                    int n;
                    // The answer is capped at 64 KiB, the same way GetString caps at maxBytes.
                    while (ms.Length < 65536 && (n = s.Read(buf, 0, (int)Math.Min(buf.Length, 65536 - ms.Length))) > 0)
                        ms.Write(buf, 0, n);
                    byte[] all = ms.ToArray();
                    int off = all.Length >= 3 && all[0] == 0xEF && all[1] == 0xBB && all[2] == 0xBF ? 3 : 0;
                    return Encoding.UTF8.GetString(all, off, all.Length - off);
                }
            }
        }

        /// <summary>Parse the download answer and validate every field before acting on it. Anything off is an
        /// error, never a guess.</summary>
        public static LatestInfo ParseDownloadInfo(string json)
        {
            Dictionary<string, object> d = ParseObject(json);
            object ok;
            if (d.TryGetValue("ok", out ok) && ok is bool && !(bool)ok)
                throw new FormatException("The site says no download is available right now.");

            string url = Str(d, "url");
            string file = Str(d, "file");
            long bytes = Num(d, "bytes");
            if (string.IsNullOrEmpty(url)) throw new FormatException("The download information has no link.");
            // A relative link is resolved against the service root, so "files/a.zip" becomes
            // ServiceBase + "/files/a.zip".
            Uri u = new Uri(ServiceBase + "/");
            Uri abs = new Uri(u, url);
            if (!IsAllowedUrl(abs)) throw new FormatException("The download link points outside galvora.example.");
            // When no file name is given, it comes from the last path segment of the link,
            // unescaped, and must still pass IsSafeFileName.
            if (string.IsNullOrEmpty(file)) file = Uri.UnescapeDataString(Path.GetFileName(abs.AbsolutePath));
            if (!IsSafeFileName(file)) throw new FormatException("The download has an unexpected file name.");
            if (bytes <= 0) throw new FormatException("The download information has no size.");

            LatestInfo info = new LatestInfo();
            info.File = file;
            info.Bytes = bytes;
            info.Url = abs;
            info.RestrictToSite = true;
            info.Updated = Str(d, "updated");
            string build = Str(d, "build");
            string manifest = Str(d, "manifest");
            // Build and manifest are optional. If either is missing or fails a check, both stay
            // unset rather than only one.
            if (!string.IsNullOrEmpty(build) && !string.IsNullOrEmpty(manifest) && GameManifest.IsSafeBuild(build))
            {
                // A manifest link to a foreign host is ignored.
                Uri mu;
                if (Uri.TryCreate(u, manifest, out mu) && IsAllowedUrl(mu))
                {
                    info.Build = build;
                    info.ManifestUrl = mu;
                }
            }
            string version = Str(d, "launcherVersion");
            string installer = Str(d, "installer");
            string isha = Str(d, "installerSha256");
            long ibytes = Num(d, "installerBytes");
            // The launcher update is taken only when every field is present and valid; otherwise
            // the download info is still returned without it. The installer must be under 64 MiB.
            if (!string.IsNullOrEmpty(version) && SelfUpdate.ParseVersion(version) != null
                && !string.IsNullOrEmpty(installer) && Hashing.IsSha256(isha) && ibytes > 0 && ibytes < 64L * 1024 * 1024)
            {
                Uri iu;
                if (Uri.TryCreate(u, installer, out iu) && IsAllowedUrl(iu) && iu.AbsolutePath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
                {
                    info.LauncherVersion = version;
                    info.InstallerUrl = iu;
                    info.InstallerBytes = ibytes;
                    // The hash is stored in lower case so later comparisons do not depend on how
                    // the site wrote it.
                    info.InstallerSha256 = isha.ToLowerInvariant();
                }
            }
            return info;
        }

        public static ServerStatus ParseStatus(string json)
        {
            Dictionary<string, object> d = ParseObject(json);
            object online;
            ServerStatus s = new ServerStatus();
            s.Online = d.TryGetValue("online", out online) && online is bool && (bool)online;
            // Clamping to 0..9999999 keeps the cast to int from overflowing, whatever number the
            // site sends.
            s.Players = (int)Math.Max(0, Math.Min(9999999, Num(d, "players")));
            s.Matches = (int)Math.Max(0, Math.Min(9999999, Num(d, "matches")));
            s.Servers = (int)Math.Max(0, Math.Min(9999999, Num(d, "servers")));
            return s;
        }

        public static Dictionary<string, object> ParseObject(string json)
        {
            JavaScriptSerializer ser = new JavaScriptSerializer();
            ser.MaxJsonLength = 64 * 1024 * 1024;
            object o;
            try { o = ser.DeserializeObject(json); }
            catch (Exception ex) { throw new FormatException("The site answered with something that is not JSON.", ex); }
            Dictionary<string, object> d = o as Dictionary<string, object>;
            if (d == null) throw new FormatException("The site answered with something unexpected.");
            return d;
        }

        public static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            if (!d.TryGetValue(key, out v) || v == null) return null;
            return v as string;
        }

        public static bool Flag(Dictionary<string, object> d, string key)
        {
            object v;
            return d.TryGetValue(key, out v) && v is bool && (bool)v;
        }

        /// <summary>A line made safe to print and cut to fit: every run of control or white-space characters,
        /// replacement characters and byte order marks becomes one space. Over-long text is cut with an
        /// ellipsis. Null for empty.</summary>
        public static string CleanText(string s, int max)
        {
            if (s == null) return null;
            string c = CleanLine(s);
            return c.Length == 0 ? null : Cut(c, max, "...");
        }

        public static long Num(Dictionary<string, object> d, string key)
        {
            object v;
            // A boolean is treated as missing, not as 0 or 1. Anything that cannot be converted
            // also gives 0, so a bad field never throws.
            if (!d.TryGetValue(key, out v) || v == null || v is bool) return 0;
            try { return Convert.ToInt64(v, CultureInfo.InvariantCulture); }
            catch { return 0; }
        }

        /// <summary>Validated bulletin: the first non blank line becomes the title, the rest are lines. Null
        /// means the site published nothing, or published something that does not look like a bulletin at all.</summary>
        public static NewsInfo ParseNews(string text)
        {
            if (text == null) return null;
            // All line endings become "\n" before the split. Leading marks and blank lines are
            // trimmed so the markup check sees the first real character.
            string body = text.Replace("\r\n", "\n").Replace('\r', '\n').TrimStart('\uFEFF', ' ', '\t', '\n');
            // A body starting with markup is a web page, not a bulletin.
            if (body.Length == 0 || body[0] == '<') return null;
            NewsInfo info = new NewsInfo();
            foreach (string raw in body.Split('\n'))
            {
                string line = CleanLine(raw);
                if (line.Length == 0) continue;
                // Only the first non-blank line becomes the title. At most NewsMaxLines lines
                // follow; the rest of the text is not read.
                if (info.Title == null) info.Title = Cut(line, 44, "...");
                else if (info.Lines.Count < NewsMaxLines) info.Lines.Add(Cut(line, 170, "…"));
                else break;
            }
            return info.Title == null ? null : info;
        }

        /// <summary>One line, made safe to print: every run of control or white-space characters, replacement
        /// characters and byte order marks becomes a single space; leading runs are dropped.</summary>
        private static string CleanLine(string s)
        {
            StringBuilder sb = new StringBuilder(s.Length);
            bool pendingSpace = false;
            foreach (char c in s)
            {
                // The replacement character and byte order mark are treated like white space. They
                // usually come from a bad decode or a stray mark, and would otherwise show up as
                // odd glyphs.
                bool unsafePoint = char.IsControl(c) || char.IsWhiteSpace(c) || c == '\uFFFD' || c == '\uFEFF';
                // A space is queued only after some text has been kept, and written only before
                // the next kept character. Leading and trailing runs therefore vanish, and inner
                // runs become one space.
                if (unsafePoint) { pendingSpace = sb.Length > 0; continue; }
                if (pendingSpace) { sb.Append(' '); pendingSpace = false; }
                sb.Append(c);
            }
            return sb.ToString();
        }

        private static string Cut(string s, int max, string tail)
        {
            if (s.Length <= max) return s;
            int cut = max - tail.Length;
            // Stepping back over a high surrogate keeps a surrogate pair from being split by the
            // cut.
            if (cut > 0 && char.IsHighSurrogate(s[cut - 1])) cut--;
            // The kept text plus the tail is at most max long. With max 44 and "..." at most 41
            // characters are kept, fewer once trailing spaces are trimmed.
            return s.Substring(0, cut).TrimEnd() + tail;
        }

        /// <summary>Fetch the bulletin and validate it. An HTML answer counts as no bulletin; network and HTTP
        /// errors are thrown to the caller.</summary>
        public static NewsInfo FetchNews(string url, bool restrictToSite)
        {
            string contentType;
            string body = GetString(url, 16 * 1024, 8000, restrictToSite, out contentType);
            // The content type is checked as well as the leading '<', so an HTML page is caught
            // even when it starts with text.
            if (contentType != null && contentType.IndexOf("html", StringComparison.OrdinalIgnoreCase) >= 0) return null;
            return ParseNews(body);
        }
    }

    /// <summary>File helpers that survive the things live directories do to naive code.</summary>
    internal static class FileUtil
    {
        /// <summary>Recursively delete, clearing read-only flags first.</summary>
        public static void DeleteTree(string path)
        {
            DirectoryInfo d = new DirectoryInfo(path);
            if (!d.Exists) return;
            // A link is removed as a link, without recursing, so the folder it points to is left
            // untouched.
            if ((d.Attributes & FileAttributes.ReparsePoint) != 0) { d.Delete(false); return; }   // a link, not a tree
            // Read-only files would make File.Delete fail, so the flag is cleared first. A failure
            // to clear it is ignored and left to Delete to report.
            foreach (string f in Directory.GetFiles(path)) { try { File.SetAttributes(f, FileAttributes.Normal); } catch { } File.Delete(f); }
            foreach (string sub in Directory.GetDirectories(path)) DeleteTree(sub);
            Directory.Delete(path, false);
        }

        public static bool TryDeleteTree(string path)
        {
            // Three tries, 150 ms apart, give other programs time to release handles on files in
            // the tree.
            for (int i = 0; i < 3; i++)
            {
                try { DeleteTree(path); return true; }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                Thread.Sleep(150);
            }
            // Still counts as success if the folder is gone, even though the last try threw.
            return !Directory.Exists(path);
        }

        public static void TryDeleteFile(string path)
        {
            try { if (File.Exists(path)) { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); } }
            catch { }
        }

        public static long Length(string path)
        {
            try
            {
                FileInfo f = new FileInfo(path);
                return f.Exists ? f.Length : 0;
            }
            catch { return 0; }
        }

        public static bool IsDiskFull(Exception ex)
        {
            // The low 16 bits of an HRESULT built from a Win32 error hold that error code.
            int hr = Marshal.GetHRForException(ex) & 0xFFFF;
            return hr == 0x70 || hr == 0x27;    // ERROR_DISK_FULL, ERROR_HANDLE_DISK_FULL
        }
    }


    /// <summary>Transfer speed averaged over the samples of the last five seconds, taken at most every
    /// 100 ms.</summary>
    internal sealed class SpeedMeter
    {
        private readonly Queue<KeyValuePair<long, long>> samples = new Queue<KeyValuePair<long, long>>();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private long total;
        /// <summary>
        /// Starting a second in the past makes the first Add take a sample at once.
        /// </summary>
        private long lastSample = -1000;

        public void Add(int bytes)
        {
            total += bytes;
            long now = clock.ElapsedMilliseconds;
            if (now - lastSample < 100) return;
            lastSample = now;
            samples.Enqueue(new KeyValuePair<long, long>(now, total));
            while (samples.Count > 2 && now - samples.Peek().Key > 5000) samples.Dequeue();
        }

        public double BytesPerSecond
        {
            get
            {
                if (samples.Count < 2) return 0;
                KeyValuePair<long, long> first = samples.Peek();
                long span = clock.ElapsedMilliseconds - first.Key;
                // Spans under 300 ms read as 0 to avoid wild figures at the start. Example: the
                // oldest sample is 500000 bytes at 1000 ms, and now is 2500000 bytes at 3000 ms.
                // That gives 2000000 × 1000 / 2000, or 1000000 bytes per second.
                if (span < 300) return 0;
                return (total - first.Value) * 1000.0 / span;
            }
        }
    }
}
