/*
 * The inner plug-in for the wheel VID 0x1FC9 / PID 0x8349. The router creates it by reflection,
 * sets PluginManager and the two bridges, then calls Init; it is reached only through the router,
 * so it does not implement the host's IPlugin. Init reads the shared settings through the router's
 * settings bridge (End saves them) and creates the one MainWindowModel, whose constructor starts
 * watching for the wheel.
 */
using System;
using System.Windows.Controls;
using SimHub.Plugins;
using DRADARIO.Plugin.V133.HID.Types;
using DRADARIO.Plugin.V133.Services;
using DRADARIO.Plugin.V133.ViewModels;
using DRADARIO.Plugin.V133.Views;

namespace DRADARIO.Plugin.V133
{
    public class DRADARIOPlugin
    {
        // The key of this part's settings in the host's storage, read and saved through the router's
        // settings bridge.
        private const string SettingsKey = "DRADARIO.V133.Settings";

        private MainWindowModel _mainWindowModel;

        public PluginManager PluginManager { get; set; }

        /// <summary>
        /// The router's settings bridge (Read, Save), typed object because its type lives in the
        /// router's assembly.
        /// </summary>
        public object SettingsBridge { get; set; }

        /// <summary>
        /// The router's delegate bridge (Attach, Detach); MainWindowModel reads it by reflection.
        /// </summary>
        public object DelegateBridge { get; set; }

        public DRADARIOPluginSettings Settings { get; private set; }

        public void Init(PluginManager pluginManager)
        {
            PluginManager = pluginManager;
            // The bridge is reached by reflection, as MainWindowModel reaches DelegateBridge; with no
            // bridge, or nothing stored, the settings start fresh.
            var read = SettingsBridge?.GetType().GetProperty("Read")?.GetValue(SettingsBridge) as Func<string, Func<object>, object>;
            Settings = read?.Invoke(SettingsKey, () => new DRADARIOPluginSettings()) as DRADARIOPluginSettings
                ?? new DRADARIOPluginSettings();
            _mainWindowModel = new MainWindowModel(this, Settings);
            _mainWindowModel.ThemeChangeRequested += OnThemeChangeRequested;
        }

        public void End(PluginManager pluginManager)
        {
            var save = SettingsBridge?.GetType().GetProperty("Save")?.GetValue(SettingsBridge) as Action<string, object>;
            save?.Invoke(SettingsKey, Settings);
            _mainWindowModel?.UnlockDeviceOnPluginExit();
            _mainWindowModel?.Dispose();
        }

        /// <summary>
        /// The main view over the one main window model; the theme manager keeps its theme
        /// dictionary in this view's resources.
        /// </summary>
        public Control GetWPFSettingsControl(PluginManager pluginManager)
        {
            var view = new MainView { DataContext = _mainWindowModel };
            ThemeManager.Initialize(view);
            return view;
        }

        public void OnRouterPanelActivated(bool active)
        {
            _mainWindowModel?.OnRouterPanelActivated(active);
        }

        /// <summary>
        /// A device without a known type (null) keeps the current theme.
        /// </summary>
        private void OnThemeChangeRequested(object sender, DeviceType? deviceType)
        {
            if (deviceType == DeviceType.DRADARIO_Porsche_911_Cup)
                ThemeManager.CurrentTheme = Theme.Porsche;
            else if (deviceType == DeviceType.DRADARIO_Mustang_GT3)
                ThemeManager.CurrentTheme = Theme.Mustang;
        }
    }
}
