using System;
using System.Windows.Controls;
using SimHub.Plugins;
using DRADARIO.Plugin.V1.HID.Types;
using DRADARIO.Plugin.V1.Services;
using DRADARIO.Plugin.V1.ViewModels;
using DRADARIO.Plugin.V1.Views;

namespace DRADARIO.Plugin.V1
{
    /// <summary>
    /// Inner plug-in for the Porsche 911 Cup wheel. The router creates it by reflection, sets
    /// PluginManager and the two bridges, then calls Init; it is not a SimHub IPlugin itself.
    /// </summary>
    public class DRADARIOPlugin
    {
        // The key of this part's settings in the host's storage, read and saved through the router's
        // settings bridge.
        private const string SettingsKey = "DRADARIO.V1.Settings";

        public PluginManager PluginManager { get; set; }

        /// <summary>
        /// The router's settings bridge (Read, Save), typed object because its type lives in the
        /// router assembly.
        /// </summary>
        public object SettingsBridge { get; set; }

        /// <summary>
        /// The router's delegate bridge (Attach, Detach); MainWindowModel reads it by reflection.
        /// </summary>
        public object DelegateBridge { get; set; }

        public DRADARIOPluginSettings Settings { get; private set; }

        public MainWindowModel MainWindowModel { get; private set; }

        /// <summary>
        /// Creates the one MainWindowModel, whose constructor starts device watching. PluginManager
        /// must be set before, since the model subscribes to its ApplicationExit.
        /// </summary>
        public void Init(PluginManager pluginManager)
        {
            // The bridge is reached by reflection, as MainWindowModel reaches DelegateBridge; with no
            // bridge, or nothing stored, the settings start fresh.
            var read = SettingsBridge?.GetType().GetProperty("Read")?.GetValue(SettingsBridge) as Func<string, Func<object>, object>;
            Settings = read?.Invoke(SettingsKey, () => new DRADARIOPluginSettings()) as DRADARIOPluginSettings
                ?? new DRADARIOPluginSettings();
            MainWindowModel = new MainWindowModel(this, Settings);
            MainWindowModel.ThemeChangeRequested += OnThemeChangeRequested;
        }

        public void End(PluginManager pluginManager)
        {
            var save = SettingsBridge?.GetType().GetProperty("Save")?.GetValue(SettingsBridge) as Action<string, object>;
            save?.Invoke(SettingsKey, Settings);
            MainWindowModel.UnlockDeviceOnPluginExit();
            MainWindowModel.Dispose();
        }

        /// <summary>
        /// The main view over the one MainWindowModel created in Init; the theme manager keeps its
        /// theme dictionary in this view's resources.
        /// </summary>
        public Control GetWPFSettingsControl(PluginManager pluginManager)
        {
            var view = new MainView { DataContext = MainWindowModel };
            ThemeManager.Initialize(view);
            return view;
        }

        /// <summary>
        /// A null device type (the device information is not read yet) keeps the current theme.
        /// </summary>
        private void OnThemeChangeRequested(object sender, DeviceType? deviceType)
        {
            switch (deviceType)
            {
                case DeviceType.DRADARIO_Porsche_911_Cup:
                    ThemeManager.CurrentTheme = Theme.Porsche;
                    break;
                case DeviceType.DRADARIO_Mustang_GT3:
                    ThemeManager.CurrentTheme = Theme.Mustang;
                    break;
            }
        }
    }
}
