/*
 * Tests the plug-in end to end over a real WebSocket. Each test loads a fresh Host's plug-in and
 * has a MuteDeckPeer accept that plug-in's own connection, keeping the first message it sent. A
 * test pushes update-status or list-custom-actions messages through the peer. It then polls the
 * key text with PluginTests.Eventually, because keys change asynchronously. A press is checked by
 * reading the next message the peer receives, and Dispose closes the peer's listener.
 */
namespace Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Example;
    using Xunit;

    // Each test loads a plug-in joined as the example joins it, against a peer on localhost:3492.
    [Collection("localhost:3492")]
    public sealed class ConnectedTests : IDisposable
    {
        private const String InCall = "{\"action\":\"update-status\",\"mute\":\"inactive\",\"video\":\"inactive\",\"share\":\"inactive\",\"record\":\"inactive\",\"teams_api\":\"active\"}";
        private const String NoCall = "{\"action\":\"update-status\",\"mute\":\"disabled\",\"video\":\"disabled\",\"share\":\"disabled\",\"record\":\"disabled\",\"teams_api\":\"disabled\"}";

        private readonly MuteDeckPeer _peer = new MuteDeckPeer();
        private readonly Host _host = new Host();
        private readonly String _firstMessage;

        public ConnectedTests()
        {
            // The plug-in has to be loaded before Accept can take its connection. Accept waits up
            // to 10 s for each connection.
            this._host.Plugin.Load();
            // Accept also sends a list holding one generated name, so the custom action list
            // starts with that name.
            this._firstMessage = this._peer.Accept(this._host.Plugin);
        }

        public void Dispose() => this._peer.Dispose();

        /// <summary>
        /// The property order here (source, identifier, action) differs from the identify message
        /// checked below. Messages are compared as exact strings, so that order matters.
        /// </summary>
        private static String Sent(String action) => $"{{\"source\":\"plugin\",\"identifier\":\"Loupedeck\",\"action\":\"{action}\"}}";

        private void AssertShows(String command, String shown)
        {
            // The result of Eventually is ignored, so on a timeout the assert below fails and
            // shows the actual text.
            PluginTests.Eventually(() => this._host.Show(command).EndsWith(shown));
            Assert.EndsWith(shown, this._host.Show(command));
        }

        [Fact]
        public void Load_ReadsThePluginIcons_AndSendsIdentifyFirst()
        {
            Assert.Equal("Loupedeck.MuteDeckPlugin.Icons.MuteDeck-icon-256x256-greyscale.png", this._host.Plugin.Info.Icon256x256.Resource);
            Assert.Equal("{\"source\":\"plugin\",\"action\":\"identify\",\"identifier\":\"Loupedeck\"}", this._firstMessage);
        }

        [Fact]
        public void UpdateStatus_SetsEachField_AndAMissingFieldKeepsItsValue()
        {
            var plugin = this._host.Plugin;
            this._peer.Send("{\"action\":\"update-status\",\"mute\":\"active\",\"video\":\"inactive\",\"share\":\"active\",\"record\":\"active\",\"teams_api\":\"active\"}");
            // Waits for one field of the message, then checks all four that came in it.
            PluginTests.Eventually(() => plugin.recordStatus == "active");
            Assert.Equal(new[] { "active", "inactive", "active", "active" }, new[] { plugin.muteStatus, plugin.videoStatus, plugin.shareStatus, plugin.recordStatus });
            Assert.True(plugin.muteDeckRunning && plugin.teamsApiAvailable);

            // Mute, video and share are absent here and keep their values. teams_api "disabled"
            // alone clears teamsApiAvailable.
            this._peer.Send("{\"action\":\"update-status\",\"record\":\"inactive\",\"teams_api\":\"disabled\"}");
            PluginTests.Eventually(() => plugin.recordStatus == "inactive");
            Assert.Equal(new[] { "active", "inactive", "active", "inactive" }, new[] { plugin.muteStatus, plugin.videoStatus, plugin.shareStatus, plugin.recordStatus });
            Assert.False(plugin.teamsApiAvailable);
        }

        [Fact]
        public void CustomActionList_DropsEmptyNames_AndEachListReplacesTheLast()
        {
            // The list is read once, so the asserts below pass only if the plug-in refills this
            // same list object. They also show that Accept's generated name is gone.
            var list = this._host.Plugin.GetCustomActionList();
            // The entry with an empty name and the entry with no name are both dropped, leaving
            // "Lights" and "Record".
            this._peer.Send("{\"action\":\"list-custom-actions\",\"custom_actions\":[{\"name\":\"Lights\"},{\"name\":\"\"},{},{\"name\":\"Record\"}]}");
            PluginTests.Eventually(() => list.Contains("Record"));
            Assert.Equal(new[] { "Lights", "Record" }, list);

            this._peer.Send("{\"action\":\"list-custom-actions\",\"custom_actions\":[{\"name\":\"Fan\"}]}");
            PluginTests.Eventually(() => list.Contains("Fan"));
            Assert.Equal(new[] { "Fan" }, list);
        }

        [Theory]
        [InlineData("ToggleMuteCommand", "mute", "microphone-solid-slash.png", "microphone-solid.png", "microphone-solid-disabled.png")]
        [InlineData("ToggleShareCommand", "share", "share-solid-slash.png", "share-solid.png", "share-solid-disabled.png")]
        [InlineData("ToggleRecordCommand", "record", "record-stop-circle-solid-active.png", "record-stop-circle-regular-inactive.png", "record-stop-circle-regular-disabled.png")]
        public void StatusKey_FollowsItsStatus_AndAPressInACallSendsItsToggle(String command, String field, String activeIcon, String inactiveIcon, String disabledIcon)
        {
            this._peer.Send(InCall);
            // In InCall every field is inactive. For mute, that is microphone-solid.png, and in a
            // call the press sends the toggle.
            this.AssertShows(command, inactiveIcon);
            this._host.Press(command, null);
            Assert.Equal(Sent("toggle_" + field), this._peer.Receive());

            // Only this field is sent, so the others keep their values.
            this._peer.Send($"{{\"action\":\"update-status\",\"{field}\":\"active\"}}");
            this.AssertShows(command, activeIcon);
            this._peer.Send(NoCall);
            // The disabled icon is followed by the text "No call", quoted and spaced as Show
            // writes it.
            this.AssertShows(command, disabledIcon + " \"No call\"");
        }

        [Fact]
        public void LeaveKey_IsEnabledInACall_AndAPressSendsLeaveMeeting()
        {
            this._peer.Send(InCall);
            this.AssertShows("LeaveMeetingCommand", "portal-exit.png");
            this._host.Press("LeaveMeetingCommand", null);
            Assert.Equal(Sent("leave_meeting"), this._peer.Receive());

            this._peer.Send(NoCall);
            this.AssertShows("LeaveMeetingCommand", "portal-exit-disabled.png \"No call\"");
        }

        // No status has come yet, so the key follows the connection alone.
        [Fact]
        public void BringToFrontKey_ShowsTheConnection_AndAPressSendsBringToFront()
        {
            // With no status yet, the key is drawn enabled, without the -disabled icon.
            this.AssertShows("BringToFrontCommand", "bring-to-front.png");
            this._host.Press("BringToFrontCommand", null);
            Assert.Equal(Sent("bring-to-front"), this._peer.Receive());
        }

        [Fact]
        public void CustomActionKey_IsNamedByItsParameter_AndAPressSendsThatName()
        {
            // Host stores "Lights", so the Show below draws and names the key with it.
            this._host.Press("CustomActionCommand", "Lights");
            Assert.Equal("{\"source\":\"plugin\",\"identifier\":\"Loupedeck\",\"action\":\"custom-action\",\"name\":\"Lights\"}", this._peer.Receive());
            // EndsWith matches from the parenthesised name, which is the display name built from
            // the parameter.
            this.AssertShows("CustomActionCommand", "(Lights): Loupedeck.MuteDeckPlugin.Icons.custom-action.png");
        }

        [Theory]
        [InlineData("ToggleBackgroundBlur", "background-blur")]
        [InlineData("ReactApplause", "react-applause")]
        [InlineData("ReactLaugh", "react-laugh")]
        [InlineData("ReactLike", "react-like")]
        [InlineData("ReactLove", "react-love")]
        [InlineData("ReactWow", "react-wow")]
        public void TeamsKey_IsEnabledWhileTeamsApiIsActive_AndAPressSendsItsAction(String command, String action)
        {
            this._peer.Send(InCall);
            this.AssertShows(command, action + ".png");
            this._host.Press(command, null);
            Assert.Equal(Sent(action), this._peer.Receive());

            // Only teams_api changes, yet the Teams keys turn disabled while the call fields keep
            // their values.
            this._peer.Send("{\"action\":\"update-status\",\"teams_api\":\"disabled\"}");
            this.AssertShows(command, action + "-disabled.png");
        }

        [Fact]
        public void PressOutOfACall_SendsNothing()
        {
            this._peer.Send(NoCall);
            var keys = new List<String> { "ToggleMuteCommand", "ToggleShareCommand", "ToggleRecordCommand", "LeaveMeetingCommand", "ToggleBackgroundBlur", "ReactApplause", "ReactLaugh", "ReactLike", "ReactLove", "ReactWow" };
            // Waits for both a Teams key and the leave key to show the no-call state, so the
            // presses below come after the status was applied.
            this.AssertShows("ReactWow", "react-wow-disabled.png");
            this.AssertShows("LeaveMeetingCommand", "\"No call\"");
            keys.ForEach(key => this._host.Press(key, null));

            // Messages on one socket arrive in order. Receiving bring-to-front as the next message
            // therefore shows that none of the ten presses before it sent anything.
            this._host.Press("BringToFrontCommand", null);
            Assert.Equal(Sent("bring-to-front"), this._peer.Receive());
        }

        [Fact]
        public void ToggleVideoAndRaiseHand_SendTheirActions()
        {
            // These are called on the plug-in directly rather than through a key.
            this._host.Plugin.ToggleVideo();
            Assert.Equal(Sent("toggle_video"), this._peer.Receive());
            this._host.Plugin.raiseHand();
            Assert.Equal(Sent("raise-hand"), this._peer.Receive());
        }

        [Fact]
        public void ClosedConnection_KeysShowMuteDeckNotFound()
        {
            this._peer.Send(InCall);
            this.AssertShows("ToggleMuteCommand", "microphone-solid.png");
            this._peer.Close();
            // After the peer closes, keys show the not-found state. Bring-to-front turns disabled
            // as well, though it had no status.
            this.AssertShows("ToggleMuteCommand", "microphone-solid-disabled.png \"MuteDeck not found\"");
            this.AssertShows("BringToFrontCommand", "bring-to-front-disabled.png \"MuteDeck not found\"");
        }

        [Fact]
        public void NonJsonMessage_IsIgnored_AndTheConnectionKept()
        {
            // Text that is not JSON is dropped. The update after it still applies, and the press
            // still reaches the peer, so the socket stayed open.
            this._peer.Send("not json");
            this._peer.Send("{\"action\":\"update-status\",\"mute\":\"active\"}");
            this.AssertShows("ToggleMuteCommand", "microphone-solid-slash.png");
            this._host.Press("BringToFrontCommand", null);
            Assert.Equal(Sent("bring-to-front"), this._peer.Receive());
        }

        [Fact]
        public void MessageLongerThanTheBuffer_SentInFragments_IsReadWhole()
        {
            var names = Enumerable.Range(0, 100).Select(index => $"Custom action number {index}").ToList();
            var message = "{\"action\":\"list-custom-actions\",\"custom_actions\":[" + String.Join(",", names.Select(name => $"{{\"name\":\"{name}\"}}")) + "]}";
            // Over 1024 bytes, the 300-byte fragments below make at least four parts, only the
            // last marked as the message end.
            Assert.True(message.Length > 1024);

            this._peer.SendFragments(message, 300);
            PluginTests.Eventually(() => this._host.Plugin.GetCustomActionList().Count == 100);
            // Equal checks order as well, and shows that the list from Accept was replaced.
            Assert.Equal(names, this._host.Plugin.GetCustomActionList());
        }
    }
}
