/*
 * Shared state of the plug-in's screens: the connected wheel's identity, its configuration as last
 * read or written, and the latest diagnostics values. MainWindowModel fills it, the view models
 * read it, and every setter raises PropertyChanged only when the value really changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using DRADARIO.Plugin.V133.HID;

namespace DRADARIO.Plugin.V133
{
    /// <summary>
    /// Settings and device state shared by the view models
    /// </summary>
    public class DRADARIOPluginSettings : INotifyPropertyChanged
    {
        private bool _isDeviceConnected;
        private string _deviceName = "No Device Connected";
        private string _firmwareVersion = "N/A";
        private string _protocolVersion = "N/A";
        private string _serialNumber = "N/A";
        private DRADARIOPorscheConfiguration _porscheCurrentConfiguration;
        private int _rail5VMillivolts;
        private int _rail3V3Millivolts;
        private int _rail5VRawAdc;
        private int _rail3V3RawAdc;
        private int _ledsLoadMilliamps;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsDeviceConnected { get => _isDeviceConnected; set => SetField(ref _isDeviceConnected, value); }
        public string DeviceName { get => _deviceName; set => SetField(ref _deviceName, value); }
        public string FirmwareVersion { get => _firmwareVersion; set => SetField(ref _firmwareVersion, value); }
        public string ProtocolVersion { get => _protocolVersion; set => SetField(ref _protocolVersion, value); }
        public string SerialNumber { get => _serialNumber; set => SetField(ref _serialNumber, value); }

        /// <summary>
        /// The configuration of the Porsche 911 Cup wheel as last read from or written to it; null
        /// until one has been read.
        /// </summary>
        public DRADARIOPorscheConfiguration PorscheCurrentConfiguration
        {
            get => _porscheCurrentConfiguration;
            set => SetField(ref _porscheCurrentConfiguration, value);
        }

        // Diagnostics values (millivolts, raw ADC counts, milliamps).
        public int Rail5VMillivolts { get => _rail5VMillivolts; set => SetField(ref _rail5VMillivolts, value); }
        public int Rail3V3Millivolts { get => _rail3V3Millivolts; set => SetField(ref _rail3V3Millivolts, value); }
        public int Rail5VRawAdc { get => _rail5VRawAdc; set => SetField(ref _rail5VRawAdc, value); }
        public int Rail3V3RawAdc { get => _rail3V3RawAdc; set => SetField(ref _rail3V3RawAdc, value); }
        public int LedsLoadMilliamps { get => _ledsLoadMilliamps; set => SetField(ref _ledsLoadMilliamps, value); }

        /// <summary>
        /// Copies the values of a diagnostics reading; a null reading changes nothing.
        /// </summary>
        public void ApplyDiagnostics(DRADARIODiagnostics diagnostics)
        {
            if (diagnostics == null) return;
            Rail5VMillivolts = diagnostics.Rail5VMillivolts;
            Rail3V3Millivolts = diagnostics.Rail3V3Millivolts;
            Rail5VRawAdc = diagnostics.Rail5VRawAdc;
            Rail3V3RawAdc = diagnostics.Rail3V3RawAdc;
            LedsLoadMilliamps = diagnostics.LedsLoadMilliamps;
        }

        /// <summary>
        /// The clutch switch lives inside PorscheCurrentConfiguration, which does not notify, so a
        /// change of it is announced as a change of the configuration.
        /// </summary>
        public void NotifyPorscheClutchesEnabledChanged()
        {
            OnPropertyChanged(nameof(PorscheCurrentConfiguration));
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(field, value)) return;
            field = value;
            OnPropertyChanged(propertyName);
        }
    }
}
