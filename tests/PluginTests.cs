/*
 * Tests the plug-in with no peer on the port, and setting its status by direct calls, and holds
 * the Eventually poll that ConnectedTests also uses. Keys are read through a fresh Host each time,
 * as the example reads them.
 */
namespace Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using Example;
    using Xunit;

    // Port 3492 is fixed in the plug-in, so these tests never run in parallel.
    [Collection("localhost:3492")]
    public class PluginTests
    {
        // Polls until the condition holds, as keys follow the plug-in on a 500 ms timer.
        internal static Boolean Eventually(Func<Boolean> condition, Int32 milliseconds = 5000)
        {
            // The condition is checked first, then after each 50 ms sleep. waited counts sleeps,
            // not elapsed time, so the default 5000 allows 100 sleeps and 101 checks before false
            // is returned.
            for (var waited = 0; !condition(); waited += 50)
            {
                if (waited >= milliseconds)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        [Fact]
        public void WithoutHelperApp_EveryKeyDrawsItsOwnIcon_AndStatusKeysShowNotFound()
        {
            var host = new Host();
            // No peer listens on the port, so the plug-in loads without ever finding the helper
            // app.
            host.Plugin.Load();

            var shown = host.Commands.Keys.Select(host.Show).ToList();
            Assert.Equal(12, shown.Count);
            // The part after ": " begins with the resource name, so 12 distinct names mean no two
            // keys share an icon.
            Assert.Equal(12, shown.Select(text => text.Split(": ")[1].Split(' ')[0]).Distinct().Count());
            Assert.Contains("ToggleMuteCommand (Toggle Mute): Loupedeck.MuteDeckPlugin.Icons.microphone-solid-disabled.png \"MuteDeck not found\"", shown);
            Assert.Contains("ToggleShareCommand (Toggle Sharing): Loupedeck.MuteDeckPlugin.Icons.share-solid-disabled.png \"MuteDeck not found\"", shown);
            Assert.Contains("ToggleRecordCommand (Toggle Recording): Loupedeck.MuteDeckPlugin.Icons.record-stop-circle-regular-disabled.png \"MuteDeck not found\"", shown);
        }

        [Fact]
        public void SetMuteDeckStatus_SetsTheStatuses_AndSetNoMuteDeckFoundStatus_DisablesThem()
        {
            var host = new Host();
            // The status values are passed directly, with no socket involved.
            host.Plugin.setMuteDeckStatus(new Dictionary<String, Object> { ["status"] = 1.0, ["mute"] = "active", ["video"] = "inactive", ["share"] = "active", ["record"] = "inactive" });
            Assert.True(host.Plugin.muteDeckRunning);
            Assert.Equal(new[] { "active", "inactive", "active", "inactive" }, new[] { host.Plugin.muteStatus, host.Plugin.videoStatus, host.Plugin.shareStatus, host.Plugin.recordStatus });
            // The key follows the plug-in on a timer, so its text is polled rather than read once.
            Assert.True(Eventually(() => host.Show("ToggleMuteCommand").EndsWith("microphone-solid-slash.png")));

            host.Plugin.setNoMuteDeckFoundStatus();
            Assert.False(host.Plugin.muteDeckRunning);
            Assert.Equal(new[] { "disabled", "disabled", "disabled", "disabled" }, new[] { host.Plugin.muteStatus, host.Plugin.videoStatus, host.Plugin.shareStatus, host.Plugin.recordStatus });
            Assert.True(Eventually(() => host.Show("ToggleMuteCommand").EndsWith("microphone-solid-disabled.png \"MuteDeck not found\"")));
        }
    }
}
