namespace Loupedeck.MuteDeckPlugin
{
    using System.Reflection;

    // Keeps the plug-in's assembly, whose embedded resources hold the icons.
    internal static class PluginResources
    {
        private static Assembly _assembly;

        public static void Init(Assembly pluginAssembly) => _assembly = pluginAssembly;
    }
}
