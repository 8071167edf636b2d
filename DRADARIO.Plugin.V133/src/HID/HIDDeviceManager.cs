/*
 * Keeps at most one connected wheel device for the whole process, reached through the lazily
 * created Instance, and reconnects it automatically. StartWatching makes a first
 * TryConnectToDevice call and starts a five-second timer. Each tick does one of two things: it
 * checks that the current device is still enumerated and still reports connected, or, when there
 * is no device, it probes every registered factory and queues a connection attempt. All reads and
 * writes of _currentDevice go through _deviceLock. Connect, disconnect and the DeviceConnected and
 * DeviceDisconnected events are pushed onto the WPF dispatcher thread, so subscribers can touch UI
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DRADARIO.Plugin.V133.HID.Interfaces;
using DRADARIO.Plugin.V133.HID.Types;
using HidLibrary;

namespace DRADARIO.Plugin.V133.HID
{
    /// <summary>
    /// Manages HID device discovery and connection lifecycle
    /// </summary>
    public class HIDDeviceManager : IDisposable
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode runs the private constructor only once, on first
        /// Instance access, even when several threads ask for it at the same time.
        /// </summary>
        private static readonly Lazy<HIDDeviceManager> _instance = new Lazy<HIDDeviceManager>(() => new HIDDeviceManager());

        private IHIDDevice _currentDevice;
        private readonly object _deviceLock = new object();
        /// <summary>
        /// Maps each supported wheel type to a factory that builds a fresh, unconnected device.
        /// TryConnectToDevice tries the factories in dictionary order and keeps the first device
        /// that connects. GetAvailableDeviceTypes builds throwaway instances only to read their
        /// vendor and product IDs.
        /// </summary>
        private readonly Dictionary<DeviceType, Func<IHIDDevice>> _deviceFactories;
        private readonly System.Timers.Timer _watchdogTimer;
        private bool _isWatching = false;
        private bool _disposed = false;

        private HIDDeviceManager()
        {
            
            _deviceFactories = new Dictionary<DeviceType, Func<IHIDDevice>>
            {
                { DeviceType.DRADARIO_Porsche_911_Cup, () => new DRADARIOPorsche911CupDevice() },
            };
            
            // Initialize watchdog timer (5 second intervals)
            _watchdogTimer = new System.Timers.Timer(5000);
            _watchdogTimer.Elapsed += OnWatchdogTick;
            // AutoReset makes Elapsed repeat every 5000 ms until StopWatching is called; Elapsed
            // runs on a thread-pool thread, not the UI thread.
            _watchdogTimer.AutoReset = true;
            
            // Don't start watching automatically - wait for explicit start
        }

        public static HIDDeviceManager Instance => _instance.Value;

        /// <summary>
        /// Gets the currently connected device (thread-safe)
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
        /// Gets whether any device is connected (thread-safe)
        /// </summary>
        public bool IsDeviceConnected
        {
            get
            {
                lock (_deviceLock)
                {
                    // A null device counts as not connected.
                    return _currentDevice?.IsConnected ?? false;
                }
            }
        }

        /// <summary>
        /// Event fired when a device is connected
        /// </summary>
        public event EventHandler<IHIDDevice> DeviceConnected;

        /// <summary>
        /// Event fired when the current device is disconnected
        /// </summary>
        public event EventHandler DeviceDisconnected;

        /// <summary>
        /// Starts the watchdog timer for automatic device connection monitoring (5-second intervals)
        /// </summary>
        public void StartWatching()
        {
            // Repeated calls do nothing, so the timer is started and the first connection attempt
            // made only once per start.
            if (!_isWatching)
            {
                _isWatching = true;
                _watchdogTimer.Start();
                Debug.WriteLine("[HIDDeviceManager] Watchdog started");
                
                // Do initial connection attempt
                TryConnectToDevice();
            }
        }
        
        /// <summary>
        /// Stops the watchdog timer
        /// </summary>
        public void StopWatching()
        {
            if (_isWatching)
            {
                _isWatching = false;
                _watchdogTimer.Stop();
                Debug.WriteLine("[HIDDeviceManager] Watchdog stopped");
            }
        }

        /// <summary>
        /// Attempts to discover and connect to a HID device (thread-safe)
        /// </summary>
        public bool TryConnectToDevice()
        {
            lock (_deviceLock)
            {
                // Returns early without touching a healthy connection, so repeated watchdog or UI
                // calls cost only a lock and a property read.
                if (_currentDevice?.IsConnected == true)
                {
                    Debug.WriteLine("[HIDDeviceManager] Device already connected");
                    return true;
                }

                // Ensure any existing device is disconnected first
                if (_currentDevice != null)
                {
                    Debug.WriteLine("[HIDDeviceManager] Disconnecting existing device before retry");
                    // A device object that exists but reports disconnected is torn down first, so
                    // its event subscription and HID handles are released before a new instance
                    // replaces it.
                    DisconnectCurrentDeviceInternal();
                }

                foreach (var factory in _deviceFactories)
                {
                    try
                    {
                        Debug.WriteLine($"[HIDDeviceManager] Attempting to create device {factory.Key}");
                        
                        // Each attempt gets a new device object. One that fails to connect is
                        // disposed right away and the loop moves to the next factory, while an
                        // exception is only logged before moving on.
                        var device = factory.Value();
                        Debug.WriteLine($"[HIDDeviceManager] Trying to connect to {factory.Key}");
                        
                        if (device.Connect())
                        {
                            _currentDevice = device;
                            // The manager listens for the device's own loss of connection, so
                            // OnDeviceConnectionChanged can queue a cleanup without waiting for
                            // the next tick.
                            _currentDevice.ConnectionChanged += OnDeviceConnectionChanged;
                            
                            Debug.WriteLine($"[HIDDeviceManager] Successfully connected to {factory.Key}");
                            
                            // Call the event on the main thread to avoid UI issues
                            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                // Raised later on the dispatcher, after the lock has been
                                // released; when no WPF Application exists, the event is never
                                // raised.
                                DeviceConnected?.Invoke(this, device);
                            }));
                            
                            return true;
                        }
                        else
                        {
                            Debug.WriteLine($"[HIDDeviceManager] Failed to connect to {factory.Key}");
                            device.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"[HIDDeviceManager] Exception connecting to {factory.Key}: {ex.Message}");
                    }
                }
                
                Debug.WriteLine("[HIDDeviceManager] No devices could be connected");
                return false;
            }
        }

        /// <summary>
        /// Disconnects the current device (thread-safe)
        /// </summary>
        public void DisconnectCurrentDevice()
        {
            lock (_deviceLock)
            {
                DisconnectCurrentDeviceInternal();
            }
        }

        /// <summary>
        /// Callers must already hold _deviceLock. It unsubscribes before calling Disconnect, so the
        /// device's own ConnectionChanged(false) does not queue a second cleanup through
        /// OnDeviceConnectionChanged.
        /// </summary>
        private void DisconnectCurrentDeviceInternal()
        {
            if (_currentDevice != null)
            {
                try
                {
                    Debug.WriteLine($"[HIDDeviceManager] Disconnecting device: {_currentDevice.GetType().Name}");
                    
                    _currentDevice.ConnectionChanged -= OnDeviceConnectionChanged;
                    
                    if (_currentDevice.IsConnected)
                    {
                        _currentDevice.Disconnect();
                    }
                    
                    _currentDevice.Dispose();
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"[HIDDeviceManager] Error during disconnect: {ex.Message}");
                }
                finally
                {
                    // Runs even if Disconnect or Dispose throws, so the slot is always cleared and
                    // DeviceDisconnected is always queued once a device existed.
                    _currentDevice = null;
                    Debug.WriteLine("[HIDDeviceManager] Device disconnected and disposed");
                    
                    // Call the event on the main thread to avoid UI issues
                    System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        DeviceDisconnected?.Invoke(this, EventArgs.Empty);
                    }));
                }
            }
        }

        private void OnWatchdogTick(object sender, System.Timers.ElapsedEventArgs e)
        {
            // A callback already queued on the thread pool can still run after StopWatching, so
            // the flag is checked again here.
            if (!_isWatching) return;
            
            try
            {
                lock (_deviceLock)
                {
                    if (_currentDevice != null)
                    {
                        // Check device health - if device says it's connected, verify it's still physically present
                        if (!IsDevicePhysicallyPresent(_currentDevice))
                        {
                            Debug.WriteLine("[HIDDeviceManager] Device physically disconnected");
                            // BeginInvoke only queues the work and returns, so this tick releases
                            // _deviceLock before the dispatcher thread takes it again in
                            // DisconnectCurrentDevice.
                            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                DisconnectCurrentDevice();
                            }));
                        }
                        else if (!_currentDevice.IsConnected)
                        {
                            // A device that the OS still enumerates but that reports IsConnected
                            // as false is cleaned up the same way, leaving the slot empty for a
                            // later tick to reconnect.
                            Debug.WriteLine("[HIDDeviceManager] Device reports as disconnected");
                            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                DisconnectCurrentDevice();
                            }));
                        }
                    }
                    else
                    {
                        // No current device - look for new devices
                        var availableDevices = GetAvailableDeviceTypes();
                        // Nothing is queued while no registered wheel is enumerated, so an
                        // unplugged state costs one enumeration per factory every five seconds.
                        if (availableDevices.Count > 0)
                        {
                            Debug.WriteLine($"[HIDDeviceManager] Found {availableDevices.Count} available device(s), attempting connection");
                            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                TryConnectToDevice();
                            }));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[HIDDeviceManager] Watchdog error: {ex.Message}");
            }
        }

        private void OnDeviceConnectionChanged(object sender, bool connected)
        {
            Debug.WriteLine($"[HIDDeviceManager] Device connection changed: {connected}");
            
            // Events from a device that is no longer current are ignored, and connected=true needs
            // no action; only a loss of connection on the current device queues cleanup.
            if (!connected && sender == _currentDevice)
            {
                // Current device disconnected - disconnect and clean up
                Debug.WriteLine("[HIDDeviceManager] Device connection lost");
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
                // Presence means any HID device with the same vendor and product ID is enumerated,
                // not necessarily the same physical unit or open handle.
                var devices = HidLibrary.HidDevices.Enumerate(device.VendorId, device.ProductId);
                bool isPresent = devices.Any();
                
                if (!isPresent)
                {
                    Debug.WriteLine($"[HIDDeviceManager] Device {device.VendorId:X4}:{device.ProductId:X4} not physically present");
                }
                
                return isPresent;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[HIDDeviceManager] Error checking device presence: {ex.Message}");
                // An enumeration failure counts as absent, so on a watchdog tick it leads to the
                // current device being disconnected.
                return false;
            }
        }
        
        private List<DeviceType> GetAvailableDeviceTypes()
        {
            var availableTypes = new List<DeviceType>();
            
            foreach (var factory in _deviceFactories)
            {
                try
                {
                    // The temporary device exists only to supply VendorId and ProductId for the
                    // presence check, and it is disposed whether or not the wheel is found.
                    var tempDevice = factory.Value();
                    if (IsDevicePhysicallyPresent(tempDevice))
                    {
                        availableTypes.Add(factory.Key);
                        Debug.WriteLine($"[HIDDeviceManager] Found available device type: {factory.Key}");
                    }
                    tempDevice.Dispose();
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"[HIDDeviceManager] Error checking device availability for {factory.Key}: {ex.Message}");
                }
            }
            
            return availableTypes;
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                // The watchdog is stopped before the timer is disposed and the device released, so
                // no new tick starts a connection during teardown; later calls do nothing because
                // of _disposed.
                StopWatching();
                _watchdogTimer?.Dispose();
                DisconnectCurrentDevice();
                _disposed = true;
            }
        }
    }
}
