/*
 * Serialises all traffic to one device. SendCommandAsync takes a single-slot semaphore and writes
 * the report through IHIDDevice.SendCommand. It then either sleeps for a post-command delay or
 * waits on a thread-pool task for ReceiveData, so each reply is read by the same caller that sent
 * its request. HIDResponse carries the outcome: failures come back with Success false rather than
 * as exceptions. Dispose only sets a flag that later sends check.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using DRADARIO.Plugin.V133.HID.Interfaces;

namespace DRADARIO.Plugin.V133.HID.Commands
{
    public class HIDCommand
    {
        public byte[] Data { get; set; }
        public int TimeoutMs { get; set; } = 200;
        public TaskCompletionSource<HIDResponse>? ResponseHandler { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }

    public class HIDResponse
    {
        public byte[] Data { get; set; }
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public DateTime ReceivedAt { get; set; } = DateTime.Now;
    }

    public class HIDCommandQueue : IDisposable
    {
        private readonly IHIDDevice                       _device;
        /// <summary>
        /// Capacity one means at most one send-and-receive pair is in flight, which keeps each
        /// reply paired with its own request.
        /// </summary>
        private readonly SemaphoreSlim                    _commandSemaphore = new SemaphoreSlim(1, 1);
        private bool _disposed = false;

        public HIDCommandQueue(IHIDDevice device)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device));
        }

        /// <summary>
        /// timeoutMs applies only when a reply is expected, and postCommandDelayMs only when one is
        /// not. A failed write returns at once, without the delay and without a read.
        /// </summary>
        public async Task<HIDResponse> SendCommandAsync(byte[] commandData, int timeoutMs = 200, bool expectsResponse = true, int postCommandDelayMs = 50)
        {
            var sem = _commandSemaphore;

            if (_disposed)
            {
                return new HIDResponse { Success = false, ErrorMessage = "Command queue disposed" };
            }

            try
            {
                // The wait has no timeout, so a caller queues behind the current command for as
                // long as that command's reply timeout.
                await sem.WaitAsync();
            }
            catch (ObjectDisposedException)
            {
                return new HIDResponse { Success = false, ErrorMessage = "Command queue disposed" };
            }

            try
            {
                Debug.WriteLine("[HIDCommandQueue] Sending command: " + BitConverter.ToString(commandData));
                
                if (!_device.SendCommand(commandData))
                {
                    return new HIDResponse { Success = false, ErrorMessage = "Failed to send command" };
                }

                if (!expectsResponse)
                {
                    if (postCommandDelayMs > 0)
                        await Task.Delay(postCommandDelayMs);

                    // Success here means only that the write went through, and Data is an empty
                    // array.
                    return new HIDResponse { Success = true, Data = Array.Empty<byte>() };
                }

                return await ReceiveResponseAsync(timeoutMs);
            }
            finally
            {
                try { sem.Release(); }
                catch (ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// Runs the blocking ReceiveData on the thread pool. A null result is reported as a
        /// timeout.
        /// </summary>
        private async Task<HIDResponse> ReceiveResponseAsync(int timeoutMs)
        {
            return await Task.Run(() =>
            {
                var responseData = _device.ReceiveData(timeoutMs);
                
                if (responseData != null)
                {
                    Debug.WriteLine("[HIDCommandQueue] Received: " + BitConverter.ToString(responseData));
                    return new HIDResponse { Success = true, Data = responseData };
                }
                else
                {
                    return new HIDResponse { Success = false, ErrorMessage = "No response received within timeout" };
                }
            });
        }

        /// <summary>
        /// Marks the queue closed. Sends that start afterwards return a failed response without
        /// touching the device.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
        }
    }
}
