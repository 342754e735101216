/*
 * Starts the tray helper: it allows only one running copy, sets up crash reporting and the
 * invariant culture, then decides which game client folder to use before starting background work
 * and the main form. The order in Main matters. Caches are cleared on a version change before
 * anything reads them, and the three forms exist before ResolveMtaPath, which sets flags on
 * MainForm and shows InitialForm. Activity and Commander start only once a folder is set. Starting
 * with Windows is a value under the current user's Run key whose command line carries -autorun.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using MibeLix.Forms;

namespace MibeLix
{
    internal static class Program
    {
        public const string VersionString = "2.1";

        /// <summary>
        /// This is the number Settings.StoredVersion persists; changing it makes the next start
        /// clear the texture cache.
        /// </summary>
        public const int VersionCount = 3;

        public const string UpdateUrl = "https://updates.example/booster.php?checkversion=";

        public const string MutexName = "MibeLix_SingleInstance";

        public const string AutoRunKeyLoc = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        public const string AutoRunKeyName = "MibeLix";
        /// <summary>
        /// The path is quoted so folders with spaces still work, and the -autorun switch lets Main
        /// tell a login start from a manual one.
        /// </summary>
        public static readonly string AutoRunKeyValue =
            "\"" + Application.ExecutablePath + "\" -autorun";

        public static Main MainForm;
        public static Initial InitialForm;
        public static Status StatusForm;

        /// <summary>
        /// When true, a second copy exits without showing the "already running" dialog.
        /// </summary>
        public static bool ByAutorun = false;

        [STAThread]
        public static void Main(string[] args)
        {
            // Normalize number parsing once up front.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            // DefaultThreadCurrentCulture only affects threads created later, so the thread
            // already running is set as well.
            Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // CatchException sends UI-thread exceptions to ThreadException instead of ending the
            // process, while exceptions on other threads reach UnhandledException.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => ReportCrash(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => ReportCrash(e.ExceptionObject as Exception);

            // The match ignores case, so "-AUTORUN" also counts.
            ByAutorun = args.Any(a => string.Equals(a, "-autorun", StringComparison.OrdinalIgnoreCase));

            // The mutex is requested as initially owned, and createdNew is false when another
            // process already created it.
            using (var mutex = new Mutex(true, MutexName, out bool createdNew))
            {
                // The process-name count is a second check beside the mutex, and either one makes
                // this copy quit.
                if (!createdNew || Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1)
                {
                    if (!ByAutorun)
                    {
                        MessageBox.Show("NFS:SA Booster is already running.\nLook for its icon in the system tray (next to the clock).",
                            "NFS:SA Booster", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    return;
                }

                Log.Info("==== NFS:SA Booster " + VersionString + " (protocol " + VersionCount + ") starting"
                    + (ByAutorun ? " from autorun" : "")
                    + " | " + Environment.OSVersion + " | .NET " + Environment.Version
                    + " | " + (Environment.Is64BitProcess ? "64" : "32") + "-bit | " + Application.ExecutablePath);

                // This runs before any form or background work, so stale cache entries are gone
                // first.
                HandleVersionChange();

                // Lower priority keeps the helper from competing with the game, and a failure to
                // change it is ignored.
                try { Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal; }
                catch (Exception) { }

                MainForm = new Main();
                InitialForm = new Initial();
                StatusForm = new Status();

                // This is false only when the user cancels the first-run dialog, and the program
                // then stops without showing a window.
                if (!ResolveMtaPath())
                {
                    Shutdown();
                    return;
                }

                // Start background work before the main window shows.
                Vinilizer.RequestQuality(Settings.Quality);
                Activity.Start();
                Commander.Start();

                // Blocks until the main form closes.
                Application.Run(MainForm);
                Shutdown();
                // Keeps the mutex object reachable until Application.Run has returned.
                GC.KeepAlive(mutex);
            }
        }

        /// <summary>
        /// Clears caches when the stored booster version differs from this one, and removes
        /// the old color layer cache folder.
        /// </summary>
        private static void HandleVersionChange()
        {
            int? stored = Settings.StoredVersion;
            // A null stored version (first run or an unreadable file) also differs, so the cache
            // is cleared, but without the log line.
            if (stored != VersionCount)
            {
                if (stored != null)
                    Log.Info("Booster version changed (" + stored + " -> " + VersionCount + "), clearing caches.");
                TextureCache.Clear();
                Settings.StoredVersion = VersionCount;
            }

            // The old folder is removed on every start, not only after a version change, and a
            // failure is only logged.
            string legacyColorCache = BPath.TempRoot + "cc";
            if (System.IO.Directory.Exists(legacyColorCache))
            {
                try { System.IO.Directory.Delete(legacyColorCache, true); }
                catch (Exception ex) { Log.Warn("Could not delete the old color layer cache: " + ex.Message); }
            }
        }

        /// <summary>
        /// Works out which MTA client folder to use, choosing between the saved path,
        /// the detected install and the first-run dialog.
        /// </summary>
        private static bool ResolveMtaPath()
        {
            // A saved path counts only once setup has finished, and Initialized also requires that
            // a path exists.
            string saved = Settings.Initialized ? Settings.MtaPath : null;
            var installed = MtaLocator.DetectBest();
            if (installed != null)
                Log.Info("Detected " + installed);

            // First case, the saved folder is still valid. It is replaced only when the detected
            // install came from the registry, the user never picked the folder by hand, and the
            // two paths differ.
            if (BPath.IsValidMtaPath(saved))
            {
                BPath.MtaPath = saved;

                if (installed != null && installed.FromRegistry && !Settings.MtaPathManual
                    && !MtaLocator.SamePath(saved, installed.Path))
                {
                    Log.Info("Switching MTA path from \"" + saved + "\" to the active install \"" + installed.Path + "\".");
                    SaveMtaPath(installed.Path, manual: false);
                    // Tells MainForm that the folder changed without the user choosing it.
                    MainForm.PathAutoChanged = true;
                }
                else
                {
                    Log.Info("Using MTA at " + saved);
                }
                return true;
            }

            // Second case, setup was done but the saved folder is gone, so the detected install is
            // used without asking. On a first run this branch is skipped even when an install is
            // found, so the user still confirms.
            if (Settings.Initialized && installed != null)
            {
                // The saved folder is gone, but MTA is installed somewhere else.
                Log.Warn("Saved MTA path \"" + saved + "\" is no longer valid, using " + installed.Path);
                SaveMtaPath(installed.Path, manual: false);
                MainForm.PathAutoChanged = true;
                return true;
            }

            // First run, or no usable folder: confirm the folder with the user.
            InitialForm.DetectedPath = (installed != null) ? installed.Path : null;
            if (InitialForm.ShowDialog() != DialogResult.OK)
                return false;

            // The chosen folder is read back from BPath.MtaPath once the dialog returns OK.
            SaveMtaPath(BPath.MtaPath, InitialForm.PathPickedManually);
            Settings.Initialized = true;
            // First-run defaults are high quality, autorun on, and a tray notification.
            Settings.Quality = VinilizerQuality.HIGH;
            SetAutorun(true);
            MainForm.ShowTrayNotification = true;
            return true;
        }

        /// <summary>
        /// Keeps the in-memory path and the saved settings in step. The manual flag stops
        /// ResolveMtaPath from switching folders automatically later.
        /// </summary>
        public static void SaveMtaPath(string path, bool manual)
        {
            BPath.MtaPath = path;
            Settings.MtaPath = path;
            Settings.MtaPathManual = manual;
        }

        public static bool IsAutorunEnabled()
        {
            try
            {
                // Any registry error counts as autorun being off.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(AutoRunKeyLoc))
                    return key != null && key.GetValue(AutoRunKeyName) != null;
            }
            catch (Exception) { return false; }
        }

        public static void SetAutorun(bool enabled)
        {
            try
            {
                // CreateSubKey opens the key or creates it. On disable the value is deleted only
                // when present, because DeleteValue throws for a missing value.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(AutoRunKeyLoc))
                {
                    if (enabled)
                        key.SetValue(AutoRunKeyName, AutoRunKeyValue);
                    else if (key.GetValue(AutoRunKeyName) != null)
                        key.DeleteValue(AutoRunKeyName);
                }
            }
            catch (Exception ex) { Log.Error("Could not change autorun setting", ex); }
        }

        /// <summary>
        /// Rewrites the Run value if the booster has moved.
        /// </summary>
        public static void RefreshAutorunPath()
        {
            try
            {
                // The key is opened writable, and only an existing value is rewritten, so an
                // autorun the user turned off stays off.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(AutoRunKeyLoc, true))
                {
                    if (key == null) return;
                    if (key.GetValue(AutoRunKeyName) is string current && current != AutoRunKeyValue)
                        key.SetValue(AutoRunKeyName, AutoRunKeyValue);
                }
            }
            catch (Exception) { }
        }

        public static void OpenUrl(string url)
        {
            // UseShellExecute hands the URL to the default handler on Windows; Mono's finds
            // xdg-open but does not run it, so on Unix the URL goes to xdg-open itself.
            bool unix = Environment.OSVersion.Platform == PlatformID.Unix;
            try { Process.Start(unix ? new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false } : new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { Log.Warn("Could not open " + url + ": " + ex.Message); }
        }

        private static void Shutdown()
        {
            try
            {
                // Activity is stopped before Commander, in the reverse of the order Main started
                // them.
                Activity.Stop();
                Commander.Stop();
            }
            catch (Exception ex) { Log.Error("Error during shutdown", ex); }
            Log.Info("NFS:SA Booster stopped.");
        }

        /// <summary>
        /// Holds 0 or 1 and is changed only through Interlocked.
        /// </summary>
        private static int crashReported;

        private static void ReportCrash(Exception ex)
        {
            Log.Error("Unhandled exception", ex);
            // Every exception is logged, but only one dialog shows at a time: a crash while the
            // box is open returns after logging. The flag is reset once the box closes, so a later
            // crash can show it again.
            if (Interlocked.Exchange(ref crashReported, 1) == 1)
                return;
            try
            {
                MessageBox.Show("NFS:SA Booster hit an unexpected error:\n\n" + (ex != null ? ex.Message : "unknown error")
                    + "\n\nDetails were saved to:\n" + Log.FilePath,
                    "NFS:SA Booster", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception) { }
            Interlocked.Exchange(ref crashReported, 0);
        }
    }
}
