/*
 * What the router reads before it creates the plug-in: the wheels this assembly serves. It names
 * no WPF type, so the router can read it without loading the screens.
 */
using System.Collections.Generic;

namespace DRADARIO.Plugin.V133
{
    public static class PluginManifest
    {
        /// <summary>
        /// One wheel served by this plug-in. The router reads these public fields by name.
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
            return new List<SupportedDevice>
            {
                // The name is the one DRADARIOPorsche911CupDevice reports.
                new SupportedDevice
                {
                    VendorId     = 0x1FC9,
                    ProductId    = 0x8349,
                    DeviceName   = "DRADARIO Mission Sim",
                    ImagePackUri = "/DRADARIO.Plugin.V133;component/Resources/Mission_Sim.png"
                }
            };
        }
    }
}
