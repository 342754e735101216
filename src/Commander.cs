/*
 * Runs a polling worker that acts only while Activity reports a connection. While connected it
 * keeps a file watcher on the booster folder, initializes the vinyl container and answers command
 * files. Each command is read exclusively and skipped if its key (write time, size and MD5)
 * matches the last one answered. It is then executed and answered by deleting the command, writing
 * commandresult and finally creating commandfinished. Rendered textures are converted by
 * DdsConverter and cached under a key built from the format tag, the quality and the full command
 * text. The worker waits up to 250 ms between ticks; Wake, the watcher and Activity's connection
 * changes all cut that wait short.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace MibeLix
{
    /// <summary>
    /// Answers <c>paintjob</c> and <c>decals</c> commands written by the NFS:SA script.
    /// </summary>
    /// <remarks>
    /// Command handling:
    ///
    ///   script: writes the command file into the booster folder
    ///   us    : execute it, delete the command file, write commandresult, write commandfinished
    ///
    /// Texture results are published to the booster folder as VinilizerRT.dds (paintjob)
    /// and DecalizerRT.dds (decals).
    /// </remarks>
    internal static class Commander
    {
        /// <summary>Longest wait between two looks at the command file.</summary>
        private const int PollIntervalMs = 250;

        /// <summary>
        /// Keys result-cache entries - bump whenever the rendered output changes,
        /// so stale textures are never published.
        /// </summary>
        private const string CacheFormat = "v4-sides";

        /// <summary>
        /// After a failed initialization the next attempt in Tick waits 5 s, although Execute tries
        /// again at once when a command arrives.
        /// </summary>
        private static readonly TimeSpan InitRetryInterval = TimeSpan.FromSeconds(5);
        private static readonly object Sync = new object();
        /// <summary>
        /// An AutoResetEvent folds several Set calls made before the next wait into a single
        /// wake-up.
        /// </summary>
        private static readonly AutoResetEvent wake = new AutoResetEvent(false);

        private static Thread worker;
        private static volatile bool running;
        /// <summary>
        /// Generation is at least 1 once Activity has started, so -1 never matches it and the first
        /// connected tick always goes through the reset branch.
        /// </summary>
        private static int activeGeneration = -1;
        private static DateTime nextInitAttemptUtc = DateTime.MinValue;
        private static FileSystemWatcher watcher;

        // the last answered command, recognised by its content, so it is not answered twice
        private static string lastAnsweredKey;

        /// <summary>
        /// True only between a successful TryInitialize and the next Disable or failed
        /// initialization.
        /// </summary>
        public static volatile bool Ready;
        public static volatile string StatusMessage;
        public static volatile int CommandsServed;

        public static void Start()
        {
            lock (Sync)
            {
                if (worker != null) return;
                running = true;
                worker = new Thread(Run)
                {
                    IsBackground = true,
                    Name = "BoosterWorker",
                    Priority = ThreadPriority.BelowNormal
                };
                worker.Start();
            }
        }

        public static void Stop()
        {
            Thread t;
            lock (Sync)
            {
                t = worker;
                worker = null;
                running = false;
            }
            if (t != null)
            {
                // Wakes the worker out of its 250 ms wait. The worker then calls Disable on its
                // own thread before it exits.
                wake.Set();
                t.Join(10000);
            }
        }

        public static void Wake()
        {
            wake.Set();
        }

        private static void Run()
        {
            // Makes number formatting on the worker thread independent of the user's locale.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            while (running)
            {
                try
                {
                    Tick();
                }
                catch (Exception ex)
                {
                    Log.Error("Worker error", ex);
                    StatusMessage = "Error: " + ex.Message;
                    // After an error the worker pauses 1 s plus the poll wait, so a failure that
                    // repeats does not spin.
                    Thread.Sleep(1000);
                }
                wake.WaitOne(PollIntervalMs);
            }

            try { Disable(); }
            catch (Exception ex) { Log.Error("Error while stopping worker", ex); }
        }

        private static void Tick()
        {
            // Covers both a lost connection and an Activity restart, since a restart changes
            // Generation even if IsConnected is already true again.
            if (!Activity.IsConnected || Activity.Generation != activeGeneration)
            {
                if (VinylContainer.IsInitialized || watcher != null)
                {
                    Log.Info("Booster disabled.");
                    Disable();
                }
                if (!Activity.IsConnected)
                {
                    StatusMessage = null;
                    return;
                }
                // Records the generation being served and clears the retry time, so initialization
                // is attempted on this same tick.
                activeGeneration = Activity.Generation;
                nextInitAttemptUtc = DateTime.MinValue;
            }

            EnsureWatcher();

            if (!VinylContainer.IsInitialized && DateTime.UtcNow >= nextInitAttemptUtc)
                TryInitialize();

            string commandPath = BPath.BoosterDir + "command";
            // The file is checked on every tick, so commands are still answered by polling even
            // when no watcher could be created.
            if (File.Exists(commandPath))
                ProcessCommandFile(commandPath);
        }

        private static void Disable()
        {
            if (watcher != null)
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
                watcher = null;
            }
            VinylContainer.DeInitialize();
            Ready = false;
        }

        private static void EnsureWatcher()
        {
            if (watcher != null) return;
            try
            {
                // Watches only the exact file name "command"; any event just wakes the worker,
                // which then looks at the file itself.
                watcher = new FileSystemWatcher(BPath.BoosterDir, "command")
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
                };
                watcher.Created += delegate { wake.Set(); };
                watcher.Changed += delegate { wake.Set(); };
                watcher.Renamed += delegate { wake.Set(); };
                watcher.Error += delegate { wake.Set(); };
                watcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                Log.Warn("File watcher unavailable, using polling only: " + ex.Message);
                // Disposes a watcher that was constructed but could not be enabled.
                if (watcher != null) watcher.Dispose();
                watcher = null;
            }
        }

        private static bool TryInitialize()
        {
            try
            {
                VinylContainer.Initialize();
                Ready = true;
                // A missing nvdxt.exe does not fail initialization: Ready becomes true and the
                // status warns, while DdsConverter.Convert throws later when a texture needs
                // converting.
                StatusMessage = DdsConverter.ToolExists
                    ? null
                    : "nvdxt.exe is missing next to MibeLix.exe. Please reinstall the booster.";
                Log.Info("Connected with game - booster enabled.");
                return true;
            }
            catch (Exception ex)
            {
                Ready = false;
                StatusMessage = ex is BoosterException ? ex.Message : "Could not load vinyl files: " + ex.Message;
                nextInitAttemptUtc = DateTime.UtcNow + InitRetryInterval;
                // A BoosterException without an inner exception is logged as a warning without a
                // stack trace; every other failure is logged with its full details.
                if (ex is BoosterException && ex.InnerException == null)
                    Log.Warn(ex.Message);   // expected startup states, no stack trace
                else
                    Log.Error("Vinyl container initialization failed", ex);
                return false;
            }
        }

        private static void ProcessCommandFile(string commandPath)
        {
            byte[] data;
            // The exclusive open fails while any other process still has the file open, so a
            // command that is still being written is left for a later tick.
            if (!FileEx.TryReadExclusive(commandPath, out data))
                return;   // the script is still writing it, look again next time

            FileInfo fi = new FileInfo(commandPath);
            // Example key: "<ticks>:57:<md5>". The same content written again later has a new
            // write time, so it gets a new key and is answered again.
            string key = fi.LastWriteTimeUtc.Ticks + ":" + data.Length + ":" + Utility.GetMD5(data);
            if (key == lastAnsweredKey)
            {
                TryDelete(commandPath);   // already answered - remove it, or we answer it again and again
                return;
            }

            string[] lines = Utility.SplitLines(Encoding.UTF8.GetString(data));
            if (lines.Length == 0 || lines[0].Trim().Length == 0)
            {
                // possibly half written - give it a moment
                if (DateTime.UtcNow - fi.LastWriteTimeUtc < TimeSpan.FromSeconds(1))
                    return;
                Log.Warn("Empty command file.");
                Answer(commandPath, key, "fail");
                return;
            }

            // Removes the previous marker before the work starts, so the script cannot mistake it
            // for the answer to this command.
            FileEx.Delete(BPath.BoosterDir + "commandfinished");

            string command = lines[0].Trim();
            string result;
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                result = Execute(command, lines);
            }
            catch (Exception ex)
            {
                result = "fail";
                StatusMessage = ex is BoosterException ? ex.Message : "Last texture failed: " + ex.Message;
                Log.Error("Command \"" + command + "\" failed. Command text:" + Environment.NewLine + string.Join(Environment.NewLine, lines), ex);
            }

            if (!File.Exists(commandPath))
            {
                // the script withdrew it - answering now would hand the
                // next command the result of a car it no longer wants
                lastAnsweredKey = key;
                Log.Warn("Command \"" + command + "\" was withdrawn by the script; not answering.");
                return;
            }
            Answer(commandPath, key, result);

            CommandsServed++;
            Log.Info("Command \"" + command + "\" -> " + (result.Length == 0 ? "(no result)" : result)
                + " in " + sw.ElapsedMilliseconds + " ms");
        }

        private static string Execute(string command, string[] lines)
        {
            // An unknown command is still answered, with an empty result, and counted as served.
            if (command != "paintjob" && command != "decals")
            {
                Log.Warn("Unknown command \"" + command + "\"");
                return "";   // answered with an empty result
            }

            // Counting the command line itself, a paintjob needs at least 3 lines and a decals
            // command at least 2.
            if (lines.Length < 2 || (command == "paintjob" && lines.Length < 3))
                throw new InvalidDataException("command is incomplete");

            // DeInitialize here makes the IsInitialized check below reload the packs before this
            // command renders.
            if (VinylContainer.SourceChanged())
            {
                // the packs may be different now
                Log.Info("Vinyl packs were updated by MTA, reloading.");
                VinylContainer.DeInitialize();
            }

            // If the container cannot be loaded, the command is answered with "fail" rather than
            // by throwing.
            if (!VinylContainer.IsInitialized && !TryInitialize())
                return "fail";

            Vinilizer.ApplyRequestedQuality();

            bool paintjob = command == "paintjob";
            string rtName = paintjob ? "VinilizerRT" : "DecalizerRT";
            string target = BPath.BoosterDir + rtName + ".dds";

            // a cache hit skips the render and the conversion entirely
            string cacheKey = Utility.GetMD5(CacheFormat + Vinilizer.Quality + string.Join(" ", lines));
            // The key is the MD5 of "v4-sides", then the quality, then all command lines joined by
            // spaces, so a change in any of these misses the cache.
            byte[] cached = TextureCache.GetCached(cacheKey);
            if (cached != null)
            {
                Publish(target, cached);
                return "ok";
            }

            string workDir = DdsConverter.WorkDir;
            string ext = paintjob ? ".bmp" : ".png";
            string inputName = rtName + ext;
            string outputName = rtName + ".dds";

            // never leave an older texture behind
            FileEx.Delete(workDir + inputName);

            // A paintjob is rendered as a .bmp and decals as a .png, and both go to the same work
            // folder that the converter reads.
            RenderResult rendered = paintjob
                ? Vinilizer.CreatePaintjob(lines, workDir + inputName)
                : Vinilizer.CreateDecals(lines, workDir + inputName);
            // RetryLater produces no texture; the short pause comes before answering "fail".
            if (rendered == RenderResult.RetryLater)
            {
                Thread.Sleep(300);
                return "fail";
            }

            // Convert throws if the tool is missing, times out or produces no usable DDS, and
            // ProcessCommandFile turns that into a "fail" answer.
            DdsConverter.Convert(inputName, outputName);
            byte[] dds = FileEx.ReadAllBytes(workDir + outputName);
            Publish(target, dds);

            // a texture drawn with missing parts is shown, but must not be cached
            if (rendered == RenderResult.Complete)
                TextureCache.Cache(cacheKey, dds);
            else
                Log.Info("Texture was drawn with missing parts; not caching it.");

            // The work files are removed only after publishing, so a failed delete is just logged
            // and does not change the answer.
            TryDelete(workDir + inputName);
            TryDelete(workDir + outputName);

            // Clears only a status left by an earlier texture failure; other messages, such as a
            // missing nvdxt.exe, stay visible.
            if (StatusMessage != null && StatusMessage.StartsWith("Last texture failed"))
                StatusMessage = null;

            return "ok";
        }

        // Delete + Write, each retried while another process holds the file.
        private static void Publish(string target, byte[] dds)
        {
            // Both steps get 5 s of retries, because the game may still hold the previous texture
            // file.
            FileEx.Delete(target, 5000);
            FileEx.WriteAllBytes(target, dds, 5000);
        }

        /// <remarks>
        /// Order matters: the command file goes first, then the result, and commandfinished last,
        /// so the result is complete by the time the script sees the finished marker.
        /// </remarks>
        private static void Answer(string commandPath, string key, string result)
        {
            string dir = BPath.BoosterDir;

            // lastAnsweredKey is set right after this delete, so if the file survives it, the next
            // tick deletes it instead of running it again.
            TryDelete(commandPath);
            lastAnsweredKey = key;

            // 1) result content
            FileEx.WriteAllText(dir + "commandresult", result);

            // A 30 ms gap between writing the result and creating the marker.
            Thread.Sleep(30);

            // 2) empty marker file, after the result file is final
            FileEx.CreateEmpty(dir + "commandfinished");
        }

        private static void TryDelete(string path)
        {
            try
            {
                // Failures are only logged, so a file that cannot be deleted never stops an answer
                // from being written.
                FileEx.Delete(path);
            }
            catch (Exception ex)
            {
                Log.Warn("Could not delete " + path + ": " + ex.Message);
            }
        }
    }
}
