/*
 * Page model that only holds the plugin settings passed to it. MainWindowModel creates it as the
 * first page shown.
 */
using DRADARIO.Plugin.V1.Common.Utilities;
using DRADARIO.Plugin.V1.HID;
using DRADARIO.Plugin.V1.HID.Interfaces;
using DRADARIO.Plugin.V1.HID.Types;

namespace DRADARIO.Plugin.V1.ViewModels
{
    public class DeviceInformationsViewModel : ViewModelBase
    {
        public DRADARIOPluginSettings Settings { get; }


        public DeviceInformationsViewModel(DRADARIOPluginSettings settings)
        {
            this.Settings = settings;
        }
    }
}
