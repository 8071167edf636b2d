/*
 * Plain settings objects for the wheel, built with defaults by DRADARIOPorscheConfiguration and
 * shaped for JSON. The aggregate's constructor fills 20 button entries numbered 1 to 20 and 10
 * encoder entries indexed 0 to 9, labelled from EncoderLabels. It also enables the clutches with
 * their default points and sets both funky-rotary magic flags. Boolean views such as IsMagicMode
 * and DRADARIOLegacyEncoderShim collapse the MagicFlag enum to on or off, and setting true always
 * chooses Group1.
 */
using System.Text;
using Newtonsoft.Json;
using DRADARIO.Plugin.V133.HID.Commands;

namespace DRADARIO.Plugin.V133.HID
{
    // -----------------------------------------------------------------------
    // Button
    // -----------------------------------------------------------------------
    public class DRADARIOButtonConfiguration
    {
        /// <summary>1-based index.</summary>
        public int ButtonNumber { get; set; }

        public MagicFlag MagicFlag { get; set; }

        /// <summary>
        /// Any flag other than Off reads as true, and writing true stores Group1, so a button set
        /// to Group2 becomes Group1 after its read value of true is written back.
        /// </summary>
        [JsonIgnore]
        public bool IsMagicMode
        {
            get => MagicFlag != MagicFlag.Off;
            set => MagicFlag = value ? MagicFlag.Group1 : MagicFlag.Off;
        }
    }

    // -----------------------------------------------------------------------
    // Encoder
    // -----------------------------------------------------------------------
    public class DRADARIOEncoderConfiguration
    {
        /// <summary>0-based index matching the legacy array layout (0=Top Rotary LH … 9=Funky Rotary RH).</summary>
        public int ArrayIndex { get; set; }
        public string Label { get; set; }

        public MagicFlag MagicFlag { get; set; }

        [JsonIgnore]
        public bool IsMagicMode
        {
            get => MagicFlag != MagicFlag.Off;
            set => MagicFlag = value ? MagicFlag.Group1 : MagicFlag.Off;
        }
    }

    // -----------------------------------------------------------------------
    // Rotary special modes
    // -----------------------------------------------------------------------
    /// <summary>Per-device settings.</summary>
    public class DRADARIORotaryConfiguration
    {
        public bool MdlSuppressButtons { get; set; }
        /// <summary>
        /// Both names read and write the same property, so JSON using either key sets
        /// MdlSuppressButtons; if both keys appear, the later one wins.
        /// </summary>
        public bool MDLRotaryMode { get => MdlSuppressButtons; set => MdlSuppressButtons = value; } // JSON compat
        public bool MdlAsEncoder { get; set; }

        public bool TopLHRotaryMode { get; set; }
        public bool TopRHRotaryMode { get; set; }
        public bool FunkyLHIdMagic { get; set; }
        public bool FunkyRHIdMagic { get; set; }
        public bool MasterMultiSwitch { get; set; }

        public bool MagicThumbEncoderLH { get; set; }
        public bool MagicThumbEncoderRH { get; set; }
    }

    // -----------------------------------------------------------------------
    // Clutches
    // -----------------------------------------------------------------------
    public class DRADARIOClutchConfiguration
    {
        public bool ClutchesEnabled { get; set; }
        public ClutchMode LeftClutchMode { get; set; }
        public ClutchMode RightClutchMode { get; set; }

        /// <summary>Activation point for LH clutch button.</summary>
        public int LeftClutchButtonActivationValue { get; set; }
        /// <summary>Activation point for RH clutch button.</summary>
        public int RightClutchButtonActivationValue { get; set; }

        public bool MasterClutch { get; set; }
        public int BitingPoint { get; set; }
        public bool HallSensorTestMode { get; set; }
    }

    /// <summary>
    /// Holds per-side minimum, maximum, raw and normalized readings plus the calibration state and
    /// biting point; nothing in this class derives one value from another.
    /// </summary>
    public class DRADARIOClutchCalibrationData
    {
        public int LeftMin { get; set; }
        public int LeftMax { get; set; }
        public int LeftRaw { get; set; }
        public int LeftNormalized { get; set; }
        public int RightMin { get; set; }
        public int RightMax { get; set; }
        public int RightRaw { get; set; }
        public int RightNormalized { get; set; }
        public ClutchCalibrationState State { get; set; }
        public int BitingPoint { get; set; }
    }

    // -----------------------------------------------------------------------
    // Diagnostics
    // -----------------------------------------------------------------------
    public class DRADARIODiagnostics
    {
        /// <summary>
        /// Voltages are held in millivolts and load current in milliamps; the display helpers below
        /// convert them to text for the UI.
        /// </summary>
        public int Rail5VMillivolts { get; set; }
        public int Rail3V3Millivolts { get; set; }
        public int Rail5VRawAdc { get; set; }
        public int Rail3V3RawAdc { get; set; }
        public int LedsLoadMilliamps { get; set; }
        public int MidlSwitchPosition { get; set; }
        public int MagicGroup1Value { get; set; }
        public int MagicGroup2Value { get; set; }

        public MagicFlag Btn05MagicFlag { get; set; }
        public int Btn05LiveDispatch { get; set; }

