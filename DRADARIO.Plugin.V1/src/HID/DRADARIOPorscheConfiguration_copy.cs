/*
 * Plain settable data holders for a DRADARIO wheel's buttons, rotaries, encoders and clutches,
 * plus a calibration snapshot for the left and right clutch. DRADARIOPorscheConfiguration groups
 * the button, rotary, encoder and clutch parts, creates each one non-null, and its constructor
 * fills all 18 button slots. None of these classes validates values or talks to the device.
 */
using DRADARIO.Plugin.V1.HID.Types;

namespace DRADARIO.Plugin.V1.HID
{
    public class DRADARIOButtonConfiguration
    {
        public int ButtonNumber { get; set; }
        public bool IsMagicMode { get; set; }
        public int DefaultValue { get; set; }
        public int MagicValue { get; set; }
    }

    public class DRADARIORotaryConfiguration
    {
        public bool TopLHRotaryMode { get; set; }
        public bool TopRHRotaryMode { get; set; }
        public bool MDLRotaryMode { get; set; }
        public bool MasterMultiSwitch { get; set; }
        public bool MagicThumbEncoderLH { get; set; }
        public bool MagicThumbEncoderRH { get; set; }
    }

    public class DRADARIOEncoderConfiguration
    {
        public bool MagicEncoderLHValue { get; set; }
        public bool MagicEncoderRHValue { get; set; }
        public bool MagicFunkyLHValue { get; set; }
        public bool MagicFunkyRHValue { get; set; }
    }

    public class DRADARIOClutchConfiguration
    {
        public bool ClutchesEnabled { get; set; }
        public ClutchMode LeftClutchMode { get; set; }
        public ClutchMode RightClutchMode { get; set; }
        public int LeftClutchButtonActivationValue { get; set; }
        public int RightClutchButtonActivationValue { get; set; }
        public bool MasterClutch { get; set; }
        public int BitingPoint { get; set; }
    }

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

    public class DRADARIOPorscheConfiguration
    {
        /// <summary>
        /// The array is created with 18 null slots that the constructor fills. MainWindowModel
        /// publishes one IsMagic property for each index from 0 to 17, so the length has to stay
        /// 18.
        /// </summary>
        public DRADARIOButtonConfiguration[] Buttons { get; set; } = new DRADARIOButtonConfiguration[18];
        public DRADARIORotaryConfiguration Rotaries { get; set; } = new DRADARIORotaryConfiguration();
        public DRADARIOEncoderConfiguration Encoders { get; set; } = new DRADARIOEncoderConfiguration();
        public DRADARIOClutchConfiguration Clutches { get; set; } = new DRADARIOClutchConfiguration();

        public DRADARIOPorscheConfiguration()
        {
            // Initialiser les boutons par défaut
            for (int i = 0; i < 18; i++)
            {
                // Numbering is 1-based: slot 0 gets ButtonNumber 1 and DefaultValue 1, and slot 17
                // gets 18 and 18. Every button starts outside magic mode with MagicValue 0.
                Buttons[i] = new DRADARIOButtonConfiguration
                {
                    ButtonNumber = i + 1,
                    IsMagicMode = false,
                    DefaultValue = i + 1,
                    MagicValue = 0
                };
            }
        }
    }
}
