// Stand-in for the dashboard host's plug-in contract (SimHub.Plugins, GameReaderCommon):
// the host program is not rebuilt; these are the members the plug-ins call, doing their work.
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;

namespace SimHub.Plugins
{
    /// <summary>The host's plug-in manager: raises ApplicationExit and holds the attached properties.</summary>
    public class PluginManager
    {
        public event EventHandler ApplicationExit;

        /// <summary>Properties attached by plug-ins ("PluginType.name" → getter), as the host reads them.</summary>
        public Dictionary<string, Func<object>> AttachedProperties { get; } = new Dictionary<string, Func<object>>();

        /// <summary>Called by the host when it shuts down.</summary>
        public void RaiseApplicationExit() => ApplicationExit?.Invoke(this, EventArgs.Empty);
    }

    public interface IPlugin
    {
        PluginManager PluginManager { get; set; }
        void Init(PluginManager pluginManager);
        void End(PluginManager pluginManager);
    }

    public interface IDataPlugin : IPlugin
    {
        void DataUpdate(PluginManager pluginManager, ref GameReaderCommon.GameData data);
    }

    public interface IWPFSettingsV2 : IPlugin
    {
        ImageSource PictureIcon { get; }
        string LeftMenuTitle { get; }
        Control GetWPFSettingsControl(PluginManager pluginManager);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginDescriptionAttribute : Attribute
    {
        public PluginDescriptionAttribute(string description) { Description = description; }
        public string Description { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAuthorAttribute : Attribute
    {
        public PluginAuthorAttribute(string author) { Author = author; }
        public string Author { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginNameAttribute : Attribute
    {
        public PluginNameAttribute(string name) { Name = name; }
        public string Name { get; }
    }
}

namespace GameReaderCommon
{
    /// <summary>The host's per-tick game data; the plug-ins read none of it.</summary>
    public class GameData
    {
    }
}

namespace SimHub.Logging
{
    /// <summary>The host's log, written to standard error.</summary>
    public static class Current
    {
        public static void Info(object message) => Console.Error.WriteLine("INFO " + message);
        public static void Warn(object message) => Console.Error.WriteLine("WARN " + message);
    }
}
