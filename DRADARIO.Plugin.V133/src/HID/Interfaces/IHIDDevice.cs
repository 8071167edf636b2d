using System;
using System.Threading.Tasks;
using SimHub.Plugins;
using DRADARIO.Plugin.V133.HID.Types;

namespace DRADARIO.Plugin.V133.HID.Interfaces
{
    /// <summary>
    /// Core interface for all HID devices in the DRADARIO plugin
    /// Designed to be device-agnostic and support any DRADARIO hardware
    /// </summary>
    public interface IHIDDevice : IDisposable
    {
        // Core properties
        DeviceInfo DeviceInfo { get; }
        bool IsConnected { get; }
        int VendorId { get; }
        int ProductId { get; }
        
        // State management
        DeviceState CurrentState { get; }
        
        // Events
        event EventHandler<bool> ConnectionChanged;
        /// <summary>
        /// Most device operations report failures here and return false or null rather than
        /// throwing.
        /// </summary>
        event EventHandler<string> ErrorOccurred;
        event EventHandler<DeviceStateEventArgs> StateChanged;
        
        // Core operations
        bool Connect();
        void Disconnect();
        
        // Basic communication
        bool SendCommand(byte[] command);
        /// <summary>
        /// HIDCommandQueue treats null as a timeout and treats any non-null array as a reply.
        /// </summary>
        byte[] ReceiveData(int timeout = 1000);
        
        
        // Device information
        Task<DeviceInfo> GetDeviceInfoAsync();
    }
}
