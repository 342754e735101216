/*
 * Keeps textures as gzip files, one per name, in a cache folder, and bounds the folder by age and
 * total size. savedBytes is a running estimate of the folder's size, where -1 means unknown, so
 * the first Cache call runs Trim to measure it. After that each write adds its compressed length,
 * and Trim runs again only when the total passes MaxBytes. GetCached refreshes a file's write time
 * on every hit, so Trim's oldest-first order removes the least recently used entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MibeLix
{
    /// <summary>
    /// On-disk, gzip-compressed cache of textures, limited by entry age and total size.
    /// </summary>
    internal static class TextureCache
    {
        /// <summary>
        /// The limit is 128 MiB, which is 134,217,728 bytes. It is public and not readonly, so it
        /// can change at run time.
        /// </summary>
        public static long MaxBytes = 128L * 1024 * 1024;
        private static readonly TimeSpan MaxLifetime = TimeSpan.FromDays(7);

        private static string Dir => BPath.GetTemp("vdtc\\");

        private static long savedBytes = -1;

        public static void Clear()
        {
            try
            {
                foreach (string file in Directory.GetFiles(Dir))
                    FileEx.Delete(file);
                // This is reached only when the folder listing succeeded; if it fails, the
                // previous estimate is kept.
                savedBytes = 0;
                Log.Info("Texture cache cleared.");
            }
            catch (Exception ex) { Log.Warn("Could not clear texture cache: " + ex.Message); }
        }

        /// <summary>Drops old entries and keeps the cache below its size limit.</summary>
        public static void Trim()
        {
            try
            {
                DateTime now = DateTime.UtcNow;
                List<FileInfo> files = new DirectoryInfo(Dir).GetFiles()
                    .OrderBy(f => f.LastWriteTimeUtc).ToList();
                long total = files.Sum(f => f.Length);

                foreach (FileInfo file in files)
                {
                    // A file goes if it is older than seven days, or while the total is still over
                    // the limit. For example, with 130 MiB present, the oldest files are deleted
                    // until the total is at most 128 MiB, and after that only stale ones. A file
                    // that cannot be deleted leaves the total unchanged.
                    if (now - file.LastWriteTimeUtc > MaxLifetime || total > MaxBytes)
                    {
                        try { file.Delete(); total -= file.Length; }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                    }
                }
                // Replaces the running estimate with the measured total of what remains.
                savedBytes = total;
            }
            catch (Exception ex) { Log.Warn("Could not trim texture cache: " + ex.Message); }
        }

        public static byte[] GetCached(string name)
        {
            string path = Dir + name;
            if (!File.Exists(path)) return null;
            try
            {
                byte[] data = Utility.Decompress(FileEx.ReadAllBytes(path));
                try { File.SetLastWriteTimeUtc(path, DateTime.UtcNow); } catch (Exception) { }
                // Data of 128 bytes or less counts as a miss, though the file itself is kept.
                return data.Length > 128 ? data : null;
            }
            catch (Exception ex)
            {
                // Any read or decompression failure deletes the entry, so it is not tried again.
                Log.Warn("Dropping broken cache entry " + name + ": " + ex.Message);
                try { File.Delete(path); } catch (Exception) { }
                return null;
            }
        }

        public static void Cache(string name, byte[] data)
        {
            try
            {
                byte[] compressed = Utility.Compress(data);
                FileEx.WriteAllBytes(Dir + name, compressed);
                // When the size is still unknown, Trim measures the folder, the new file included;
                // else the running total adds the new file.
                if (savedBytes < 0) Trim();
                else savedBytes += compressed.Length;
                // When the estimate passes the limit, Trim deletes files and resets the estimate
                // to the measured size.
                if (savedBytes > MaxBytes) Trim();
            }
            catch (Exception ex) { Log.Warn("Could not cache texture: " + ex.Message); }
        }
    }
}
