/*
 * Drives the plugin window. It picks the displayed page through a type-keyed factory, mirrors the
 * device manager's connection state into the shared settings, and publishes device values to
 * SimHub through a delegate bridge reached by reflection. A connect event runs these steps in
 * order: theme change, unlock, delegate attach, then settings refresh and configuration load. A
 * disconnect detaches the delegates and resets the settings. Dispose, which SimHub's application
 * exit also triggers, disposes the current page and unsubscribes from and stops the manager.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using DRADARIO.Plugin.V1.Common.Utilities;
using DRADARIO.Plugin.V1.HID;
using DRADARIO.Plugin.V1.HID.Interfaces;
using DRADARIO.Plugin.V1.HID.Types;

namespace DRADARIO.Plugin.V1.ViewModels
{
    public class MainWindowModel : ViewModelBase
    {
        private readonly HIDDeviceManager _deviceManager;
        private ViewModelBase _currentViewModel;
        public ViewModelBase CurrentViewModel
        {
            get => _currentViewModel;
            set { _currentViewModel = value; OnPropertyChanged(nameof(CurrentViewModel)); }
        }

        public bool IsDeviceConnected => _deviceManager?.IsDeviceConnected ?? false;

        public ICommand NavigateCommand { get; }
        public DRADARIOPluginSettings Settings { get; private set; }
        public DRADARIOPlugin Plugin { get; }

        public event EventHandler<DeviceType?> ThemeChangeRequested;


        private readonly Dictionary<Type, Func<ViewModelBase>> _viewModelFactory;

        private bool _disposed = false;

        public MainWindowModel(DRADARIOPlugin plugin, DRADARIOPluginSettings settings)
        {
            // Both arguments are required. The plugin is also used for ApplicationExit and for the
            // delegate bridge.
            this.Plugin = plugin ?? throw new ArgumentNullException(nameof(plugin));
            this.Settings = settings ?? throw new ArgumentNullException(nameof(settings));

            _deviceManager = HIDDeviceManager.Instance;

            NavigateCommand = new RelayCommand(Navigate);
            // Navigate accepts only these four page types. Each call builds a fresh instance that
            // shares the same Settings.
            _viewModelFactory = new Dictionary<Type, Func<ViewModelBase>>
            {
                [typeof(DeviceInformationsViewModel)] = () => new DeviceInformationsViewModel(Settings),
                [typeof(ClutchCalibrationViewModel)] = () => new ClutchCalibrationViewModel(Settings),
                [typeof(ButtonsConfigurationViewModel)] = () => new ButtonsConfigurationViewModel(Settings),
                [typeof(FirmwareUpdateViewModel)] = () => new FirmwareUpdateViewModel(Settings)
            };

            // S'abonner aux événements
            _deviceManager.DeviceConnected += OnDeviceConnected;
            _deviceManager.DeviceDisconnected += OnDeviceDisconnected;
            // Application exit leads to Dispose and then Shutdown, so exit alone stops the
            // watchdog and releases the device.
            plugin.PluginManager.ApplicationExit += OnApplicationExit;

            // No page exists yet, so the dispose inside CreateViewModel has nothing to release.
            CurrentViewModel = CreateViewModel(typeof(DeviceInformationsViewModel));

            // StartWatching tries to connect at once and raises DeviceConnected through
            // BeginInvoke, so the handler runs later on the UI thread. The subscriptions above
            // must already be in place when this runs.
            _deviceManager.StartWatching();
            // Sets Settings from the manager's state now. With no device yet, the display strings
            // get their placeholder values.
            UpdateConnectionStatus();
        }


        private async void OnDeviceConnected(object sender, IHIDDevice device)
        {
            // DeviceInfo may still be null here, in which case theme handlers receive a null
            // DeviceType.
            ChangeThemeForDevice(device.DeviceInfo?.DeviceType);

            // Awaited so the exit-button configuration and its 100 ms pause finish before the
            // delegates attach and the info and configuration requests start.
            await UnlockDeviceIfNeededAsync(device);

            AttachDelegate();

            Application.Current?.Dispatcher.Invoke(() =>
            {
                UpdateConnectionStatus();
                // Both loads start without being awaited and run concurrently. Each one catches
                // its own exceptions, so nothing escapes the discarded tasks.
                _ = RefreshDeviceInfoAsync();
                _ = LoadDeviceConfigurationAsync();
            });
        }

        private async Task UnlockDeviceIfNeededAsync(IHIDDevice device)
        {
            // Only the Porsche device is sent the exit-button configuration. Failures are
            // swallowed, so the connect sequence still goes on.
            if (device is DRADARIOPorsche911CupDevice porscheDevice)
            {
                try
                {
                    await porscheDevice.SendTabExitButtonConfigAsync();
                    await Task.Delay(100);
                }
                catch (Exception)
                {
                }
            }
        }

        private void OnDeviceDisconnected(object sender, EventArgs e)
        {
            // Delegates are detached on the caller's thread, before the dispatcher resets the
            // settings.
            DetachDelegate();

            Application.Current?.Dispatcher.Invoke(() =>
            {
                UpdateConnectionStatus();
            });
        }

        private void OnApplicationExit(object sender, EventArgs e)
        {
            Dispose();
        }


        /// <summary>
        /// Met à jour les paramètres avec l'état de connexion
        /// </summary>
        private void UpdateConnectionStatus()
        {
            var device = HIDDeviceManager.Instance.CurrentDevice;
            // A missing device counts as disconnected.
            Settings.IsDeviceConnected = device?.IsConnected ?? false;

            // Réinitialiser les infos si pas connecté
            if (Settings.IsDeviceConnected == false)
            {
                Settings.DeviceName = "No Device Connected";
                Settings.FirmwareVersion = "N/A";
                Settings.ProtocolVersion = "N/A";
                Settings.SerialNumber = "N/A";
            }
        }

        private async Task RefreshDeviceInfoAsync()
        {
            var device = HIDDeviceManager.Instance.CurrentDevice;

            // The "!= true" test covers both no device and a disconnected one. The settings are
            // reset before returning.
            if (device?.IsConnected != true)
            {
                UpdateConnectionStatus();
                return;
            }

            try
            {
                var deviceInfo = await device.GetDeviceInfoAsync();

                if (deviceInfo != null)
                {
                    // A missing field shows Unknown rather than keeping the previous device's
                    // value.
                    Settings.DeviceName = deviceInfo.Name ?? "Unknown";
                    Settings.FirmwareVersion = deviceInfo.FirmwareVersion ?? "Unknown";
                    Settings.ProtocolVersion = deviceInfo.ProtocolVersion ?? "Unknown";
                    Settings.SerialNumber = deviceInfo.SerialNumber ?? "Unknown";
                }
            }
            catch (Exception)
            {
                // Don't fail - device might not support this command
            }
        }


        private async Task LoadDeviceConfigurationAsync()
        {
            var device = HIDDeviceManager.Instance.CurrentDevice;

            // Other device types leave PorscheCurrentConfiguration unchanged.
            if (device is DRADARIOPorsche911CupDevice porscheDevice)
            {
                try
                {
                    var config = await porscheDevice.GetConfigurationAsync();

                    if (config != null)
                    {
                        Settings.PorscheCurrentConfiguration = config;
                        // Registers the 18 button delegates and the clutch delegate again once the
                        // new configuration is stored.
                        UpdatePorscheDelegates();
                    }
                }
                catch (Exception)
                {
                    // Don't fail - device might not support this command
                }
            }
        }


        /// <summary>
        /// The command parameter must be a Type. Any other value throws here, and a Type with no
        /// factory throws from CreateViewModel.
        /// </summary>
        private void Navigate(object viewModelType)
        {
            if (viewModelType is Type type)
            {
                CurrentViewModel = CreateViewModel(type);
            }
            else
            {
                throw new InvalidOperationException($"Invalid ViewModel type: {viewModelType}");
            }
        }


        private ViewModelBase CreateViewModel(Type type)
        {
            // This runs before the factory lookup, so the outgoing page is disposed even when the
            // type turns out to have no factory.
            _currentViewModel?.Dispose();

            if (_viewModelFactory.TryGetValue(type, out var factory))
            {
                return factory();
            }

            throw new InvalidOperationException($"No factory defined for ViewModel type {type}");
        }


        private void ChangeThemeForDevice(DeviceType? deviceType)
        {
            ThemeChangeRequested?.Invoke(this, deviceType);
        }


        #region Delegate Methods

        /// <summary>
        /// Attache les propriétés de base du plugin au système de delegates SimHub
        /// </summary>
        private void AttachDelegate()
        {
            // Each getter reads Settings on every call, so later changes to the settings show up
            // without attaching again.
            BridgeAttach("DRADARIO.DeviceName", typeof(string), () => Settings?.DeviceName ?? "");
            BridgeAttach("DRADARIO.FirmwareVersion", typeof(string), () => Settings?.FirmwareVersion ?? "");
            BridgeAttach("DRADARIO.SerialNumber", typeof(string), () => Settings?.SerialNumber ?? "");
            BridgeAttach("DRADARIO.IsDeviceConnected", typeof(bool), () => Settings?.IsDeviceConnected ?? false);

            // Porsche 911
            UpdatePorscheDelegates();
        }

        private void UpdatePorscheDelegates()
        {
            // 18 matches the length of DRADARIOPorscheConfiguration.Buttons. Names are 1-based, so
            // index 0 publishes DRADARIO.Porsche_911_Button1.IsMagic.
            for (int i = 0; i < 18; i++)
            {
                // A copy is made for each iteration because the lambdas run later. Capturing the
                // for variable itself would give every getter its final value, 18.
                int buttonIndex = i;
                BridgeAttach($"DRADARIO.Porsche_911_Button{i + 1}.IsMagic", typeof(bool),
                    () => Settings?.PorscheCurrentConfiguration?.Buttons?[buttonIndex]?.IsMagicMode ?? false);
            }

            BridgeAttach("DRADARIO.Porsche_911_Clutch.Enabled", typeof(bool),
                () => Settings?.PorscheCurrentConfiguration?.Clutches?.ClutchesEnabled ?? false);
        }


        /// <summary>
        /// Détache toutes les propriétés du système de delegates SimHub
        /// </summary>
        private void DetachDelegate()
        {
            // Propriétés globales
            BridgeDetach("DRADARIO.DeviceName");
            BridgeDetach("DRADARIO.FirmwareVersion");
            BridgeDetach("DRADARIO.SerialNumber");
            BridgeDetach("DRADARIO.IsDeviceConnected");

            // Porsche 911
            for (int i = 0; i < 18; i++)
            {
                // These names must match UpdatePorscheDelegates exactly for the detach to find the
                // attached entries.
                BridgeDetach($"DRADARIO.Porsche_911_Button{i + 1}.IsMagic");
            }
            BridgeDetach("DRADARIO.Porsche_911_Clutch.Enabled");
        }


        private void BridgeAttach(string name, Type propType, Func<object> getter)
        {
            try
            {
                var bridge = Plugin?.DelegateBridge;
                if (bridge == null)
                    return;

                // Attach is read as a property that holds a delegate of exactly this type. A
                // missing property or a different type yields null and the call is skipped, and
                // any exception is swallowed.
                var attachMethod = bridge.GetType().GetProperty("Attach")?.GetValue(bridge) as Action<string, Type, Func<object>>;
                attachMethod?.Invoke(name, propType, getter);
            }
            catch (Exception)
            {
            }
        }

        private void BridgeDetach(string name)
        {
            try
            {
                var bridge = Plugin?.DelegateBridge;
                if (bridge == null)
                    return;

                // Same lookup as BridgeAttach, for an Action<string> property named Detach.
                var detachMethod = bridge.GetType().GetProperty("Detach")?.GetValue(bridge) as Action<string>;
                detachMethod?.Invoke(name);
            }
            catch (Exception)
            {
            }
        }

        #endregion

        /// <summary>
        /// Returns at once. The send runs on a thread-pool thread against whichever device is
        /// current at that moment, and its outcome is never observed.
        /// </summary>
        public void UnlockDeviceOnPluginExit()
        {
            // Fire-and-forget task
            _ = Task.Run(async () =>
            {
                var device = HIDDeviceManager.Instance.CurrentDevice;
                if (device is DRADARIOPorsche911CupDevice porscheDevice)
                {
                    try
                    {
                        await porscheDevice.SendTabExitButtonConfigAsync();
                    }
                    catch (Exception)
                    {
                    }
                }
            });
        }


        public void Shutdown()
        {
            // Unsubscribed first, so the DeviceDisconnected raised by DisconnectCurrentDevice
            // below does not reach this instance.
            _deviceManager.DeviceConnected -= OnDeviceConnected;
            _deviceManager.DeviceDisconnected -= OnDeviceDisconnected;
            _deviceManager.StopWatching();
            _deviceManager.DisconnectCurrentDevice();
        }

        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing. With disposing false, only the flag is set.
            if (!_disposed)
            {
                if (disposing)
                {
                    // The page drops its manager subscriptions, as on navigation.
                    _currentViewModel?.Dispose();
                    Shutdown();
                }

                _disposed = true;
            }
        }
    }
}
