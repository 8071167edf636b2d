/*
 * Holds the in-memory settings model for the Porsche 911 Cup wheel: per-button and per-encoder
 * magic flags, rotary mode switches, clutch settings, clutch calibration readings and diagnostic
 * values. DRADARIOPorscheConfiguration owns fixed-size arrays of 20 buttons and 10 encoders, and
 * its constructor fills them with numbered, labelled entries and sets the defaults. The boolean
 * IsMagicMode properties and the legacy shim give a two-state view over MagicFlag. Reading one
 * reports any flag other than Off as true, and writing true stores Group1, so any other non-Off
 * flag becomes Group1 after a round trip through them. None of these classes validate values, so
 * the ranges noted beside fields are not enforced.
 */
namespace DRADARIO.Plugin.V133.HID
{
    public class DRADARIOButtonConfiguration
    {
        /// <summary>
        /// One-based, set to i + 1 by the configuration constructor, unlike the zero-based encoder
        /// ArrayIndex.
        /// </summary>
        public int ButtonNumber { get; set; }           // 1..20
        public MagicFlag MagicFlag { get; set; }
        // Backing-compat convenience: true if any magic group set.
        public bool IsMagicMode { get => MagicFlag != MagicFlag.Off; set => MagicFlag = value ? MagicFlag.Group1 : MagicFlag.Off; }
    }
    public class DRADARIOEncoderConfiguration
    {
        /// <summary>
        /// Matches the entry's position in Encoders and in EncoderLabels; the legacy shim reads and
        /// writes encoders by these same positions.
        /// </summary>
        public int ArrayIndex { get; set; }            // 0..9
        public string Label { get; set; }
        public MagicFlag MagicFlag { get; set; }
        // Backing-compat convenience.
        public bool IsMagicMode { get => MagicFlag != MagicFlag.Off; set => MagicFlag = value ? MagicFlag.Group1 : MagicFlag.Off; }
    }
    public class DRADARIORotaryConfiguration
    {
        public bool MdlSuppressButtons { get; set; }
        public bool MdlAsEncoder { get; set; }
        public bool FunkyLHIdMagic { get; set; }
        public bool FunkyRHIdMagic { get; set; }

        // Aliases and flags used by the UI bindings.
        public bool MDLRotaryMode { get => MdlSuppressButtons; set => MdlSuppressButtons = value; }
        public bool TopLHRotaryMode { get; set; }
        public bool TopRHRotaryMode { get; set; }
        public bool MasterMultiSwitch { get; set; }
        public bool MagicThumbEncoderLH { get; set; }
        public bool MagicThumbEncoderRH { get; set; }
    }
    public class DRADARIOClutchConfiguration
    {
        public bool ClutchesEnabled { get; set; }
        public ClutchMode LeftClutchMode { get; set; }
        public ClutchMode RightClutchMode { get; set; }
        /// <summary>
        /// Stored as a plain int with no clamping; the configuration constructor sets both sides to
        /// 40.
        /// </summary>
        public int LeftClutchButtonActivationValue { get; set; }   // (0..100%)
        public int RightClutchButtonActivationValue { get; set; }  // (0..100%)

        public bool MasterClutch { get; set; }
        /// <summary>Clutch biting point (0..100%).</summary>
        public int BitingPoint { get; set; }
        public bool HallSensorTestMode { get; set; }
    }
    public class DRADARIOClutchCalibrationData
    {
        /// <summary>
        /// Min and Max are raw sensor bounds, while the Normalized fields may be negative.
        /// </summary>
        public int LeftMin { get; set; }          // Raw
        public int LeftMax { get; set; }          // Raw
        public int LeftRaw { get; set; }
        public int LeftNormalized { get; set; }   // signed
        public int RightMin { get; set; }         // Raw
        public int RightMax { get; set; }         // Raw
        public int RightRaw { get; set; }
        public int RightNormalized { get; set; }  // signed
        public ClutchCalibrationState State { get; set; }
        public int BitingPoint { get; set; }
    }
    public class DRADARIODiagnostics
    {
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

        // Display helpers.
        public string Rail5VDisplay => $"{Rail5VMillivolts / 1000.0:F2} V";
        /// <summary>
        /// Millivolts are divided by 1000.0 and shown with two decimals, so 3300 displays as "3.30
        /// V" (the decimal separator follows the current culture).
        /// </summary>
        public string Rail3V3Display => $"{Rail3V3Millivolts / 1000.0:F2} V";
        public string LedsLoadDisplay => $"{LedsLoadMilliamps} mA";
    }

