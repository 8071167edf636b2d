namespace DRADARIO.Plugin.V133.HID
{
    /// <summary>
    /// Clutch operation modes
    /// </summary>
    public enum ClutchMode
    {
        /// <summary>
        /// Sent as raw bytes at report offsets 27 and 28, so the values must match what the device
        /// expects.
        /// </summary>
        Analog = 0x00,
        Button = 1,
        Smart = 2
    }

    /// <summary>
    /// Clutch calibration state machine
    /// </summary>
    public enum ClutchCalibrationState
    {
        /// <summary>
        /// Read from byte 51 of the calibration-data reply.
        /// </summary>
        Idle = 0,
        Active = 1,
        Done = 2
    }

    /// <summary>
    /// Magic group of a button or encoder, sent and read as one byte of the configuration report
    /// </summary>
    public enum MagicFlag : byte
    {
        Off = 0,
        Group1 = 1,
        Group2 = 2
    }

    /// <summary>
    /// Current state of the DRADARIO device
    /// </summary>
    public enum DeviceState
    {
        // Basic states
        Disconnected,
        Connecting,
        Connected,

        // Operation states
        Busy,
        Configuring,
        WritingEEPROM,
        Calibrating,

        // Error state
        Error
    }
}
