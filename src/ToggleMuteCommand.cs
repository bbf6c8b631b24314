/*
 * Shows a mute toggle whose icon mirrors the plugin's mute status and whether MuteDeck is running.
 * A 500 ms timer, started in the constructor, copies plugin.muteStatus and muteDeckRunning into
 * fields. It calls ActionImageChanged when either changes, which makes the host redraw through
 * GetCommandImage. A press is honoured only while the cached status is active or inactive. It
 * flips the cache for instant feedback, then asks the plugin to toggle, and later ticks overwrite
 * the cache with the plugin's value.
 */
namespace Loupedeck.MuteDeckPlugin
{
    using System;
    using System.Threading;

    internal class ToggleMuteCommand : PluginDynamicCommand
    {
        private MuteDeckPlugin MuteDeckPlugin => this.Plugin as MuteDeckPlugin;

        private System.Timers.Timer _checkMuteStatus;
        private readonly String _imageMuted;
        private readonly String _imageUnmuted;
        private readonly String _imageDisabled;

        /// <summary>
        /// Starts null, which draws the disabled icon and blocks presses until the plugin reports
        /// active or inactive.
        /// </summary>
        private String _currentStatus;
        /// <summary>
        /// Not set in the constructor, so it starts false; it serves only to detect changes.
        /// </summary>
        private bool _mutedeckIsRunning;

        public ToggleMuteCommand() : base(displayName: "Toggle Mute", description: "Toggles the mute state of the current meeting.", groupName: "")
        {
            PluginLog.Info("ToggleMuteCommand.base");
            this._imageMuted = EmbeddedResources.FindFile("microphone-solid-slash.png");
            this._imageUnmuted = EmbeddedResources.FindFile("microphone-solid.png");
            this._imageDisabled = EmbeddedResources.FindFile("microphone-solid-disabled.png");
            this.InitCheckTimer();
        }

        protected override void RunCommand(String actionParameter)
        {
            PluginLog.Info($"ToggleMuteCommand.RunCommand");
            if ((_currentStatus == "active") || (_currentStatus == "inactive"))
            {
                // For example, active becomes inactive and the unmuted icon shows before the
                // plugin confirms the change.
                _currentStatus = (_currentStatus == "active")? "inactive" : "active";
                ActionImageChanged();
                this.MuteDeckPlugin.ToggleMute();
            }
        }


        protected override BitmapImage GetCommandImage(String actionParameter, PluginImageSize imageSize)
        {
            using (var bitmapBuilder = new BitmapBuilder(imageSize))
            {
                var textcolor = BitmapColor.White;

                int xNoCall = 15;
                int yNoCall = 50;

                // Active draws the slashed-microphone image and inactive draws the plain one. Any
                // other value, including null, falls through to the disabled branch.
                if (_currentStatus == "active")
                {
                    bitmapBuilder.SetBackgroundImage(EmbeddedResources.ReadImage(this._imageMuted));
                } else if (_currentStatus == "inactive")
                {
                    bitmapBuilder.SetBackgroundImage(EmbeddedResources.ReadImage(this._imageUnmuted));
                }
                else
                {
                    bitmapBuilder.SetBackgroundImage(EmbeddedResources.ReadImage(this._imageDisabled));
                    // Uses the plugin's live muteDeckRunning, not the cached copy, to choose the
                    // caption.
                    if (!this.MuteDeckPlugin.muteDeckRunning)
                    {
                        bitmapBuilder.DrawText("MuteDeck\nnot found", color: textcolor, fontSize: 12, y: 13, maxLines: 3);
                    } else
                    {
                        bitmapBuilder.DrawText("No call", color: textcolor, x: xNoCall, y: yNoCall, maxLines: 3);
                    }
                }
                return bitmapBuilder.ToImage();
            }
        }

        private void InitCheckTimer()
        {
            if (this._checkMuteStatus == null)
            {
                this._checkMuteStatus = new System.Timers.Timer(500.0); //check every 500ms
                this._checkMuteStatus.Elapsed += this.TimerCheckMute;
            }

            // Stop then Start restarts the 500 ms interval if the timer is already running.
            if (this._checkMuteStatus.Enabled)
            {
                this._checkMuteStatus.Stop();
            }
            this._checkMuteStatus.Start();
        }

        private void TimerCheckMute(Object o, System.Timers.ElapsedEventArgs e)
        {
            // A change in either value triggers one redraw; identical values leave the icon alone.
            // The handler runs on a thread-pool thread.
            if ((this._currentStatus != this.MuteDeckPlugin.muteStatus) || (this._mutedeckIsRunning != this.MuteDeckPlugin.muteDeckRunning))
            {
                this._currentStatus = this.MuteDeckPlugin.muteStatus;
                this._mutedeckIsRunning = this.MuteDeckPlugin.muteDeckRunning;
                this.ActionImageChanged();
            }
        }
    }
}
