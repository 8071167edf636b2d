/*
 * Gives every wheel device a shared way to write output reports and read input reports over a
 * HidSharp stream, guarded by one lock, plus the connection, error and state events the rest of
 * the plugin listens to. A derived class opens _hidDevice and _hidStream in Connect, builds a
 * command queue over itself, and calls OnConnectionChanged. Until then, SendCommand and
 * ReceiveData refuse to touch the stream unless IsConnected is true and a device is held. State
 * changes are raised only when the value differs, so assigning the same state again stays silent.
 */
using System;
using System.Diagnostics;
using HidSharp;
using DRADARIO.Plugin.V1.HID.Commands;
using DRADARIO.Plugin.V1.HID.Interfaces;
using DRADARIO.Plugin.V1.HID.Types;

namespace DRADARIO.Plugin.V1.HID
{
    public abstract class DRADARIOBaseDevice : IHIDDevice
    {
        // Device state and connection
        protected HidDevice _hidDevice;
        protected HidStream _hidStream;
        protected bool _disposed = false;

        // Command queue for thread safety
        protected HIDCommandQueue _commandQueue;
        /// <summary>
        /// Held by SendCommand, by ReceiveData and by the derived Disconnect, so a write, a read
        /// and a stream teardown never overlap on the same stream.
        /// </summary>
        protected readonly object _hidLock = new object();

        // Common properties
        public abstract int VendorId { get; }
        public abstract int ProductId { get; }

        // Abstract methods that derived classes must implement
        public abstract bool Connect();
        public abstract void Disconnect();
        public abstract System.Threading.Tasks.Task<DeviceInfo> GetDeviceInfoAsync();

        // Common properties
        public DeviceInfo DeviceInfo { get; protected set; }
        public bool IsConnected { get; protected set; }
        
        // Device state - starts Disconnected until connection succeeds
        protected DeviceState _currentState = DeviceState.Disconnected;
        public DeviceState CurrentState 
        { 
            get => _currentState;
            // The old value is captured before assignment and compared first, so setting Busy
            // twice in a row raises StateChanged only once.
            protected set 
            {
                var oldState = _currentState;
                if (_currentState != value)
                {
                    _currentState = value;
                    OnStateChanged(new DeviceStateEventArgs { OldState = oldState, NewState = value });
                }
            }
        }

        // Events
        public event EventHandler<bool> ConnectionChanged;
        public event EventHandler<string> ErrorOccurred;
        public event EventHandler<DeviceStateEventArgs> StateChanged;

        // Base methods
        public virtual bool SendCommand(byte[] command)
        {
            lock (_hidLock)
            {
                if (!IsConnected || _hidDevice == null)
                {
                    OnErrorOccurred("Device not connected");
                    return false;
                }

                try
                {
                    _hidStream.Write(command, 0, command.Length);
                    return true;
                }
                catch (Exception ex)
                {
                    OnErrorOccurred($"Error sending command: {ex.Message}");
                    return false;
                }
            }
        }

        public virtual byte[] ReceiveData(int timeout = 1000)
        {
            lock (_hidLock)
            {
                if (!IsConnected || _hidDevice == null)
                {
                    OnErrorOccurred("Device not connected");
                    return null;
                }

                try
                {
                    // The buffer is sized to the largest input report the device declares, and the
                    // whole buffer is returned whenever at least one byte was read; callers check
                    // the report ID in byte 0 themselves.
                    var buffer = new byte[_hidDevice.MaxInputReportLength];
                    _hidStream.ReadTimeout = timeout;
                    var bytesRead = _hidStream.Read(buffer, 0, buffer.Length);
                    
                    if (bytesRead > 0)
                    {
                        return buffer;
                    }
                    return null;
                }
                catch (Exception ex)
                {
                    OnErrorOccurred($"Error receiving data: {ex.Message}");
                    return null;
                }
            }
        }

        protected virtual void OnConnectionChanged(bool connected)
        {
            // IsConnected is updated before the event fires, so handlers that query it see the new
            // value; the state moves to Connected or Disconnected alongside it.
            IsConnected = connected;
            CurrentState = connected ? DeviceState.Connected : DeviceState.Disconnected;
            ConnectionChanged?.Invoke(this, connected);
        }

        protected virtual void OnErrorOccurred(string error)
        {
            Debug.WriteLine($"[{GetType().Name}] Error: {error}");
            ErrorOccurred?.Invoke(this, error);
        }
        
        protected virtual void OnStateChanged(DeviceStateEventArgs e)
        {
            Debug.WriteLine($"[{GetType().Name}] State changed: {e.OldState} -> {e.NewState}");
            StateChanged?.Invoke(this, e);
        }

        public virtual void Dispose()
        {
            // Disconnect runs first, so listeners hear ConnectionChanged(false) before the command
            // queue is disposed.
            if (!_disposed)
            {
                _disposed = true;
                Disconnect();
                _commandQueue?.Dispose();
                _hidStream?.Dispose();
                _hidDevice = null;
            }
        }
    }
}
