using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace CalteTo
{
    // One file the game is made of: where it belongs, how big it is, and the SHA-256 of its bytes.
    sealed class ManifestFile
    {
        public string Path;    // relative to the game folder, '/'-separated, never starts with '/'
        public long Size;
        public string Sha256;  // lower-case hex
    }

    // The file list published for the current build. It says which files the build is
    // made of, how big each one is, and the SHA-256 of its bytes.
    sealed class GameManifest
    {
        public string Build;
        public long Bytes;     // total of all the files

        public readonly List<ManifestFile> Files = new List<ManifestFile>();

        // How many files a manifest is allowed to list.
        const int MaxFiles = 200000;

        public static GameManifest Parse(string json)
        {
            var o = Net.ParseObject(json);
            var m = new GameManifest();
            m.Build = Net.Str(o, "build");
            if (!IsSafeBuild(m.Build)) throw new FormatException("The file list has no usable build name.");
            m.Bytes = Net.Num(o, "bytes");

            object arr;
            var list = o.TryGetValue("files", out arr) ? arr as object[] : null;
            // A missing, non-array or empty "files" value is rejected, so a parsed manifest always
            // lists at least one file.
            if (list == null || list.Length == 0) throw new FormatException("The file list is empty.");
            if (list.Length > MaxFiles) throw new FormatException("The file list is unreasonably long.");

            // Names are compared case-insensitively, as Windows does, so "a.dll" and "A.DLL" count
            // as the same file and are rejected as a duplicate.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var hasGame = false;
            foreach (var item in list)
            {
                var f = item as Dictionary<string, object>;
                if (f == null) throw new FormatException("The file list has an entry that is not a file.");
                var e = new ManifestFile();
                e.Path = Net.Str(f, "path");
                if (!IsSafePath(e.Path)) throw new FormatException("The file list contains a path that is not allowed.");
                object sz;
                // The size must be a JSON number. Booleans and strings are refused before
                // conversion because Convert.ToInt64 would accept true or "12".
                if (!f.TryGetValue("size", out sz) || sz == null || sz is bool || sz is string)
                    throw new FormatException("The file list has an entry without a size.");
                // An out-of-range or unconvertible value is reported as a FormatException like
                // every other manifest error.
                try { e.Size = Convert.ToInt64(sz, CultureInfo.InvariantCulture); }
                catch (Exception) { throw new FormatException("The file list has an entry with a bad size."); }
                if (e.Size < 0) throw new FormatException("The file list has an entry with a bad size.");
                var x = Net.Str(f, "sha256");
                // The hash is lower-cased before the check, so upper-case hex in the list is
                // accepted and stored in lower case.
                e.Sha256 = x == null ? null : x.ToLowerInvariant();
                if (!Hashing.IsSha256(e.Sha256)) throw new FormatException("The file list has an entry without a SHA-256.");
                if (!seen.Add(e.Path)) throw new FormatException("The file list names a file twice.");
                // Only a top-level GalvoRa.exe counts, matched in any letter case.
                if (string.Equals(e.Path, "GalvoRa.exe", StringComparison.OrdinalIgnoreCase)) hasGame = true;
                m.Files.Add(e);
            }
            if (!hasGame) throw new FormatException("The file list does not contain GalvoRa.exe.");

            // A path cannot be both a file and a folder that contains files. Windows could
            // not represent that, and it would make the list self-contradictory.
            foreach (var e in m.Files)
            {
                // Each parent prefix is tested against the set of file names. For "a/b/c.dat" the
                // loop checks "a/b" and then "a". It stops at idx 0, and no path can start with
                // '/'.
                var idx = e.Path.LastIndexOf('/');
                while (idx > 0)
                {
                    if (seen.Contains(e.Path.Substring(0, idx))) throw new FormatException("The file list uses one name as a file and as a folder.");
                    idx = e.Path.LastIndexOf('/', idx - 1);
                }
            }
            return m;
        }

        // The build name must be made of safe characters and must not be able to escape a folder.
        public static bool IsSafeBuild(string b)
        {
            // A leading dot is refused, and the check below refuses ".." anywhere in the name.
            if (string.IsNullOrEmpty(b) || b.Length > 64 || b[0] == '.') return false;
            foreach (var c in b)
                if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '.' || c == '_' || c == '-')) return false;
            return b.IndexOf("..", StringComparison.Ordinal) < 0;
        }

        // A relative path made of safe components. No drive letters, no backslashes, no
        // empty or dot components, and nothing that Windows would name specially.
        public static bool IsSafePath(string p)
        {
            if (string.IsNullOrEmpty(p) || p.Length > 240) return false;
            // This rejects ".." even inside a name such as "a..b", not only as a whole component.
            if (p.IndexOf("..", StringComparison.Ordinal) >= 0) return false;
            foreach (var c in p)
                if (c < 32 || c == 127 || c == '\\' || c == ':' || c == '*' || c == '?' || c == '"' || c == '<' || c == '>' || c == '|') return false;
            foreach (var part in p.Split('/'))
            {
                if (part.Length == 0 || part == ".") return false;
                // Windows drops trailing dots and spaces, so "a." would name the same file as "a".
                // Leading spaces are refused as well.
                if (part[part.Length - 1] == '.' || part[part.Length - 1] == ' ' || part[0] == ' ') return false;
                // CON, PRN, AUX, NUL and COM0-9/LPT0-9 refer to devices, with or without an extension.
                var dot = part.IndexOf('.');
                // The part before the first dot is what counts: "con.txt" gives "CON", and
                // "com1.log" gives "COM1".
                var n = (dot < 0 ? part : part.Substring(0, dot)).ToUpperInvariant();
                if (n == "CON" || n == "PRN" || n == "AUX" || n == "NUL") return false;
                if (n.Length == 4 && (n.StartsWith("COM", StringComparison.Ordinal) || n.StartsWith("LPT", StringComparison.Ordinal)) && n[3] >= '0' && n[3] <= '9') return false;
            }
            return true;
        }
    }

    // One file as the launcher knows it: under which name, how big it was, its time stamp
    // and its SHA-256. The time is stored as a whole number written as text.
    sealed class RecordEntry
    {
        public string Path;
        public long Size;
        public long Time;
        public string Sha256;
    }

    // The launcher's own record of what is on disk, kept in installed.json.
    sealed class LocalRecord
    {
        public string Build;
        public readonly Dictionary<string, RecordEntry> Files = new Dictionary<string, RecordEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns null when the path is unknown. Lookup ignores case.
        /// </summary>
        public RecordEntry Find(string path) { RecordEntry e; return Files.TryGetValue(path, out e) ? e : null; }

        public void Set(string path, long size, long time, string sha)
        {
            var e = new RecordEntry();
            e.Path = path;
            e.Size = size;
            e.Time = time;
            e.Sha256 = sha;
            // Replaces any existing entry for the same path, in any letter case.
            Files[path] = e;
        }

        public static LocalRecord Load(string file)
        {
            var r = new LocalRecord();
            try
            {
                // With no record file, the record is empty and every file is hashed.
                if (!File.Exists(file)) return r;
                var o = Net.ParseObject(File.ReadAllText(file, Encoding.UTF8));
                r.Build = Net.Str(o, "build");
                object arr;
                var list = o.TryGetValue("files", out arr) ? arr as object[] : null;
                if (list == null) return r;
                foreach (var item in list)
                {
                    var f = item as Dictionary<string, object>;
                    if (f == null) continue;
                    var path = Net.Str(f, "path");
                    var sha = Net.Str(f, "sha256");
                    // A bad entry is skipped on its own; the rest of the record is kept.
                    if (path == null || !Hashing.IsSha256(sha)) continue;
                    long time;
                    // The time is stored as text, so it is parsed here. An entry with a missing or
                    // malformed time is dropped.
                    if (!long.TryParse(Net.Str(f, "time") ?? "", NumberStyles.Integer, CultureInfo.InvariantCulture, out time)) continue;
                    r.Set(path, Net.Num(f, "size"), time, sha);
                }
            }
            catch (Exception ex)
            {
                Log.Write("installed.json could not be read (" + ex.Message + "); the game files will be hashed again.");
                // After any failure, all entries read so far are discarded, so no half-read record
                // is used. Build may still be set.
                r.Files.Clear();
            }
            return r;
        }

        public void Save(string file)
        {
            try
            {
                var inv = CultureInfo.InvariantCulture;
                var sb = new StringBuilder(64 + Files.Count * 140);
                // A null build is written as an empty string.
                sb.Append("{\"build\":").Append(Json.Quote(Build ?? "")).Append(",\"files\":[");
                var first = true;
                foreach (var e in Files.Values)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append("\r\n{\"path\":").Append(Json.Quote(e.Path))
                      .Append(",\"size\":").Append(e.Size.ToString(inv))
                      .Append(",\"time\":\"").Append(e.Time.ToString(inv)).Append("\"")
                      .Append(",\"sha256\":\"").Append(e.Sha256).Append("\"}");
                }
                sb.Append("\r\n]}\r\n");
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // The full text goes to a .tmp file first. The old file is deleted because
                // File.Move fails when the target exists. If the move then fails, only the .tmp
                // remains and Load starts with an empty record.
                var tmp = file + ".tmp";
                File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                FileUtil.TryDeleteFile(file);
                File.Move(tmp, file);
            }
            catch (Exception ex)
            {
                // Failing to remember is never fatal.
                Log.Write("installed.json could not be written: " + ex.Message);
            }
        }
    }

    static class Json
    {
        // Writes a string as a quoted JSON string, escaping quotes, backslashes and control characters.
        public static string Quote(string s)
        {
            // s must not be null; s.Length throws otherwise.
            var sb = new StringBuilder(s.Length + 2);
            sb.Append('"');
            foreach (var c in s)
            {
                if (c == '"') sb.Append("\\\"");
                else if (c == '\\') sb.Append("\\\\");
                else if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else sb.Append(c);
            }
            sb.Append('"');
            return sb.ToString();
        }
    }
}
