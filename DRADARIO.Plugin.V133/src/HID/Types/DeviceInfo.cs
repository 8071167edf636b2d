/*
 * Holds descriptive data about a connected wheel and looks up its images. DeviceArtwork keys a
 * static table by vendor and product id packed into one int. For returns a shared empty set when
 * an id pair is unknown, so callers never get null but must handle null paths.
 */
namespace DRADARIO.Plugin.V133.HID.Types
{
    public class DeviceInfo
    {
        public string       Name            { get; set; }
        public string       SerialNumber    { get; set; }
        public string       FirmwareVersion { get; set; }
        public string       ProtocolVersion { get; set; }
        public DeviceType   DeviceType      { get; set; }
    }

    public class DeviceArtworkSet
    {
        public string FrontImagePath       { get; set; }
        public string BackImagePath        { get; set; }
        public string BackNoClutchImagePath { get; set; }
    }

    public static class DeviceArtwork
    {
        // (VID << 16) | PID -> artwork set.
        private static readonly System.Collections.Generic.Dictionary<int, DeviceArtworkSet> _map;
        /// <summary>
        /// A single shared instance returned for every unknown device; all its paths are null.
        /// </summary>
        private static readonly DeviceArtworkSet Empty;

        public static DeviceArtworkSet For(int vendorId, int productId)
            => _map.TryGetValue(Key(vendorId, productId), out var s) ? s : Empty;

        /// <summary>
        /// Each id is masked to 16 bits before packing, so vid 0x1FC9 and pid 0x8349 give
        /// 0x1FC98349.
        /// </summary>
        private static int Key(int vid, int pid) => ((vid & 0xFFFF) << 16) | (pid & 0xFFFF);

        static DeviceArtwork()
        {
            _map = new System.Collections.Generic.Dictionary<int, DeviceArtworkSet>();
            int k;
            // The no-clutch back image points at the same resource as the normal back image.
            k = Key(0x1FC9, 0x8349);
            _map[k] = new DeviceArtworkSet
            {
                FrontImagePath        = "/DRADARIO.Plugin.V133;component/Resources/Mission_Sim.png",
                BackImagePath         = "/DRADARIO.Plugin.V133;component/Resources/Mission_Sim_Back.png",
                BackNoClutchImagePath = "/DRADARIO.Plugin.V133;component/Resources/Mission_Sim_Back.png",
            };
            Empty = new DeviceArtworkSet();
        }
    }
}
