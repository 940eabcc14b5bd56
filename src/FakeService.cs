/*
 * Runs a small HTTP server on a random loopback port that answers like the service the launcher
 * talks to, so tests can steer it and watch what it is asked. A FakeBuild holds an ordered set of
 * files and produces both the zip archive and the JSON manifest for them. SetBuild zips a build
 * once and stores the build and its archive together under the lock. A single background thread
 * accepts requests one at a time and routes them in Handle. Account POSTs go to SignIn; status and
 * news are answered when set; download info, manifest, installer, archive and per-file downloads
 * follow. Public switches change the answers, and counters record what was requested.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace CalteTo
{
    /// <summary>
    /// One published version of the game: the archive, its files, and the manifest.
    /// The tests change this to simulate a new release, something gone missing, or a download going bad.
    /// </summary>
    sealed class FakeBuild
    {
        /// <summary>
        /// Part of ZipName and of the per-file URLs, so a request under another build name gets
        /// 404.
        /// </summary>
        public string Name;
        /// <summary>
        /// Keeps the listing order used by the archive, the manifest and TotalBytes; Data alone has
        /// no order.
        /// </summary>
        public readonly List<string> Paths = new List<string>();
        /// <summary>
        /// Lookups ignore case, so a request for "Data/A.PAK" finds a file stored as "data/a.pak".
        /// </summary>
        public readonly Dictionary<string, byte[]> Data = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        public FakeBuild(string name) { Name = name; }

        /// <summary>
        /// A new path goes to the end of the order. An existing path, or one differing only in
        /// case, just gets new bytes and keeps its place.
        /// </summary>
        public FakeBuild Set(string path, byte[] bytes)
        {
            if (!Data.ContainsKey(path)) Paths.Add(path);
            Data[path] = bytes;
            return this;
        }

        public FakeBuild Remove(string path)
        {
            Data.Remove(path);
            Paths.Remove(path);
            return this;
        }

        /// <summary>
        /// The copy gets its own lists, but the byte arrays are shared rather than copied, so
        /// changing one in place changes both builds.
        /// </summary>
        public FakeBuild CopyAs(string name)
        {
            FakeBuild b = new FakeBuild(name);
            foreach (string p in Paths) b.Set(p, Data[p]);
            return b;
        }

        public string ZipName { get { return "GalvoRa-win64-" + Name + ".zip"; } }

        public long TotalBytes
        {
            get
            {
                long n = 0;
                foreach (string p in Paths) n += Data[p].Length;
                return n;
            }
        }

        public byte[] Zip()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // leaveOpen is true so the memory stream outlives the archive; the archive must be
                // disposed first, because that writes the zip's closing directory.
                using (ZipArchive z = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    foreach (string p in Paths)
                    {
                        // Every entry sits under a "GalvoRa/" folder inside the archive, while the
                        // manifest and the per-file URLs use the bare relative path.
                        var e = z.CreateEntry("GalvoRa/" + p, CompressionLevel.Optimal);
                        using (Stream s = e.Open()) s.Write(Data[p], 0, Data[p].Length);
                    }
                return ms.ToArray();
            }
        }

        /// <summary>The manifest for this build: every file's size and SHA-256, in the order they are listed.</summary>
        public string Manifest(string extraEntryJson)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"build\":\"").Append(Name).Append("\",\"bytes\":")
              .Append(TotalBytes.ToString(CultureInfo.InvariantCulture)).Append(",\"files\":[");
            bool first = true;
            foreach (string p in Paths)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append("{\"path\":").Append(Json.Quote(p))
                  .Append(",\"size\":").Append(Data[p].Length.ToString(CultureInfo.InvariantCulture))
                  .Append(",\"sha256\":\"").Append(Hashing.OfBytes(Data[p])).Append("\"}");
            }
            // Inserted as raw JSON after the real entries, so a test can add a malformed or extra
            // entry exactly as written.
            if (extraEntryJson != null) sb.Append(',').Append(extraEntryJson);
            sb.Append("]}");
            return sb.ToString();
        }
    }

    /// <summary>
    /// A local stand-in for the service, reduced to what the launcher talks to: the download
    /// entry, the manifest, the archive itself, and the account endpoints.
    /// </summary>
    sealed class FakeService : IDisposable
    {
        public const string GoodCode = "731946";

        HttpListener listener;
        Thread thread;
        volatile bool stopping;
        /// <summary>
        /// Guards build, zip, the account list, signup tokens, FilesServed and the sign-in counters
        /// across the listener thread and the test thread.
        /// </summary>
        readonly object gate = new object();
        public string Base;

        FakeBuild build;
        byte[] zip;
        public bool OldService;                                 // answers without a build name or manifest
        public string CorruptPath;                              // one file (or the installer) whose download comes back wrong
        public string ExtraManifestEntry;                       // extra JSON appended to the manifest's file list
        public Action<string> AfterFile;                        // called after a file has been sent
        public readonly List<string> FilesServed = new List<string>();
        /// <summary>
        /// What the window asks for besides the builds. Each answers 404 while unset, and the
        /// launcher installer is offered in /api/download only while it is set.
        /// </summary>
        public ServerStatus Status;                             // answered at /api/status
        public string News;                                     // answered at /news.txt
        public byte[] LauncherInstaller;                        // served under /download/ as an .msi
        public string LauncherVersion;                          // the version it installs

        sealed class Acct { public string Id, Secret, Name, Email; public int Level; }
        readonly List<Acct> accounts = new List<Acct>();
        readonly Dictionary<string, string> signups = new Dictionary<string, string>();
        /// <summary>
        /// Collects the sign-in code and every account secret and signup token handed out, so a
        /// test can check that none of them end up where they should not.
        /// </summary>
        public readonly List<string> Sensitive = new List<string>();
        public int ZipRequests, ManifestRequests, FileRequests, NotFound, RangeRequests;
        public long LastRangeFrom = -1;
        public bool ExpireSignups, MeAnswersGarbage;
        public int StartRequests, VerifyRequests, SignupRequests, MeRequests;

        public static FakeService Start()
        {
            Random r = new Random();
            // Next's upper bound is exclusive, so ports run from 20000 to 59999. A port that fails
            // to start is skipped, and after 40 failures Start gives up with an exception.
            for (int attempt = 0; attempt < 40; attempt++)
            {
                int port = r.Next(20000, 60000);
                HttpListener l = new HttpListener();
                l.Prefixes.Add("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/");
                try { l.Start(); }
                catch (HttpListenerException) { continue; }
                // Mono reports a port in use as a SocketException.
                catch (System.Net.Sockets.SocketException) { continue; }
                FakeService f = new FakeService();
                f.listener = l;
                f.Base = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture);
                f.Sensitive.Add(GoodCode);
                f.thread = new Thread(f.Loop);
                f.thread.IsBackground = true;
                f.thread.Name = "fake-service";
                f.thread.Start();
                return f;
            }
            throw new Exception("could not open a test port on 127.0.0.1");
        }

        /// <summary>
        /// stopping is set first so that, once Stop makes GetContext throw, Loop returns instead of
        /// waiting again. Errors are swallowed, so a second Dispose does not throw.
        /// </summary>
        public void Dispose()
        {
            stopping = true;
            try { listener.Stop(); listener.Close(); } catch (Exception) { }
        }

        /// <summary>
        /// Zipping happens outside the lock. The build and its archive are then swapped in
        /// together, so a request never sees one without the other.
        /// </summary>
        public void SetBuild(FakeBuild b)
        {
            byte[] z = b.Zip();
            lock (gate) { build = b; zip = z; }
        }

        public FakeBuild Build { get { lock (gate) return build; } }
        public long ZipBytes { get { lock (gate) return zip.Length; } }

        public string AddAccount(string email, string name, int level)
        {
            var a = new Acct();
            a.Email = email; a.Name = name; a.Level = level;
            lock (gate)
            {
                // The id is "u" plus the account count plus one, then eight hex digits; the first
                // account gets something like "u1-3fa9c21b".
                a.Id = "u" + (accounts.Count + 1).ToString(CultureInfo.InvariantCulture) + "-"
                      + Guid.NewGuid().ToString("N").Substring(0, 8);
                a.Secret = "sek-" + Guid.NewGuid().ToString("N");
                accounts.Add(a);
                Sensitive.Add(a.Secret);
            }
            return a.Secret;
        }

        /// <summary>
        /// All three must match exactly, so a renamed account no longer matches its old name.
        /// </summary>
        public bool HasAccount(string id, string secret, string name)
        {
            lock (gate)
            {
                foreach (Acct a in accounts)
                    if (a.Id == id && a.Secret == secret && a.Name == name) return true;
                return false;
            }
        }

        /// <summary>
        /// Renames every account with that email, not just the first.
        /// </summary>
        public void Rename(string email, string name)
        {
            lock (gate) { foreach (Acct a in accounts) if (a.Email == email) a.Name = name; }
        }

        /// <summary>
        /// Leaves signup tokens and the Sensitive list alone, so a token issued earlier can still
        /// create an account.
        /// </summary>
        public void ForgetAccounts() { lock (gate) accounts.Clear(); }

        void Loop()
        {
            while (!stopping)
            {
                HttpListenerContext ctx;
                // GetContext throws once the listener is stopped, which ends the loop.
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }
                // Any exception while handling aborts only that response; the loop goes on to the
                // next request.
                try { Handle(ctx); }
                catch (Exception) { try { ctx.Response.Abort(); } catch (Exception) { } }
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath;
            string method = ctx.Request.HttpMethod;
            FakeBuild b;
            byte[] z;
            // One snapshot per request, so the archive served always belongs to the build whose
            // name and files are reported.
            lock (gate) { b = build; z = zip; }

            if (method == "POST" && path.StartsWith("/api/launcher/", StringComparison.Ordinal))
            {
                string body;
                using (StreamReader sr = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    body = sr.ReadToEnd();
                Dictionary<string, object> o = new JavaScriptSerializer().DeserializeObject(body) as Dictionary<string, object>;
                // A body that is not a JSON object, or a request whose content type lacks
                // application/json, gets 400 before any account logic runs.
                if (o == null || (ctx.Request.ContentType ?? "").IndexOf("application/json", StringComparison.OrdinalIgnoreCase) < 0)
                { SendText(ctx, 400, "application/json", "{\"ok\":false,\"message\":\"Bad request.\"}"); return; }
                // What follows the prefix picks the action, e.g. "/api/launcher/verify" gives
                // "verify".
                SignIn(ctx, path.Substring("/api/launcher/".Length), o);
                return;
            }

            ServerStatus st = Status;
            string news = News;
            if (method == "GET" && path == "/api/status" && st != null)
            {
                Dictionary<string, object> o = new Dictionary<string, object>();
                o["online"] = st.Online; o["players"] = st.Players; o["matches"] = st.Matches; o["servers"] = st.Servers;
                SendText(ctx, 200, "application/json", new JavaScriptSerializer().Serialize(o));
                return;
            }
            if (method == "GET" && path == "/news.txt" && news != null)
            { SendText(ctx, 200, "text/plain; charset=utf-8", news); return; }

            // Every other GET is 404 until SetBuild has been called. The account POSTs work
            // without a build.
            if (method != "GET" || b == null)
            { SendText(ctx, 404, "text/plain", "not found"); return; }

            if (path == "/api/download")
            {
                Dictionary<string, object> o = new Dictionary<string, object>();
                // bytes is the archive's length, not TotalBytes, since compression makes the two
                // differ.
                o["ok"] = true; o["url"] = "/download/" + b.ZipName; o["file"] = b.ZipName; o["bytes"] = z.Length;
                o["updated"] = "2026-11-29T22:10:00.000Z";
                // With OldService set the answer lacks build and manifest, and the manifest and
                // per-file routes below fall through to 404.
                if (!OldService) { o["build"] = b.Name; o["manifest"] = "/download/manifest.json"; }
                byte[] msi = LauncherInstaller;
                if (msi != null)
                {
                    o["launcherVersion"] = LauncherVersion; o["installer"] = "/download/" + InstallerName;
                    o["installerBytes"] = msi.Length; o["installerSha256"] = Hashing.OfBytes(msi);
                }
                SendText(ctx, 200, "application/json", new JavaScriptSerializer().Serialize(o));
                return;
            }
            if (path == "/download/manifest.json" && !OldService)
            {
                Interlocked.Increment(ref ManifestRequests);
                SendText(ctx, 200, "application/json", b.Manifest(ExtraManifestEntry));
                return;
            }
            byte[] installer = LauncherInstaller;
            if (installer != null && path == "/download/" + InstallerName)
            {
                // Corrupts a clone, so the stored installer stays intact and the advertised
                // SHA-256 still describes the real bytes; the length is unchanged, so only the
                // hash gives it away.
                if (CorruptPath == InstallerName)
                { installer = (byte[])installer.Clone(); installer[installer.Length / 2] ^= 0x5A; }
                SendBytes(ctx, installer);
                return;
            }
            if (path == "/download/" + b.ZipName)
            {
                Interlocked.Increment(ref ZipRequests);
                SendBytes(ctx, z);
                return;
            }
            // URLs take the form /download/files/{build}/{relative path}. For "b7/data/a.pak",
            // name is "b7" and relative is "data/a.pak". Both halves are unescaped, so
            // "data%2Fa.pak" also works.
            if (path.StartsWith("/download/files/", StringComparison.Ordinal) && !OldService)
            {
                Interlocked.Increment(ref FileRequests);
                string rest = path.Substring("/download/files/".Length);
                int slash = rest.IndexOf('/');
                string name = slash < 0 ? rest : Uri.UnescapeDataString(rest.Substring(0, slash));
                string relative = slash < 0 ? "" : Uri.UnescapeDataString(rest.Substring(slash + 1));
                byte[] content;
                // A wrong build name or an unknown file counts in NotFound, which lets a test see
                // that a stale build was asked for.
                if (name != b.Name || !b.Data.TryGetValue(relative, out content))
                { Interlocked.Increment(ref NotFound); SendText(ctx, 404, "text/plain", "not found"); return; }
                // The case-insensitive match follows Data's own lookup rules. The clone keeps the
                // build's bytes intact for later requests and the manifest hash.
                if (CorruptPath != null && string.Equals(CorruptPath, relative, StringComparison.OrdinalIgnoreCase))
                { content = (byte[])content.Clone(); content[content.Length / 2] ^= 0x5A; }
                SendBytes(ctx, content);
                // Recorded only after the whole body has been written and closed.
                lock (gate) FilesServed.Add(relative);
                Action<string> after = AfterFile;
                // Runs on the listener thread before the next request is accepted, so a test can
                // change the build or switches between two files.
                if (after != null) after(relative);
                return;
            }

            SendText(ctx, 404, "text/plain", "not found");
        }

        string InstallerName { get { return "GalvoRaSetup-" + LauncherVersion + ".msi"; } }

        /// <summary>
        /// Runs entirely under the lock, so account state and counters change atomically per
        /// request.
        /// </summary>
        void SignIn(HttpListenerContext ctx, string what, Dictionary<string, object> q)
        {
            Dictionary<string, object> o = new Dictionary<string, object>();
            int status = 200;
            lock (gate)
            {
                string email = Net.Str(q, "email");
                if (what == "start")
                {
                    StartRequests++;
                    if (email == "blocked@example.com")
                    { o["ok"] = false; o["message"] = "Too many codes. Wait a minute."; status = 429; }
                    else
                    { o["ok"] = true; o["message"] = "Code sent. Check your inbox."; }
                }
                else if (what == "verify")
                {
                    VerifyRequests++;
                    Acct existing = null;
                    // If several accounts share the email, the last one in the list wins.
                    foreach (Acct a in accounts) if (a.Email == email) existing = a;
                    // A wrong code still answers 200 with ok false; only "start" and unknown
                    // actions use other status codes.
                    if (Net.Str(q, "code") != GoodCode)
                    { o["ok"] = false; o["message"] = "That code is not right."; }
                    else if (existing != null)
                        Describe(o, existing);
                    else
                    {
                        string st = "tok-" + Guid.NewGuid().ToString("N");
                        // An unknown email gets a one-time signup token instead of an account;
                        // "signup" must present it together with a username.
                        signups[st] = email; Sensitive.Add(st);
                        o["ok"] = true; o["needsUsername"] = true; o["signup"] = st;
                        o["message"] = "Almost there: pick your username.";
                    }
                }
                else if (what == "signup")
                {
                    SignupRequests++;
                    string st = Net.Str(q, "signup"), name = Net.Str(q, "name") ?? "";
                    bool taken = false;
                    // Name clashes ignore case, so "Ace" is taken if "ace" exists.
                    foreach (Acct a in accounts) if (string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)) taken = true;
                    // ExpireSignups forces this answer even for a valid token. A missing, unknown
                    // or already used token also lands here, with expired set so the client starts
                    // over.
                    if (ExpireSignups || st == null || !signups.ContainsKey(st))
                    { o["ok"] = false; o["expired"] = true; o["message"] = "That took too long. Start again with your email."; }
                    else if (taken)
                    { o["ok"] = false; o["message"] = "That username is taken."; }
                    else
                    {
                        var a = new Acct();
                        a.Email = signups[st]; a.Name = name; a.Level = 1;
                        a.Id = "u" + (accounts.Count + 1).ToString(CultureInfo.InvariantCulture) + "-"
                               + Guid.NewGuid().ToString("N").Substring(0, 8);
                        a.Secret = "sek-" + Guid.NewGuid().ToString("N");
                        accounts.Add(a); Sensitive.Add(a.Secret);
                        // Removing the token makes a second signup with it report expired.
                        signups.Remove(st);
                        Describe(o, a);
                    }
                }
                else if (what == "me")
                {
                    MeRequests++;
                    // Answers with a non-JSON error page to test how the client copes with a
                    // gateway failure.
                    if (MeAnswersGarbage)
                    { SendText(ctx, 502, "text/html", "<html><body>502 Bad Gateway</body></html>"); return; }
                    Acct a = null;
                    // Both id and secret must match; no match answers signedOut rather than an
                    // error status.
                    foreach (Acct x in accounts) if (x.Id == Net.Str(q, "id") && x.Secret == Net.Str(q, "secret")) a = x;
                    if (a == null)
                    { o["ok"] = false; o["signedOut"] = true; }
                    else
                    { o["ok"] = true; o["name"] = a.Name; o["code"] = "RT-ABCDE"; o["level"] = a.Level; }
                }
                else { o["ok"] = false; o["message"] = "Unknown request."; status = 404; }
            }
            SendText(ctx, status, "application/json", new JavaScriptSerializer().Serialize(o));
        }

        /// <summary>
        /// Gives the client the id and secret it needs later for "me", the same shape for existing
        /// and new accounts.
        /// </summary>
        static void Describe(Dictionary<string, object> o, Acct a)
        {
            o["ok"] = true; o["id"] = a.Id; o["secret"] = a.Secret; o["name"] = a.Name; o["code"] = "RT-ABCDE";
        }

        static void SendText(HttpListenerContext ctx, int status, string type, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            // The length is set before writing, so the listener sends a fixed Content-Length
            // instead of chunking.
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        void SendBytes(HttpListenerContext ctx, byte[] data)
        {
            long from = 0;
            string range = ctx.Request.Headers["Range"];
            // Only the open-ended form "bytes=N-" is honoured. For "bytes=400-", Substring(6,
            // length - 7) yields "400". Any other form, or text that does not parse, leaves from
            // at 0 and sends the whole body with 200.
            if (range != null && range.StartsWith("bytes=", StringComparison.Ordinal) && range.EndsWith("-", StringComparison.Ordinal))
                long.TryParse(range.Substring(6, range.Length - 7), NumberStyles.Integer, CultureInfo.InvariantCulture, out from);
            if (from > 0)
            {
                Interlocked.Increment(ref RangeRequests);
                LastRangeFrom = from;
                if (from >= data.Length)
                {
                    ctx.Response.StatusCode = 416;
                    ctx.Response.AddHeader("Content-Range", "bytes */" + data.Length.ToString(CultureInfo.InvariantCulture));
                    ctx.Response.Close();
                    return;
                }
                // For a 1000-byte body from 400, this sends 206 with "bytes 400-999/1000" and the
                // remaining 600 bytes.
                ctx.Response.StatusCode = 206;
                ctx.Response.AddHeader("Content-Range",
                    "bytes " + from.ToString(CultureInfo.InvariantCulture) + "-" + (data.Length - 1).ToString(CultureInfo.InvariantCulture)
                    + "/" + data.Length.ToString(CultureInfo.InvariantCulture));
            }
            ctx.Response.ContentType = "application/octet-stream";
            ctx.Response.ContentLength64 = data.Length - from;
            ctx.Response.OutputStream.Write(data, (int)from, (int)(data.Length - from));
            ctx.Response.Close();
        }
    }
}
