/*
 * Keeps one inner Buttons view model that matches the connected HID device. The constructor
 * subscribes to the singleton device manager's connect and disconnect events and builds the inner
 * model at once if a device is already connected. Each connect rebuilds the inner model for the
 * event's device, and each disconnect disposes and clears it, both on the UI dispatcher. Dispose
 * removes both subscriptions and disposes the inner model, and the guard flag makes repeat calls
 * do nothing.
 */
using System;
using System.Windows;
using System.Windows.Input;
using DRADARIO.Plugin.V133.Common.Utilities;
using DRADARIO.Plugin.V133.HID;
using DRADARIO.Plugin.V133.HID.Interfaces;

namespace DRADARIO.Plugin.V133.ViewModels
{
    public class ButtonsConfigurationViewModel : ViewModelBase
    {
        /// <summary>
        /// Null when no device is connected or the connected device's type has no case in
        /// CreateButtonsViewModel.
        /// </summary>
        private ViewModelBase _buttonsViewModel;
        private bool _disposed;

        public DRADARIOPluginSettings Settings { get; }

        public ButtonsConfigurationViewModel(DRADARIOPluginSettings settings)
        {
            Settings = settings;

            // Subscribe to device events to react to connection changes
            DRADARIO.Plugin.V133.HID.HIDDeviceManager.Instance.DeviceConnected += OnDeviceConnected;
            // These handlers are removed in Dispose; until then the singleton manager holds
            // delegates to this instance and keeps calling them.
            DRADARIO.Plugin.V133.HID.HIDDeviceManager.Instance.DeviceDisconnected += OnDeviceDisconnected;

            // Initialise viewModel based on current handler state
            UpdateConnectionStatus();
        }

        /// <summary>
        /// Inner view model for the Buttons panel, dynamically created
        /// based on the connected device type.
        /// </summary>
        public ViewModelBase ButtonsViewModel
        {
            get => _buttonsViewModel;
            private set
            {
                // SetProperty raises PropertyChanged only when the reference differs, so a second
                // null assignment raises no notification.
                SetProperty(ref _buttonsViewModel, value);
            }
        }

        public ICommand LoadConfigurationCommand { get; }

        #region Device Event Handlers
        private void OnDeviceConnected(object sender, IHIDDevice device)
        {
            // Invoke blocks the raising thread until the UI thread has run the lambda; with no
            // current Application the whole call is skipped.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                UpdateConnectionStatus();
                // UpdateConnectionStatus may already have built a model for CurrentDevice;
                // CreateButtonsViewModel disposes it and builds again for the device passed with
                // the event.
                CreateButtonsViewModel(device);
            });
        }

        private void OnDeviceDisconnected(object sender, EventArgs e)
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                UpdateConnectionStatus();
                // Dispose the inner ViewModel
                ButtonsViewModel?.Dispose();
                // Clearing the slot after Dispose lets UpdateConnectionStatus see null and build a
                // fresh model on the next connect.
                ButtonsViewModel = null;
            });
        }
        #endregion

        private void UpdateConnectionStatus()
        {
            var device = HIDDeviceManager.Instance.CurrentDevice;
            // Fills the slot only when it is empty, so an existing inner model is kept.
            if (device != null && device.IsConnected && ButtonsViewModel == null)
            {
                CreateButtonsViewModel(device);
            }
        }

        /// <summary>
        /// Factory: creates the correct inner ViewModel based on the device type.
        /// </summary>
        private void CreateButtonsViewModel(IHIDDevice device)
        {
            // The previous inner model is disposed before it is replaced, so only one is alive at
            // a time.
            ButtonsViewModel?.Dispose();
            ButtonsViewModel = null;

            // Route to the correct ViewModel based on device type
            switch (device)
            {
                // This is the only case, so any other device type leaves ButtonsViewModel null.
                case DRADARIOPorsche911CupDevice porscheDevice:
                    ButtonsViewModel = new DRADARIOPorsche911CupButtonsViewModel(porscheDevice, Settings);
                    break;
            }
        }

        public override void Dispose()
        {
            if (!_disposed)
            {
                DRADARIO.Plugin.V133.HID.HIDDeviceManager.Instance.DeviceConnected -= OnDeviceConnected;
                DRADARIO.Plugin.V133.HID.HIDDeviceManager.Instance.DeviceDisconnected -= OnDeviceDisconnected;
                ButtonsViewModel?.Dispose();
                _disposed = true;
            }
        }
    }
}
