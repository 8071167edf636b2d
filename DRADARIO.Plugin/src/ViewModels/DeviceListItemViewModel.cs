using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DRADARIO.Plugin.ViewModels
{
    /// <summary>
    /// One catalog card. Identity and spec fields are fixed at construction; only connection,
    /// serial, firmware and last-seen change, and each change raises a notification.
    /// </summary>
    public class DeviceListItemViewModel : INotifyPropertyChanged
    {
        private bool _isConnected;
        private DateTime? _lastSeenUtc;

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public string DeviceName { get; }
        public string ImagePath { get; }
        public int VendorId { get; }
        public int ProductId { get; }

        public string PluginVariant { get; }
        public string InnerAssemblyName { get; }

        public string Category { get; }
        public string Tagline { get; }
        public int LedCount { get; }
        public int ButtonCount { get; }
        public int EncoderCount { get; }
        public string DisplayKind { get; }
        public int McuClockMhz { get; }
        public bool ComingSoon { get; }
        public string ReleaseInfo { get; }
        public string WebUrl { get; }
        public bool HasWebUrl => !string.IsNullOrWhiteSpace(WebUrl);

        // Single-sentence spec line rendered at the bottom of the internal
        // detail panel ("weight · diameter · LEDs · inputs · display");
        // null for devices without spec content. HasSpecLine gates an
        // explicit Visibility binding so the panel stays collapsed for
        // cards that don't yet have spec content.
        public string SpecLine { get; }
        public bool HasSpecLine => !string.IsNullOrWhiteSpace(SpecLine);

        public bool IsConnected
        {
            get => _isConnected;
            set
            {
                if (_isConnected == value) return;
                _isConnected = value;
                OnPropertyChanged();
                // Every property derived from IsConnected must be raised here, or bindings on it
                // go stale.
                OnPropertyChanged(nameof(StatusText));
                OnPropertyChanged(nameof(IsClickable));
                OnPropertyChanged(nameof(IsRecent));
                OnPropertyChanged(nameof(Section));
            }
        }

        // "—" until populated, so the tile chrome still reads cleanly
        // before the device reports it.
        private string _serialNumber = "—";
        public string SerialNumber
        {
            get => _serialNumber;
            set
            {
                if (_serialNumber == value) return;
                _serialNumber = value;
                OnPropertyChanged();
            }
        }

        private string _firmwareVersion = "—";
        public string FirmwareVersion
        {
            get => _firmwareVersion;
            set
            {
                if (_firmwareVersion == value) return;
                _firmwareVersion = value;
                OnPropertyChanged();
            }
        }

        // UTC timestamp of the last time this device was observed connected
        // (matched by VID:PID). Seeded from the persisted RouterCatalogState.
        // Null means "never seen".
        public DateTime? LastSeenUtc
        {
            get => _lastSeenUtc;
            set
            {
                if (_lastSeenUtc == value) return;
                _lastSeenUtc = value;
                OnPropertyChanged();
                // Relative text is computed on read, so it refreshes only when LastSeenUtc changes
                // or a binding re-reads it; it does not tick on its own.
                OnPropertyChanged(nameof(LastSeenText));
                OnPropertyChanged(nameof(LastSeenFullText));
                OnPropertyChanged(nameof(Section));
            }
        }

        // Catalog: the device is COMING SOON. Recent: not COMING SOON and
        // not currently connected. Connected: currently enumerated.
        public string StatusText
        {
            get
            {
                if (ComingSoon) return "Coming soon";
                return IsConnected ? "Connected" : "Not connected";
            }
        }

        // Friendly relative-time text for the LAST SEEN badge on Recent
        // cards: "Just now" / "X m ago" / "X h ago" / "X d ago" /
        // "X mo ago" / "X y ago".
        public string LastSeenText
        {
            get
            {
                if (!LastSeenUtc.HasValue) return null;
                // A timestamp in the future gives a negative delta, which reads "Just now".
                var delta = DateTime.UtcNow - LastSeenUtc.Value;
                if (delta.TotalSeconds < 60) return "Just now";
                // Values are truncated: 59.9 minutes gives "59 m ago", 90 minutes gives "1 h ago".
                if (delta.TotalMinutes < 60) return $"{(int)delta.TotalMinutes} m ago";
                if (delta.TotalHours   < 24) return $"{(int)delta.TotalHours} h ago";
                if (delta.TotalDays    < 30) return $"{(int)delta.TotalDays} d ago";
                // Months are 30-day blocks: 45 days gives "1 mo ago", 364 days gives "12 mo ago".
                if (delta.TotalDays    < 365) return $"{(int)(delta.TotalDays / 30)} mo ago";
                // Years are 365-day blocks: 400 days gives "1 y ago".
                return $"{(int)(delta.TotalDays / 365)} y ago";
            }
        }

        // Drill-down timestamp rendering: "Mon 11 Aug · 10:25", formatted
        // with the invariant culture so weekday/month names stay English.
        // Returns null when LastSeenUtc is unset.
        public string LastSeenFullText
        {
            get
            {
                if (!LastSeenUtc.HasValue) return null;
                // A Kind of Local is returned unchanged; Unspecified is treated as UTC.
                var local = LastSeenUtc.Value.ToLocalTime();
                return local.ToString("ddd dd MMM · HH:mm",
                    System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Example: vendor 0x1FC9, product 0x8349 gives "DRADARIO · 0x1FC9 / 0x8349".
        /// </summary>
        public string ModelLine => $"DRADARIO · 0x{VendorId:X4} / 0x{ProductId:X4}";

        public string ProductIdHex => $"0x{ProductId:X4}";

        /// <summary>
        /// Zero or negative counts render as a dash.
        /// </summary>
        public string LedCountDisplay => LedCount > 0 ? LedCount.ToString() : "—";

        public string ButtonCountDisplay => ButtonCount > 0 ? ButtonCount.ToString() : "—";

        /// <summary>
        /// An empty string, not a dash, so the encoder suffix disappears entirely.
        /// </summary>
        public string EncoderCountDisplay => EncoderCount > 0 ? $"+ {EncoderCount} ENC" : "";

        public string DisplayDisplay => !string.IsNullOrWhiteSpace(DisplayKind) ? DisplayKind : "—";

        public string McuDisplay => McuClockMhz > 0 ? McuClockMhz.ToString() : "—";

        /// <summary>
        /// The unit is hidden together with the value when the clock is not positive.
        /// </summary>
        public string McuUnit => McuClockMhz > 0 ? "MHz" : "";

        public string WeightDisplay { get; }
        public string DiameterDisplay { get; }
        public string InputsDisplay { get; }

        /// <summary>
        /// Only released, connected devices can be opened; Recent is the remaining released
        /// devices.
        /// </summary>
        public bool IsClickable => !ComingSoon && IsConnected;
        public bool IsRecent => !ComingSoon && !IsConnected;

        public DeviceCatalogSection Section
        {
            get
            {
                // ComingSoon is checked first, so it overrides connection state.
                if (ComingSoon) return DeviceCatalogSection.Catalog;
                if (IsConnected) return DeviceCatalogSection.Connected;
                return DeviceCatalogSection.Recent;
            }
        }

        public DeviceListItemViewModel(
            string deviceName,
            string imagePath,
            int vendorId,
            int productId,
            string pluginVariant,
            string innerAssemblyName,
            string category = null,
            string tagline = null,
            int ledCount = 0,
            int buttonCount = 0,
            int encoderCount = 0,
            string displayKind = null,
            int mcuClockMhz = 0,
            bool comingSoon = false,
            string releaseInfo = null,
            string webUrl = null,
            string specLine = null,
            string weightDisplay = null,
            string diameterDisplay = null,
            string inputsDisplay = null)
        {
            DeviceName        = deviceName;
            ImagePath         = imagePath;
            VendorId          = vendorId;
            ProductId         = productId;
            PluginVariant     = pluginVariant;
            InnerAssemblyName = innerAssemblyName;
            Category          = category;
            Tagline           = tagline;
            LedCount          = ledCount;
            ButtonCount       = buttonCount;
            EncoderCount      = encoderCount;
            DisplayKind       = displayKind;
            McuClockMhz       = mcuClockMhz;
            ComingSoon        = comingSoon;
            ReleaseInfo       = releaseInfo;
            WebUrl            = webUrl;
            SpecLine          = specLine;
            WeightDisplay     = weightDisplay;
            DiameterDisplay   = diameterDisplay;
            InputsDisplay     = inputsDisplay;
        }
    }
}
