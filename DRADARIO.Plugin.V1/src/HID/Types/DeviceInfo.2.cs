/*
 * Holds device identity and version strings as settable properties, filled by the device's info
 * query.
 */
namespace DRADARIO.Plugin.V1.HID.Types
{
    public class DeviceInfo
    {
        public string Name { get; set; }
        public string SerialNumber { get; set; }
        public string FirmwareVersion { get; set; }
        public string ProtocolVersion { get; set; }
        public DeviceType DeviceType { get; set; }
    }

}
