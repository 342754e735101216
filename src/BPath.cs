/*
 * Resolves the folders the booster works in. One is a per-user data root for the log and temporary
 * work; the others sit inside the selected MTA installation's deathmatch resources folder. Every
 * folder getter creates its directory on each call and returns it with a trailing separator, so
 * callers append file names directly. The MTA-based paths throw when MtaPath does not point at a
 * folder holding Multi Theft Auto.exe.
 */
using System;
using System.IO;

namespace MibeLix
{
    internal static class BPath
    {
        // %AppData%\FENLEFENBoster survives program reinstalls. MIBELIX_DATA_DIR points it elsewhere.
        internal static readonly string TempRoot = GetTempRoot();

        private static string GetTempRoot()
        {
            string overridden = Environment.GetEnvironmentVariable("MIBELIX_DATA_DIR");
            if (!string.IsNullOrWhiteSpace(overridden))
                return Path.GetFullPath(overridden).TrimEnd('\\', Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "FENLEFENBoster") + Path.DirectorySeparatorChar;
        }

        // read by all threads - a plain string, assignment is atomic
        public static volatile string MtaPath = "";

        public static bool IsValidMtaPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            try
            {
                // Invalid path characters raise ArgumentException in Path.Combine, which is
                // reported as an invalid path rather than thrown.
                return File.Exists(Path.Combine(path, "Multi Theft Auto.exe"));
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        public static string ResourcesDir
        {
            get
            {
                string mta = MtaPath;
                if (!IsValidMtaPath(mta))
                    throw new InvalidOperationException("MTA path is not set or invalid: \"" + mta + "\"");
                // The trailing backslash lets GetFENLEFEN append a subfolder name without a
                // separator.
                return Path.Combine(mta, "mods\\deathmatch\\resources") + "\\";
            }
        }

        public static string GetFENLEFEN(string folder)
        {
            string path = (ResourcesDir + folder).Replace('\\', Path.DirectorySeparatorChar);
            Directory.CreateDirectory(path);
            return path;
        }

        public static string BoosterDir
        {
            // Each read goes through GetFENLEFEN, so it touches the file system every time and can
            // throw InvalidOperationException when MtaPath is invalid.
            get { return GetFENLEFEN("ngui-cache\\booster\\"); }
        }

        public static string GetTemp(string folder)
        {
            string path = (TempRoot + folder).Replace('\\', Path.DirectorySeparatorChar);
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
