/*
 * Hosts the buttons page and swaps in a device-specific buttons view model as the shared HID
 * device manager reports connects and disconnects. The constructor subscribes to both events and
 * checks the current device at once, so the page also works when it is opened after the device has
 * already connected. Connect events build the inner view model on the UI thread. Disconnect
 * disposes and clears it, and Dispose unsubscribes from the singleton manager.
 */
using System;
using System.Windows.Input;
using Newtonsoft.Json;
using DRADARIO.Plugin.V133.HID;
using DRADARIO.Plugin.V133.HID.Interfaces;
using DRADARIO.Plugin.V133.HID.Types;
using DRADARIO.Plugin.V133.Common.Utilities;

namespace DRADARIO.Plugin.V133.ViewModels
{
    /// <summary>
    /// ViewModel for buttons configuration screen with auto-detection
    /// </summary>
    public class ButtonsConfigurationViewModel : ViewModelBase
    {
        private ViewModelBase _buttonsViewModel;

        /// <summary>
        /// Reference to plugin settings for shared state access
        /// </summary>
        public DRADARIOPluginSettings Settings { get; }

        public ViewModelBase ButtonsViewModel
        {
            get => _buttonsViewModel;
            private set => SetProperty(ref _buttonsViewModel, value);
        }

        public ICommand LoadConfigurationCommand { get; }

        private bool _disposed = false;

        public ButtonsConfigurationViewModel(DRADARIOPluginSettings settings)
        {
            Settings = settings;

            // Subscribe to device connection changes
            HIDDeviceManager.Instance.DeviceConnected += OnDeviceConnected;
            HIDDeviceManager.Instance.DeviceDisconnected += OnDeviceDisconnected;

            // Check current connection status
            UpdateConnectionStatus();
        }

        /// <summary>
        /// Runs on the UI thread through the dispatcher. UpdateConnectionStatus creates a view
        /// model only while none exists, and CreateButtonsViewModel then disposes any existing one
        /// and builds another for the new device.
        /// </summary>
        private void OnDeviceConnected(object sender, IHIDDevice device)
        {
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                UpdateConnectionStatus();
                CreateButtonsViewModel(device);
            });
        }

        private void OnDeviceDisconnected(object sender, EventArgs e)
        {
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                UpdateConnectionStatus();
                ButtonsViewModel?.Dispose();
                ButtonsViewModel = null;
            });
        }

        private void UpdateConnectionStatus()
        {
            var device = HIDDeviceManager.Instance.CurrentDevice;
            // The null check on ButtonsViewModel keeps a repeated status check from rebuilding a
            // page that is already live.
            if (device != null && device.IsConnected && ButtonsViewModel == null)
            {
                CreateButtonsViewModel(device);
            }
        }

        private void CreateButtonsViewModel(IHIDDevice device)
        {
            ButtonsViewModel?.Dispose();
            ButtonsViewModel = null;

            // Only a DRADARIOPorsche911CupDevice gets a buttons view model.
            if (device is DRADARIOPorsche911CupDevice porscheDevice)
            {
                ButtonsViewModel = new DRADARIOPorsche911CupButtonsViewModel(porscheDevice, Settings);
            }
        }

        public override void Dispose()
        {
            if (!_disposed)
            {
                // Without this, the singleton manager would keep this instance reachable through
                // its event handlers and would keep calling them.
                HIDDeviceManager.Instance.DeviceConnected -= OnDeviceConnected;
                HIDDeviceManager.Instance.DeviceDisconnected -= OnDeviceDisconnected;
                ButtonsViewModel?.Dispose();
                _disposed = true;
            }
        }
    }
}
