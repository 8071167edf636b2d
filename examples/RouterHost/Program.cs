using System;
using System.Windows;
using DRADARIO.Plugin;
using SimHub.Plugins;

namespace RouterHost
{
    /// <summary>Does the dashboard host's part: loads the router plug-in and shows its settings panel.</summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var app = new Application();
            var pluginManager = new PluginManager();
            var plugin = new DRADARIORouterPlugin { PluginManager = pluginManager };
            plugin.Init(pluginManager);

            var window = new Window
            {
                Title = plugin.LeftMenuTitle,
                Content = plugin.GetWPFSettingsControl(pluginManager),
                Width = 1000,
                Height = 700,
            };
            window.Closed += (s, e) =>
            {
                pluginManager.RaiseApplicationExit();
                plugin.End(pluginManager);
            };
            app.Run(window);
        }
    }
}
