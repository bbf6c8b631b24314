// Stand-in for Loupedeck's PluginApi: the base class of a key command, with the few public
// members the host needs to hand it its plugin, press it, draw it and read its name.
namespace Loupedeck
{
    using System;

    public abstract class PluginDynamicCommand
    {
        protected PluginDynamicCommand(String displayName, String description, String groupName)
        {
            this.DisplayName = displayName;
        }

        public String DisplayName { get; }

        // Set by the host before the command is used.
        public Plugin Plugin { get; set; }

        // Raised when the key must be drawn again.
        public event Action<PluginDynamicCommand> ImageChanged;

        public void Press(String actionParameter) => this.RunCommand(actionParameter);

        public BitmapImage Draw(String actionParameter, PluginImageSize imageSize) => this.GetCommandImage(actionParameter, imageSize);

        public String GetName(String actionParameter, PluginImageSize imageSize) => this.GetCommandDisplayName(actionParameter, imageSize);

        // Declares that the command takes a parameter; "text;<prompt>" asks the user for free text.
        protected void MakeProfileAction(String profileActionData)
        {
        }

        protected virtual void RunCommand(String actionParameter)
        {
        }

        protected virtual BitmapImage GetCommandImage(String actionParameter, PluginImageSize imageSize) => null;

        protected virtual String GetCommandDisplayName(String actionParameter, PluginImageSize imageSize) => this.DisplayName;

        protected void ActionImageChanged() => this.ImageChanged?.Invoke(this);
    }
}
