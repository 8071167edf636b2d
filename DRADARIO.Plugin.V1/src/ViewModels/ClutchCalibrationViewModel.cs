/*
 * Builds the clutch child page from HIDDeviceManager's current device and keeps it in step with
 * the manager's connect and disconnect events. The subscriptions are made in the constructor and
 * removed only in Dispose. Because the manager is a singleton, an undisposed instance stays
 * subscribed and keeps reacting to connections.
 */
using System;
using System.Windows;
using DRADARIO.Plugin.V1.HID;
using DRADARIO.Plugin.V1.HID.Interfaces;

namespace DRADARIO.Plugin.V1.ViewModels
{
    /// <summary>
    /// Hosts the clutch page for the current device. ClutchViewModel stays null unless a
    /// DRADARIOPorsche911CupDevice is connected.
    /// </summary>
    public class ClutchCalibrationViewModel : ViewModelBase
    {
        private ViewModelBase _clutchViewModel;
        private bool _disposed = false;

        public DRADARIOPluginSettings Settings { get; }

        public ClutchCalibrationViewModel(DRADARIOPluginSettings settings)
        {
            Settings = settings;
            
            // S'abonner aux événements de connexion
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
            // Runs synchronously on the UI thread. With no Application.Current the child is
            // neither built nor replaced.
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
                // UpdateConnectionStatus only ever builds and never clears, so the child is
                // disposed and set to null explicitly after it.
                UpdateConnectionStatus();
                ClutchViewModel?.Dispose();
                ClutchViewModel = null;
            });
        }

        private void UpdateConnectionStatus()
        {
            var device = HIDDeviceManager.Instance.CurrentDevice;
            
            // A child that already exists is kept here. A connect event still rebuilds it through
            // CreateClutchViewModel.
            if (device?.IsConnected == true && ClutchViewModel == null)
            {
                CreateClutchViewModel(device);
            }
        }

        private void CreateClutchViewModel(IHIDDevice device)
        {
            // Disposes and clears the previous child; only a supported device gets a new one.
            ClutchViewModel?.Dispose();
            ClutchViewModel = null;
            
            if (device is DRADARIOPorsche911CupDevice porscheDevice)
            {
                ClutchViewModel = new DRADARIOPorsche911CupClutchViewModel(porscheDevice, Settings);
            }
        }

        public override void Dispose()
        {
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
