/*
 * Wraps common File calls in a retry loop. The operation repeats every 10 ms while it throws
 * IOException or UnauthorizedAccessException, until the time budget runs out, and then the last
 * exception propagates. A missing file or folder fails at once. TryReadExclusive does not retry;
 * it returns false at the first sharing conflict.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace MibeLix
{
    /// <summary>
    /// Retried file I/O - other processes (MTA, Windows search, an antivirus) frequently hold files briefly.
    /// </summary>
    internal static class FileEx
    {
        /// <summary>Default time a file operation is retried.</summary>
        public const int DefaultTimeoutMs = 3000;

        private const int RetryIntervalMs = 10;

        /// <summary>
        /// Example: with the default 3000 ms budget and a 10 ms pause, a file locked for the whole
        /// time is tried about 300 times before the exception is thrown.
        /// </summary>
        private static T Retry<T>(Func<T> op, int timeoutMs)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    return op();
                }
                catch (FileNotFoundException) { throw; }
                catch (DirectoryNotFoundException) { throw; }
                catch (IOException) when (sw.ElapsedMilliseconds < timeoutMs) { }
                catch (UnauthorizedAccessException) when (sw.ElapsedMilliseconds < timeoutMs) { }
                Thread.Sleep(RetryIntervalMs);
            }
        }

        private static void Retry(Action op, int timeoutMs)
        {
            // Adapts an Action to the value-returning Retry by returning a dummy true.
            Retry(delegate { op(); return true; }, timeoutMs);
        }

        public static void WriteAllText(string file, string data, int timeoutMs = DefaultTimeoutMs)
        {
            Retry(delegate { File.WriteAllText(file, data); }, timeoutMs);
        }

        public static void WriteAllBytes(string file, byte[] data, int timeoutMs = DefaultTimeoutMs)
        {
            Retry(delegate { File.WriteAllBytes(file, data); }, timeoutMs);
        }

        public static byte[] ReadAllBytes(string file, int timeoutMs = DefaultTimeoutMs)
        {
            return Retry(delegate { return File.ReadAllBytes(file); }, timeoutMs);
        }

        public static string ReadAllText(string file, int timeoutMs = DefaultTimeoutMs)
        {
            return Retry(delegate { return File.ReadAllText(file); }, timeoutMs);
        }

        public static void Delete(string file, int timeoutMs = DefaultTimeoutMs)
        {
            // Checking Exists inside the retried call makes deleting a missing file a no-op
            // instead of an error.
            Retry(delegate { if (File.Exists(file)) File.Delete(file); }, timeoutMs);
        }

        public static void Copy(string source, string destination, int timeoutMs = DefaultTimeoutMs)
        {
            // Overwrites an existing destination.
            Retry(delegate { File.Copy(source, destination, true); }, timeoutMs);
        }

        public static void CreateEmpty(string file, int timeoutMs = DefaultTimeoutMs)
        {
            // Creates the file, or truncates an existing one to zero bytes, and closes it at once.
            Retry(delegate { using (File.Create(file)) { } }, timeoutMs);
        }

        /// <summary>
        /// Reads the file without sharing it, so a file another process still holds is skipped.
        /// </summary>
        public static bool TryReadExclusive(string file, out byte[] data)
        {
            data = null;
            try
            {
                // FileShare.None makes the open fail while any other handle to the file is open.
                using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    byte[] buffer = new byte[fs.Length];
                    int offset = 0;
                    while (offset < buffer.Length)
                    {
                        int read = fs.Read(buffer, offset, buffer.Length - offset);
                        // Stops early if the file yields fewer bytes than its length reported, and
                        // trims the buffer to what was read.
                        if (read <= 0) break;
                        offset += read;
                    }
                    if (offset != buffer.Length) Array.Resize(ref buffer, offset);
                    data = buffer;
                    return true;
                }
            }
            catch (IOException) { return false; }            // held by the script's own write
            catch (UnauthorizedAccessException) { return false; }
        }
    }
}
