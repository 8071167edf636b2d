/*
 * Wraps one HidSharp device stream for a DRADARIO device behind a single lock, and turns write and
 * read failures into ErrorOccurred messages instead of exceptions. SendCommand and ReceiveData
 * both take _hidLock and check IsConnected and _hidDevice before touching _hidStream, so a
 * subclass's Connect must set the device, the stream and the flag before either is usable.
 * OnConnectionChanged moves IsConnected and CurrentState together. Dispose runs the subclass
 * Disconnect before it releases the command queue and the stream.
 */
using System;
using System.Threading.Tasks;
using HidSharp;
using DRADARIO.Plugin.V1.HID.Commands;
using DRADARIO.Plugin.V1.HID.Interfaces;
using DRADARIO.Plugin.V1.HID.Types;

namespace DRADARIO.Plugin.V1.HID
{
    /// <summary>
    /// Shared HID handling for DRADARIO devices: one stream guarded by _hidLock, plus connection,
    /// error and state events. Subclasses supply the IDs, Connect, Disconnect and the device info.
    /// </summary>
    public abstract class DRADARIOBaseDevice : IHIDDevice, IDisposable
    {
        protected HidDevice _hidDevice;
        protected HidStream _hidStream;
        protected bool _disposed = false;
        /// <summary>
        /// SendCommand and ReceiveData share this lock, so a write never interleaves with a read on
        /// _hidStream.
        /// </summary>
        protected readonly object _hidLock = new object();
        protected HIDCommandQueue _commandQueue;
        protected DeviceState _currentState;


        public abstract int VendorId { get; }
        public abstract int ProductId { get; }
        public DeviceInfo DeviceInfo { get; protected set; }
        public bool IsConnected { get; protected set; }

        public DeviceState CurrentState
        {
            get => _currentState;
            // Assigning the state already held raises nothing. A change raises StateChanged with
            // the earlier value, for example Disconnected to Connected.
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

        public abstract bool Connect();
        public abstract void Disconnect();
        public abstract Task<DeviceInfo> GetDeviceInfoAsync();

        public virtual bool SendCommand(byte[] command)
        {
            lock (_hidLock)
            {
                // The check runs inside the lock, so the check and the write see the same
                // connection. ErrorOccurred handlers run while _hidLock is still held.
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
                    // The buffer is sized to the device's largest input report and is returned
                    // whole, not trimmed to bytesRead. Callers get null when Read returns 0.
                    var buffer = new byte[_hidDevice.MaxInputReportLength];
                    // The timeout is in milliseconds and is set on the shared stream on every
                    // call, so it stays in force until the next ReceiveData.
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
            // IsConnected is set first, so StateChanged handlers already see the new flag.
            // StateChanged fires before ConnectionChanged.
            IsConnected = connected;
            CurrentState = connected ? DeviceState.Connected : DeviceState.Disconnected;
            ConnectionChanged?.Invoke(this, connected);
        }

        protected virtual void OnErrorOccurred(string error)
        {
            ErrorOccurred?.Invoke(this, error);
        }

        protected virtual void OnStateChanged(DeviceStateEventArgs e)
        {
            StateChanged?.Invoke(this, e);
        }

        public virtual void Dispose()
        {
            if (!_disposed)
            {
                // The flag is set before Disconnect, so a Dispose reached again from inside
                // Disconnect returns at once.
                _disposed = true;
                Disconnect();
                _commandQueue?.Dispose();
                _hidStream?.Dispose();
                _hidDevice = null;
            }
        }
    }
}
