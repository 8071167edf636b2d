/*
 * Keeps one process-wide manager that finds, connects to and watches a single wheel at a time. A
 * lazily created singleton holds a table of device factories, a five-second timer and the current
 * device, and _deviceLock guards access to that device. StartWatching tries a connection at once
 * and then starts the timer. Each tick checks whether the current device is still enumerated by
 * vendor and product ID, or looks for any known device when none is held, and posts the needed
 * disconnect or connect to the WPF dispatcher. Connection events are raised through the dispatcher
 * as well, so nothing happens when no Application exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using DRADARIO.Plugin.V133.HID.Interfaces;
using DRADARIO.Plugin.V133.HID.Types;

namespace DRADARIO.Plugin.V133.HID
{
    /// <summary>
    /// Centralized manager for all HID devices in the DRADARIO SDK plugin.
    /// Handles device enumeration, connection management, and device lifecycle.
    /// </summary>
    public class HIDDeviceManager : IDisposable
    {
        #region Singleton

        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the value once, even when several threads ask
        /// for Instance at the same moment.
        /// </summary>
        private static readonly Lazy<HIDDeviceManager> _instance = new Lazy<HIDDeviceManager>(() => new HIDDeviceManager());

        /// <summary>
        /// Gets the singleton instance of the HIDDeviceManager.
        /// </summary>
        public static HIDDeviceManager Instance => _instance.Value;

        #endregion

        #region Fields

        private IHIDDevice _currentDevice;

        /// <summary>
        /// Factories are tried in enumeration order, and each call builds a fresh, unconnected
        /// device.
        /// </summary>
        private readonly Dictionary<DeviceType, Func<IHIDDevice>> _deviceFactories;
        private readonly Timer _watchdogTimer;
        private bool _isWatching;
        private readonly object _deviceLock = new object();
        private bool _disposed;

        #endregion

        #region Constructor

        private HIDDeviceManager()
        {
            _deviceFactories = new Dictionary<DeviceType, Func<IHIDDevice>>
            {
                { DeviceType.DRADARIO_Porsche_911_Cup, () => new DRADARIOPorsche911CupDevice() },
            };
            // Elapsed runs on a thread-pool thread and repeats because AutoReset is true, which is
            // why tick work is posted to the dispatcher.
            _watchdogTimer = new Timer(5000); // Check every 5 seconds
            _watchdogTimer.Elapsed += OnWatchdogTick;
            _watchdogTimer.AutoReset = true;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the currently active device instance.
        /// </summary>
        public IHIDDevice CurrentDevice
        {
            get
            {
                lock (_deviceLock)
                {
                    return _currentDevice;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether any device is currently connected.
        /// </summary>
        public bool IsDeviceConnected
        {
            get
            {
                lock (_deviceLock)
                {
                    return _currentDevice?.IsConnected ?? false;
                }
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised when a device is successfully connected.
        /// </summary>
        public event EventHandler<IHIDDevice> DeviceConnected;

        /// <summary>
        /// Raised when the current device is disconnected.
        /// </summary>
        public event EventHandler DeviceDisconnected;

        #endregion

        #region Public Methods

        /// <summary>
        /// Starts device watching/polling.
        /// </summary>
        public void StartWatching()
        {
            if (!_isWatching)
            {
                _isWatching = true;
                _watchdogTimer.Start();
                // The first connection attempt runs synchronously on the caller's thread, so a
                // wheel already plugged in is found without waiting for a tick.
                TryConnectToDevice();
            }
        }

        /// <summary>
        /// Stops device watching/polling.
        /// </summary>
        public void StopWatching()
        {
            if (_isWatching)
            {
                _isWatching = false;
                _watchdogTimer.Stop();
            }
        }

        /// <summary>
        /// Attempts to connect to any available DRADARIO device.
        /// </summary>
        /// <returns>True if a device was successfully connected.</returns>
        public bool TryConnectToDevice()
        {
            lock (_deviceLock)
            {
                // A device that is connected is kept. A device that is held but no longer
                // connected is torn down, so every factory starts from an empty slot.
                if (_currentDevice?.IsConnected == true)
                    return true;

                if (_currentDevice != null)
                    DisconnectCurrentDeviceInternal();

                foreach (KeyValuePair<DeviceType, Func<IHIDDevice>> factory in _deviceFactories)
                {
                    try
                    {
                        IHIDDevice device = factory.Value();
                        // When Connect returns false, the device is disposed and the next factory
                        // is tried. An exception from the factory or from Connect also moves on to
                        // the next type.
                        if (device.Connect())
                        {
                            _currentDevice = device;
                            // Lets a disconnect reported by the device start cleanup.
                            // DisconnectCurrentDeviceInternal removes this handler again before it
                            // disposes the device.
                            _currentDevice.ConnectionChanged += OnDeviceConnectionChanged;

                            // Posted rather than invoked, so handlers run later on the dispatcher
                            // thread, after this method has returned and the lock is released.
                            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                DeviceConnected?.Invoke(this, device);
                            }));

                            return true;
                        }

                        device.Dispose();
                    }
                    catch (Exception)
                    {
                        // Continue to next device type.
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Disconnects the current device if connected.
        /// </summary>
        public void DisconnectCurrentDevice()
        {
            lock (_deviceLock)
            {
                DisconnectCurrentDeviceInternal();
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Callers must hold _deviceLock. The handler is removed first, so a
        /// ConnectionChanged(false) raised by the device's own Disconnect does not queue a second
        /// teardown. The finally block clears the slot and posts DeviceDisconnected even when
        /// Disconnect or Dispose throws.
        /// </summary>
        private void DisconnectCurrentDeviceInternal()
        {
            if (_currentDevice == null)
                return;
                
            try
            {
                _currentDevice.ConnectionChanged -= OnDeviceConnectionChanged;
                if (_currentDevice.IsConnected)
                    _currentDevice.Disconnect();
                _currentDevice.Dispose();
            }
            catch (Exception)
            {
            }
            finally
            {
                _currentDevice = null;
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    DeviceDisconnected?.Invoke(this, EventArgs.Empty);
                }));
            }
        }

        private void OnWatchdogTick(object sender, ElapsedEventArgs e)
        {
            // A tick already queued when StopWatching runs can still arrive, and this check makes
            // it do nothing.
            if (!_isWatching) return;

            try
            {
                lock (_deviceLock)
                {
                    if (_currentDevice != null)
                    {
                        bool isPhysicallyPresent = IsDevicePhysicallyPresent(_currentDevice);

                        // An unplugged device and a device that is present but reports itself
                        // disconnected get the same teardown. On a later tick the slot is null,
                        // and a reconnect is posted if the wheel is still enumerated.
                        if (!isPhysicallyPresent)
                        {
                            // Marshal device disconnection to UI thread to avoid cross-thread disposal
                            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                DisconnectCurrentDevice();
                            }));
                        }
                        else if (!_currentDevice.IsConnected)
                        {
                            // Marshal disconnection of the stale device to UI thread
                            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                DisconnectCurrentDevice();
                            }));
                        }
                    }
                    else
                    {
                        // This only checks presence, using throwaway devices. The actual Connect
                        // happens later in the posted TryConnectToDevice.
                        bool devicesAvailable = GetAvailableDeviceTypes().Count > 0;
                        if (devicesAvailable)
                        {
                            // Marshal connection attempt to UI thread
                            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                TryConnectToDevice();
                            }));
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void OnDeviceConnectionChanged(object sender, bool connected)
        {
            // Reference comparison ignores events from a device that is no longer current, and
            // ignores connected=true notifications.
            if (!connected && sender == _currentDevice)
            {
                // Marshal disconnection to UI thread to avoid cross-thread disposal
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    DisconnectCurrentDevice();
                }));
            }
        }

        private bool IsDevicePhysicallyPresent(IHIDDevice device)
        {
            try
            {
                // Enumerates through HidLibrary by VID/PID, independently of the HidSharp stream
                // the device uses. At least one match counts as present, and any exception counts
                // as absent.
                System.Collections.Generic.IEnumerable<HidLibrary.HidDevice> devices =
                    HidLibrary.HidDevices.Enumerate(device.VendorId, device.ProductId);
                return devices.Any();
            }
            catch (Exception)
            {
                return false;
            }
        }

        private List<DeviceType> GetAvailableDeviceTypes()
        {
            var availableTypes = new List<DeviceType>();

            foreach (KeyValuePair<DeviceType, Func<IHIDDevice>> factory in _deviceFactories)
            {
                try
                {
                    IHIDDevice testDevice = factory.Value();
                    if (IsDevicePhysicallyPresent(testDevice))
                        availableTypes.Add(factory.Key);
                    // The probe device is disposed straight after the presence check and is never
                    // connected.
                    testDevice.Dispose();
                }
                catch (Exception)
                {
                    // Continue checking other device types.
                }
            }

            return availableTypes;
        }

        #endregion

        #region IDisposable Implementation

        /// <summary>
        /// Releases all resources used by the HIDDeviceManager.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                // The timer is stopped first, so no new tick can queue connect or disconnect work
                // while the device is being released. The posted DeviceDisconnected may still run
                // after this method returns.
                StopWatching();
                _watchdogTimer?.Dispose();

                DisconnectCurrentDevice();

                _disposed = true;
            }
        }

        #endregion
    }
}
