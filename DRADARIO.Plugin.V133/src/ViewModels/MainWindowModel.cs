/*
 * Drives the configuration window: it swaps views through a type-keyed factory, follows the HID
 * device manager's connect and disconnect events, and keeps the shared settings matched to the
 * device. On connect it requests a theme, sends an unlock, publishes device values through the
 * plugin's delegate bridge, and loads device information and configuration. On disconnect it
 * withdraws those values and resets the settings. A one-second timer polls diagnostics; it starts
 * when the Device Information view is shown with a device connected and stops on other views, on
 * disconnect and when the router panel goes inactive. Dispose or application exit runs Shutdown
 * once.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using DRADARIO.Plugin.V133.HID;
using DRADARIO.Plugin.V133.HID.Types;
using DRADARIO.Plugin.V133.HID.Interfaces;
using DRADARIO.Plugin.V133.Common.Utilities;

namespace DRADARIO.Plugin.V133.ViewModels
{
    /// <summary>
    /// Main window model for the Configuration Center
    /// Manages navigation between different ViewModels and device operations
    /// </summary>
    public class MainWindowModel : ViewModelBase
    {
        /// <summary>
        /// This is the same singleton the handlers reach through HIDDeviceManager.Instance, kept
        /// here for subscribing and unsubscribing.
        /// </summary>
        private readonly HIDDeviceManager _deviceManager;
        private ViewModelBase _currentViewModel;

        /// <summary>
        /// Diagnostics polling timer (1 Hz).
        /// Polls are skipped during device transfer states (EEPROM/Calibrating/Busy).
        /// </summary>
        private System.Timers.Timer _diagnosticsTimer;
        /// <summary>
        /// Interval in milliseconds; with AutoReset set in the constructor, the timer fires every
        /// 1000 ms until it is stopped.
        /// </summary>
        private const int DIAGNOSTICS_POLL_MS = 1000;

        /// <summary>
        /// Dictionary mapping ViewModel types to their factory methods
        /// </summary>
        private readonly Dictionary<Type, Func<ViewModelBase>> _viewModelFactory;

        /// <summary>
        /// Current ViewModel being displayed
        /// </summary>
        public ViewModelBase CurrentViewModel
        {
            get => _currentViewModel;
            // Assigns and notifies without an equality check, and does not dispose the old view
            // model; CreateViewModel disposes it before building the replacement.
            set
            {
                _currentViewModel = value;
                OnPropertyChanged(nameof(CurrentViewModel));

                // Start/stop diagnostics polling based on the active ViewModel
                if (value is DeviceInformationsViewModel && _deviceManager?.IsDeviceConnected == true)
                    _diagnosticsTimer?.Start();
                else
                    _diagnosticsTimer?.Stop();
            }
        }

        /// <summary>
        /// Event handling theme changes
        /// </summary>
        public event EventHandler<DeviceType?> ThemeChangeRequested;

        /// <summary>
        /// Device connection status
        /// </summary>
        public bool IsDeviceConnected => _deviceManager?.IsDeviceConnected ?? false;

        /// <summary>
        /// Command to navigate between screens
        /// </summary>
        public ICommand NavigateCommand { get; }

        /// <summary>
        /// Reference to plugin settings for shared state access
        /// </summary>
        public DRADARIOPluginSettings Settings { get; private set; }

        /// <summary>
        /// Reference to plugin instance for DelegateBridge access
        /// </summary>
        public DRADARIOPlugin Plugin { get; }

        /// <summary>
        /// Indicates whether the object has been disposed
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// Whether the router panel (Device Info / Buttons / Clutch / Power Health) is the
        /// currently-active item in MainWindow.
        /// </summary>
        private bool _routerPanelVisible = true;

        /// <summary>
        /// Constructor with dependency injection of plugin settings
        /// </summary>
        public MainWindowModel(DRADARIOPlugin plugin, DRADARIOPluginSettings settings)
        {
            // Both are used before the constructor returns (PluginManager for the exit hook,
            // Settings by the factories), so null is rejected up front.
            Plugin = plugin ?? throw new ArgumentNullException(nameof(plugin));
            Settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _deviceManager = HIDDeviceManager.Instance;

            // Navigate expects a Type as its command parameter and throws for anything else.
            NavigateCommand = new RelayCommand(Navigate);

            // Initialize ViewModel factory with settings dependency injection
            _viewModelFactory = new Dictionary<Type, Func<ViewModelBase>>
            {
                [typeof(DeviceInformationsViewModel)] = () => new DeviceInformationsViewModel(Settings),
                [typeof(ClutchCalibrationViewModel)] = () => new ClutchCalibrationViewModel(Settings),
                [typeof(PowerHealthViewModel)] = () => new PowerHealthViewModel(Settings),
                [typeof(ButtonsConfigurationViewModel)] = () => new ButtonsConfigurationViewModel(Settings),
                [typeof(FirmwareUpdateViewModel)] = () => new FirmwareUpdateViewModel(Settings)
            };

            // These handlers are subscribed before StartWatching at the end of the constructor;
            // Shutdown removes both.
            _deviceManager.DeviceConnected += OnDeviceConnected;
            _deviceManager.DeviceDisconnected += OnDeviceDisconnected;

            // Subscribe to application exit for proper cleanup
            plugin.PluginManager.ApplicationExit += OnApplicationExit;

            // Initialize diagnostics polling timer (1 Hz)
            _diagnosticsTimer = new System.Timers.Timer(DIAGNOSTICS_POLL_MS);
            _diagnosticsTimer.AutoReset = true;
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so the tick handler must
            // marshal settings updates to the UI thread.
            _diagnosticsTimer.Elapsed += OnDiagnosticsTimerTick;

            // Default view: Device Information
            CurrentViewModel = CreateViewModel(typeof(DeviceInformationsViewModel));

            // Start watching for device connections
            _deviceManager.StartWatching();
            // Only sets the connection flag and the placeholder strings; delegates, device info
            // and configuration are loaded by OnDeviceConnected.
            UpdateConnectionStatus();
        }

        /// <summary>
        /// Handler called when a device connects
        /// </summary>
        private async void OnDeviceConnected(object sender, IHIDDevice device)
        {
            // A device without DeviceInfo passes a null type to ThemeChangeRequested listeners.
            ChangeThemeForDevice(device.DeviceInfo?.DeviceType);

            // Auto-unlock device if it was locked from previous session
            // Device stays locked even after app closes (it's in config mode)
            await UnlockDeviceIfNeededAsync(device);

            // The timer is stopped before the bridge attach and the reloads, and is restarted
            // below only if the Device Information view is current and the router panel shown.
            _diagnosticsTimer?.Stop();

            AttachDelegate();

            // Settings writes go through the dispatcher so they run on the UI thread, whichever
            // thread resumes after the await. With no WPF Application the block is skipped.
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                UpdateConnectionStatus();
                // Neither task is awaited: Invoke returns once each one reaches its first await or
                // finishes, and both catch their own exceptions.
                RefreshDeviceInfoAsync();
                LoadDeviceConfigurationAsync();
            });

            // Start polling immediately if the Device Information tab is already on screen and
            // the router panel is shown.
            if (_currentViewModel is DeviceInformationsViewModel && _routerPanelVisible)
                _diagnosticsTimer?.Start();
        }

        /// <summary>
        /// Unlocks device if it was left locked from previous session
        /// </summary>
        private async Task UnlockDeviceIfNeededAsync(IHIDDevice device)
        {
            // Only the Porsche device type is sent the unlock; other devices pass straight
            // through.
            if (device is DRADARIOPorsche911CupDevice porscheDevice)
            {
                try
                {
                    System.Diagnostics.Debug.WriteLine("[MainWindowModel] Attempting to unlock device...");
                    // SendTabExitButtonConfigAsync serves as the unlock, and the 100 ms pause that
                    // follows delays the delegate attach and the reads.
                    await porscheDevice.SendTabExitButtonConfigAsync();
                    await Task.Delay(100);
                    System.Diagnostics.Debug.WriteLine("[MainWindowModel] Device unlocked successfully");
                }
                catch (Exception ex)
                {
                    // A failure is logged and swallowed so the connect handler still attaches
                    // delegates and loads data.
                    System.Diagnostics.Debug.WriteLine($"[MainWindowModel] Device unlock attempt failed (normal if not locked): {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Handler called when a device disconnects
        /// </summary>
        private void OnDeviceDisconnected(object sender, EventArgs e)
        {
            // Polling stops before the published values are withdrawn and the settings are reset
            // to placeholders.
            _diagnosticsTimer?.Stop();
            DetachDelegate();

            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                UpdateConnectionStatus();
            });
        }

        /// <summary>
        /// Called when the router panel becomes active or inactive on MainWindow.
        /// Pauses diagnostics polling while the panel is not active.
        /// </summary>
        public void OnRouterPanelActivated(bool active)
        {
            _routerPanelVisible = active;
            // Resuming needs both the Device Information view and a connected device; going
            // inactive always stops the timer.
            if (active)
            {
                // Resume polling only if we're actually on Device Information tab and connected.
                if (_currentViewModel is DeviceInformationsViewModel && _deviceManager?.IsDeviceConnected == true)
                    _diagnosticsTimer?.Start();
            }
            else
            {
                _diagnosticsTimer?.Stop();
            }
        }

        /// <summary>
        /// Handler for application exit - ensures proper cleanup
        /// </summary>
        private void OnApplicationExit(object sender, EventArgs e)
        {
            System.Diagnostics.Debug.WriteLine("[MainWindowModel] Application exiting, disposing...");
            // Dispose runs Shutdown only once, so a later Dispose call by the owner does nothing
            // more.
            Dispose();
        }

        /// <summary>
        /// Updates the connection status of the device
        /// </summary>
        private void UpdateConnectionStatus()
        {
            var device = HIDDeviceManager.Instance.CurrentDevice;
            // A null device counts as disconnected.
            Settings.IsDeviceConnected = device?.IsConnected ?? false;

            // Clear device-specific data when disconnected
            if (!Settings.IsDeviceConnected)
            {
                // Placeholders replace stale identity values from the last device; the diagnostics
                // values in Settings are left as they were.
                Settings.DeviceName = "No Device Connected";
                Settings.FirmwareVersion   = "N/A";
                Settings.ProtocolVersion   = "N/A";
                Settings.SerialNumber      = "N/A";
            }
        }

        private async Task RefreshDeviceInfoAsync()
        {
            var device = HIDDeviceManager.Instance.CurrentDevice;
            // When the device is null or disconnected, the settings fall back to the placeholders
            // instead of querying.
            if (device?.IsConnected != true)
            {
                UpdateConnectionStatus();
                return;
            }
            try
            {
                System.Diagnostics.Debug.WriteLine("[DeviceInformations] Refreshing device info...");
                // A null result keeps the previous values; a null field becomes "Unknown", not the
                // "N/A" used when disconnected.
                var deviceInfo = await device.GetDeviceInfoAsync();
                if (deviceInfo != null)
                {
                    Settings.DeviceName = deviceInfo.Name ?? "Unknown";
                    Settings.FirmwareVersion = deviceInfo.FirmwareVersion ?? "Unknown";
                    Settings.ProtocolVersion = deviceInfo.ProtocolVersion ?? "Unknown";
                    Settings.SerialNumber = deviceInfo.SerialNumber ?? "Unknown";
                    System.Diagnostics.Debug.WriteLine($"[DeviceInformations] Device info loaded: {Settings.DeviceName}, FW: {Settings.FirmwareVersion}");
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged; the caller does not await this task, so nothing else
                // would observe them.
                System.Diagnostics.Debug.WriteLine($"[DeviceInformations] Error loading device info: {ex.Message}");
            }
        }

        private async Task LoadDeviceConfigurationAsync()
        {
            // Load device configuration and expose it to SimHub
            var device = HIDDeviceManager.Instance.CurrentDevice;
            // Configuration is read only from the Porsche device type.
            if (device is DRADARIOPorsche911CupDevice porscheDevice)
            {
                try
                {
                    System.Diagnostics.Debug.WriteLine("[MainWindowModel] Loading device configuration...");
                    var config = await porscheDevice.GetConfigurationAsync();
                    if (config != null)
                    {
                        // The configuration is stored before diagnostics are applied and before
                        // the Porsche delegates are attached again; those getters read
                        // PorscheCurrentConfiguration each time they are queried.
                        Settings.PorscheCurrentConfiguration = config;
                        Settings.ApplyDiagnostics(config.Diagnostics);
                        UpdatePorscheDelegates();
                        System.Diagnostics.Debug.WriteLine("[MainWindowModel] Configuration loaded and exposed to SimHub");
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"[MainWindowModel] Error loading configuration: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Timer tick handler for diagnostics polling.
        /// Settings updates are dispatched onto the UI thread.
        /// Skips polling during device transfer states (EEPROM/Calibrating/Busy).
        /// </summary>
        private async void OnDiagnosticsTimerTick(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Guard against overlapping ticks spawning concurrent HID reads — on slow or
            // unplugged hardware a poll can outlast one second.
            if (System.Threading.Interlocked.Exchange(ref _diagnosticsPollInFlight, 1) == 1)
                return;
            // From here the flag is 1, and the finally block sets it back to 0 on every path,
            // including skipped states and exceptions.
            try
            {
                var device = HIDDeviceManager.Instance.CurrentDevice;
                // A tick queries the device only when it is a connected Porsche device that is not
                // writing EEPROM, calibrating or busy. Otherwise the tick ends and the timer tries
                // again a second later.
                if (device is DRADARIOPorsche911CupDevice porsche
                    && porsche.IsConnected
                    && porsche.CurrentState != DeviceState.WritingEEPROM
                    && porsche.CurrentState != DeviceState.Calibrating
                    && porsche.CurrentState != DeviceState.Busy)
                {
                    var diag = await porsche.RefreshDiagnosticsAsync();
                    if (diag != null)
                    {
                        // A null diagnostics result leaves the settings unchanged. A non-null one
                        // is applied on the UI thread, and Invoke blocks the tick until that is
                        // done.
                        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                        {
                            Settings.ApplyDiagnostics(diag);
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and the next tick tries again.
                System.Diagnostics.Debug.WriteLine($"[MainWindowModel] Diagnostics poll error: {ex.Message}");
            }
            finally
            {
                System.Threading.Interlocked.Exchange(ref _diagnosticsPollInFlight, 0);
            }
        }

        /// <summary>
        /// 0 means no poll is running and 1 means one is in flight; it is an int because
        /// Interlocked.Exchange needs a ref to one.
        /// </summary>
        private int _diagnosticsPollInFlight;

        /// <summary>
        /// Command to navigate to a ViewModel
        /// </summary>
        private void Navigate(object viewModelType)
        {
            // Anything other than a Type, such as a string name, throws here; a Type without a
            // factory throws in CreateViewModel.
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
        /// Gets or creates an instance of the requested ViewModel
        /// </summary>
        private ViewModelBase CreateViewModel(Type type)
        {
            // Just dispose the current VM - factory will create a new instance with proper dependencies
            _currentViewModel?.Dispose();

            // No instance is cached: every call disposes the current view model and builds a fresh
            // one, so navigating to the view already shown rebuilds it.
            if (_viewModelFactory.TryGetValue(type, out var factory))
            {
                return factory();
            }

            throw new InvalidOperationException($"No factory defined for ViewModel type {type}");
        }

        /// <summary>
        /// Triggers the theme change event
        /// </summary>
        private void ChangeThemeForDevice(DeviceType? deviceType)
        {
            // Raised synchronously on the calling thread; OnDeviceConnected calls it before
            // sending the unlock.
            ThemeChangeRequested?.Invoke(this, deviceType);
        }

        /// <summary>
        /// Publishes the device properties to SimHub, then the DRADARIO.Porsche_911_* delegates.
        /// Each attach is wrapped in try/catch via BridgeAttach so a single failure
        /// does not prevent the remaining attaches.
        /// </summary>
        private void AttachDelegate()
        {
            // Static device properties
            BridgeAttach("DRADARIO.DeviceName", typeof(string), () => Settings?.DeviceName ?? "");
            // Each getter reads Settings when queried, so the host sees later changes without a
            // new attach; null values become an empty string or false.
            BridgeAttach("DRADARIO.FirmwareVersion", typeof(string), () => Settings?.FirmwareVersion ?? "");
            BridgeAttach("DRADARIO.SerialNumber", typeof(string), () => Settings?.SerialNumber ?? "");
            BridgeAttach("DRADARIO.IsDeviceConnected", typeof(bool), () => Settings?.IsDeviceConnected ?? false);

            // The Porsche entries are attached for any connected device type, not only the Porsche
            // one.
            UpdatePorscheDelegates();
        }

        private void UpdatePorscheDelegates()
        {
            // MagicFlag delegates for all 30 inputs (20 buttons + 10 encoders)
            for (int i = 0; i < DRADARIOPorscheConfiguration.ButtonCount; i++)
            {
                // This is a copy made per iteration, because the lambdas run later, when the host
                // queries them.
                int index = i; // Capture for lambda
                // Button names are 1-based and encoder names 0-based, so index 0 publishes
                // Porsche_911_Button1 and Porsche_911_Encoder0. A missing configuration or entry
                // yields default(MagicFlag) cast to int.
                BridgeAttach($"DRADARIO.Porsche_911_Button{i+1}.MagicFlag", typeof(int),
                    () => (int)(Settings?.PorscheCurrentConfiguration?.Buttons?[index]?.MagicFlag ?? default(MagicFlag)));
            }
            for (int i = 0; i < DRADARIOPorscheConfiguration.EncoderCount; i++)
            {
                int index = i;
                BridgeAttach($"DRADARIO.Porsche_911_Encoder{i}.MagicFlag", typeof(int),
                    () => (int)(Settings?.PorscheCurrentConfiguration?.Encoders?[index]?.MagicFlag ?? default(MagicFlag)));
            }

            // Clutch enabled flag
            BridgeAttach("DRADARIO.Porsche_911_Clutch.Enabled", typeof(bool),
                () => Settings?.PorscheCurrentConfiguration?.Clutches?.ClutchesEnabled ?? false);

            // Rails 5V / 3V3 mV readings
            BridgeAttach("DRADARIO.Porsche_911_Rail5V.Millivolts", typeof(int), () => Settings?.Rail5VMillivolts ?? 0);
            // Millivolt readings and the raw ADC counts below are published as separate int
            // properties; a null Settings gives 0.
            BridgeAttach("DRADARIO.Porsche_911_Rail3V3.Millivolts", typeof(int), () => Settings?.Rail3V3Millivolts ?? 0);
            // Rails raw ADC values
            BridgeAttach("DRADARIO.Porsche_911_Rail5V.RawAdc", typeof(int), () => Settings?.Rail5VRawAdc ?? 0);
            BridgeAttach("DRADARIO.Porsche_911_Rail3V3.RawAdc", typeof(int), () => Settings?.Rail3V3RawAdc ?? 0);

            // LED current load (mA)
            BridgeAttach("DRADARIO.Porsche_911_LedsLoad.Milliamps", typeof(int), () => Settings?.LedsLoadMilliamps ?? 0);
        }

        /// <summary>
        /// These names must match those in AttachDelegate and UpdatePorscheDelegates exactly,
        /// including the 1-based button and 0-based encoder numbering.
        /// </summary>
        private void DetachDelegate()
        {
            BridgeDetach("DRADARIO.DeviceName");
            BridgeDetach("DRADARIO.FirmwareVersion");
            BridgeDetach("DRADARIO.SerialNumber");
            BridgeDetach("DRADARIO.IsDeviceConnected");

            // Detach MagicFlag delegates for all 30 inputs
            for (int i = 0; i < DRADARIOPorscheConfiguration.ButtonCount; i++)
            {
                BridgeDetach($"DRADARIO.Porsche_911_Button{i+1}.MagicFlag");
            }
            for (int i = 0; i < DRADARIOPorscheConfiguration.EncoderCount; i++)
            {
                BridgeDetach($"DRADARIO.Porsche_911_Encoder{i}.MagicFlag");
            }
            BridgeDetach("DRADARIO.Porsche_911_Clutch.Enabled");
            // Detach rails and LEDs load delegates
            BridgeDetach("DRADARIO.Porsche_911_Rail5V.Millivolts");
            BridgeDetach("DRADARIO.Porsche_911_Rail3V3.Millivolts");
            BridgeDetach("DRADARIO.Porsche_911_Rail5V.RawAdc");
            BridgeDetach("DRADARIO.Porsche_911_Rail3V3.RawAdc");
            BridgeDetach("DRADARIO.Porsche_911_LedsLoad.Milliamps");
        }

        /// <summary>
        /// Wrapper around DelegateBridge.Attach via reflection so the plugin compiles
        /// even if the bridge's exact method signature changes between SimHub builds.
        /// </summary>
        private void BridgeAttach(string name, Type propType, Func<object> getter)
        {
            try
            {
                // Reads a property named Attach on the bridge object and calls its value as a
                // delegate. If the property is missing or its value is not exactly Action<string,
                // Type, Func<object>>, the cast yields null and nothing is attached, with no log.
                var bridge = Plugin?.DelegateBridge;
                // With no bridge, the call returns silently.
                if (bridge == null) return;
                var attach = bridge.GetType().GetProperty("Attach")?.GetValue(bridge)
                    as Action<string, Type, Func<object>>;
                attach?.Invoke(name, propType, getter);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[MainWindowModel] BridgeAttach({name}) failed: {ex.Message}");
            }
        }

        private void BridgeDetach(string name)
        {
            try
            {
                var bridge = Plugin?.DelegateBridge;
                if (bridge == null) return;
                // Same lookup as BridgeAttach, for a property named Detach holding an
                // Action<string>; a mismatch detaches nothing.
                var detach = bridge.GetType().GetProperty("Detach")?.GetValue(bridge)
                    as Action<string>;
                detach?.Invoke(name);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[MainWindowModel] BridgeDetach({name}) failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Unlocks device if it was left in locked state from previous session
        /// Called on plugin exit to ensure device is unlocked
        /// </summary>
        public void UnlockDeviceOnPluginExit()
        {
            // Unlock device if needed (fire-and-forget on shutdown)
            _ = Task.Run(async () =>
            {
                // Runs on the thread pool and is not awaited, so the method returns at once and
                // the send may still be in flight while shutdown proceeds.
                var device = HIDDeviceManager.Instance.CurrentDevice;
                if (device is DRADARIOPorsche911CupDevice porscheDevice)
                {
                    try
                    {
                        await porscheDevice.SendTabExitButtonConfigAsync();
                        System.Diagnostics.Debug.WriteLine("[MainWindowModel] Device unlocked on plugin exit");
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"[MainWindowModel] Failed to unlock on exit: {ex.Message}");
                    }
                }
            });
        }

        /// <summary>
        /// Cleanly shutdown plugin and release resources
        /// </summary>
        public void Shutdown()
        {
            // Handlers are removed before DisconnectCurrentDevice, so any disconnect event it
            // raises no longer reaches this model.
            _deviceManager.DeviceConnected -= OnDeviceConnected;
            _deviceManager.DeviceDisconnected -= OnDeviceDisconnected;

            // Stop watching and disconnect the current device
            _deviceManager.StopWatching();
            _deviceManager.DisconnectCurrentDevice();

            // Stop and dispose diagnostics timer
            if (_diagnosticsTimer != null)
            {
                _diagnosticsTimer.Stop();
                _diagnosticsTimer.Elapsed -= OnDiagnosticsTimerTick;
                _diagnosticsTimer.Dispose();
                // Setting the field to null turns the later ?. calls in the setter and handlers
                // into no-ops.
                _diagnosticsTimer = null;
            }
        }

        /// <summary>
        /// Releases all resources used by the object
        /// </summary>
        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and, optionally, managed resources
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeat calls, from OnApplicationExit and from the owner, do nothing.
            // With disposing false, Shutdown is skipped but the object is still marked disposed.
            if (!_disposed)
            {
                if (disposing)
                {
                    _currentViewModel?.Dispose();
                    Shutdown();
                }

                _disposed = true;
            }
        }
    }
}
