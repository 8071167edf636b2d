using System;
using System.Threading;
using System.Threading.Tasks;
using DRADARIO.Plugin.V133.HID.Interfaces;

namespace DRADARIO.Plugin.V133.HID.Commands
{
    /// <summary>
    /// Command queue manager for HID communication
    /// </summary>
    public class HIDCommandQueue : IDisposable
    {
        private readonly IHIDDevice _device;
        /// <summary>
        /// The single slot means only one command is in flight at a time. The send, the post delay
        /// and the response read all happen inside it, so no command can take another's reply.
        /// </summary>
        private readonly SemaphoreSlim _commandSemaphore = new SemaphoreSlim(1, 1);
        private bool _disposed = false;

        /// <summary>
        /// Initialize command queue
        /// </summary>
        /// <param name="device">HID device interface</param>
        public HIDCommandQueue(IHIDDevice device)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device));
        }

        /// <summary>
        /// Send command and optionally wait for response
        /// </summary>
        /// <param name="commandData">Command data</param>
        /// <param name="timeoutMs">Response timeout in milliseconds</param>
        /// <param name="expectsResponse">Whether to wait for response (false = fire-and-forget)</param>
        /// <param name="postCommandDelayMs">Delay after a fire-and-forget command before allowing next (default 50ms)</param>
        /// <returns>Command response</returns>
        public async Task<HIDResponse> SendCommandAsync(byte[] commandData, int timeoutMs = 200, bool expectsResponse = true, int postCommandDelayMs = 50)
        {
            // This checks the disposed flag only at entry. A command that passes it still runs to
            // completion after Dispose.
            if (_disposed)
            {
                return new HIDResponse { Success = false, ErrorMessage = "Command queue disposed" };
            }

            // Guard: the semaphore can be disposed while we're waiting for
            // or just released above; in that case Release() throws
            // ObjectDisposedException. We swallow it rather than propagating
            // because the device is already torn down — there's no one to
            // notify and the app keeps running.

            try
            {
                await _commandSemaphore.WaitAsync();
            }
            catch (ObjectDisposedException)
            {
                return new HIDResponse { Success = false, ErrorMessage = "Command queue disposed" };
            }

            try
            {
                // Send command
                if (!_device.SendCommand(commandData))
                {
                    return new HIDResponse { Success = false, ErrorMessage = "Failed to send command" };
                }

                // If fire-and-forget (no response expected), just wait the post-delay and return
                if (!expectsResponse)
                {
                    // The delay runs while the slot is still held, which spaces out consecutive
                    // reports to the wheel.
                    if (postCommandDelayMs > 0)
                    {
                        await Task.Delay(postCommandDelayMs);
                    }
                    // A fire-and-forget success carries an empty array rather than null.
                    return new HIDResponse { Success = true, Data = new byte[0] };
                }

                // Wait for response
                return await ReceiveResponseAsync(timeoutMs);
            }
            finally
            {
                try
                {
                    _commandSemaphore.Release();
                }
                catch (ObjectDisposedException)
                {
                    // Disposed while we held the semaphore; nothing to do.
                }
            }
        }

        /// <summary>
        /// Receive response from device
        /// </summary>
        /// <param name="timeoutMs">Timeout in milliseconds</param>
        /// <returns>Response</returns>
        private async Task<HIDResponse> ReceiveResponseAsync(int timeoutMs)
        {
            // ReceiveData blocks for up to timeoutMs, so it runs on the thread pool. This keeps
            // the caller's thread, often the UI thread, free.
            return await Task.Run(() =>
            {
                var responseData = _device.ReceiveData(timeoutMs);
                if (responseData != null)
                {
                    return new HIDResponse { Success = true, Data = responseData };
                }
                // A null from ReceiveData is treated as a timeout.
                return new HIDResponse { Success = false, ErrorMessage = "No response received within timeout" };
            });
        }

        /// <summary>
        /// Dispose resources
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;

            // Only the flag is set. Later calls are refused, and a command that is already running
            // still releases the slot to the callers queued behind it.
            _disposed = true;

            // Deliberately NOT disposing _commandSemaphore: a queued task may
            // still be awaiting Release() on it. SemaphoreSlim has no
            // finalizer, so an undisposed instance is reclaimed by GC on
            // its own.
        }
    }
}
