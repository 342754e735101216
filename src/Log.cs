/*
 * Appends timestamped lines to booster.log in the data root, one write at a time under a lock.
 * Past 1 MiB the log moves to a single .old file and a new one starts. Every failure inside is
 * swallowed, so any thread can log without guarding the call.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace MibeLix
{
    internal static class Log
    {
        /// <summary>
        /// 1 &lt;&lt; 20 is 1,048,576 bytes.
        /// </summary>
        private const long MaxSize = 1 << 20;   // 1 MiB, then keep one old file
        private static readonly object Sync = new object();

        public static string FilePath
        {
            get { return BPath.TempRoot + "booster.log"; }
        }

        public static void Info(string message)
        {
            Write("INFO ", message);
        }

        public static void Warn(string message)
        {
            Write("WARN ", message);
        }

        public static void Error(string message, Exception ex = null)
        {
            // The exception's ToString adds its type, message, stack trace and any inner
            // exceptions below the message.
            Write("ERROR", ex == null ? message : message + Environment.NewLine + ex);
        }

        private static void Write(string level, string message)
        {
            // Uses local time with an invariant format, for example "2000-01-31 13:05:09.042".
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                + " [" + level + "] " + message + Environment.NewLine;
            lock (Sync)
            {
                try
                {
                    // The data root is created here because logging may happen before any other
                    // code has used that folder.
                    Directory.CreateDirectory(BPath.TempRoot);
                    string path = FilePath;
                    FileInfo fi = new FileInfo(path);
                    // The size is checked before appending, so the file can go past 1 MiB by one
                    // message. Any existing .old file is replaced.
                    if (fi.Exists && fi.Length > MaxSize)
                    {
                        string old = path + ".old";
                        if (File.Exists(old)) File.Delete(old);
                        File.Move(path, old);
                    }
                    File.AppendAllText(path, line, Encoding.UTF8);
                }
                catch
                {
                    // logging must never break the booster
                }
            }
        }
    }
}
