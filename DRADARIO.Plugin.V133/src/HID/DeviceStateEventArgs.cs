using System;

namespace DRADARIO.Plugin.V133.HID
{
    /// <summary>
    /// Event arguments for device state changes
    /// </summary>
    public class DeviceStateEventArgs : EventArgs
    {
        /// <summary>
        /// Previous state before the change
        /// </summary>
        public DeviceState OldState { get; set; }

        /// <summary>
        /// New current state
        /// </summary>
        public DeviceState NewState { get; set; }

        /// <summary>
        /// Human-readable message describing the state change
        /// </summary>
        public string Message { get; set; }
    }
}
