// Stand-in for the host's plug-in extension methods (SimHub.Plugins): common settings stored as
// JSON files under PluginsData/Common beside the program, and attached properties kept in the
// PluginManager's table.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;

namespace SimHub.Plugins
{
    /// <summary>
    /// Settings fall back to defaultFactory only when the key has no file and are saved as indented
    /// JSON; getters are keyed "PluginType.name"; bitmaps become icons through an in-memory PNG.
    /// </summary>
    public static class PluginExtensions
    {
        private static string SettingsPath(string key) =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PluginsData", "Common", key + ".json");

        public static T ReadCommonSettings<T>(this IPlugin plugin, string key, Func<T> defaultFactory)
        {
            string path = SettingsPath(key);
            if (!File.Exists(path)) return defaultFactory();
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
        }

        public static void SaveCommonSettings<T>(this IPlugin plugin, string key, T value)
        {
            string path = SettingsPath(key);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(value, Formatting.Indented));
        }

        public static void AttachDelegate<T>(this IPlugin plugin, string name, Func<T> valueProvider)
        {
            plugin.PluginManager.AttachedProperties[plugin.GetType().Name + "." + name] = () => valueProvider();
        }

        public static void DetachDelegate(this IPlugin plugin, string name)
        {
            plugin.PluginManager.AttachedProperties.Remove(plugin.GetType().Name + "." + name);
        }

        public static ImageSource ToIcon(this IPlugin plugin, Bitmap bitmap)
        {
            if (bitmap == null) return null;
            var stream = new MemoryStream();
            bitmap.Save(stream, ImageFormat.Png);
            stream.Position = 0;
            return BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        }
    }
}
