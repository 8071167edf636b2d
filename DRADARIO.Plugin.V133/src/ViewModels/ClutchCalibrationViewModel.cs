/*
 * Keeps a clutch child view model in step with the wheel reported by the shared HID device
 * manager. The constructor subscribes to its connect and disconnect events, then checks the
 * current device so an already attached wheel is handled at once. Handlers run on the UI
 * dispatcher before changing ClutchViewModel. Only a DRADARIOPorsche911CupDevice produces a child.
 * Dispose unsubscribes and disposes that child.
 */
using System;
using System.Windows;
using DRADARIO.Plugin.V133.HID;
using DRADARIO.Plugin.V133.HID.Interfaces;

namespace DRADARIO.Plugin.V133.ViewModels
{
    public class ClutchCalibrationViewModel : ViewModelBase
    {
        private ViewModelBase _clutchViewModel;
        
        public DRADARIOPluginSettings Settings { get; }
        
        public ClutchCalibrationViewModel(DRADARIOPluginSettings settings)
        {
            Settings = settings;
            // These handlers hang off a singleton, so Dispose must remove them or the manager
            // keeps this instance reachable.
            HIDDeviceManager.Instance.DeviceConnected += OnDeviceConnected;
            HIDDeviceManager.Instance.DeviceDisconnected += OnDeviceDisconnected;
            UpdateConnectionStatus();
        }
        
        public ViewModelBase ClutchViewModel
        {
            get => _clutchViewModel;
            private set => SetProperty(ref _clutchViewModel, value);
        }
        
        private void OnDeviceConnected(object sender, IHIDDevice device)
        {
            // Invoke runs synchronously on the UI thread; with no Application.Current the whole
            // update is skipped.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                UpdateConnectionStatus();
                CreateClutchViewModel(device);
            });
        }
        
        private void OnDeviceDisconnected(object sender, EventArgs e)
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                UpdateConnectionStatus();
                // The old child is disposed before its reference is dropped.
                ClutchViewModel?.Dispose();
                ClutchViewModel = null;
            });
        }
        
        private void UpdateConnectionStatus()
        {
            var currentDevice = HIDDeviceManager.Instance.CurrentDevice;
            // Requiring a null ClutchViewModel stops a status refresh from replacing an existing
            // child.
            if (currentDevice != null && currentDevice.IsConnected && ClutchViewModel == null)
            {
                CreateClutchViewModel(currentDevice);
            }
        }
        
        private void CreateClutchViewModel(IHIDDevice device)
        {
            ClutchViewModel?.Dispose();
            ClutchViewModel = null;
            
            if (device is DRADARIOPorsche911CupDevice porscheDevice)
            {
                ClutchViewModel = new DRADARIOPorsche911CupClutchViewModel(porscheDevice, Settings);
            }
        }
        
        private bool _disposed = false;
        
        public override void Dispose()
        {
            // After the first call, _disposed turns later Dispose calls into no-ops.
            if (!_disposed)
            {
                HIDDeviceManager.Instance.DeviceConnected -= OnDeviceConnected;
                HIDDeviceManager.Instance.DeviceDisconnected -= OnDeviceDisconnected;
                
                ClutchViewModel?.Dispose();
                _disposed = true;
            }
        }
    }
}
