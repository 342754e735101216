/*
 * The heartbeat with the script: when it connects, disconnects and waits for requiredversion.
 */
using System;
using System.IO;
using Xunit;

namespace MibeLix.Tests
{
    public class ActivityTests : GameTest
    {
        [Fact]
        public void Connects_after_the_counter_changes_and_disconnects_after_the_silence()
        {
            // The first wait below passes only once boosteractivity reads "3", the same value
            // written here.
            File.WriteAllText(Booster + "requiredversion", "3");
            File.WriteAllText(Booster + "scriptactivity", "41");
            Activity.Start();
            WaitFor(() => File.Exists(Booster + "boosteractivity") && File.ReadAllText(Booster + "boosteractivity") == "3", 10);
            // The counter has not changed since Activity started, so answering alone does not
            // connect.
            Assert.False(Activity.IsConnected);

            // Changing the counter from 41 to 42 is what connects.
            File.WriteAllText(Booster + "scriptactivity", "42");
            WaitFor(() => Activity.IsConnected, 3);
            DateTime connected = DateTime.UtcNow;
            // Nothing writes scriptactivity after this, so disconnecting must take more than 13
            // seconds of silence but fit in the 20-second wait.
            WaitFor(() => !Activity.IsConnected, 20);
            Assert.True(DateTime.UtcNow - connected > TimeSpan.FromSeconds(13));
        }

        [Fact]
        public void Stays_connecting_without_requiredversion()
        {
            StartScript();
            File.Delete(Booster + "requiredversion");
            Activity.Start();
            // The heartbeat keeps running, but with requiredversion deleted Activity stops at
            // Connecting.
            WaitFor(() => Activity.Connecting, 10);
            Assert.False(Activity.IsConnected);
        }
    }
}
