using System;

namespace DRADARIO.Plugin.V133.HID
{
    /// <summary>
    /// Event args for a transition of the device between logical states.
    /// </summary>
    public class DeviceStateEventArgs : EventArgs
    {
        /// <summary>Previous state (before transition).</summary>
        public DeviceState OldState { get; set; }

        /// <summary>New state (after transition).</summary>
        public DeviceState NewState { get; set; }

        /// <summary>Optional human-readable message (e.g., error description).</summary>
        public string Message { get; set; }
    }
}