        // Derived display helpers
        public string Rail5VDisplay => $"{Rail5VMillivolts / 1000.0:F2} V";
        /// <summary>
        /// Dividing by 1000.0 and formatting with F2 turns 5012 mV into "5.01 V" and 3300 mV into
        /// "3.30 V", using the current culture's decimal separator.
        /// </summary>
        public string Rail3V3Display => $"{Rail3V3Millivolts / 1000.0:F2} V";
        public string LedsLoadDisplay => $"{LedsLoadMilliamps} mA";
    }

    // -----------------------------------------------------------------------
    // Top-level aggregate
    // -----------------------------------------------------------------------
    public class DRADARIOPorscheConfiguration
    {
        /// <summary>
        /// The order must match EncoderCount and the legacy shim's indexes. The constructor reads
        /// EncoderLabels[i] for i from 0 to 9, and the shim uses 0 to 3 for the top and thumb
        /// rotaries and 8 to 9 for the funky rotaries.
        /// </summary>
        public static readonly string[] EncoderLabels =
        {
            "Top Rotary LH", "Thumb Rotary LH",
            "Top Rotary RH", "Thumb Rotary RH",
            "Front Top LH", "Front Bottom LH",
            "Front Top RH", "Front Bottom RH",
            "Funky Rotary LH", "Funky Rotary RH"
        };

        public const int ButtonCount = 20;
        public const int EncoderCount = 10;

        /// <summary>
        /// Array lengths come from ButtonCount and EncoderCount, and the constructor fills every
        /// slot, so a newly created configuration has no null entries.
        /// </summary>
        public DRADARIOButtonConfiguration[] Buttons { get; set; } = new DRADARIOButtonConfiguration[ButtonCount];
        public DRADARIOEncoderConfiguration[] Encoders { get; set; } = new DRADARIOEncoderConfiguration[EncoderCount];
        public DRADARIORotaryConfiguration Rotaries { get; set; } = new DRADARIORotaryConfiguration();
        public DRADARIOClutchConfiguration Clutches { get; set; } = new DRADARIOClutchConfiguration();
        public DRADARIODiagnostics Diagnostics { get; set; } = new DRADARIODiagnostics();

        public DRADARIOPorscheConfiguration()
        {
            for (int i = 0; i < ButtonCount; i++)
            {
                // ButtonNumber is one more than the array slot; for example, Buttons[4] is button
                // 5.
                Buttons[i] = new DRADARIOButtonConfiguration
                {
                    ButtonNumber = i + 1,
                    MagicFlag = MagicFlag.Off
                };
            }

            for (int i = 0; i < EncoderCount; i++)
            {
                Encoders[i] = new DRADARIOEncoderConfiguration
                {
                    ArrayIndex = i,
                    Label = EncoderLabels[i],
                    MagicFlag = MagicFlag.Off
                };
            }

            // Default clutch values: clutches enabled, both activation points at 40 and the biting
            // point at 50.
            Clutches.ClutchesEnabled = true;
            Clutches.LeftClutchButtonActivationValue = 40;
            Clutches.RightClutchButtonActivationValue = 40;
            Clutches.BitingPoint = 50;

            // Funky rotaries default to magic on
            Rotaries.FunkyLHIdMagic = true;
            // These are flags on Rotaries, separate from Encoders[8] and Encoders[9], whose
            // MagicFlag still starts Off.
            Rotaries.FunkyRHIdMagic = true;
        }

        // -------------------------------------------------------------------
        // Backwards-compat shim: exposes the flat per-encoder magic flags.
        // -------------------------------------------------------------------
        [JsonIgnore]
        public DRADARIOLegacyEncoderShim EncodersLegacy => new DRADARIOLegacyEncoderShim(this);
    }

    /// <summary>
    /// Thin read/write wrapper that lets existing code that references
    /// config.MagicEncoderLHValue etc. continue to compile unchanged.
    /// </summary>
    public class DRADARIOLegacyEncoderShim
    {
        /// <summary>
        /// The shim keeps a reference, not a copy, so every shim returned by EncodersLegacy reads
        /// and writes the live Encoders array.
        /// </summary>
        private readonly DRADARIOPorscheConfiguration _cfg;
        public DRADARIOLegacyEncoderShim(DRADARIOPorscheConfiguration cfg) { _cfg = cfg; }

        /// <summary>
        /// Get treats any non-Off flag as true and Set writes Group1 or Off, so a Group2 encoder
        /// reads as true through the shim and becomes Group1 if true is written back.
        /// </summary>
        private bool Get(int idx) => _cfg.Encoders[idx].MagicFlag != MagicFlag.Off;
        private void Set(int idx, bool v) => _cfg.Encoders[idx].MagicFlag = v ? MagicFlag.Group1 : MagicFlag.Off;

        public bool MagicEncoderLHValue { get => Get(0); set => Set(0, value); }
        public bool MagicThumbEncoderLHValue { get => Get(1); set => Set(1, value); }
        public bool MagicEncoderRHValue { get => Get(2); set => Set(2, value); }
        public bool MagicThumbEncoderRHValue { get => Get(3); set => Set(3, value); }
        /// <summary>
        /// Slots 8 and 9 are Funky Rotary LH and RH in EncoderLabels; the front encoders at slots 4
        /// to 7 have no shim property.
        /// </summary>
        public bool MagicFunkyLHValue { get => Get(8); set => Set(8, value); }
        public bool MagicFunkyRHValue { get => Get(9); set => Set(9, value); }
    }
}
