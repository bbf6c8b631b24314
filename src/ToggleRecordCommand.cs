/*
 * Shows a recording toggle whose icon mirrors the plugin's record status and whether MuteDeck is
 * running. A 500 ms timer, started in the constructor, copies plugin.recordStatus and
 * muteDeckRunning into fields. It calls ActionImageChanged when either differs, so GetCommandImage
 * redraws from the cached status. A press counts only while the cached status is active or
 * inactive. It flips the cache for immediate feedback, then asks the plugin to toggle recording,
 * and the next tick replaces the cache with the plugin's value.
 */
namespace Loupedeck.MuteDeckPlugin
{
    using System;
    using System.Threading;

    internal class ToggleRecordCommand : PluginDynamicCommand
    {
        private MuteDeckPlugin MuteDeckPlugin => this.Plugin as MuteDeckPlugin;

        private System.Timers.Timer _checkRecordStatus;
        private readonly String _imageRecordOff;
        private readonly String _imageRecordOn;
        private readonly String _imageDisabled;

        /// <summary>
        /// Starts null, which draws the disabled icon and makes presses do nothing until the plugin
        /// reports active or inactive.
        /// </summary>
        private String _currentStatus;
        /// <summary>
        /// Not set in the constructor, so it starts false; it is used only to spot changes.
        /// </summary>
        private bool _mutedeckIsRunning;

        public ToggleRecordCommand() : base(displayName: "Toggle Recording", description: "Toggles recording the current meeting.", groupName: "")
        {
            PluginLog.Info("ToggleRecordCommand.base");
            this._imageRecordOff = EmbeddedResources.FindFile("record-stop-circle-regular-inactive.png");
            this._imageRecordOn = EmbeddedResources.FindFile("record-stop-circle-solid-active.png");
            this._imageDisabled = EmbeddedResources.FindFile("record-stop-circle-regular-disabled.png");
            this.InitCheckTimer();
        }

        protected override void RunCommand(String actionParameter)
        {
            PluginLog.Info($"ToggleRecordCommand.RunCommand");
            if ((_currentStatus == "active") || (_currentStatus == "inactive"))
            {
                // For example, inactive becomes active and the solid record icon appears before
                // the plugin confirms the change.
                _currentStatus = (_currentStatus == "active") ? "inactive" : "active";
                ActionImageChanged();
                this.MuteDeckPlugin.ToggleRecord();
            }
        }


        protected override BitmapImage GetCommandImage(String actionParameter, PluginImageSize imageSize)
        {
            using (var bitmapBuilder = new BitmapBuilder(imageSize))
            {
                var textcolor = BitmapColor.White;

                int xNoCall = 15;
                int yNoCall = 50;

                // Active draws the solid record image and inactive draws the outlined one. Any
                // other value, including null, falls through to the disabled branch.
                if (_currentStatus == "active")
                {
                    bitmapBuilder.SetBackgroundImage(EmbeddedResources.ReadImage(this._imageRecordOn));
                }
                else if (_currentStatus == "inactive")
                {
                    bitmapBuilder.SetBackgroundImage(EmbeddedResources.ReadImage(this._imageRecordOff));
                }
                else
                {
                    bitmapBuilder.SetBackgroundImage(EmbeddedResources.ReadImage(this._imageDisabled));
                    // Chooses the caption from the plugin's live flag rather than the cached
                    // _mutedeckIsRunning.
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
            if (this._checkRecordStatus == null)
            {
                this._checkRecordStatus = new System.Timers.Timer(500.0); //check every 500ms
                this._checkRecordStatus.Elapsed += this.TimerCheckRecord;
            }

            // Stop then Start restarts the interval if the timer is already running.
            if (this._checkRecordStatus.Enabled)
            {
                this._checkRecordStatus.Stop();
            }
            this._checkRecordStatus.Start();
        }

        private void TimerCheckRecord(Object o, System.Timers.ElapsedEventArgs e)
        {
            // Either a status change or a running-state change causes exactly one redraw for that
            // tick. The handler runs on a thread-pool thread.
            if ((this._currentStatus != this.MuteDeckPlugin.recordStatus) || (this._mutedeckIsRunning != this.MuteDeckPlugin.muteDeckRunning))
            {
                this._currentStatus = this.MuteDeckPlugin.recordStatus;
                this._mutedeckIsRunning = this.MuteDeckPlugin.muteDeckRunning;
                this.ActionImageChanged();
            }
        }
    }
}
