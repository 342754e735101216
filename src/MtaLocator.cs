/*
 * Collects MTA installations from two sources: the version subkeys under the MTA registry root in
 * both the 32- and 64-bit views, and Program Files folders whose names start with "MTA San
 * Andreas". Every candidate must hold the MTA exe and is normalised. A candidate is dropped if a
 * path differing only in case or trailing separators is already listed, so the first source to
 * report a folder wins. The list is sorted newest version first, with registry entries before
 * folder matches of the same version, and DetectBest takes its first entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace MibeLix
{
    /// <summary>
    /// Finds every MTA:SA installation on the machine.
    /// </summary>
    /// <remarks>
    /// MTA records two paths per version, "Last Run Location" and "Last Install Location".
    /// Both are read, both are checked for the MTA exe.
    /// </remarks>
    internal static class MtaLocator
    {
        public class Install
        {
            /// <summary>Already normalised - safe to use as a dictionary key.</summary>
            public string Path;
            /// <summary>
            /// Folder matches whose name holds no parsable version get 0.0.
            /// </summary>
            public Version Version;
            public bool FromRegistry;

            public override string ToString()
            {
                return "MTA " + (Version == null ? "" : Version.ToString()) + " at " + Path;
            }
        }

        private const string RegistryRoot = @"SOFTWARE\Multi Theft Auto: San Andreas All";

        /// <summary>
        /// Walks up to five levels from the selected folder and returns the first one that holds the MTA exe.
        /// </summary>
        public static string FindMtaRoot(string selected)
        {
            try
            {
                DirectoryInfo dir = string.IsNullOrWhiteSpace(selected) ? null : new DirectoryInfo(selected);
                // Checks the selected folder and at most four of its parents. Example: selecting
                // ...\MTA\mods\deathmatch\resources finds ...\MTA on the fourth check.
                for (int up = 0; up < 5 && dir != null; up++, dir = dir.Parent)
                {
                    if (BPath.IsValidMtaPath(dir.FullName)) return Normalize(dir.FullName);
                }
            }
            catch (Exception) { }
            // Returns null for empty input, for no match within the levels checked, or for a path
            // that DirectoryInfo rejects.
            return null;
        }

        public static string Normalize(string path)
        {
            try
            {
                // Example: " D:\Games\MTA\ " becomes "D:\Games\MTA".
                string full = Path.GetFullPath(path.Trim());
                // "C:\" stays rooted - stripping its backslash would turn it into a relative path
                return full.Length > 3 ? full.TrimEnd('\\', '/') : full;
            }
            catch (Exception) { return path; }
        }

        public static bool SamePath(string a, string b)
        {
            if (a == null || b == null) return false;
            // Windows paths are compared case-insensitively after normalising both sides.
            return string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);
        }

        public static List<Install> FindInstalls()
        {
            List<Install> found = new List<Install>();

            // both registry views
            RegistryView[] views = { RegistryView.Registry32, RegistryView.Registry64 };
            foreach (RegistryView view in views)
            {
                try
                {
                    using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (RegistryKey root = hklm.OpenSubKey(RegistryRoot))
                    {
                        // continue inside the using blocks still disposes both keys.
                        if (root == null) continue;
                        foreach (string versionKeyName in root.GetSubKeyNames())
                        {
                            Version v;
                            // Version.TryParse needs at least major.minor, so "1.6" passes and a
                            // bare "1" is skipped.
                            if (!Version.TryParse(versionKeyName, out v)) continue;   // skip non-version keys
                            using (RegistryKey vk = root.OpenSubKey(versionKeyName))
                            {
                                if (vk == null) continue;
                                // A missing value yields null, which Add rejects through
                                // IsValidMtaPath.
                                foreach (string valueName in new[] { "Last Run Location", "Last Install Location" })
                                    Add(found, vk.GetValue(valueName) as string, v, true);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("Could not read MTA registry keys (" + view + "): " + ex.Message);
                }
            }

            // also every Program Files folder named like an MTA install
            foreach (Environment.SpecialFolder special in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
            {
                try
                {
                    string programFiles = Environment.GetFolderPath(special);
                    if (string.IsNullOrEmpty(programFiles) || !Directory.Exists(programFiles)) continue;
                    foreach (string dir in Directory.GetDirectories(programFiles, "MTA San Andreas*"))
                    {
                        // a folder name without a version sorts last
                        Version v;
                        // Example: "MTA San Andreas 1.6" gives 1.6; "MTA San Andreas" leaves an
                        // empty string, which fails to parse and gives 0.0.
                        if (!Version.TryParse(Path.GetFileName(dir).Substring("MTA San Andreas".Length).Trim(), out v))
                            v = new Version(0, 0);
                        Add(found, dir, v, false);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("Could not scan Program Files for MTA: " + ex.Message);
                }
            }

            // LINQ's OrderBy sorts stably, so entries that tie keep the order in which they were
            // found.
            return found.OrderByDescending(i => i.Version).ThenByDescending(i => i.FromRegistry).ToList();
        }

        private static void Add(List<Install> list, string path, Version version, bool fromRegistry)
        {
            // Checking validity before Normalize keeps null and nonexistent paths out of the list.
            if (!BPath.IsValidMtaPath(path)) return;
            path = Normalize(path);
            // The first entry for a folder wins, so its version and FromRegistry come from the
            // first source that reported it.
            if (list.Any(i => SamePath(i.Path, path))) return;
            list.Add(new Install { Path = path, Version = version, FromRegistry = fromRegistry });
        }

        /// <summary>Best guess for the very first start, when no setting was saved yet.</summary>
        public static Install DetectBest()
        {
            // Returns null when no installation is found.
            return FindInstalls().FirstOrDefault();
        }
    }
}
