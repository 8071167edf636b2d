/*
 * Keeps a child page in step with HIDDeviceManager. It subscribes to the manager's connect and
 * disconnect events when constructed and builds a child at once if a device is already connected.
 * It rebuilds the child on each connect and disposes it on disconnect. Dispose must run to remove
 * the subscriptions, because the manager is a process-wide singleton whose events would otherwise
 * keep this instance reachable.
 */
using System;
using System.Windows;
using System.Windows.Input;
using DRADARIO.Plugin.V1.HID;
using DRADARIO.Plugin.V1.HID.Interfaces;

namespace DRADARIO.Plugin.V1.ViewModels
{
    /// <summary>
    /// Hosts the button setup page for the current device. ButtonsViewModel stays null unless a
    /// DRADARIOPorsche911CupDevice is connected.
    /// </summary>
    public class ButtonsConfigurationViewModel : ViewModelBase
    {
        private ViewModelBase _buttonsViewModel;
        private bool _disposed;

        public DRADARIOPluginSettings Settings { get; }

        public ButtonsConfigurationViewModel(DRADARIOPluginSettings settings)
        {
            Settings = settings;
            
            // S'abonner aux événements de connexion
            HIDDeviceManager.Instance.DeviceConnected += OnDeviceConnected;
            HIDDeviceManager.Instance.DeviceDisconnected += OnDeviceDisconnected;
            
            UpdateConnectionStatus();
        }

        public ViewModelBase ButtonsViewModel
        {
            get => _buttonsViewModel;
            private set => SetProperty(ref _buttonsViewModel, value);
        }

        public ICommand LoadConfigurationCommand { get; }

        private void OnDeviceConnected(object sender, IHIDDevice device)
        {
            // Invoke runs the body synchronously on the UI thread. Without Application.Current the
            // event is dropped.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                // When no child exists, UpdateConnectionStatus builds one from the manager's
                // current device. CreateButtonsViewModel then disposes it and builds another for
                // the device passed in.
                UpdateConnectionStatus();
                CreateButtonsViewModel(device);
            });
        }

        private void OnDeviceDisconnected(object sender, EventArgs e)
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                UpdateConnectionStatus();
                ButtonsViewModel?.Dispose();
                ButtonsViewModel = null;
            });
        }

        private void UpdateConnectionStatus()
        {
            var device = HIDDeviceManager.Instance.CurrentDevice;
            
            // The null check stops this path from replacing a live child. Only
            // CreateButtonsViewModel replaces one.
            if (device?.IsConnected == true && ButtonsViewModel == null)
            {
                CreateButtonsViewModel(device);
            }
        }

        private void CreateButtonsViewModel(IHIDDevice device)
        {
            // Disposes and clears the previous child; only a supported device gets a new one.
            ButtonsViewModel?.Dispose();
            ButtonsViewModel = null;
            
            if (device is DRADARIOPorsche911CupDevice porscheDevice)
            {
                ButtonsViewModel = new DRADARIOPorsche911CupButtonsViewModel(porscheDevice, Settings);
            }
        }

        public override void Dispose()
        {
            if (!_disposed)
            {
                HIDDeviceManager.Instance.DeviceConnected -= OnDeviceConnected;
                HIDDeviceManager.Instance.DeviceDisconnected -= OnDeviceDisconnected;
                
                ButtonsViewModel?.Dispose();
                _disposed = true;
            }
        }
    }
}
