/*
 * Stores each setting as its own small text file in the booster temp folder, named after the
 * setting, and reads it from disk again on every property access. Reads trim whitespace and give
 * null when the file is missing or unreadable. Writing null deletes the file, so a boolean setting
 * is true exactly when its file exists. Failures never reach callers: reads log a warning and act
 * as unset, and writes log an error.
 */
using System;
using System.Globalization;
using System.IO;

namespace MibeLix
{
    /// <summary>
    /// Booster settings, persisted as small text files in the data root.
    /// </summary>
    internal static class Settings
    {
        private static string Dir => BPath.GetTemp("");

        private static string Read(string name)
        {
            try
            {
                string path = Dir + name;
                return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
            }
            catch (Exception ex)
            {
                Log.Warn("Could not read setting '" + name + "': " + ex.Message);
                return null;
            }
        }

        private static void Write(string name, string value)
        {
            try
            {
                string path = Dir + name;
                if (value == null)
                {
                    if (File.Exists(path)) File.Delete(path);
                }
                else
                {
                    File.WriteAllText(path, value);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Could not save setting '" + name + "'", ex);
            }
        }

        private static int? ReadInt(string name)
        {
            string s = Read(name);
            // Text that is not a whole number or is out of range reads as null, the same as a
            // missing file; for example, "12a" gives null.
            return (s != null && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)) ? v : (int?)null;
        }

        /// <summary>True once the first-run setup dialog has been completed.</summary>
        public static bool Initialized
        {
            // This is also false when the mtapath file is missing, so losing that file sends
            // ResolveMtaPath back to the first-run dialog.
            get { return Read("initialized") != null && MtaPath != null; }
            // False deletes the file instead of writing "0".
            set { Write("initialized", value ? "1" : null); }
        }

        public static string MtaPath
        {
            get { return Read("mtapath"); }
            set { Write("mtapath", value); }
        }

        /// <summary>True when the folder was picked by the user. Automatic detection
        /// must never overwrite a deliberate choice.</summary>
        public static bool MtaPathManual
        {
            // Only the file's presence matters, so any content, even "0", counts as true.
            get { return Read("mtapath_manual") != null; }
            set { Write("mtapath_manual", value ? "1" : null); }
        }

        public static VinilizerQuality Quality
        {
            get
            {
                int? v = ReadInt("quality");
                // Unreadable text, or a number that is not a defined member, falls back to HIGH.
                return (v != null && Enum.IsDefined(typeof(VinilizerQuality), v.Value)) ? (VinilizerQuality)v.Value : VinilizerQuality.HIGH;
            }
            // The integer value of the member is stored, so renaming members keeps saved files
            // valid but renumbering them does not.
            set { Write("quality", ((int)value).ToString(CultureInfo.InvariantCulture)); }
        }

        /// <summary>Booster version that last wrote these files, used to drop caches across upgrades.</summary>
        public static int? StoredVersion
        {
            get { return ReadInt("version"); }
            // Null deletes the file, so the next read gives null.
            set { Write("version", value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : null); }
        }
    }
}