    /// <summary>
    /// Configuration of the Porsche 911 Cup wheel: buttons, encoders, rotaries, clutches and diagnostics.
    /// </summary>
    public class DRADARIOPorscheConfiguration
    {
        public const int ButtonCount = 20;
        public const int EncoderCount = 10;
        /// <summary>
        /// Indexed by encoder position. The constructor reads EncoderLabels[i] for every i below
        /// EncoderCount, so a shorter list throws IndexOutOfRangeException, and reordering it
        /// changes which label the shim's fixed indices refer to.
        /// </summary>
        public static readonly string[] EncoderLabels = new[] {
            "Top Rotary LH", "Thumb Rotary LH", "Top Rotary RH", "Thumb Rotary RH",
            "Front Top LH", "Front Bottom LH", "Front Top RH", "Front Bottom RH",
            "Funky Rotary LH", "Funky Rotary RH" };
        /// <summary>
        /// The initializers only allocate arrays of null slots, and the constructor fills every
        /// slot. A setter that assigns an array of another length is accepted without any check.
        /// </summary>
        public DRADARIOButtonConfiguration[] Buttons { get; set; } = new DRADARIOButtonConfiguration[ButtonCount];
        public DRADARIOEncoderConfiguration[] Encoders { get; set; } = new DRADARIOEncoderConfiguration[EncoderCount];
        public DRADARIORotaryConfiguration Rotaries { get; set; } = new DRADARIORotaryConfiguration();
        public DRADARIOClutchConfiguration Clutches { get; set; } = new DRADARIOClutchConfiguration();
        public DRADARIODiagnostics Diagnostics { get; set; } = new DRADARIODiagnostics();

        // Flat boolean view over the encoder magic flags.
        public DRADARIOLegacyEncoderShim EncodersLegacy => new DRADARIOLegacyEncoderShim(this);

        public DRADARIOPorscheConfiguration()
        {
            for (int i = 0; i < ButtonCount; i++)
                Buttons[i] = new DRADARIOButtonConfiguration { ButtonNumber = i + 1, MagicFlag = MagicFlag.Off };
            for (int i = 0; i < EncoderCount; i++)
                Encoders[i] = new DRADARIOEncoderConfiguration { ArrayIndex = i, Label = EncoderLabels[i], MagicFlag = MagicFlag.Off };
            // Defaults: clutches enabled, 40% button activation on both sides, biting point at 50,
            // and both funky rotaries marked for magic ID.
            Clutches.ClutchesEnabled = true;
            Clutches.LeftClutchButtonActivationValue = 40;
            Clutches.RightClutchButtonActivationValue = 40;
            Clutches.BitingPoint = 50;
            Rotaries.FunkyLHIdMagic = true;
            Rotaries.FunkyRHIdMagic = true;
        }
    }

    /// <summary>Back-compat shim exposing old flat boolean encoder-magic properties over the new nested config.</summary>
    public class DRADARIOLegacyEncoderShim
    {
        /// <summary>
        /// Holds a reference to the configuration rather than a copy, so every property reads and
        /// writes the live Encoders entries. EncodersLegacy builds a new shim on each access, and
        /// that costs nothing because the shim keeps no state of its own.
        /// </summary>
        private readonly DRADARIOPorscheConfiguration _cfg;
        public DRADARIOLegacyEncoderShim(DRADARIOPorscheConfiguration cfg) { _cfg = cfg; }
        private bool Get(int idx) => _cfg.Encoders[idx].MagicFlag != MagicFlag.Off;
        private void Set(int idx, bool v) => _cfg.Encoders[idx].MagicFlag = v ? MagicFlag.Group1 : MagicFlag.Off;
        public bool MagicEncoderLHValue { get => Get(0); set => Set(0, value); }
        public bool MagicThumbEncoderLHValue { get => Get(1); set => Set(1, value); }
        public bool MagicEncoderRHValue { get => Get(2); set => Set(2, value); }
        public bool MagicThumbEncoderRHValue { get => Get(3); set => Set(3, value); }
        /// <summary>
        /// Indices 8 and 9 are the funky rotaries. Positions 4 to 7, the front rotaries, have no
        /// flat property here.
        /// </summary>
        public bool MagicFunkyLHValue { get => Get(8); set => Set(8, value); }
        public bool MagicFunkyRHValue { get => Get(9); set => Set(9, value); }
    }
}
