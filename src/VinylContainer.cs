/*
 * Holds the pack readers and the decoded vinyl and decal images as static state for Vinilizer.
 * Initialize copies both pack files into the temp folder, opens readers on the copies and parses
 * the DATAFILE entry into Vinylnfo records. Vinyl images are then loaded on demand by GetVinyl,
 * decals by GetDecal and crew logos by GetCrewVinyl, which adds its own records to the same
 * dictionary. SourceChanged compares the packs' size and write time with those taken at
 * Initialize, so a caller can DeInitialize and Initialize again to pick up new downloads. All
 * getters assume Initialize has succeeded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace MibeLix
{
    /// <summary>
    /// Loads vinyl and decal images and the vinyl placement data from the downloaded pack files.
    /// </summary>
    static class VinylContainer
    {
        static PackReader vinylsPack, decalsPack;
        static Dictionary<string, Vinylnfo> Vinyls;
        static Dictionary<string, Image> Decals;

        public static bool IsInitialized { get; private set; }

        static string SourceDir
        {
            get { return BPath.GetFENLEFEN("ngui-dprvd\\"); }
        }

        /// <summary>
        /// Opens private copies of the pack files and parses the vinyl data file.
        /// The originals may change on disk afterwards - SourceChanged detects exactly that.
        /// </summary>
        public static void Initialize()
        {
            // Calling it again does nothing; reloading needs DeInitialize first.
            if (IsInitialized)
                return;
            string vinylsFile = SourceDir + "vinyls.pack", decalsFile = SourceDir + "decals.pack";
            Log.Info("Initializing vinyl container from " + SourceDir);
            // The message names whichever file is missing, checking vinyls.pack first.
            if (!File.Exists(vinylsFile) || !File.Exists(decalsFile))
                throw new BoosterException("Vinyl files not downloaded yet (" + (File.Exists(vinylsFile) ? "decals.pack" : "vinyls.pack") + " missing in ngui-dprvd). Join the NFS:SA server and wait until it fully loads.");
            try
            {
                // Stamps are taken before copying, so a file replaced during the copy shows up as
                // changed in SourceChanged.
                vinylsStamp = FileStamp.Of(vinylsFile);
                decalsStamp = FileStamp.Of(decalsFile);
                string myVinylsFile = BPath.GetTemp("") + "vinyls.pack"; // private copies go into the data root, server resources are never modified
                string myDecalsFile = BPath.GetTemp("") + "decals.pack";
                FileEx.Copy(vinylsFile, myVinylsFile, 10000);
                FileEx.Copy(decalsFile, myDecalsFile, 10000);
                try
                {
                    vinylsPack = new PackReader(myVinylsFile);
                    decalsPack = new PackReader(myDecalsFile);
                }
                catch (InvalidDataException ex)
                {
                    throw new BoosterException("Vinyl files are damaged or incomplete: " + ex.Message + ". Reconnect to the server; if it keeps happening delete the \"ngui-dprvd\" folder in MTA's resources folder and reconnect.", ex);
                }

                // DATAFILE holds one placement line per vinyl, decoded as ASCII.
                byte[] datafileFile = vinylsPack.GetFile("DATAFILE");
                if (datafileFile == null)
                    throw new BoosterException("vinyls.pack has no DATAFILE (incomplete download?). Reconnect to the server.");
                Vinyls = ParseDataFile(Encoding.ASCII.GetString(datafileFile));
                Decals = new Dictionary<string, Image>();
                IsInitialized = true;
                Log.Info("Vinyl container ready: " + Vinyls.Count + " vinyls, " + decalsPack.Count + " decals.");
            }
            catch
            {
                // Any failure releases whatever was already opened, and IsInitialized stays false
                // before the exception goes on.
                DeInitialize();
                throw;
            }
        }

        static FileStamp vinylsStamp, decalsStamp; // identity of the files the open readers were built from

        /// <summary>
        /// True when the pack files were replaced after the container was initialized from them.
        /// Returns false when a file can't be checked.
        /// </summary>
        public static bool SourceChanged()
        {
            if (!IsInitialized)
                return false;
            // A pack differing in either length or write time counts as changed. A deleted pack
            // reads as length 0 with the default time, so it differs as well.
            try { return !vinylsStamp.Matches(SourceDir + "vinyls.pack") || !decalsStamp.Matches(SourceDir + "decals.pack"); }
            catch (Exception) { return false; }
        }

        struct FileStamp
        {
            public long Length;
            public DateTime WriteTimeUtc;
            public static FileStamp Of(string path)
            {
                FileInfo info = new FileInfo(path);
                if (!info.Exists)
                    return new FileStamp();
                return new FileStamp { Length = info.Length, WriteTimeUtc = info.LastWriteTimeUtc };
            }
            public bool Matches(string path)
            {
                FileStamp now = Of(path);
                return now.Length == Length && now.WriteTimeUtc == WriteTimeUtc;
            }
        }

        /// <summary>
        /// "name; posx posy dscalex dscaley coloring mirroring transx transy scalex scaley rotate defrot"
        /// </summary>
        static Dictionary<string, Vinylnfo> ParseDataFile(string datafile)
        {
            // Ordinal keys make vinyl names case sensitive. A repeated name overwrites the earlier
            // line, and a line with fewer than twelve numbers or a bad number is logged and
            // skipped.
            Dictionary<string, Vinylnfo> vinyls = new Dictionary<string, Vinylnfo>(StringComparer.Ordinal);
            foreach (string raw in datafile.Split('\n'))
            {
                string lineVinyl = raw.TrimEnd('\r');
                if (lineVinyl.Trim().Length == 0)
                    continue;
                try
                {
                    string[] colon = lineVinyl.Split(new char[] { ';' });
                    string name = colon[0];
                    string[] f = colon[1].Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // sizew and sizeh are not in the file; Vinylnfo.Load takes them from the
                    // image.
                    Vinylnfo v = new Vinylnfo
                    {
                        name = name,
                        posx = Utility.ParseInt(f[0]),
                        posy = Utility.ParseInt(f[1]),
                        dscalex = Utility.ParseFloat(f[2]),
                        dscaley = Utility.ParseFloat(f[3]),
                        coloring = Utility.ParseInt(f[4]),
                        mirroring = Utility.ParseInt(f[5]),
                        transx = Utility.ParseInt(f[6]),
                        transy = Utility.ParseInt(f[7]),
                        scalex = Utility.ParseInt(f[8]),
                        scaley = Utility.ParseInt(f[9]),
                        rotate = Utility.ParseInt(f[10]),
                        defrot = Utility.ParseInt(f[11]),
                    };
                    vinyls[name] = v;
                }
                catch (Exception ex)
                {
                    Log.Warn("Skipping malformed DATAFILE line \"" + lineVinyl + "\": " + ex.Message);
                }
            }
            return vinyls;
        }

        public static void DeInitialize()
        {
            if (Vinyls != null)
            {
                foreach (Vinylnfo v in Vinyls.Values)
                    v.Unload();
                Vinyls = null;
            }
            if (Decals != null)
            {
                foreach (Image decal in Decals.Values)
                    if (decal != null)
                        decal.Dispose();
                Decals = null;
            }
            if (vinylsPack != null)
            {
                vinylsPack.Dispose();
                vinylsPack = null;
            }
            if (decalsPack != null)
            {
                decalsPack.Dispose();
                decalsPack = null;
            }
            bool wasInitialized = IsInitialized;
            IsInitialized = false;
            // Garbage collection is forced and the unload logged only when the container had been
            // initialized.
            if (wasInitialized)
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                Log.Info("Vinyl container unloaded.");
            }
        }

        /// <summary>raw vinyls.pack entry</summary>
        public static byte[] GetImageBytesFromPack(string name)
        {
            // Returns null for a missing entry.
            return vinylsPack.GetFile(name);
        }

        /// <summary>
        /// Decodes image data into a 32bpp ARGB bitmap.
        /// </summary>
        public static Bitmap GetImageFromBytes(byte[] data)
        {
            // Copying into a new bitmap lets the MemoryStream and the decoded image be disposed
            // here; a GDI+ image made from a stream otherwise needs that stream to stay open.
            if (data == null || data.Length == 0)
                throw new InvalidDataException("image data is missing");
            using (MemoryStream ms = new MemoryStream(data))
            using (Image image = Image.FromStream(ms))
            {
                Bitmap source = image as Bitmap;
                if (source == null)
                    throw new InvalidDataException("unsupported image format");
                int width = source.Width, height = source.Height;
                Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                Rectangle bounds = new Rectangle(0, 0, width, height);
                // LockBits converts any source pixel format to 32bpp ARGB while reading.
                BitmapData srcData = source.LockBits(bounds, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                BitmapData dstData = bitmap.LockBits(bounds, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                try
                {
                    byte[] row = new byte[width * 4]; // 32bpp rows are already 4 byte aligned
                    for (int y = 0; y < height; y++)
                    {
                        // Each row is addressed through its bitmap's Stride, the byte distance
                        // between row starts.
                        System.Runtime.InteropServices.Marshal.Copy(IntPtr.Add(srcData.Scan0, y * srcData.Stride), row, 0, row.Length);
                        System.Runtime.InteropServices.Marshal.Copy(row, 0, IntPtr.Add(dstData.Scan0, y * dstData.Stride), row.Length);
                    }
                }
                finally
                {
                    source.UnlockBits(srcData);
                    bitmap.UnlockBits(dstData);
                }
                return bitmap;
            }
        }

        /// <summary>
        /// Loads a vinyls.pack entry as bitmap, throws when the entry is missing.
        /// </summary>
        public static Bitmap GetImageFromPack(string name)
        {
            byte[] data = GetImageBytesFromPack(name);
            if (data == null)
                throw new InvalidDataException("\"" + name + "\" not found in vinyls.pack");
            return GetImageFromBytes(data);
        }

        /// <summary>
        /// The returned vinyl owns its (loaded) pack images, callers never dispose them.
        /// </summary>
        public static Vinylnfo GetVinyl(string name)
        {
            Vinylnfo v;
            // Returns null for an unknown name. Crew logo records added by GetCrewVinyl are found
            // here too, under their combined key.
            if (!Vinyls.TryGetValue(name, out v))
                return null;
            v.Load();
            return v;
        }

        /// <summary>
        /// Decal image from decals.pack, cached.
        /// </summary>
        public static Image GetDecal(string name)
        {
            Image image;
            // A cached null is returned at once as well, so a missing decal is looked up in the
            // pack only once.
            if (Decals.TryGetValue(name, out image))
                return image;
            byte[] data = decalsPack.GetFile(name);
            image = data == null ? null : GetImageFromBytes(data);
            Decals[name] = image; // cache even failures, that decal simply doesn't exist
            if (image == null)
                Log.Warn("Decal \"" + name + "\" not found in decals.pack");
            return image;
        }

        /// <summary>
        /// Crew logo vinyl built from the downloaded logo file, cached until the file changes.
        /// </summary>
        public static CrewLogoState GetCrewVinyl(string name, string crew, out Vinylnfo vinyl)
        {
            vinyl = null;
            // the crew name is used as a file name, never as a path
            if (!Utility.IsSafeFileName(crew))
            {
                Log.Warn("Ignoring crew logo with unsafe name: " + crew);
                return CrewLogoState.Invalid;
            }
            string logoPath = BPath.GetFENLEFEN("ngui-cache\\cl\\") + crew;
            if (!File.Exists(logoPath))
                return CrewLogoState.NotDownloaded;

            DateTime fileStamp = File.GetLastWriteTimeUtc(logoPath); // file revision (modification time) - re-downloading the same name must reload the texture
            // The key joins the layer name and crew name, so each crew and logo placement gets its
            // own record.
            string key = name + "_" + crew;
            if (Vinyls.TryGetValue(key, out vinyl))
            {
                // A rewritten file gets a new write time, so the old images are disposed and the
                // record is rebuilt.
                if (vinyl.sourceStamp == fileStamp)
                    return CrewLogoState.Ok;
                vinyl.Unload();
                Vinyls.Remove(key);
            }

            vinyl = new Vinylnfo { name = key, sourceStamp = fileStamp };
            // CREWLOGOHOOD uses a single unmirrored placement, and every other CREWLOGO name a
            // mirrored one with two copies. coloring 3 is not multi-color, so the logo keeps its
            // own colors, tinted only by the layer color.
            if (name == "CREWLOGOHOOD")
            {
                vinyl.posx = 150; vinyl.posy = 193;
                vinyl.dscalex = 0.8f; vinyl.dscaley = 0.8f;
                vinyl.coloring = 3; vinyl.mirroring = 0;
                vinyl.transx = 450; vinyl.transy = 250;
                vinyl.scalex = 200; vinyl.scaley = 200;
                vinyl.rotate = 180;
                vinyl.defrot = 90;
            }
            else
            {
                vinyl.posx = 340; vinyl.posy = 116;
                vinyl.dscalex = 0.33f; vinyl.dscaley = 0.29f;
                vinyl.coloring = 3; vinyl.mirroring = 2;
                vinyl.transx = 350; vinyl.transy = 160;
                vinyl.scalex = 200; vinyl.scaley = 200;
                vinyl.rotate = 180;
                vinyl.defrot = 0;
            }
            try
            {
                // An unreadable or undecodable file is reported as NotDownloaded and nothing is
                // cached, so the next render tries the file again.
                vinyl.layers = new Image[] { GetImageFromBytes(FileEx.ReadAllBytes(logoPath)) };
            }
            catch (Exception ex)
            {
                Log.Warn("Could not read crew logo \"" + crew + "\": " + ex.Message);
                vinyl = null;
                return CrewLogoState.NotDownloaded;
            }
            // Load only fills sizew and sizeh here, since layers is already set.
            vinyl.Load();
            Vinyls.Add(key, vinyl);
            return CrewLogoState.Ok;
        }

        public enum CrewLogoState { Ok, NotDownloaded, Invalid }
    }
}
