using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Windows;
using HidLibrary;
using DRADARIO.Plugin.V1.HID.Interfaces;
using DRADARIO.Plugin.V1.HID.Types;
using Timer = System.Timers.Timer;

namespace DRADARIO.Plugin.V1.HID
{
    /// <summary>
    /// Process-wide singleton that holds at most one device, polls for it every 5 s, and raises
    /// DeviceConnected and DeviceDisconnected on the UI dispatcher.
    /// </summary>
    public class HIDDeviceManager : IDisposable
    {
        /// <summary>
        /// Lazy makes creation thread-safe on the first use of Instance.
        /// </summary>
        private static readonly Lazy<HIDDeviceManager> _instance = new Lazy<HIDDeviceManager>(() => new HIDDeviceManager());

        public static HIDDeviceManager Instance => _instance.Value;

        /// <summary>
        /// Guards _currentDevice between the timer thread and the UI thread.
        /// </summary>
        private readonly object _deviceLock = new object();
        private IHIDDevice _currentDevice;
        /// <summary>
        /// One factory per supported type. TryConnectToDevice tries them in dictionary order and
        /// keeps the first one that connects.
        /// </summary>
        private readonly Dictionary<DeviceType, Func<IHIDDevice>> _deviceFactories;
        private readonly System.Timers.Timer _watchdogTimer;
        private bool _isWatching = false;
        private bool _disposed = false;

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

        public bool IsDeviceConnected
        {
            get
            {
                lock (_deviceLock)
                {
                    return _currentDevice?.IsConnected == true;
                }
            }
        }

        public event EventHandler<IHIDDevice> DeviceConnected;
        public event EventHandler DeviceDisconnected;

        private HIDDeviceManager()
        {
            _deviceFactories = new Dictionary<DeviceType, Func<IHIDDevice>>
            {
                { DeviceType.DRADARIO_Porsche_911_Cup, () => new DRADARIOPorsche911CupDevice() }
            };

            // System.Timers.Timer raises Elapsed on a thread-pool thread, not on the UI thread.
            _watchdogTimer = new Timer(5000); // 5 secondes
            _watchdogTimer.Elapsed += OnWatchdogTick;
            _watchdogTimer.AutoReset = true;
        }

        /// <summary>
        /// Démarre la surveillance des devices (appeler au démarrage de SimHub)
        /// </summary>
        public void StartWatching()
        {
            // Repeated calls do nothing while already watching.
            if (!_isWatching)
            {
                _isWatching = true;
                _watchdogTimer.Start();
                
                // Tentative de connexion immédiate
                TryConnectToDevice();
            }
        }

        /// <summary>
        /// Arrête la surveillance (appeler à la fermeture de SimHub)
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
        /// Tente de se connecter à un device supporté
        /// </summary>
        public bool TryConnectToDevice()
        {
            // The whole attempt runs under the lock so the watchdog cannot swap the device
            // mid-connect.
            lock (_deviceLock)
            {
                // Si on est déjà connecté, rien à faire
                if (_currentDevice?.IsConnected == true)
                    return true;

                // Déconnexion propre si nécessaire
                if (_currentDevice != null)
                {
                    // A device that lost its connection is released, which raises
                    // DeviceDisconnected, before a new one is tried.
                    DisconnectCurrentDeviceInternal();
                }

                // Tentative de connexion pour chaque type de device
                foreach (var factory in _deviceFactories)
                {
                    try
                    {
                        var device = factory.Value();
                        
                        if (device.Connect())
                        {
                            _currentDevice = device;
                            // Subscribed only after Connect succeeds.
                            // DisconnectCurrentDeviceInternal removes it again.
                            _currentDevice.ConnectionChanged += OnDeviceConnectionChanged;
                            
                            // Notifier sur le thread UI
                            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                // Queued with BeginInvoke, so subscribers run on the UI thread
                                // after the lock is released. Without an Application, nothing is
                                // raised.
                                DeviceConnected?.Invoke(this, device);
                            }));
                            
                            return true;
                        }
                        else
                        {
                            // A candidate that fails to connect is disposed. An exception moves on
                            // to the next factory.
                            device.Dispose();
                        }
                    }
                    catch (Exception)
                    {
                        // Continue trying other devices
                    }
                }

