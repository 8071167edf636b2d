namespace DRADARIO.Plugin.HID
{
    /// <summary>
    /// One compatibility entry copied field by field from an inner plugin's manifest record.
    /// VendorId and ProductId together identify the wheel's USB device.
    /// </summary>
    internal class RouterSupportedDevice
    {
        public int VendorId;
        public int ProductId;
        public string DeviceName;
        public string ImagePackUri;

        // Short identifier for the inner plugin family this device belongs
        // under (e.g. "FFB" or "MOZA"), derived from the inner assembly name.
        public string PluginVariant;

        // The inner plugin assembly name (e.g. "DRADARIO.Plugin.FFB") that owns this
        // device. Used at render time to fetch the matching inner control via
        // DRADARIOPlugin.GetWPFSettingsControl(pm).
        public string InnerAssemblyName;

        // ── Optional metadata ──────────────────────
        // These members default to null/zero when an inner plugin's manifest
        // record doesn't declare them.

        public string Category;
        public string Tagline;
        public int LedCount;
        public int ButtonCount;
        public int EncoderCount;
        public string DisplayKind;
        public int McuClockMhz;

        public bool ComingSoon;
        public string ReleaseInfo;
        public string WebUrl;
    }
}
