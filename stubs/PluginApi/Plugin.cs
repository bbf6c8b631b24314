// Stand-in for Loupedeck's PluginApi: the plug-in base class, its info and its log.
namespace Loupedeck
{
    using System;
    using System.Reflection;

    public abstract class Plugin
    {
        public PluginLogger Log { get; } = new PluginLogger();

        public Assembly Assembly => this.GetType().Assembly;

        public PluginInfo Info { get; } = new PluginInfo();

        public virtual bool UsesApplicationApiOnly => false;

        public virtual bool HasNoApplication => false;

        public abstract void Load();

        public abstract void Unload();
    }

    public class PluginInfo
    {
        public BitmapImage Icon16x16 { get; set; }

        public BitmapImage Icon32x32 { get; set; }

        public BitmapImage Icon48x48 { get; set; }

        public BitmapImage Icon256x256 { get; set; }
    }

    // Writes each line with its level to the console.
    public class PluginLogger
    {
        public void Info(String text) => Console.WriteLine($"[Info] {text}");

        public void Error(String text) => Console.WriteLine($"[Error] {text}");
    }
}
