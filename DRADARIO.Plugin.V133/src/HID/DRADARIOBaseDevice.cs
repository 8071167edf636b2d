/*
 * Shared HidSharp plumbing for wheel devices. Subclasses supply VendorId, ProductId, Connect,
 * Disconnect and device-info reading, while this class provides locked raw report I/O plus
 * connection, state and error events. SendCommand and ReceiveData serialize on _hidLock, so a
 * write and a read never use _hidStream at the same time. Subclasses report link changes through
 * OnConnectionChanged, and HIDDeviceManager listens to the event it raises.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using DRADARIO.Plugin.V133.HID.Interfaces;
using DRADARIO.Plugin.V133.HID.Types;
using DRADARIO.Plugin.V133.HID.Commands;
using HidSharp;

namespace DRADARIO.Plugin.V133.HID
{
    /// <summary>
    /// Base class for DRADARIO devices using HidSharp
    /// </summary>
    public abstract class DRADARIOBaseDevice : IHIDDevice
    {

        protected bool _disposed = false;
        protected readonly object _hidLock = new object();
        protected HidDevice _hidDevice;
        protected HidStream _hidStream;
        protected HIDCommandQueue _commandQueue;

        public abstract int VendorId { get; }
        public abstract int ProductId { get; }

        public abstract bool Connect();

        public abstract void Disconnect();

        public abstract Task<DeviceInfo> GetDeviceInfoAsync();


        public DeviceInfo DeviceInfo { get; protected set; }

        public bool IsConnected { get; protected set; }

        protected DeviceState _currentState = DeviceState.Disconnected;
        /// <summary>
        /// The setter raises StateChanged only when the value really changes, passing both the old
        /// and the new state; assigning the current state raises nothing.
        /// </summary>
        public DeviceState CurrentState 
        { 
            get => _currentState; 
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

        public event EventHandler<bool> ConnectionChanged;

        public event EventHandler<string> ErrorOccurred;

        public event EventHandler<DeviceStateEventArgs> StateChanged;

        public virtual bool SendCommand(byte[] command)
        {
            lock (_hidLock)
            {
                // Both I/O methods refuse to touch the stream when not connected, raising
                // ErrorOccurred and returning false or null instead of throwing.
                if (!IsConnected || _hidDevice == null)
                {
                    OnErrorOccurred("Device not connected");
                    return false;
                }

                try
                {
                    // The whole array is written as one report, so the caller must build it in the
                    // layout the device expects.
                    _hidStream.Write(command, 0, command.Length);
                    return true;
                }
                catch (Exception ex)
                {
                    OnErrorOccurred("Error sending command: " + ex.Message);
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
                    // The buffer is sized to the device's largest input report and returned
                    // untrimmed. For example, if the maximum is 65 bytes and 10 are read, the
                    // caller gets 65 bytes with the rest zero.
                    byte[] buffer = new byte[_hidDevice.MaxInputReportLength];
                    _hidStream.ReadTimeout = timeout;
                    int bytesRead = _hidStream.Read(buffer, 0, buffer.Length);

                    if (bytesRead > 0)
                    {
                        return buffer; // Return full buffer, caller can check length
                    }
                    return null;
                }
                catch (Exception ex)
                {
                    // Any stream exception, including a read that times out, becomes an
                    // ErrorOccurred event and a null result.
                    OnErrorOccurred("Error receiving data: " + ex.Message);
                    return null;
                }
            }
        }

        protected virtual void OnConnectionChanged(bool connected)
        {
            // IsConnected and CurrentState are updated before ConnectionChanged fires, so handlers
            // already see the new values.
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
            if (!_disposed)
            {
                _disposed = true;
                // Disconnect runs first, so the device is closed before the command queue and the
                // stream behind it are disposed.
                Disconnect();
                _commandQueue?.Dispose();
                _hidStream?.Dispose();
                _hidDevice = null;
            }
        }
    }
}
