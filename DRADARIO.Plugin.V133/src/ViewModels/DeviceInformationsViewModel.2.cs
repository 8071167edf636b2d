/*
 * Holds the shared plugin settings for the Device Informations page and does nothing else.
 */
namespace DRADARIO.Plugin.V133.ViewModels
{
    public class DeviceInformationsViewModel : ViewModelBase
    {
        public DRADARIOPluginSettings Settings { get; }
        public DeviceInformationsViewModel(DRADARIOPluginSettings settings) { Settings = settings; }
    }
}