                // False when no factory produced a device that connected.
                return false;
            }
        }

        /// <summary>
        /// Déconnecte le device actuel proprement
        /// </summary>
        public void DisconnectCurrentDevice()
        {
            lock (_deviceLock)
            {
                DisconnectCurrentDeviceInternal();
            }
        }

        /// <summary>
        /// Déconnexion interne sans lock (déjà fait par l'appelant)
        /// </summary>
        private void DisconnectCurrentDeviceInternal()
        {
            // The caller must hold _deviceLock. Does nothing when no device is set, so
            // DeviceDisconnected fires once per device.
            if (_currentDevice != null)
            {
                try
                {
                    _currentDevice.ConnectionChanged -= OnDeviceConnectionChanged;
                    
                    if (_currentDevice.IsConnected)
                    {
                        _currentDevice.Disconnect();
                    }
                    
                    _currentDevice.Dispose();
                }
                catch (Exception)
                {
                    // Continue cleanup
                }
                finally
                {
                    // Cleared in finally so the slot is freed even if Disconnect or Dispose
                    // throws.
                    _currentDevice = null;
                    
                    // Notifier sur le thread UI
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Raised through the dispatcher, after the lock is released.
                        DeviceDisconnected?.Invoke(this, EventArgs.Empty);
                    }));
                }
            }
        }

        /// <summary>
        /// Heartbeat pour vérifier la connexion
        /// </summary>
        private void OnWatchdogTick(object sender, ElapsedEventArgs e)
        {
            // Ticks that were already queued when StopWatching ran return here.
            if (!_isWatching) return;

            try
            {
                lock (_deviceLock)
                {
                    if (_currentDevice != null)
                    {
                        // Vérifier si le device physique est encore là
                        if (!IsDevicePhysicallyPresent(_currentDevice))
                        {
                            // Déconnexion physique détectée
                            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                // The release is queued to the UI thread instead of running on the
                                // timer thread, so it happens on a later dispatcher pass.
                                DisconnectCurrentDevice();
                            }));
                        }
                        else if (!_currentDevice.IsConnected)
                        {
                            // La connexion logique a été perdue mais le device est toujours là
                            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                // Same handling when the connection is lost but the hardware still
                                // enumerates. A later tick then finds no device, sees the hardware
                                // and reconnects, so recovery takes about 5–10 s.
                                DisconnectCurrentDevice();
                            }));
                        }
                    }
                    else
                    {
                        // Pas de device connecté, vérifier s'il y en a un de disponible
                        var availableDevices = GetAvailableDeviceTypes();
                        
                        // Only checks presence here. The actual Connect runs on the UI thread.
                        if (availableDevices.Count > 0)
                        {
                            // Un device est disponible, tenter la connexion
                            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                // TryConnectToDevice takes the lock again and returns true at once
                                // if another path has already connected.
                                TryConnectToDevice();
                            }));
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Don't stop watchdog
            }
        }

        /// <summary>
        /// Gestion du changement d'état de connexion du device
        /// </summary>
        private void OnDeviceConnectionChanged(object sender, bool connected)
        {
            // Ignores events from a device that is no longer the current one.
            if (!connected && sender == _currentDevice)
            {
                // Le device s'est déconnecté de manière inattendue
                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    DisconnectCurrentDevice();
                }));
            }
        }

        /// <summary>
        /// Vérifie physiquement si un device est présent
        /// </summary>
        private bool IsDevicePhysicallyPresent(IHIDDevice device)
        {
            try
            {
                // Matches by vendor and product ID only, so any unit with the same IDs counts as
                // present.
                var hidDevices = HidDevices.Enumerate(device.VendorId, device.ProductId);
                return hidDevices.Any();
            }
            catch (Exception)
            {
                // An enumeration error counts as absent, which makes the watchdog release the
                // device.
                return false;
            }
        }

        /// <summary>
        /// Obtient la liste des types de devices disponibles physiquement
        /// </summary>
        private List<DeviceType> GetAvailableDeviceTypes()
        {
            var available = new List<DeviceType>();
            
            foreach (var factory in _deviceFactories)
            {
                try
                {
                    // A temporary instance is built only to read its VendorId and ProductId, then
                    // disposed.
                    var device = factory.Value();
                    if (IsDevicePhysicallyPresent(device))
                    {
                        available.Add(factory.Key);
                    }
                    device.Dispose();
                }
                catch (Exception)
                {
                    // Ignorer l'erreur, passer au device suivant
                }
            }
            
            return available;
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                // Stops watching before releasing the device so the watchdog cannot reconnect it.
                StopWatching();
                _watchdogTimer?.Dispose();
                DisconnectCurrentDevice();
                _disposed = true;
            }
        }
    }
}
