/*
 * The script's commands answered through Activity's heartbeat and Commander's worker, as Program
 * starts them: textures published, served again from the cache, new packs picked up, and the
 * answers to broken or unknown commands.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace MibeLix.Tests
{
    public class CommandTests : GameTest
    {
        [Fact]
        public void Paintjob_and_decals_are_answered_ok_with_the_textures_published()
        {
            Connect();
            // CommandsServed is static and carries counts from earlier tests, so only the increase
            // is checked.
            int served = Commander.CommandsServed;
            Assert.Equal("ok", Send(Paintjob));
            byte[] paint = File.ReadAllBytes(Booster + "VinilizerRT.dds");
            // Offset 84 of a DDS file holds the pixel format's FourCC and offset 16 the width, so
            // the paintjob is DXT3 and 1024 wide at HIGH, and the decals 512 wide.
            Assert.Equal("DXT3", Encoding.ASCII.GetString(paint, 84, 4));
            Assert.Equal(1024, BitConverter.ToInt32(paint, 16));
            Assert.Equal("ok", Send(Decals));
            byte[] decals = File.ReadAllBytes(Booster + "DecalizerRT.dds");
            Assert.Equal("DXT3", Encoding.ASCII.GetString(decals, 84, 4));
            Assert.Equal(512, BitConverter.ToInt32(decals, 16));
            Assert.Equal(served + 2, Commander.CommandsServed);
        }

        [Fact]
        public void Repeated_command_is_served_from_the_cache()
        {
            Connect();
            Assert.Equal("ok", Send(Paintjob));
            // Single also asserts that the first paintjob left exactly one cache entry.
            string entry = Directory.GetFiles(BPath.GetTemp("vdtc\\")).Single();
            byte[] cached = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(entry, Utility.Compress(cached));
            // The entry now holds 300 counting bytes, so getting them back verbatim shows the
            // repeat was read from the cache and not rendered again.
            Assert.Equal("ok", Send(Paintjob));
            Assert.Equal(cached, File.ReadAllBytes(Booster + "VinilizerRT.dds"));
        }

        [Fact]
        public void Missing_layer_or_decal_is_not_cached_until_new_packs_bring_it()
        {
            Connect();
            // The layer fresh is not in DataFile and the decal gone is not in decals.pack; both
            // commands still answer ok, but nothing is cached.
            string paintjob = Paintjob + "fresh;150 150 150 150 180;0,9,9\n";
            Assert.Equal("ok", Send(paintjob));
            Assert.Equal("ok", Send("decals\nnum1 gone\n"));
            Assert.Equal(0, CacheCount);

            // The new DataFile line gives fresh its placement, and fresh.layer1 already redirects
            // to stripe.layer1, so the same paintjob now renders completely and is cached once.
            WriteVinyls(Game, DataFile + "fresh; 10 10 1 1 0 0 0 0 100 100 0 0\n");
            Assert.Equal("ok", Send(paintjob));
            Assert.Equal(1, CacheCount);
        }

        [Fact]
        public void Empty_and_incomplete_commands_fail_and_unknown_ones_are_answered_empty()
        {
            Connect();
            // An empty command and a paintjob with only its header fail, while the unknown verb
            // horn gets an empty result.
            Assert.Equal("fail", Send(""));
            Assert.Equal("fail", Send("paintjob\nfalse\n"));
            Assert.Equal("", Send("horn\n"));
        }

        [Fact]
        public void Damaged_packs_fail_the_command()
        {
            Connect();
            string pack = Path.Combine(Game, "mods", "deathmatch", "resources", "ngui-dprvd", "vinyls.pack");
            byte[] whole = File.ReadAllBytes(pack);
            // Cutting the last 3 bytes leaves the final entry shorter than its length prefix says.
            File.WriteAllBytes(pack, whole.Take(whole.Length - 3).ToArray());
            Assert.Equal("fail", Send(Paintjob));
            Assert.Contains("damaged", Commander.StatusMessage);
        }
    }
}
