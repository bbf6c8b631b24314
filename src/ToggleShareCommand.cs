/*
 * Shows a screen-sharing toggle whose icon mirrors the plugin's share status and whether MuteDeck
 * is running. A 500 ms timer, started in the constructor, copies plugin.shareStatus and
 * muteDeckRunning into fields. It calls ActionImageChanged when either changes, and the host then
 * redraws through GetCommandImage. A press is honoured only while the cached status is active or
 * inactive. It flips the cache for instant feedback, then asks the plugin to toggle sharing, and
 * the next tick overwrites the cache with the plugin's value.
 */
namespace Loupedeck.MuteDeckPlugin
{
    using System;
    using System.Threading;

    internal class ToggleShareCommand : PluginDynamicCommand
    {
        private MuteDeckPlugin MuteDeckPlugin => this.Plugin as MuteDeckPlugin;

        private System.Timers.Timer _checkShareStatus;
        private readonly String _imageShareOff;
        private readonly String _imageShareOn;
        private readonly String _imageDisabled;

        /// <summary>
        /// Starts null, which draws the disabled icon and blocks presses until the plugin reports
        /// active or inactive.
        /// </summary>
        private String _currentStatus;
        /// <summary>
        /// Not set in the constructor, so it starts false; it serves only for change detection.
        /// </summary>
        private bool _mutedeckIsRunning;

        public ToggleShareCommand() : base(displayName: "Toggle Sharing", description: "Toggles sharing your desktop or window.", groupName: "")
        {
            this._imageShareOff = EmbeddedResources.FindFile("share-solid.png");
            this._imageShareOn = EmbeddedResources.FindFile("share-solid-slash.png");
            this._imageDisabled = EmbeddedResources.FindFile("share-solid-disabled.png");
            this.InitCheckTimer();
        }

        protected override void RunCommand(String actionParameter)
        {
            if ((_currentStatus == "active") || (_currentStatus == "inactive"))
            {
                // For example, active becomes inactive and the plain share icon appears before the
                // plugin confirms the change.
                _currentStatus = (_currentStatus == "active") ? "inactive" : "active";
                ActionImageChanged();
                this.MuteDeckPlugin.ToggleShare();
            }
        }


        protected override BitmapImage GetCommandImage(String actionParameter, PluginImageSize imageSize)
        {
            using (var bitmapBuilder = new BitmapBuilder(imageSize))
            {
                var textcolor = BitmapColor.White;

                int xNoCall = 15;
                int yNoCall = 50;

                // Active draws the slashed share image held in _imageShareOn, and inactive draws
                // the plain one. Any other value, including null, falls through to the disabled
                // branch.
                if (_currentStatus == "active")
                {
                    bitmapBuilder.SetBackgroundImage(EmbeddedResources.ReadImage(this._imageShareOn));
                }
                else if (_currentStatus == "inactive")
                {
                    bitmapBuilder.SetBackgroundImage(EmbeddedResources.ReadImage(this._imageShareOff));
                }
                else
                {
                    bitmapBuilder.SetBackgroundImage(EmbeddedResources.ReadImage(this._imageDisabled));
                    // Uses the plugin's live flag, not the cached copy, to choose between the two
                    // captions.
                    if (!this.MuteDeckPlugin.muteDeckRunning)
                    {
                        bitmapBuilder.DrawText("MuteDeck\nnot found", color: textcolor, fontSize: 12, y: 13, maxLines: 3);
                    }
                    else
                    {
                        bitmapBuilder.DrawText("No call", color: textcolor, x: xNoCall, y: yNoCall, maxLines: 3);
                    }
                }
                return bitmapBuilder.ToImage();
            }
        }

        private void InitCheckTimer()
        {
            if (this._checkShareStatus == null)
            {
                this._checkShareStatus = new System.Timers.Timer(500.0); //check every 500ms
                this._checkShareStatus.Elapsed += this.TimerCheckShare;
            }

            if (this._checkShareStatus.Enabled)
            {
                this._checkShareStatus.Stop();
            }
            this._checkShareStatus.Start();
        }

        private void TimerCheckShare(Object o, System.Timers.ElapsedEventArgs e)
        {
            // A change in either value triggers one redraw; unchanged values leave the icon alone.
            // The handler runs on a thread-pool thread.
            if ((this._currentStatus != this.MuteDeckPlugin.shareStatus) || (this._mutedeckIsRunning != this.MuteDeckPlugin.muteDeckRunning))
            {
                this._currentStatus = this.MuteDeckPlugin.shareStatus;
                this._mutedeckIsRunning = this.MuteDeckPlugin.muteDeckRunning;
                this.ActionImageChanged();
            }
        }
    }
}
