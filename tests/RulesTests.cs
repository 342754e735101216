/*
 * The rules that the jobs rest on: the pack format, the drawing of layers, the crew logo wait, the
 * texture cache's limits, settings files and the game folder lookup.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

namespace MibeLix.Tests
{
    /// <summary>
    /// These tests use the Root and Game folders and the WritePack, Ascii, Png and WaitFor helpers
    /// that GameTest provides, and leave static state such as the cache limit and
    /// Settings.Initialized as they found it.
    /// </summary>
    public class RulesTests : GameTest
    {
        public override void Dispose()
        {
            // Several tests call VinylContainer.Initialize, so the container is released here,
            // before the base class cleans up.
            VinylContainer.DeInitialize();
            base.Dispose();
        }

        [Fact]
        public void Pack_follows_redirects_and_rejects_loops_and_truncation()
        {
            string path = Path.Combine(Root, "redirects.pack");
            // Chain a→b→c ends in real data, and a's redirect carries a trailing CRLF that must be
            // tolerated. x and y point at each other, and lost points at a name the pack lacks.
            WritePack(path, "a", Ascii("REDIRECTTO:b\r\n"), "b", Ascii("REDIRECTTO:c"), "c", Ascii("data"),
                "x", Ascii("REDIRECTTO:y"), "y", Ascii("REDIRECTTO:x"), "lost", Ascii("REDIRECTTO:none"));
            using (PackReader pack = new PackReader(path))
            {
                // Two redirects are followed, so a yields c's bytes.
                Assert.Equal("data", Encoding.ASCII.GetString(pack.GetFile("a")));
                // A redirect to a missing entry gives null rather than an exception.
                Assert.Null(pack.GetFile("lost"));
                // A redirect loop must throw instead of spinning forever.
                Assert.Throws<InvalidDataException>(() => pack.GetFile("x"));
            }
            byte[] whole = File.ReadAllBytes(path);
            // Cutting the last two bytes makes the pack truncated, and the constructor must reject
            // it when the file is opened.
            File.WriteAllBytes(path, whole.Take(whole.Length - 2).ToArray());
            Assert.Throws<InvalidDataException>(() => new PackReader(path));
            // An empty file is rejected the same way.
            File.WriteAllBytes(path, new byte[0]);
            Assert.Throws<InvalidDataException>(() => new PackReader(path));
        }

        [Fact]
        public void Paintjob_draws_tinted_multicolour_and_mirrored_layers()
        {
            VinylContainer.Initialize();
            // Both the request and the apply step run before drawing, so the pixel checks below
            // see HIGH-quality output.
            Vinilizer.RequestQuality(VinilizerQuality.HIGH);
            Vinilizer.ApplyRequestedQuality();
            string bmp = Path.Combine(Root, "draw.bmp");
            Assert.Equal(RenderResult.Complete, Vinilizer.CreatePaintjob(Utility.SplitLines(Paintjob), bmp));
            using (Bitmap image = new Bitmap(bmp))
            {
                // Ambient is the colour where no layer covers the image.
                Color ambient = Color.FromArgb(255, 69, 69), blue = Color.FromArgb(0, 0, 255);
                // The stripe's opaque top half: the lower copy upright, the upper one flipped.
                Assert.Equal(blue.ToArgb(), image.GetPixel(300, 885).ToArgb());
                // Each blue sample has an ambient sample just beyond it, so both the position and
                // the orientation of each copy are pinned.
                Assert.Equal(ambient.ToArgb(), image.GetPixel(300, 940).ToArgb());
                Assert.Equal(blue.ToArgb(), image.GetPixel(300, 140).ToArgb());
                Assert.Equal(ambient.ToArgb(), image.GetPixel(300, 80).ToArgb());
                // The multi-colour mask: red gives the first colour, green the second at half opacity.
                Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), image.GetPixel(415, 480).ToArgb());
                Color mixed = image.GetPixel(470, 480);
                // The ranges leave room for rounding in the half-opacity blend.
                Assert.InRange(mixed.R, 120, 135);
                Assert.InRange(mixed.G, 155, 170);
            }
        }

        [Fact]
        public void Crew_logo_is_awaited_then_drawn_without_it()
        {
            VinylContainer.Initialize();
            string bmp = Path.Combine(Root, "crew.bmp");
            // With crew set to false there is no logo to wait for, so the first call completes.
            Assert.Equal(RenderResult.Complete, Vinilizer.CreatePaintjob(Utility.SplitLines("paintjob\nfalse\n0 5 9\nCREWLOGOHOOD;150 150 150 150 180;0,0,9\n"), bmp));

            string[] lines = Utility.SplitLines("paintjob\nRacers\n0 5 9\nCREWLOGOHOOD;150 150 150 150 180;0,0,9\n");
            DateTime start = DateTime.UtcNow;
            // Crew Racers has no cached logo yet, so the first call asks to be retried.
            Assert.Equal(RenderResult.RetryLater, Vinilizer.CreatePaintjob(lines, bmp));
            RenderResult result = RenderResult.RetryLater;
            // The lambda stores every result so the last one can be checked after the wait.
            WaitFor(() => (result = Vinilizer.CreatePaintjob(lines, bmp)) != RenderResult.RetryLater, 25);
            // Retries must keep going for more than 19 seconds before the job gives up and draws
            // without the logo, giving Partial.
            Assert.True(DateTime.UtcNow - start > TimeSpan.FromSeconds(19));
            Assert.Equal(RenderResult.Partial, result);

            // Once a logo file named after the crew is in the logo cache, the same lines complete.
            File.WriteAllBytes(BPath.GetFENLEFEN("ngui-cache\\cl\\") + "Racers", Png(Color.White, 32, 32));
            Assert.Equal(RenderResult.Complete, Vinilizer.CreatePaintjob(lines, bmp));
        }

        [Fact]
        public void Cache_drops_old_entries_then_the_least_recently_used_past_its_limit()
        {
            string dir = BPath.GetTemp("vdtc\\");
            byte[] texture = new byte[4000];
            // A fixed seed and a fixed size make every entry 4000 identical bytes, so size sums
            // and content checks are exact.
            new Random(1).NextBytes(texture);
            TextureCache.Clear();
            foreach (string name in new[] { "old", "a", "b" })
                TextureCache.Cache(name, texture);
            // Old is eight days old, and a is written a minute before b.
            File.SetLastWriteTimeUtc(dir + "old", DateTime.UtcNow.AddDays(-8));
            File.SetLastWriteTimeUtc(dir + "a", DateTime.UtcNow.AddMinutes(-2));
            File.SetLastWriteTimeUtc(dir + "b", DateTime.UtcNow.AddMinutes(-1));
            // Trim drops old for its age alone and leaves a readable.
            TextureCache.Trim();
            Assert.False(File.Exists(dir + "old"));
            Assert.Equal(texture, TextureCache.GetCached("a"));

            // MaxBytes is static, so it is saved here and restored in the finally block.
            long limit = TextureCache.MaxBytes;
            try
            {
                // Adding c brings the total to 12000 bytes, over the 9000 limit. Because a was
                // read by the GetCached check above, b is the least recently used and is dropped,
                // leaving 8000 bytes.
                TextureCache.MaxBytes = 9000;
                TextureCache.Cache("c", texture);
            }
            finally { TextureCache.MaxBytes = limit; }
            Assert.False(File.Exists(dir + "b"));
            Assert.True(File.Exists(dir + "a") && File.Exists(dir + "c"));

            // Three bytes are not a valid texture, so reading them gives null and the file is
            // deleted.
            File.WriteAllBytes(dir + "broken", new byte[] { 1, 2, 3 });
            Assert.Null(TextureCache.GetCached("broken"));
            Assert.False(File.Exists(dir + "broken"));

            // At a start without a version change the size is unknown: the first write measures it.
            FieldInfo saved = typeof(TextureCache).GetField("savedBytes", BindingFlags.NonPublic | BindingFlags.Static);
            // A value of -1 marks the size as unknown.
            saved.SetValue(null, -1L);
            TextureCache.Cache("d", texture);
            Assert.Equal(new DirectoryInfo(dir).GetFiles().Sum(f => f.Length), (long)saved.GetValue(null));
        }

        [Fact]
        public void Settings_read_missing_or_garbage_files_as_unset()
        {
            string dir = BPath.GetTemp("");
            // A value that is not a number and an out-of-range number both read as unset, falling
            // back to HIGH.
            File.WriteAllText(dir + "quality", "abc");
            Assert.Equal(VinilizerQuality.HIGH, Settings.Quality);
            File.WriteAllText(dir + "quality", "7");
            Assert.Equal(VinilizerQuality.HIGH, Settings.Quality);
            Settings.Quality = VinilizerQuality.MEDIUM;
            Assert.Equal(VinilizerQuality.MEDIUM, Settings.Quality);
            // A malformed version reads as no stored version.
            File.WriteAllText(dir + "version", "12a");
            Assert.Null(Settings.StoredVersion);

            Settings.Initialized = true;
            // Clearing the game path also clears Initialized, and setting a real game path makes
            // it report true.
            Settings.MtaPath = null;
            Assert.False(Settings.Initialized);
            Settings.MtaPath = Game;
            Assert.True(Settings.Initialized);
            // This resets the static flag for other tests.
            Settings.Initialized = false;
        }

        [Fact]
        public void Game_root_is_found_up_to_four_levels_up_and_paths_compare_normalised()
        {
            // ngui-dprvd sits four levels below the game root.
            string resources = Path.Combine(Game, "mods", "deathmatch", "resources", "ngui-dprvd");
            Assert.Equal(MtaLocator.Normalize(Game), MtaLocator.FindMtaRoot(resources));
            // One level deeper is beyond the search, so nothing is found.
            Assert.Null(MtaLocator.FindMtaRoot(Directory.CreateDirectory(Path.Combine(resources, "deeper")).FullName));
            Assert.Null(MtaLocator.FindMtaRoot(""));

            // Leading spaces, a trailing separator and case are all ignored when comparing.
            Assert.True(MtaLocator.SamePath(" " + Game + Path.DirectorySeparatorChar, Game.ToUpperInvariant()));
            Assert.False(MtaLocator.SamePath(Game, Root));
            // A null path never matches.
            Assert.False(MtaLocator.SamePath(Game, null));
        }
    }
}
