/*
 * Serialises device traffic so each request's write and the read of its reply happen as one
 * uninterrupted step, one caller at a time. SendCommandAsync waits on a single-slot semaphore and
 * writes through the device's SendCommand. It then either returns an empty successful response
 * after a short pause, or reads a reply on a worker thread through ReceiveData. Callers receive
 * failures as HIDResponse values with Success false rather than as exceptions, except after
 * disposal.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using DRADARIO.Plugin.V1.HID.Interfaces;

namespace DRADARIO.Plugin.V1.HID.Commands
{
    /// <summary>
    /// Thread-safe command queue for HID device communication
    /// </summary>
    public class HIDCommandQueue : IDisposable
    {
        private readonly IHIDDevice _device;
        /// <summary>
        /// A count of 1 and a maximum of 1 make this a mutex that works with await; without it, two
        /// callers could interleave writes and read each other's replies.
        /// </summary>
        private readonly SemaphoreSlim _commandSemaphore = new SemaphoreSlim(1, 1);
        private bool _disposed = false;

        public HIDCommandQueue(IHIDDevice device)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device));
        }

        /// <summary>
        /// Send a command and wait for response
        /// </summary>
        public async Task<HIDResponse> SendCommandAsync(byte[] commandData, int timeoutMs = 200, bool expectsResponse = true)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(HIDCommandQueue));

            await _commandSemaphore.WaitAsync();
            try
            {
                Debug.WriteLine($"[HIDCommandQueue] Sending command: {BitConverter.ToString(commandData)}");
                
                // Send command
                if (!_device.SendCommand(commandData))
                {
                    return new HIDResponse { Success = false, ErrorMessage = "Failed to send command" };
                }
                
                // For commands that don't expect a response (like calibration start/finish),
                // return a default success response after a brief delay
                if (!expectsResponse)
                {
                    // Commands sent without a reply still hold the semaphore for 50 ms, which
                    // spaces them from the next command; their Data is an empty array rather than
                    // null.
                    await Task.Delay(50); // Give device time to process
                    return new HIDResponse
                    {
                        Success = true,
                        Data = new byte[0] // Empty response
                    };
                }

                // Try to get response
                return await ReceiveResponseAsync(timeoutMs);
            }
            finally
            {
                _commandSemaphore.Release();
            }
        }

        private async Task<HIDResponse> ReceiveResponseAsync(int timeoutMs)
        {
            // ReceiveData blocks on the stream, so it runs on the thread pool and the awaiting
            // caller is not blocked. Any null from it, whether from a disconnect, a read error or
            // no data, becomes the same "No response" failure.
            return await Task.Run(() =>
            {
                var responseData = _device.ReceiveData(timeoutMs);
                if (responseData != null)
                {
                    Debug.WriteLine($"[HIDCommandQueue] Received: {BitConverter.ToString(responseData)}");
                    return new HIDResponse
                    {
                        Success = true,
                        Data = responseData
                    };
                }
                else
                {
                    return new HIDResponse
                    {
                        Success = false,
                        ErrorMessage = "No response received within timeout"
                    };
                }
            });
        }

        public void Dispose()
        {
            if (_disposed) return;
            // After this, SendCommandAsync throws ObjectDisposedException before it touches the
            // semaphore.
            _disposed = true;
            
            _commandSemaphore?.Dispose();
        }
    }
}
