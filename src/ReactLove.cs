/*
 * Shows a Teams heart-reaction button that is enabled only while the plugin reports the Teams API
 * as available. A 500 ms timer, started in the constructor, mirrors plugin.teamsApiAvailable into
 * a field and calls ActionImageChanged whenever that value changes. RunCommand and GetCommandImage
 * both read the cached field, so a press just after a change uses the older value.
 */
namespace Loupedeck.MuteDeckPlugin
{
    using System;
    using System.Threading;

    internal class ReactLove : PluginDynamicCommand
    {
        private MuteDeckPlugin MuteDeckPlugin => this.Plugin as MuteDeckPlugin;

        private System.Timers.Timer _checkCallStatus;
        private readonly String _image;
        private readonly String _imageDisabled;
        /// <summary>
        /// Starts false, so the button is disabled and ignores presses until a tick sees the API as
        /// available.
        /// </summary>
        private bool teamsApiAvailable;

        public ReactLove() : base(displayName: "Teams: Heart Emoji", description: "Send a heart emoji.", groupName: "Microsoft Teams")
        {
            PluginLog.Info("ReactLove.base");
            this._imageDisabled = EmbeddedResources.FindFile("react-love-disabled.png");
            this._image = EmbeddedResources.FindFile("react-love.png");
            this.teamsApiAvailable = false;
            this.InitCheckTimer();
        }

        protected override void RunCommand(String actionParameter)
        {
            PluginLog.Info($"ReactLove.RunCommand");
            // A press made while the API is unavailable does nothing and gives no feedback.
            if (this.teamsApiAvailable)
            {
                this.MuteDeckPlugin.reactionLove();
            }
        }


        protected override BitmapImage GetCommandImage(String actionParameter, PluginImageSize imageSize)
        {
            using (var bitmapBuilder = new BitmapBuilder(imageSize))
            {
                if (teamsApiAvailable)
                {
                    bitmapBuilder.SetBackgroundImage(EmbeddedResources.ReadImage(this._image));
                }
                else
                {
                    // Only the disabled image is drawn, with no caption.
                    bitmapBuilder.SetBackgroundImage(EmbeddedResources.ReadImage(this._imageDisabled));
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
            // Redraws only when availability flips. The Elapsed handler runs on a thread-pool
            // thread.
            if (this.teamsApiAvailable != this.MuteDeckPlugin.teamsApiAvailable)
            {
                this.teamsApiAvailable = this.MuteDeckPlugin.teamsApiAvailable;
                this.ActionImageChanged();
            }
        }
    }
}
