using System;
using System.Threading.Tasks;
using HidSharp;
using DRADARIO.Plugin.V133.HID.Interfaces;
using DRADARIO.Plugin.V133.HID.Types;
using DRADARIO.Plugin.V133.HID.Commands;

namespace DRADARIO.Plugin.V133.HID
{
    /// <summary>
    /// Base implementation for DRADARIO HID devices providing common functionality.
    /// </summary>
    public abstract class DRADARIOBaseDevice : IHIDDevice
    {
        #region Protected Fields

        /// <summary>
        /// _hidLock serializes every write and read on the one HidSharp stream.
        /// </summary>
        protected HidDevice _hidDevice;
        protected HidStream _hidStream;
        protected bool _disposed;
        protected readonly object _hidLock = new object();

        /// <summary>
        /// Command queue for this device.
        /// </summary>
        protected HIDCommandQueue _commandQueue;

        #endregion

        #region Abstract Properties and Methods

        /// <summary>
        /// Gets the vendor ID for this device family.
        /// </summary>
        public abstract int VendorId { get; }

        /// <summary>
        /// Gets the product ID for this specific device.
        /// </summary>
        public abstract int ProductId { get; }

        /// <summary>
        /// Connects to the device.
        /// </summary>
        /// <returns>True if connection was successful.</returns>
        public abstract bool Connect();

        /// <summary>
        /// Disconnects from the device.
        /// </summary>
        public abstract void Disconnect();

        /// <summary>
        /// Gets device information and capabilities.
        /// </summary>
        /// <returns>Device information or null if not supported.</returns>
        public abstract Task<DeviceInfo> GetDeviceInfoAsync();

        #endregion

        #region IHIDDevice Implementation - Properties

        /// <summary>
        /// Gets the device information.
        /// </summary>
        public DeviceInfo DeviceInfo { get; protected set; }

        /// <summary>
        /// Gets a value indicating whether the device is currently connected.
        /// </summary>
        public bool IsConnected { get; protected set; }

        /// <summary>
        /// Gets the current state of the device.
        /// </summary>
        public DeviceState CurrentState 
        { 
            get => _currentState; 
            protected set
            {
                DeviceState oldState = _currentState;
                // StateChanged fires only on a real change. It runs on whatever thread sets the
                // state.
                if (_currentState != value)
                {
                    _currentState = value;
                    OnStateChanged(new DeviceStateEventArgs { OldState = oldState, NewState = value });
                }
            }
        }

        protected DeviceState _currentState;

        #endregion

        #region IHIDDevice Implementation - Events

        /// <summary>
        /// Raised when the device connection state changes.
        /// </summary>
        public event EventHandler<bool> ConnectionChanged;

        /// <summary>
        /// Raised when a communication error occurs.
        /// </summary>
        public event EventHandler<string> ErrorOccurred;

        /// <summary>
        /// Raised when the device state changes.
        /// </summary>
        public event EventHandler<DeviceStateEventArgs> StateChanged;

        #endregion

        #region IHIDDevice Implementation - Methods

        /// <summary>
        /// Sends a command to the device.
        /// </summary>
        /// <param name="command">The command bytes to send.</param>
        /// <returns>True if the command was sent successfully.</returns>
        public virtual bool SendCommand(byte[] command)
        {
            lock (_hidLock)
            {
                // This checks _hidDevice but writes through _hidStream. A derived Connect must set
                // both before IsConnected becomes true.
                if (!IsConnected || _hidDevice == null)
                {
                    OnErrorOccurred("Device not connected");
                    return false;
                }

                try
                {
                    // The whole array goes out as one output report. HidSharp takes its first byte
                    // as the report ID.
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

        /// <summary>
        /// Receives data from the device.
        /// </summary>
        /// <param name="timeout">Timeout in milliseconds.</param>
        /// <returns>The received data or null if no data received/timeout.</returns>
        public virtual byte[] ReceiveData(int timeout = 1000)
        {
            lock (_hidLock)
            {
                // A read holds _hidLock until a report arrives or the requested timeout
                // expires. Sends from other threads wait that long.
                if (!IsConnected || _hidDevice == null)
                {
                    OnErrorOccurred("Device not connected");
                    return null;
                }

                try
                {
                    // The buffer is sized to the longest input report, including the report-ID
                    // byte. It is returned whole, not trimmed to bytesRead.
                    var buffer = new byte[_hidDevice.MaxInputReportLength];
                    _hidStream.ReadTimeout = timeout;
                    int bytesRead = _hidStream.Read(buffer, 0, buffer.Length);

                    return bytesRead > 0 ? buffer : null;
                }
                catch (Exception ex)
                {
                    OnErrorOccurred($"Error receiving data: {ex.Message}");
                    return null;
                }
            }
        }

        #endregion

        #region Protected Helper Methods

        /// <summary>
        /// Raises the ConnectionChanged event.
        /// </summary>
        protected virtual void OnConnectionChanged(bool connected)
        {
            // IsConnected and CurrentState are updated before the event, so handlers such as the
            // manager's see values that match the flag they receive.
            IsConnected = connected;
            CurrentState = connected ? DeviceState.Connected : DeviceState.Disconnected;
            ConnectionChanged?.Invoke(this, connected);
        }

        /// <summary>
        /// Raises the ErrorOccurred event.
        /// </summary>
        protected virtual void OnErrorOccurred(string error)
        {
            ErrorOccurred?.Invoke(this, error);
        }

        /// <summary>
        /// Raises the StateChanged event.
        /// </summary>
        protected virtual void OnStateChanged(DeviceStateEventArgs e)
        {
            StateChanged?.Invoke(this, e);
        }

        #endregion

        #region IDisposable Implementation

        /// <summary>
        /// Releases all resources used by this device instance.
        /// </summary>
        public virtual void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                // Disconnect runs on every first Dispose, even when never connected.
                // Implementations must allow that.
                Disconnect();

                // Dispose command queue
                _commandQueue?.Dispose();

                _hidStream?.Dispose();
                _hidDevice = null;
            }
        }

        #endregion
    }
}
