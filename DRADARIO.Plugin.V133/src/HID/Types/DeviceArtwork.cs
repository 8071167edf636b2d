using System.Collections.Generic;

namespace DRADARIO.Plugin.V133.HID.Types
{
    /// <summary>
    /// Per-device artwork paths used by Hub Cards. Each entry is a Pack URI
    /// relative to the plugin assembly (e.g.
    /// "/DRADARIO.Plugin.V133;component/Resources/Mission_Sim.png").
    /// </summary>
    public class DeviceArtworkSet
    {
        public string FrontImagePath  { get; set; }
        public string BackImagePath   { get; set; }
        public string BackNoClutchImagePath { get; set; }
    }

    /// <summary>
    /// Central registry mapping (vendor id, product id) -> DeviceArtworkSet.
    /// Hub Cards look up their device here when populating the device
    /// panel.
    /// </summary>
    public static class DeviceArtwork
    {
        private static readonly Dictionary<int, DeviceArtworkSet> _map;
        private static readonly DeviceArtworkSet Empty = new DeviceArtworkSet();

        /// <summary>
        /// Resolve the artwork for a given VID:PID. Unknown devices get an
        /// empty set.
        /// </summary>
        public static DeviceArtworkSet For(int vendorId, int productId)
        {
            DeviceArtworkSet set;
            // Unknown devices all get the same shared Empty instance, whose paths are null.
            // Callers must not modify it.
            return _map.TryGetValue(Key(vendorId, productId), out set) ? set : Empty;
        }

        private static int Key(int vid, int pid)
        {
            // For example, 0x1fc9 and 0x8349 give 0x1FC98349. For a VID of 0x8000 or more the key
            // is negative, but it is still unique.
            return ((vid & 0xFFFF) << 16) | (pid & 0xFFFF);
        }

        static DeviceArtwork()
        {
            _map = new Dictionary<int, DeviceArtworkSet>();

            int k;

            // DRADARIO Porsche 911 Cup steering wheel.
            k = Key(0x1fc9, 0x8349);
            // This entry must match VendorId and ProductId in DRADARIOPorsche911CupDevice. Both
            // back images are the same file.
            _map[k] = new DeviceArtworkSet
            {
                FrontImagePath       = "/DRADARIO.Plugin.V133;component/Resources/Mission_Sim.png",
                BackImagePath        = "/DRADARIO.Plugin.V133;component/Resources/Mission_Sim_Back.png",
                BackNoClutchImagePath = "/DRADARIO.Plugin.V133;component/Resources/Mission_Sim_Back.png"
            };
        }
    }
}
