// Does the Loupedeck service's part: creates the plug-in and its commands, loads it, presses keys
// and prints what each key shows.
namespace Example
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Loupedeck;
    using Loupedeck.MuteDeckPlugin;

    /// <summary>
    /// Every command found is handed this same MuteDeckPlugin instance, so a status change in the
    /// plug-in can be seen by every key.
    /// </summary>
    public class Host
    {
        /// <summary>
        /// Last parameter pressed, by command class name. Show draws a key with it, and a key never
        /// pressed is drawn with null.
        /// </summary>
        private readonly Dictionary<String, String> _parameters = new Dictionary<String, String>();
        /// <summary>
        /// Last text printed, by command class name. Print compares against it so that only changes
        /// are printed.
        /// </summary>
        private readonly Dictionary<String, String> _shown = new Dictionary<String, String>();

        /// <summary>
        /// Property initializers run before this body, so Plugin already exists when its Assembly
        /// is scanned here.
        /// </summary>
        public Host()
        {
            // The service finds the commands as the PluginDynamicCommand subclasses of the plug-in.
            foreach (var type in this.Plugin.Assembly.GetTypes().Where(type => type.IsSubclassOf(typeof(PluginDynamicCommand)) && !type.IsAbstract))
            {
                var command = (PluginDynamicCommand)Activator.CreateInstance(type);
                command.Plugin = this.Plugin;
                // Keyed by class name, such as "ToggleMuteCommand", which is the name the console
                // input and the tests use.
                this.Commands[type.Name] = command;
            }
        }

        public MuteDeckPlugin Plugin { get; } = new MuteDeckPlugin();

        public Dictionary<String, PluginDynamicCommand> Commands { get; } = new Dictionary<String, PluginDynamicCommand>();

        public void Press(String name, String parameter)
        {
            this._parameters[name] = parameter;
            this.Commands[name].Press(parameter);
        }

        // The key's name, its background resource and its texts.
        public String Show(String name)
        {
            this._parameters.TryGetValue(name, out var parameter);
            var command = this.Commands[name];
            var image = command.Draw(parameter, PluginImageSize.Large);
            // Each text is quoted, with its newlines turned into spaces so a key stays on one
            // line. For example, the text "No call" becomes ` "No call"`.
            var texts = image.Texts.Select(text => $" \"{text.Replace('\n', ' ')}\"");
            // Gives, for example: ToggleMuteCommand (Toggle Mute):
            // Loupedeck.MuteDeckPlugin.Icons.microphone-solid-disabled.png "MuteDeck not found".
            return $"{name} ({command.GetName(parameter, PluginImageSize.Large)}): {image.Resource}{String.Concat(texts)}";
        }

        // Prints the key when what it shows differs from what was last printed for it.
        public void Print(String name)
        {
            // Print is reached both from ImageChanged handlers and from the console loop, so the
            // compare and the record of the last text happen under one lock.
            lock (this._shown)
            {
                var shown = this.Show(name);
                if (!this._shown.TryGetValue(name, out var last) || last != shown)
                {
                    this._shown[name] = shown;
                    Console.WriteLine(shown);
                }
            }
        }

        public static void Main()
        {
            var host = new Host();
            foreach (var (name, command) in host.Commands)
            {
                // The handlers are attached before Load, so changes raised while loading are
                // printed. The deconstructed name is a new variable on each pass, so each handler
                // prints its own key.
                command.ImageChanged += _ => host.Print(name);
            }
            host.Plugin.Load();
            foreach (var name in host.Commands.Keys)
            {
                // Prints the starting state of each key. A key that an ImageChanged handler
                // already printed with the same text is skipped.
                host.Print(name);
            }

            Console.WriteLine("Type: press <command class name> [parameter], or quit");
            String line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // A count of 3 keeps the rest of the line whole. "press CustomActionCommand Lights
                // on" gives the parameter "Lights on", and repeated spaces give no empty words.
                var words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length >= 2 && words[0] == "press" && host.Commands.ContainsKey(words[1]))
                {
                    host.Press(words[1], words.Length > 2 ? words[2] : null);
                    // Shows the key right after the press. Nothing is printed if it looks the
                    // same.
                    host.Print(words[1]);
                }
                else if (words.Length > 0)
                {
                    // A blank line splits into no words and is passed over without a message.
                    Console.WriteLine($"Unknown: {line}. Commands: {String.Join(", ", host.Commands.Keys)}");
                }
            }
            // Reached on "quit" or at the end of input, when ReadLine returns null.
            host.Plugin.Unload();
        }
    }
}
