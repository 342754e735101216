/*
 * Runs a background heartbeat that ticks once a second. On each tick it writes a rising counter to
 * boosteractivity, then reads scriptactivity to judge whether the script is alive. The first value
 * read is only a baseline; the script counts as alive once the content has changed at least once
 * and keeps changing within 15 seconds. On becoming alive it reads requiredversion and either
 * connects or marks itself outdated, which also ends the loop. Every change of connection wakes
 * Commander, and every Start bumps Generation so Commander re-initializes after a Restart.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace MibeLix
{
    /// <summary>
    /// Listens for the NFS:SA client script and tells it the booster is alive.
    /// </summary>
    /// <remarks>
    /// The script publishes a counter in <see cref="BPath.BoosterDir"/>+"scriptactivity" as long as it is
    /// connected to the server. We mirror that and publish our own counter in
    /// <see cref="BPath.BoosterDir"/>+"boosteractivity". If the script's counter freezes, the connection is considered lost.
    /// </remarks>
    internal static class Activity
    {
        private const int TickMs = 1000;
        /// <summary>
        /// Example: if the script's counter last changed at 12:00:00 UTC, a tick at 12:00:15 still
        /// counts as alive and a tick at 12:00:16 disconnects.
        /// </summary>
        private static readonly TimeSpan StaleTimeout = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Guards thread and stopEvent so that concurrent Start and Stop calls see a consistent
        /// pair.
        /// </summary>
        private static readonly object Sync = new object();

        private static Thread thread;
        private static ManualResetEvent stopEvent;

        private static int heartbeatCount;
        private static string lastValue;
        private static DateTime lastChangeUtc;
        /// <summary>
        /// True only after a change was seen against the baseline, so a scriptactivity file that
        /// exists but never changes never connects.
        /// </summary>
        private static bool seenChange;

        /// <summary>The script is counting, i.e. the game is up.</summary>
        public static volatile bool IsConnected;
        /// <summary>A script was seen, but the game is not there yet.</summary>
        public static volatile bool Connecting;
        /// <summary>The script requires a newer booster version than this one.</summary>
        public static volatile bool IsOutdated;
        /// <summary>Version requested by the script, valid while <see cref="IsOutdated"/>.</summary>
        public static volatile int RequiredVersion;
        /// <summary>Incremented on every <see cref="Start"/>, so the worker can detect a restart.</summary>
        public static volatile int Generation;

        public static void Start()
        {
            lock (Sync)
            {
                // A thread that ended because IsOutdated was set still leaves this field set, so
                // Start stays a no-op and only Restart (Stop, then Start) clears the outdated
                // state.
                if (thread != null) return;

                heartbeatCount = 0;
                lastValue = null;
                seenChange = false;
                IsConnected = false;
                Connecting = false;
                IsOutdated = false;
                // Generation is bumped before the thread starts, so Commander sees a new value and
                // disables whatever it had set up for the previous run.
                Generation++;
                stopEvent = new ManualResetEvent(false);
                thread = new Thread(Run)
                {
                    IsBackground = true,
                    Name = "BoosterHeartbeat",
                    Priority = ThreadPriority.Highest
                };
                thread.Start();
            }
        }

        public static void Stop()
        {
            Thread t;
            lock (Sync)
            {
                t = thread;
                if (t == null) return;
                // Cleared inside the lock, so a second Stop call returns early instead of
                // signalling again.
                thread = null;
                stopEvent.Set();
            }
            // Waits at most 3 s; the loop sees stopEvent within its 1 s wait, or after the tick it
            // is running.
            t.Join(3000);
            IsConnected = false;
            Connecting = false;
            // Wakes Commander so it sees IsConnected false and disables right away instead of on
            // its next poll.
            Commander.Wake();
        }

        public static void Restart()
        {
            Stop();
            Start();
        }

        private static void Run()
        {
            // Keeps a local copy of the event, so a later Start that replaces stopEvent does not
            // change which event ends this loop.
            ManualResetEvent stop = stopEvent;
            do
            {
                try
                {
                    // Without a valid MTA path BoosterDir would throw, so the tick is skipped and
                    // the loop just waits for a path to be set.
                    if (BPath.IsValidMtaPath(BPath.MtaPath))
                        Tick();
                }
                catch (Exception ex)
                {
                    Log.Error("Heartbeat error", ex);
                }
            }
            while (!stop.WaitOne(TickMs) && !IsOutdated);
        }

        private static void Tick()
        {
            string dir = BPath.BoosterDir;

            // we are alive, the script checks for freshness of our counter/file
            heartbeatCount++;
            try
            {
                // Writes the count as plain invariant digits, for example "57", whatever the
                // user's locale.
                File.WriteAllText(dir + "boosteractivity", heartbeatCount.ToString(CultureInfo.InvariantCulture));
            }
            catch (IOException) { }   // our own file - simply try next time
            catch (UnauthorizedAccessException) { }

            // Our own counter is written before the script is checked, so we stay visible to the
            // script even while its file cannot be read.
            CheckScript(dir);
        }

        private static void CheckScript(string dir)
        {
            string path = dir + "scriptactivity";

            string value = null;
            // A missing file leaves value null. A read error returns without touching any state,
            // so a file that is briefly locked is not taken for a removed one.
            if (File.Exists(path))
            {
                try { value = File.ReadAllText(path); }
                // the script holds the file for a split second while writing - not an error
                catch (IOException) { return; }
                catch (UnauthorizedAccessException) { return; }
            }

            DateTime now = DateTime.UtcNow;

            if (value == null)
            {
                // Resetting the baseline means that a reappearing file must change once more
                // before a reconnect.
                if (IsConnected) Disconnect("scriptactivity file was removed");
                Connecting = false;
                lastValue = null;
                seenChange = false;
                return;
            }

            // The first sighting only records a baseline. Example: reading "41" now and "42" on
            // the next tick sets seenChange on that second tick.
            if (lastValue == null)
            {
                lastValue = value;
                lastChangeUtc = now;
                return;
            }

            if (value != lastValue)
            {
                lastValue = value;
                lastChangeUtc = now;
                seenChange = true;
            }

            // Both conditions are needed: a change must have been seen since the baseline, and it
            // must be at most 15 s old.
            bool alive = seenChange && (now - lastChangeUtc) <= StaleTimeout;

            if (alive && !IsConnected)
            {
                int required;
                // When requiredversion is absent or not an integer, the state stays Connecting and
                // IsConnected stays false, so the next tick tries again.
                if (!TryReadRequiredVersion(dir, out required))
                {
                    Connecting = true;
                    return;
                }
                RequiredVersion = required;

                // A required value above this booster's own version marks it outdated, and the Run
                // loop exits after this tick.
                if (required > Program.VersionCount)
                {
                    Log.Warn("Server requires booster version " + required + ", this is " + Program.VersionCount + ".");
                    IsOutdated = true;
                    Connecting = false;
                    return;
                }
                IsConnected = true;
                Connecting = false;
                Log.Info("Connected with NFS:SA script (required version " + required + ").");
                Commander.Wake();
            }
            else if (!alive && IsConnected)
            {
                Disconnect("no activity from the NFS:SA script for " + (int)StaleTimeout.TotalSeconds + " s");
            }
            else if (!alive)
            {
                Connecting = false;
            }
        }

        private static bool TryReadRequiredVersion(string dir, out int version)
        {
            version = 0;
            try
            {
                string path = dir + "requiredversion";
                // Returns false when the file is absent or its trimmed text is not an integer; in
                // that case TryParse leaves version at 0.
                return File.Exists(path)
                    && int.TryParse(File.ReadAllText(path).Trim(),
                                    NumberStyles.Integer, CultureInfo.InvariantCulture, out version);
            }
            // the script holds the file for a split second while writing - not an error
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        private static void Disconnect(string reason)
        {
            IsConnected = false;
            Connecting = false;
            // Clearing seenChange means a reconnect needs a fresh change of the script's counter.
            seenChange = false;
            Log.Info("Lost connection with game: " + reason);
            Commander.Wake();
        }
    }
}
