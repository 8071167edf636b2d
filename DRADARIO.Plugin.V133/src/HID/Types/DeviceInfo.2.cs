using DRADARIO.Plugin.V133.HID.Types;

namespace DRADARIO.Plugin.V133.HID.Types
{
    /// <summary>
    /// Device information structure
    /// </summary>
    public class DeviceInfo
    {
        /// <summary>
        /// Device name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Serial number
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// Firmware version
        /// </summary>
        public string FirmwareVersion { get; set; }

        /// <summary>
        /// Protocol version
        /// </summary>
        public string ProtocolVersion { get; set; }

        /// <summary>
        /// Device type
        /// </summary>
        public DeviceType DeviceType { get; set; }
    }
}
