// Stand-in for Loupedeck's PluginApi: reads the calling plug-in's embedded resources.
namespace Loupedeck
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;

    public static class EmbeddedResources
    {
        // Full name of the resource whose name ends in that file name, or null.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static String FindFile(String fileName) =>
            Assembly.GetCallingAssembly().GetManifestResourceNames().FirstOrDefault(name => name.EndsWith("." + fileName, StringComparison.Ordinal));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static BitmapImage ReadImage(String resourceName)
        {
            using (var stream = Assembly.GetCallingAssembly().GetManifestResourceStream(resourceName ?? String.Empty))
            {
                if (stream == null)
                {
                    throw new FileNotFoundException($"No embedded resource named '{resourceName}'");
                }
            }
            return new BitmapImage(resourceName, Array.Empty<String>());
        }
    }
}
