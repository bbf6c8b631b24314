/*
 * Shows a Teams background-blur toggle button that is enabled only while the plugin reports the
 * Teams API as available. A 500 ms timer, started in the constructor, mirrors
 * plugin.teamsApiAvailable into a field and calls ActionImageChanged on each change. RunCommand
 * and GetCommandImage both read that field. The button keeps no blur on/off state of its own, so
 * its icon shows availability only.
 */
namespace Loupedeck.MuteDeckPlugin
{
    using System;
    using System.Threading;

    internal class ToggleBackgroundBlur : PluginDynamicCommand
    {
        private MuteDeckPlugin MuteDeckPlugin => this.Plugin as MuteDeckPlugin;

        private System.Timers.Timer _checkCallStatus;
        /// <summary>
        /// Starts false, so the button is disabled until a tick sees the API as available.
        /// </summary>
        private bool teamsApiAvailable;

        public ToggleBackgroundBlur() : base(displayName: "Teams: Background Blur", description: "Toggle background blur on camera", groupName: "Microsoft Teams")
        {
            PluginLog.Info("ToggleBackgroundBlur.base");
            this.teamsApiAvailable = false;
            this.InitCheckTimer();
        }

        protected override void RunCommand(String actionParameter)
        {
            PluginLog.Info($"ToggleBackgroundBlur.RunCommand");
            // Ignores presses until a tick has seen the API as available.
            if (this.teamsApiAvailable)
            {
                this.MuteDeckPlugin.toggleBackgroundBlur();
            }
        }


        protected override BitmapImage GetCommandImage(String actionParameter, PluginImageSize imageSize)
        {
            using (var bitmapBuilder = new BitmapBuilder(imageSize))
            {
                if (teamsApiAvailable)
                {
                    // Reads the embedded resource by its full name directly, instead of resolving
                    // a file name through FindFile.
                    bitmapBuilder.SetBackgroundImage(EmbeddedResources.ReadImage($"Loupedeck.MuteDeckPlugin.Icons.background-blur.png"));
                }
                else
                {
                    bitmapBuilder.SetBackgroundImage(EmbeddedResources.ReadImage($"Loupedeck.MuteDeckPlugin.Icons.background-blur-disabled.png"));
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
