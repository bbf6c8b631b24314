/*
 * Shows a leave-meeting button whose icon follows the plugin's video status and whether MuteDeck
 * is running. A 500 ms timer, started in the constructor, copies plugin.videoStatus and
 * muteDeckRunning into fields. It calls ActionImageChanged when either differs, so GetCommandImage
 * redraws from those fields. A press is accepted only while the cached status is active or
 * inactive. It flips the cached status for immediate feedback, then asks the plugin to leave, and
 * the next tick overwrites the cache from the plugin.
 */
namespace Loupedeck.MuteDeckPlugin
{
    using System;
    using System.Threading;

    internal class LeaveMeetingCommand : PluginDynamicCommand
    {
        private MuteDeckPlugin MuteDeckPlugin => this.Plugin as MuteDeckPlugin;

        private System.Timers.Timer _checkCallStatus;
        private readonly String _imageLeaveMeeting;
        private readonly String _imageDisabled;

        /// <summary>
        /// Null until the first tick that sees a difference. Null and disabled both draw the
        /// disabled icon and make presses do nothing.
        /// </summary>
        private String _currentStatus;
        private bool _mutedeckIsRunning;

        public LeaveMeetingCommand() : base(displayName: "Leave Meeting", description: "Leaves or ends the current meeting.", groupName: "")
        {
            PluginLog.Info("LeaveMeetingCommand.base");
            this._imageLeaveMeeting = EmbeddedResources.FindFile("portal-exit.png");
            this._imageDisabled = EmbeddedResources.FindFile("portal-exit-disabled.png");
            this._mutedeckIsRunning = false;
            this.InitCheckTimer();
        }

        protected override void RunCommand(String actionParameter)
        {
            PluginLog.Info($"LeaveMeetingCommand.RunCommand");
            if ((_currentStatus == "active") || (_currentStatus == "inactive"))
            {
                // Flips the status before the plugin call so the button redraws at once. For
                // example, active becomes inactive, which draws the disabled icon with a caption.
                _currentStatus = (_currentStatus == "active") ? "inactive" : "active";
                ActionImageChanged();
                this.MuteDeckPlugin.LeaveMeeting();
            }
        }


        protected override BitmapImage GetCommandImage(String actionParameter, PluginImageSize imageSize)
        {
            using (var bitmapBuilder = new BitmapBuilder(imageSize))
            {
                var textcolor = BitmapColor.White;

                int xNoCall = 15;
                int yNoCall = 50;

                if (_currentStatus == "active")
                {
                    bitmapBuilder.SetBackgroundImage(EmbeddedResources.ReadImage(this._imageLeaveMeeting));
                }
                else
                {
                    bitmapBuilder.SetBackgroundImage(EmbeddedResources.ReadImage(this._imageDisabled));
                    // Reads the plugin's live flag rather than the cached _mutedeckIsRunning to
                    // choose between the two captions.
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
            if (this._checkCallStatus == null)
            {
                this._checkCallStatus = new System.Timers.Timer(500.0); //check every 500ms
                this._checkCallStatus.Elapsed += this.TimerCheckCall;
            }

            if (this._checkCallStatus.Enabled)
            {
                this._checkCallStatus.Stop();
            }
            this._checkCallStatus.Start();
        }

        private void TimerCheckCall(Object o, System.Timers.ElapsedEventArgs e)
        {
            // A change in either the status or the running flag triggers a redraw.
            if ((this._currentStatus != this.MuteDeckPlugin.videoStatus) || (this._mutedeckIsRunning != this.MuteDeckPlugin.muteDeckRunning))
            {
                // Collapses the status to two values: disabled stays disabled, and anything else,
                // including inactive or null, is stored as active.
                this._currentStatus = (this.MuteDeckPlugin.videoStatus == "disabled") ? "disabled" : "active";
                this._mutedeckIsRunning = this.MuteDeckPlugin.muteDeckRunning;
                this.ActionImageChanged();
            }
        }
    }
}
