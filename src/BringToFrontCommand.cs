/*
 * Shows a button that asks the plugin to bring the call app to the front, with an icon that
 * reflects whether the plugin reports a websocket connection. A 500 ms timer, started from the
 * constructor, copies the plugin's websocketIsConnected flag into a local field. When the value
 * differs from the previous one, it calls ActionImageChanged so the host asks GetCommandImage for
 * a fresh icon. GetCommandImage reads only the cached field, so the icon can lag the plugin by up
 * to one tick.
 */
namespace Loupedeck.MuteDeckPlugin
{
    using System;
    using System.Threading;

    internal class BringToFrontCommand : PluginDynamicCommand
    {
        private MuteDeckPlugin MuteDeckPlugin => this.Plugin as MuteDeckPlugin;

        private System.Timers.Timer _checkCallStatus;
        private readonly String _imageActive;
        private readonly String _imageDisabled;
        /// <summary>
        /// Starts false, so the disabled icon and caption show until the first tick sees a
        /// connected plugin.
        /// </summary>
        private bool _websocketIsConnected;

        public BringToFrontCommand() : base(displayName: "Bring To Front", description: "Brings active call app to the front of your other apps.", groupName: "")
        {
            PluginLog.Info("BringToFrontCommand.base");
            this._imageActive = EmbeddedResources.FindFile("bring-to-front.png");
            this._imageDisabled = EmbeddedResources.FindFile("bring-to-front-disabled.png");
            this._websocketIsConnected = false;
            this.InitCheckTimer();
        }

        protected override void RunCommand(String actionParameter)
        {
            PluginLog.Info($"BringToFrontCommand.RunCommand");
            // Runs whatever the connection state is; the cached flag affects only the icon.
            this.MuteDeckPlugin.BringToFront();
        }


        protected override BitmapImage GetCommandImage(String actionParameter, PluginImageSize imageSize)
        {
            using (var bitmapBuilder = new BitmapBuilder(imageSize))
            {
                var textcolor = BitmapColor.White;

                if (_websocketIsConnected)
                {
                    bitmapBuilder.SetBackgroundImage(EmbeddedResources.ReadImage(this._imageActive));
                }
                else
                {
                    bitmapBuilder.SetBackgroundImage(EmbeddedResources.ReadImage(this._imageDisabled));
                    // The caption is drawn over the disabled background, and the newline splits it
                    // onto two of at most three lines.
                    bitmapBuilder.DrawText("MuteDeck\nnot found", color: textcolor, fontSize: 12, y: 13, maxLines: 3);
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

            // Stopping before Start restarts the interval if the timer is already running.
            if (this._checkCallStatus.Enabled)
            {
                this._checkCallStatus.Stop();
            }
            this._checkCallStatus.Start();
        }

        private void TimerCheckCall(Object o, System.Timers.ElapsedEventArgs e)
        {
            // Compares against the last seen value so the host redraws only on a change, not every
            // 500 ms. The Elapsed handler runs on a thread-pool thread.
            if (this._websocketIsConnected != this.MuteDeckPlugin.websocketIsConnected)
            {
                this._websocketIsConnected = this.MuteDeckPlugin.websocketIsConnected;
                this.ActionImageChanged();
            }
        }
    }
}
