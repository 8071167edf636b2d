/*
 * Gives the device information screen the shared settings object, which MainWindowModel fills with
 * device identity and diagnostics values.
 */
using DRADARIO.Plugin.V133.HID;
using DRADARIO.Plugin.V133.Common.Utilities;

namespace DRADARIO.Plugin.V133.ViewModels
{
    /// <summary>
    /// ViewModel for device information display
    /// </summary>
    public class DeviceInformationsViewModel : ViewModelBase
    {
        public DRADARIOPluginSettings Settings { get; }

        public DeviceInformationsViewModel(DRADARIOPluginSettings settings)
        {
            Settings = settings;
        }
    }
}
