/*
 * Holds the identity and firmware details of a device, filled by GetDeviceInfoAsync and cached on
 * the device.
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
