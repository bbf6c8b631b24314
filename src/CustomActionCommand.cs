/*
 * Offers a button that takes a user-entered name, sends that custom action to the plugin, and
 * labels itself with the name. The constructor registers a text parameter, resolves the two icon
 * paths and starts a 500 ms timer. The timer mirrors the plugin's websocketIsConnected flag into a
 * field and calls ActionImageChanged on each change. The text the user enters reaches RunCommand
 * and GetCommandDisplayName as actionParameter. The icon depends only on the cached connection
 * flag, not on the parameter.
 */
namespace Loupedeck.MuteDeckPlugin
{
    using System;
    using System.Threading;

    internal class CustomActionCommand : PluginDynamicCommand
    {
        private MuteDeckPlugin MuteDeckPlugin => this.Plugin as MuteDeckPlugin;

        private System.Timers.Timer _checkCallStatus;
        private readonly String _imageActive;
        private readonly String _imageDisabled;
        private bool _websocketIsConnected;

        public CustomActionCommand() : base(displayName: "Custom Action", description: "Triggers a custom action as defined in the MuteDeck settings.", groupName: "")
        {
            PluginLog.Info("CustomActionCommand.base");
            // The part before the semicolon sets the parameter kind to text, and the rest is the
            // prompt shown to the user; what they type later arrives as actionParameter.
            MakeProfileAction("text;Name of custom action to perform:");
            this._imageActive = EmbeddedResources.FindFile("custom-action.png");
            this._imageDisabled = EmbeddedResources.FindFile("custom-action-disabled.png");
            this._websocketIsConnected = false;
            this.InitCheckTimer();
        }

        protected override void RunCommand(String actionParameter)
        {
            PluginLog.Info($"CustomActionCommand.RunCommand");
            // Passes the entered name on unchanged, with no check on the connection state or for
            // an empty name.
            this.MuteDeckPlugin.TriggerCustomAction(actionParameter);
        }

        /// <summary>
        /// The button caption is the action name itself; for example, entering Lights gives a
        /// button labelled Lights.
        /// </summary>
        protected override String GetCommandDisplayName(String actionParameter, PluginImageSize imageSize) => actionParameter;

        protected override BitmapImage GetCommandImage(String actionParameter, PluginImageSize imageSize)
        {
            using (var bitmapBuilder = new BitmapBuilder(imageSize))
            {
                if (this._websocketIsConnected)
                {
                    bitmapBuilder.SetBackgroundImage(EmbeddedResources.ReadImage(this._imageActive));
                }
                else
                {
                    var textcolor = BitmapColor.White;
                    bitmapBuilder.SetBackgroundImage(EmbeddedResources.ReadImage(this._imageDisabled));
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

            // Stop then Start restarts the 500 ms interval if the timer was already running.
            if (this._checkCallStatus.Enabled)
            {
                this._checkCallStatus.Stop();
            }
            this._checkCallStatus.Start();
        }

        private void TimerCheckCall(Object o, System.Timers.ElapsedEventArgs e)
        {
            // Redraws only when the flag flips. The handler runs on a thread-pool thread from
            // System.Timers.Timer.
            if (this._websocketIsConnected != this.MuteDeckPlugin.websocketIsConnected)
            {
                this._websocketIsConnected = this.MuteDeckPlugin.websocketIsConnected;
                this.ActionImageChanged();
            }
        }
    }
}
