/*
 * Keeps connection status, device details and the current Porsche configuration as bindable
 * properties. Every setter routes through SetProperty, which raises PropertyChanged only when the
 * value differs from the stored one.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using DRADARIO.Plugin.V1.HID;

namespace DRADARIO.Plugin.V1
{
    /// <summary>
    /// State shared by the view models: MainWindowModel writes the connection status and the
    /// device information, the buttons page stores the configuration it edits.
    /// </summary>
    public class DRADARIOPluginSettings : INotifyPropertyChanged
    {
        private bool _isDeviceConnected;
        private string _deviceName;
        private string _firmwareVersion;
        private string _protocolVersion;
        private string _serialNumber;
        private DRADARIOPorscheConfiguration _porscheCurrentConfiguration;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsDeviceConnected
        {
            get => _isDeviceConnected;
            set => SetProperty(ref _isDeviceConnected, value);
        }

        public string DeviceName
        {
            get => _deviceName;
            set => SetProperty(ref _deviceName, value);
        }

        public string FirmwareVersion
        {
            get => _firmwareVersion;
            set => SetProperty(ref _firmwareVersion, value);
        }

        public string ProtocolVersion
        {
            get => _protocolVersion;
            set => SetProperty(ref _protocolVersion, value);
        }

        public string SerialNumber
        {
            get => _serialNumber;
            set => SetProperty(ref _serialNumber, value);
        }

        /// <summary>
        /// Only assigning a value here can notify; changes made inside the stored configuration
        /// object raise nothing from this class.
        /// </summary>
        public DRADARIOPorscheConfiguration PorscheCurrentConfiguration
        {
            get => _porscheCurrentConfiguration;
            set => SetProperty(ref _porscheCurrentConfiguration, value);
        }

        private void SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Uses the default equality for T, so setting DeviceName to an equal string again is a
            // no-op with no event.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;

            field = value;
            // CallerMemberName supplies the calling property's name, for example FirmwareVersion.
            // The field is written before the event fires, so handlers read the new value.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
