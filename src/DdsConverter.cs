/*
 * Converts a rendered .bmp or .png in the work folder into a DXT3 DDS by running nvdxt.exe from
 * the program folder with -dxt3 -quick. The work folder is chosen once, on first use, with a
 * preference for an all-ASCII path. The tool's standard output and error are collected so a
 * failure message can quote them; a run longer than 60 s is killed. A result counts as valid only
 * if the output file exists and is larger than a bare DDS header.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace MibeLix
{
    /// <summary>
    /// Converts textures to DXT3 DDS with the nvdxt.exe tool next to the booster.
    /// </summary>
    internal static class DdsConverter
    {
        private const int TimeoutMs = 60000;

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern uint GetShortPathName(string longPath, StringBuilder shortPath, uint bufferSize);

        public static string ToolPath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nvdxt.exe"); }
        }

        public static bool ToolExists
        {
            get { return File.Exists(ToolPath); }
        }

        private static string workDir;

        public static string WorkDir
        {
            get
            {
                // Chosen once per process, without a lock, by whichever thread first reads
                // WorkDir.
                if (workDir == null) workDir = ChooseWorkDir();
                return workDir;
            }
        }

        // The work folder should be an ASCII path. %AppData% usually holds the user's name, so fall back
        // to a short (8.3) path, and failing that to a folder under the all-users data dir.
        private static string ChooseWorkDir()
        {
            string primary = BPath.GetTemp("work\\");
            // The usual case: the data root path under AppData is already plain ASCII.
            if (Utility.IsAscii(primary)) return primary;

            string shortPath = GetShortPath(primary);
            if (shortPath != null && Utility.IsAscii(shortPath))
            {
                Log.Info("Using short path for work folder: " + shortPath);
                // Adds a trailing backslash when the short path lacks one, because callers append
                // file names directly.
                return shortPath.EndsWith("\\") ? shortPath : shortPath + "\\";
            }

            try
            {
                string fallback = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "MibeLix\\work") + "\\";
                // A non-ASCII fallback is skipped, and the code then falls through to the primary
                // folder.
                if (Utility.IsAscii(fallback))
                {
                    Directory.CreateDirectory(fallback);
                    Log.Info("User folder has non-ASCII characters; using work folder " + fallback);
                    return fallback;
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Could not create fallback work folder: " + ex.Message);
            }

            // last resort
            return primary;
        }

        private static string GetShortPath(string path)
        {
            try
            {
                StringBuilder sb = new StringBuilder(1024);
                // GetShortPathName returns 0 on failure and the size it needs when the buffer is
                // too small, so only 0 < r < capacity means the buffer holds a complete path.
                uint r = GetShortPathName(path, sb, (uint)sb.Capacity);
                return (r > 0 && r < sb.Capacity) ? sb.ToString() : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>Converts <paramref name="inputName"/> (a .bmp or .png) to DDS named <paramref name="outputName"/>, both in <see cref="WorkDir"/>.</summary>
        public static void Convert(string inputName, string outputName)
        {
            if (!ToolExists)
                throw new BoosterException("nvdxt.exe is missing next to MibeLix.exe. Please reinstall the booster.");

            string workDir = WorkDir;
            string outputPath = workDir + outputName;
            // Deleting the old output first keeps a file from a previous run from passing the size
            // check below.
            FileEx.Delete(outputPath);

            ProcessStartInfo psi = new ProcessStartInfo(ToolPath)
            {
                Arguments = "-file \"" + inputName + "\" -output \"" + outputName + "\" -dxt3 -quick",
                WorkingDirectory = workDir,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            StringBuilder toolOutput = new StringBuilder();
            // The data handlers run on thread-pool threads, hence the lock around the shared
            // builder.
            DataReceivedEventHandler onData = (s, e) => { if (e.Data != null) lock (toolOutput) toolOutput.AppendLine(e.Data); };

            using (Process p = new Process { StartInfo = psi })
            {
                p.OutputDataReceived += onData;
                p.ErrorDataReceived += onData;
                p.Start();
                // Setting the priority can fail if the tool has already exited, and that is
                // ignored.
                try { p.PriorityClass = ProcessPriorityClass.BelowNormal; } catch (Exception) { }
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();

                if (!p.WaitForExit(TimeoutMs))
                {
                    try { p.Kill(); } catch (Exception) { }
                    throw new BoosterException("nvdxt.exe did not finish within " + TimeoutMs / 1000 + " s.");
                }
                // The parameterless wait returns only after the redirected output has been fully
                // read, so toolOutput is complete for the message below.
                p.WaitForExit();   // flush the asynchronous output of an exited process

                FileInfo fi = new FileInfo(outputPath);
                // Example: a 128-byte file holds only the header and is treated as a failure,
                // reported with the exit code and the tool's output.
                if (!fi.Exists || fi.Length <= 128)   // 128 bytes is the DDS header alone
                {
                    string msg;
                    lock (toolOutput) msg = toolOutput.ToString().Trim();
                    throw new BoosterException("nvdxt.exe failed (exit code " + p.ExitCode + "). " + msg);
                }
            }
        }
    }
}
