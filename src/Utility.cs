/*
 * Small stateless helpers used across the booster: MD5 hashing to lowercase hex, gzip round trips
 * for byte arrays, number parsing that ignores the current culture, and checks on file names and
 * text.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace MibeLix
{
    internal static class Utility
    {
        public static string GetMD5(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
                return HexStringFromBytes(md5.ComputeHash(data));
        }

        /// <summary>
        /// The text is encoded as UTF-8 first, so the same text hashes the same on every system.
        /// </summary>
        public static string GetMD5(string data) => GetMD5(Encoding.UTF8.GetBytes(data));

        public static string HexStringFromBytes(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
                sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        public static byte[] Compress(byte[] raw)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // leaveOpen keeps ms usable after gz is disposed. Disposing gz writes the gzip
                // footer, so ToArray must come after this block.
                using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress, true))
                    gz.Write(raw, 0, raw.Length);
                return ms.ToArray();
            }
        }

        public static byte[] Decompress(byte[] gzip)
        {
            using (GZipStream gz = new GZipStream(new MemoryStream(gzip), CompressionMode.Decompress))
            using (MemoryStream ms = new MemoryStream())
            {
                // Reads to the end of the stream; invalid gzip data throws, which
                // TextureCache.GetCached catches.
                gz.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Parses a decimal number that the server is expected to send using a dot.
        /// Never relies on the current culture, so it behaves the same everywhere.
        /// </summary>
        public static float ParseFloat(string s)
        {
            if (s == null) throw new FormatException("missing number");
            // A comma becomes a dot, so "1,5" parses as 1.5, but "1,234.5" becomes "1.234.5" and
            // throws FormatException.
            return float.Parse(s.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        public static int ParseInt(string s)
        {
            // Falls back to float parsing and truncates toward zero, so "3.9" gives 3 and "-2,7"
            // gives -2. Null goes on to ParseFloat and throws FormatException.
            return (s != null && int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)) ? v : (int)ParseFloat(s);
        }

        /// <summary>True when a name can be used as a single file name under the MTA folder.</summary>
        public static bool IsSafeFileName(string name)
        {
            // Rejects empty, whitespace-only, "." and "..". Path separators are invalid file-name
            // characters, so "a\\b" is rejected too.
            if (string.IsNullOrWhiteSpace(name) || name == "." || name == "..") return false;
            return name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        public static bool IsAscii(string s)
        {
            // Any character at or above 128 fails the check.
            foreach (char c in s)
                if (c >= 128) return false;
            return true;
        }

        public static string[] SplitLines(string text)
        {
            using (StringReader reader = new StringReader(text))
            {
                var lines = new System.Collections.Generic.List<string>();
                string line;
                while ((line = reader.ReadLine()) != null) lines.Add(line);
                return lines.ToArray();
            }
        }
    }
}
