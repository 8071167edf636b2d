using System.Collections.Generic;

namespace DRADARIO.Plugin.V1
{
    /// <summary>
    /// Read by the router's InnerPluginLoader before any plug-in is created: the wheels this
    /// assembly handles. It names no WPF type, so it can be read where WPF does not run.
    /// </summary>
    public static class PluginManifest
    {
        /// <summary>
        /// The loader reads these public fields by name.
        /// </summary>
        public class SupportedDevice
        {
            public int VendorId;
            public int ProductId;
            public string DeviceName;
            public string ImagePackUri;
        }

        public static List<SupportedDevice> GetSupportedDevices()
        {
            // Same IDs and name as DRADARIOPorsche911CupDevice.
            return new List<SupportedDevice>
            {
                new SupportedDevice
                {
                    VendorId = 0x1FC9,
                    ProductId = 0x82D4,
                    DeviceName = "DRADARIO Porsche 911 Cup",
                    ImagePackUri = "/DRADARIO.Plugin.V1;component/Resources/DRADARIO_Porsche_911_Cup.png"
                }
            };
        }
    }
}
