namespace Loupedeck.MuteDeckPlugin
{
    using System;

    // Forwards the plug-in's log lines to the host's log.
    internal static class PluginLog
    {
        private static PluginLogger _log;

        public static void Init(PluginLogger log) => _log = log;

        public static void Info(String text) => _log?.Info(text);

        public static void Error(String text) => _log?.Error(text);
    }
}
