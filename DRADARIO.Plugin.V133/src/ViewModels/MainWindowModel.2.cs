/*
 * Drives the plugin's main window: it switches between page view models, follows the HID device
 * through the singleton manager, and publishes device values as named properties to the host
 * through a bridge. On connect it raises a theme request, sends the exit button config to a
 * DRADARIOPorsche911CupDevice, re-attaches the published properties, refreshes device info and
 * configuration, and may restart diagnostics polling. On disconnect it stops polling, detaches the
 * properties and resets Settings to placeholder text. A one-second timer polls diagnostics while
 * the Device Informations page is current, and Settings is the shared state the UI thread and the
 * timer both write. Application exit leads to Dispose, which disposes the current page and then
 * calls Shutdown.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using DRADARIO.Plugin.V133;
using DRADARIO.Plugin.V133.HID;
using DRADARIO.Plugin.V133.HID.Interfaces;
using DRADARIO.Plugin.V133.HID.Types;
using DRADARIO.Plugin.V133.Common.Utilities;


namespace DRADARIO.Plugin.V133.ViewModels
{
    public class MainWindowModel : ViewModelBase
    {
        #region Fields
        private readonly HIDDeviceManager _deviceManager;
        private ViewModelBase _currentViewModel;
        private bool _disposed;
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so the tick handler writes
        /// Settings through the dispatcher.
        /// </summary>
        private System.Timers.Timer _diagnosticsTimer;
        /// <summary>
        /// Starts true, is set only by OnRouterPanelActivated and is read only by the connect
        /// handler.
        /// </summary>
        private bool _routerPanelVisible = true;
        private const int DIAGNOSTICS_POLL_MS = 1000;
        /// <summary>
        /// Holds 0 or 1 and is changed only through Interlocked.Exchange, so overlapping ticks skip
        /// instead of polling twice at once.
        /// </summary>
        private int _diagnosticsPollInFlight;

        // Factory for creating ViewModels
        private readonly Dictionary<Type, Func<ViewModelBase>> _viewModelFactory;
        #endregion

        #region Properties
        public ViewModelBase CurrentViewModel
        {
            get => _currentViewModel;
            set
            {
                _currentViewModel = value;
                OnPropertyChanged(nameof(CurrentViewModel));

                // Every assignment re-evaluates the timer because the setter has no equality
                // check. Example: moving to ClutchCalibrationViewModel stops polling, and moving
                // back with a device connected starts it again; this check does not consult
                // _routerPanelVisible.
                if (_currentViewModel is DeviceInformationsViewModel && _deviceManager?.IsDeviceConnected == true)
                {
                    _diagnosticsTimer?.Start();
                }
                else
                {
                    _diagnosticsTimer?.Stop();
                }
            }
        }

        /// <summary>
        /// Reports false when there is no manager.
        /// </summary>
        public bool IsDeviceConnected => _deviceManager?.IsDeviceConnected ?? false;

        public ICommand NavigateCommand { get; }
        #endregion

        #region Constructor
        public DRADARIOPluginSettings Settings { get; private set; }

        public DRADARIOPlugin Plugin { get; }

        /// <summary>
        /// Carries the device type from the connect event, which is null when the device reports no
        /// DeviceInfo.
        /// </summary>
        public event EventHandler<DeviceType?> ThemeChangeRequested;

        public MainWindowModel(DRADARIOPlugin plugin, DRADARIOPluginSettings settings)
        {
            // Full initialization with safety checks
            this.Plugin = plugin ?? throw new ArgumentNullException(nameof(plugin));
            Settings = settings ?? throw new ArgumentNullException(nameof(settings));

            // The same singleton is used by ButtonsConfigurationViewModel, which subscribes to the
            // same connect and disconnect events.
            _deviceManager = HIDDeviceManager.Instance;

            // Initialize commands
            NavigateCommand = new RelayCommand(Navigate);

            // Initialize the ViewModel factory
            _viewModelFactory = new Dictionary<Type, Func<ViewModelBase>>
            {
                { typeof(DeviceInformationsViewModel), () => new DeviceInformationsViewModel(Settings) },
                { typeof(ClutchCalibrationViewModel), () => new ClutchCalibrationViewModel(Settings) },
                { typeof(PowerHealthViewModel), () => new PowerHealthViewModel(Settings) },
                { typeof(ButtonsConfigurationViewModel), () => new ButtonsConfigurationViewModel(Settings) },
                { typeof(FirmwareUpdateViewModel), () => new FirmwareUpdateViewModel(Settings) }
            };

            // Subscribe to events
            _deviceManager.DeviceConnected += OnDeviceConnected;
            // Both handlers are removed again in Shutdown.
            _deviceManager.DeviceDisconnected += OnDeviceDisconnected;

            // Set Plugin Manager events
            plugin.PluginManager.ApplicationExit += OnApplicationExit;

            // The timer is created before the first CurrentViewModel assignment below, so the
            // setter can already start it when a device is connected.
            _diagnosticsTimer = new System.Timers.Timer(DIAGNOSTICS_POLL_MS);
            // AutoReset keeps Elapsed firing every DIAGNOSTICS_POLL_MS until Stop is called.
            _diagnosticsTimer.AutoReset = true;
            _diagnosticsTimer.Elapsed += OnDiagnosticsTimerTick;

            // Initialize first ViewModel
            CurrentViewModel = CreateViewModel(typeof(DeviceInformationsViewModel));

            // Start watching for device connection
            _deviceManager.StartWatching();

            // Set initial connection status
            UpdateConnectionStatus();
        }
        #endregion
        #region Event Handlers
        /// <summary>
        /// As an async void handler it returns to the raiser at the first await, and the code after
        /// that await may run on a different thread, which is why the UI work below goes through
        /// the dispatcher.
        /// </summary>
        private async void OnDeviceConnected(object sender, IHIDDevice device)
        {
            // Apply theme based on connected device type
            ChangeThemeForDevice(device.DeviceInfo?.DeviceType);

            // Auto-unlock device on connect (if applicable)
            await UnlockDeviceIfNeededAsync(device);

            // Stop old polling (from previous device if any)
            _diagnosticsTimer?.Stop();

            // Re-registers every published name on each connect, including the device-specific
            // ones.
            AttachDelegate();

            // Both async methods are started on the UI thread and not awaited, so Invoke returns
            // once each reaches its first await, and their continuations resume on the UI thread.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                UpdateConnectionStatus();
                RefreshDeviceInfoAsync();
                LoadDeviceConfigurationAsync();
            });

            // Restart polling if user is still on the Device Informations page of a shown panel
            if (_currentViewModel is DeviceInformationsViewModel && _routerPanelVisible)
            {
                // This restart checks the page and the panel's visibility but not the connection;
                // the tick itself returns early when no connected device is found.
                _diagnosticsTimer?.Start();
            }
        }

        /// <summary>
        /// For a DRADARIOPorsche911CupDevice it sends the tab-exit button config and then waits 100
        /// ms before the info and config requests that follow; other device types return at once,
        /// and any failure is ignored.
        /// </summary>
        private async Task UnlockDeviceIfNeededAsync(IHIDDevice device)
        {
            if (device is DRADARIOPorsche911CupDevice porscheDevice)
            {
                try
                {
                    await porscheDevice.SendTabExitButtonConfigAsync();

                    // Short delay before further requests
                    await Task.Delay(100);
                }
                catch (Exception)
                {
                    // Non-critical
                }
            }
        }

        private void OnDeviceDisconnected(object sender, EventArgs e)
        {
            // Polling stops before the properties are detached, and Settings is then reset to
            // placeholders on the UI thread.
            _diagnosticsTimer?.Stop();
            DetachDelegate();
            Application.Current?.Dispatcher.Invoke(() =>
            {
                UpdateConnectionStatus();
            });
        }

        /// <summary>
        /// Registered with the SimHub router panel. Called on an arbitrary thread.
        /// </summary>
        public void OnRouterPanelActivated(bool active)
        {
            _routerPanelVisible = active;

            // Showing the panel resumes polling only when Device Informations is current and a
            // device is connected, while hiding it stops polling in every case.
            if (active)
            {
                // Only resume if Device Informations panel is currently shown
                if (_currentViewModel is DeviceInformationsViewModel && _deviceManager?.IsDeviceConnected == true)
                {
                    _diagnosticsTimer?.Start();
                }
            }
            else
            {
                _diagnosticsTimer?.Stop();
            }
        }

        private void OnApplicationExit(object sender, EventArgs e)
        {
            // Going through Dispose lets the _disposed guard stop a second cleanup if Dispose is
            // also called elsewhere.
            Dispose();
        }

        private void UpdateConnectionStatus()
        {
            var device = HIDDeviceManager.Instance.CurrentDevice;
            // A missing device counts as disconnected.
            Settings.IsDeviceConnected = device?.IsConnected ?? false;

            // Only the disconnected case writes text here; the connected values come from
            // RefreshDeviceInfoAsync.
            if (!Settings.IsDeviceConnected)
            {
                Settings.DeviceName = "No Device Connected";
                Settings.FirmwareVersion = "N/A";
                Settings.ProtocolVersion = "N/A";
                Settings.SerialNumber = "N/A";
            }
        }

        /// <summary>
        /// Refreshes the device info from the connected device.
        /// Called asynchronously to avoid blocking the UI.
        /// </summary>
        private async Task RefreshDeviceInfoAsync()
        {
            var device = HIDDeviceManager.Instance.CurrentDevice;
            // A missing or disconnected device resets the placeholders and skips the query.
            if (device == null || !device.IsConnected)
            {
                UpdateConnectionStatus();
                return;
            }

            try
            {
                var info = await device.GetDeviceInfoAsync();
                if (info != null)
                {
                    // Each null field becomes "Unknown", while a null info leaves the previous
                    // values unchanged.
                    Settings.DeviceName = info.Name ?? "Unknown";
                    Settings.FirmwareVersion = info.FirmwareVersion ?? "Unknown";
                    Settings.ProtocolVersion = info.ProtocolVersion ?? "Unknown";
                    Settings.SerialNumber = info.SerialNumber ?? "Unknown";
                }
            }
            catch (Exception)
            {
                // Device may have disconnected during query — non-critical
            }
        }

        /// <summary>
        /// Loads the Porsche device configuration after connection
        /// and populates PorscheCurrentConfiguration in Settings.
        /// </summary>
        private async Task LoadDeviceConfigurationAsync()
        {
            var device = HIDDeviceManager.Instance.CurrentDevice;
            if (device is DRADARIOPorsche911CupDevice porscheDevice)
            {
                try
                {
                    var config = await porscheDevice.GetConfigurationAsync();
                    if (config != null)
                    {
                        // The configuration is stored before UpdatePorscheDelegates, and the
                        // published getters read it from Settings each time they are called.
                        Settings.PorscheCurrentConfiguration = config;

                        // Apply diagnostics contained in the configuration
                        Settings.ApplyDiagnostics(config.Diagnostics);

                        UpdatePorscheDelegates();
                    }
                }
                catch (Exception)
                {
                    // Device configuration load is non-critical — the plugin will run
                    // with default values until the user interacts with settings.
                }
            }
        }

        private async void OnDiagnosticsTimerTick(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Skip this tick if the previous poll is still running
            if (Interlocked.Exchange(ref _diagnosticsPollInFlight, 1) == 1) return;

            try
            {
                var device = HIDDeviceManager.Instance.CurrentDevice as DRADARIOPorsche911CupDevice;
                // A return inside the try still runs the finally, which releases the flag.
                if (device == null || !device.IsConnected) return;

                // Do not poll while the device is busy
                var state = device.CurrentState;
                // Ticks are skipped while the device is writing EEPROM, calibrating or busy.
                if (state == DeviceState.WritingEEPROM || state == DeviceState.Calibrating || state == DeviceState.Busy) return;

                var diag = await device.RefreshDiagnosticsAsync();
                if (diag == null) return;
                // Settings is bound to the UI, so the diagnostics are applied on the dispatcher
                // thread.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    Settings.ApplyDiagnostics(diag);
                });
            }
            catch (Exception)
            {
                // Non-critical
            }
            finally
            {
                Interlocked.Exchange(ref _diagnosticsPollInFlight, 0);
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Navigates between Views
        /// </summary>
        private void Navigate(object viewModelType)
        {
            // The command parameter must be a Type; anything else, including null, throws.
            if (viewModelType is Type type)
            {
                CurrentViewModel = CreateViewModel(type);
            }
            else
            {
                throw new InvalidOperationException($"Invalid ViewModel type: {viewModelType}");
            }
        }

        /// <summary>
        /// A fresh instance is built on every call, and the current one is
        /// disposed first. Page state therefore does not survive navigating away and back.
        /// </summary>
        private ViewModelBase CreateViewModel(Type type)
        {
            // Dispose the current ViewModel
            _currentViewModel?.Dispose();

            // Create a new ViewModel
            if (_viewModelFactory.TryGetValue(type, out var value))
            {
                // Each call builds a new page; if the type has no entry, the current page has
                // already been disposed when the exception is thrown.
                return value();
            }

            throw new InvalidOperationException($"No factory defined for ViewModel type {type}");
        }

        private void ChangeThemeForDevice(DeviceType? deviceType)
        {
            ThemeChangeRequested?.Invoke(this, deviceType);
        }

        /// <summary>
        /// Exposes device properties to SimHub so they appear in the Custom DataProperties tree.
        /// </summary>
        private void AttachDelegate()
        {
            // Getters read Settings each time they are called, so later changes appear without
            // re-attaching, and a null Settings publishes "" or false.
            BridgeAttach("DRADARIO.DeviceName", typeof(string), () => Settings?.DeviceName ?? "");
            BridgeAttach("DRADARIO.FirmwareVersion", typeof(string), () => Settings?.FirmwareVersion ?? "");
            BridgeAttach("DRADARIO.SerialNumber", typeof(string), () => Settings?.SerialNumber ?? "");
            BridgeAttach("DRADARIO.IsDeviceConnected", typeof(bool), () => Settings?.IsDeviceConnected ?? false);

            UpdatePorscheDelegates();
        }

        /// <summary>
        /// Updates Porsche-specific SimHub properties based on current configuration.
        /// Publishes enum values as int.
        /// </summary>
        private void UpdatePorscheDelegates()
        {
            // Button MagicFlag values — enum numeric values (int) -> 1..20
            for (int i = 0; i < DRADARIOPorscheConfiguration.ButtonCount; i++)
            {
                // The copy gives each lambda its own index, because a for-loop variable is shared
                // by all iterations.
                int idx = i;
                // Buttons are named from 1 and read from index 0, so i = 0 gives
                // Porsche_911_Button1 reading Buttons[0]. GetValueOrDefault runs before the int
                // cast, so any null along the chain publishes 0.
                BridgeAttach($"DRADARIO.Porsche_911_Button{i + 1}.MagicFlag", typeof(int),
                    () => (int)(Settings?.PorscheCurrentConfiguration?.Buttons?[idx]?.MagicFlag).GetValueOrDefault());
            }

            // Encoder MagicFlag values
            for (int i = 0; i < DRADARIOPorscheConfiguration.EncoderCount; i++)
            {
                int idx = i;
                // Encoders are named from 0, unlike buttons, so i = 0 gives Porsche_911_Encoder0.
                BridgeAttach($"DRADARIO.Porsche_911_Encoder{i}.MagicFlag", typeof(int),
                    () => (int)(Settings?.PorscheCurrentConfiguration?.Encoders?[idx]?.MagicFlag).GetValueOrDefault());
            }

            // Clutch enabled flag
            BridgeAttach("DRADARIO.Porsche_911_Clutch.Enabled", typeof(bool), () => (Settings?.PorscheCurrentConfiguration?.Clutches?.ClutchesEnabled).GetValueOrDefault());

            // Diagnostics (5/3.3 V rails, LED load in mA)
            BridgeAttach("DRADARIO.Porsche_911_Rail5V.Millivolts", typeof(int), () => Settings?.Rail5VMillivolts ?? 0);
            // Each diagnostics value publishes 0 when Settings is null.
            BridgeAttach("DRADARIO.Porsche_911_Rail3V3.Millivolts", typeof(int), () => Settings?.Rail3V3Millivolts ?? 0);
            BridgeAttach("DRADARIO.Porsche_911_Rail5V.RawAdc", typeof(int), () => Settings?.Rail5VRawAdc ?? 0);
            BridgeAttach("DRADARIO.Porsche_911_Rail3V3.RawAdc", typeof(int), () => Settings?.Rail3V3RawAdc ?? 0);
            BridgeAttach("DRADARIO.Porsche_911_LedsLoad.Milliamps", typeof(int), () => Settings?.LedsLoadMilliamps ?? 0);
        }

        /// <summary>
        /// Detaches SimHub properties attached by this plugin.
        /// </summary>
        private void DetachDelegate()
        {
            // Each name must match its attached name exactly, and this list mirrors AttachDelegate
            // and UpdatePorscheDelegates.
            BridgeDetach("DRADARIO.DeviceName");
            BridgeDetach("DRADARIO.FirmwareVersion");
            BridgeDetach("DRADARIO.SerialNumber");
            BridgeDetach("DRADARIO.IsDeviceConnected");

            for (int i = 0; i < DRADARIOPorscheConfiguration.ButtonCount; i++)
            {
                BridgeDetach($"DRADARIO.Porsche_911_Button{i + 1}.MagicFlag");
            }

            for (int i = 0; i < DRADARIOPorscheConfiguration.EncoderCount; i++)
            {
                BridgeDetach($"DRADARIO.Porsche_911_Encoder{i}.MagicFlag");
            }

            BridgeDetach("DRADARIO.Porsche_911_Clutch.Enabled");
            BridgeDetach("DRADARIO.Porsche_911_Rail5V.Millivolts");
            BridgeDetach("DRADARIO.Porsche_911_Rail3V3.Millivolts");
            BridgeDetach("DRADARIO.Porsche_911_Rail5V.RawAdc");
            BridgeDetach("DRADARIO.Porsche_911_Rail3V3.RawAdc");
            BridgeDetach("DRADARIO.Porsche_911_LedsLoad.Milliamps");
        }

        /// <summary>
        /// Calls the internal Attach method on DelegateBridge via reflection.
        /// </summary>
        private void BridgeAttach(string name, Type propType, Func<object> getter)
        {
            try
            {
                var bridge = Plugin?.DelegateBridge;
                if (bridge == null) return;
                // Attach is read as a property holding a delegate, and GetProperty without binding
                // flags finds only public properties; if the property is missing or holds another
                // delegate type, the `as` cast yields null and nothing is attached.
                var attachMethod = bridge.GetType().GetProperty("Attach")?.GetValue(bridge) as Action<string, Type, Func<object>>;
                attachMethod?.Invoke(name, propType, getter);
            }
            catch (Exception)
            {
                // Non-critical
            }
        }

        /// <summary>
        /// Calls the internal Detach method on DelegateBridge via reflection.
        /// </summary>
        private void BridgeDetach(string name)
        {
            try
            {
                var bridge = Plugin?.DelegateBridge;
                if (bridge == null) return;
                // Uses the same lookup as BridgeAttach, reading a public Detach property that must
                // hold an Action<string>.
                var detachMethod = bridge.GetType().GetProperty("Detach")?.GetValue(bridge) as Action<string>;
                detachMethod?.Invoke(name);
            }
            catch (Exception)
            {
                // Non-critical
            }
        }

        /// <summary>
        /// Task.Run returns at once and the task is discarded, so callers cannot wait for the send
        /// to finish.
        /// </summary>
        public void UnlockDeviceOnPluginExit()
        {
            // Fire and forget, best effort
            Task.Run(async () =>
            {
                var device = HIDDeviceManager.Instance.CurrentDevice as DRADARIOPorsche911CupDevice;
                if (device != null)
                {
                    try
                    {
                        await device.SendTabExitButtonConfigAsync();
                    }
                    catch (Exception)
                    {
                        // Non-critical: device may have already been removed
                    }
                }
            });
        }

        public void Shutdown()
        {
            // Handlers are removed before the manager stops watching and disconnects, so events
            // raised by those calls do not reach this instance.
            _deviceManager.DeviceConnected -= OnDeviceConnected;
            _deviceManager.DeviceDisconnected -= OnDeviceDisconnected;

            _deviceManager.StopWatching();
            _deviceManager.DisconnectCurrentDevice();

            _diagnosticsTimer?.Stop();

            if (_diagnosticsTimer != null)
            {
                _diagnosticsTimer.Elapsed -= OnDiagnosticsTimerTick;
                _diagnosticsTimer.Dispose();
                // Clearing the field turns the timer's null-conditional calls elsewhere into
                // no-ops after shutdown.
                _diagnosticsTimer = null;
            }
        }
        #endregion

        #region IDisposable
        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // The current page is disposed before Shutdown, and the _disposed guard lets
                    // this whole block run only once.
                    _currentViewModel?.Dispose();
                    Shutdown();
                }
                _disposed = true;
            }
        }
        #endregion
    }
}
