/*
 * Base of every test class. The first use points MIBELIX_DATA_DIR at a temporary data root, before
 * anything reads BPath.TempRoot. Each test gets a fresh game folder (an empty Multi Theft Auto.exe
 * and the packs that the mod would download) as BPath.MtaPath, and helpers that play the script's
 * side: the heartbeat in scriptactivity and commands sent as the script sends them. The code is
 * static and threaded, so the tests run one at a time.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MibeLix.Tests
{
    public abstract class GameTest : IDisposable
    {
        protected static readonly string Root = Path.Combine(Path.GetTempPath(), "mibelix-tests-" + Guid.NewGuid().ToString("N"));

        public const string DataFile =
            "stripe; 100 200 2 1 0 1 100 100 100 100 180 0\n" +
            "multi; 300 250 1 1 1 0 50 50 100 100 180 0\n";

        public const string Paintjob =
            "paintjob\nfalse\n0 5 9\nstripe;150 150 150 150 180 11;240,9,9\nmulti;150 150 150 150 180;0,9,9 120,9,9,50\n";

        public const string Decals = "decals\nnum1 0 tag;120,9,9\n";

        protected readonly string Game;
        private System.Threading.Timer heartbeat;
        private int counter;

        static GameTest()
        {
            Environment.SetEnvironmentVariable("MIBELIX_DATA_DIR", Path.Combine(Root, "data"));
        }

        protected GameTest()
        {
            Program.ByAutorun = false;
            Game = NewGame();
            BPath.MtaPath = Game;
        }

        public virtual void Dispose()
        {
            StopScript();
            Activity.Stop();
            Commander.Stop();
        }

        /// <summary>A game folder with the packs in ngui-dprvd.</summary>
        protected static string NewGame()
        {
            string game = Path.Combine(Root, "game-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            string packs = Path.Combine(game, "mods", "deathmatch", "resources", "ngui-dprvd");
            Directory.CreateDirectory(packs);
            File.WriteAllBytes(Path.Combine(game, "Multi Theft Auto.exe"), new byte[0]);
            WriteVinyls(game, DataFile);
            WritePack(Path.Combine(packs, "decals.pack"), "num1", Png(Color.White, 64, 16), "tag", Ascii("REDIRECTTO:num1"));
            return game;
        }

        protected static void WriteVinyls(string game, string dataFile)
        {
            WritePack(Path.Combine(game, "mods", "deathmatch", "resources", "ngui-dprvd", "vinyls.pack"),
                "DATAFILE", Ascii(dataFile),
                "stripe.layer1", Png(Color.White, 128, 64, halfTransparent: true),
                "multi.layer1", Png(Color.Red, 64, 64, right: Color.Lime),
                "fresh.layer1", Ascii("REDIRECTTO:stripe.layer1"));
        }

        /// <summary>Entries as name, data pairs, in PackReader's format.</summary>
        protected static void WritePack(string path, params object[] entries)
        {
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                for (int i = 0; i < entries.Length; i += 2)
                {
                    byte[] name = Ascii((string)entries[i]), data = (byte[])entries[i + 1];
                    w.Write((byte)name.Length);
                    w.Write(name);
                    w.Write(data.Length);
                    w.Write(data);
                }
            }
        }

        protected static byte[] Ascii(string s) => Encoding.ASCII.GetBytes(s);

        /// <summary>
        /// A PNG filled with one colour, the right half in another, or the bottom half transparent.
        /// </summary>
        protected static byte[] Png(Color color, int width, int height, Color? right = null, bool halfTransparent = false)
        {
            using (Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            using (MemoryStream ms = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    g.Clear(color);
                    if (right != null)
                        using (SolidBrush brush = new SolidBrush(right.Value))
                            g.FillRectangle(brush, width / 2, 0, width - width / 2, height);
                }
                if (halfTransparent)
                    for (int y = height / 2; y < height; y++)
                        for (int x = 0; x < width; x++)
                            bitmap.SetPixel(x, y, Color.Transparent);
                bitmap.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        protected string Booster => BPath.BoosterDir;

        protected static string BoosterOf(string game) =>
            Path.Combine(game, "mods", "deathmatch", "resources", "ngui-cache", "booster") + Path.DirectorySeparatorChar;

        /// <summary>The script's side: requiredversion, then a counter that changes every 300 ms.</summary>
        protected void StartScript(int required = 3, string game = null)
        {
            string dir = (game == null) ? Booster : BoosterOf(game);
            Directory.CreateDirectory(dir);
            File.WriteAllText(dir + "requiredversion", required.ToString());
            heartbeat = new System.Threading.Timer(_ => { try { File.WriteAllText(dir + "scriptactivity", Interlocked.Increment(ref counter).ToString()); } catch (IOException) { } }, null, 0, 300);
        }

        protected void StopScript()
        {
            if (heartbeat != null)
                heartbeat.Dispose();
            heartbeat = null;
        }

        /// <summary>Starts the background work as Program does, with an empty cache, and waits until the packs are loaded.</summary>
        protected void Connect()
        {
            StartScript();
            TextureCache.Clear();
            Vinilizer.RequestQuality(VinilizerQuality.HIGH);
            Activity.Start();
            Commander.Start();
            WaitFor(() => Activity.IsConnected && Commander.Ready, 10);
        }

        /// <summary>Sends a command as the script does and returns commandresult.</summary>
        protected string Send(string command)
        {
            string dir = Booster;
            File.Delete(dir + "commandfinished");
            File.Delete(dir + "commandresult");
            File.WriteAllText(dir + "command.tmp", command);
            File.Move(dir + "command.tmp", dir + "command");
            WaitFor(() => File.Exists(dir + "commandfinished"), 60);
            return File.ReadAllText(dir + "commandresult");
        }

        protected static void WaitFor(Func<bool> condition, double seconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                Thread.Sleep(50);
            }
        }

        protected static int CacheCount => Directory.GetFiles(BPath.GetTemp("vdtc\\")).Length;

        protected static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(owner);

        /// <summary>
        /// Runs body on a thread of its own, as Program's UI thread, while a Windows Forms timer on
        /// that thread calls each step in turn until it returns true; every step must have run.
        /// </summary>
        protected static void RunUi(Action body, params Func<bool>[] steps)
        {
            Exception failure = null;
            int step = 0;
            Thread thread = new Thread(() =>
            {
                DateTime end = DateTime.UtcNow.AddSeconds(60);
                System.Windows.Forms.Timer driver = new System.Windows.Forms.Timer { Interval = 100 };
                driver.Tick += delegate
                {
                    try
                    {
                        if (DateTime.UtcNow > end)
                            throw new TimeoutException("step " + step + " did not finish");
                        if (step < steps.Length && steps[step]())
                            step++;
                    }
                    catch (Exception ex)
                    {
                        driver.Stop();
                        failure = failure ?? ex;
                        Application.Exit();
                    }
                };
                driver.Start();
                try { body(); }
                catch (Exception ex) { failure = failure ?? ex; }
                driver.Dispose();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null)
                throw new Exception("UI test failed", failure);
            Assert.Equal(steps.Length, step);
        }
    }
}
