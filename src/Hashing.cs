/*
 * Computes SHA-256 digests of byte arrays and files and writes them as lower-case hex. It also
 * checks whether a string has exactly that form. NewSha256 supplies the hash object for OfBytes
 * and OfFile, and both pass the digest through Hex, so IsSha256 accepts what they produce.
 */
using System;
using System.Threading;
using System.Security.Cryptography;
using System.IO;

namespace CalteTo
{
    static class Hashing
    {
        public static HashAlgorithm NewSha256()
        {
            // Tries the CryptoServiceProvider implementation first and falls back to the managed
            // one if constructing it throws.
            try { return new SHA256CryptoServiceProvider(); }
            catch (Exception) { return new SHA256Managed(); }
        }

        public static string Hex(byte[] hash)
        {
            var c = new char[hash.Length * 2];
            for (var i = 0; i < hash.Length; i++)
            {
                // The high nibble comes first, so byte 0xA7 becomes "a" then "7".
                c[i * 2] = "0123456789abcdef"[hash[i] >> 4];
                c[i * 2 + 1] = "0123456789abcdef"[hash[i] & 0xF];
            }
            return new string(c);
        }

        public static string OfBytes(byte[] data)
        {
            using (var h = NewSha256()) return Hex(h.ComputeHash(data));
        }

        public static string OfFile(string path, Action<int> onBytes, CancellationToken ct)
        {
            using (var h = NewSha256())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024))
            {
                var buf = new byte[64 * 1024];
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    // Checked after each read and before hashing that chunk, so cancelling throws
                    // and discards the partial digest.
                    if (ct.IsCancellationRequested) throw new OperationCanceledException();
                    h.TransformBlock(buf, 0, n, null, 0);
                    // Reports the size of each chunk, not a running total, and may be null.
                    if (onBytes != null) onBytes(n);
                }
                // A zero-length final block finishes the hash so that Hash can be read.
                h.TransformFinalBlock(buf, 0, 0);
                return Hex(h.Hash);
            }
        }

        public static bool IsSha256(string s)
        {
            // Upper-case hex is rejected, so a digest read as text must be lower-cased before this
            // check.
            if (s == null || s.Length != 64) return false;
            foreach (var c in s)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            return true;
        }
    }
}
