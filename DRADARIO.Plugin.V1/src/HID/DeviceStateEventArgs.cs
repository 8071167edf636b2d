/*
 * Carries the previous and new DeviceState for StateChanged, plus an optional message.
 */
using System;

namespace DRADARIO.Plugin.V1.HID
{
    public class DeviceStateEventArgs : EventArgs
    {
        public DeviceState OldState { get; set; }
        public DeviceState NewState { get; set; }
        public string Message { get; set; }
    }
}
