/*
 * Serializes request and reply exchanges with one HID device. SendCommandAsync holds a one-slot
 * semaphore across the write and the matching read, so concurrent callers take turns and one
 * caller cannot pick up another caller's reply. When a device call returns false or null, the
 * result is an HIDResponse with Success false rather than an exception. Exceptions thrown by the
 * device still propagate, after the finally releases the slot.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DRADARIO.Plugin.V1.HID.Interfaces;

namespace DRADARIO.Plugin.V1.HID.Commands
{
    public class HIDCommand
    {
        public byte[] Data { get; set; }
        public TaskCompletionSource<HIDResponse> ResponseHandler { get; set; }
        public int TimeoutMs { get; set; } = 200;
        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }
    
    /// <summary>
    /// With Success true, Data holds the reply, or an empty array for sends that expect no reply.
    /// With Success false, Data stays null and ErrorMessage says why.
    /// </summary>
    public class HIDResponse
    {
        public byte[] Data { get; set; }
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public DateTime ReceivedAt { get; set; } = DateTime.Now;
    }
    
    public class HIDCommandQueue : IDisposable
    {
        private readonly IHIDDevice _device;
        
        private readonly SemaphoreSlim _commandSemaphore = new SemaphoreSlim(1, 1);
        private bool _disposed;
        
        public HIDCommandQueue(IHIDDevice device)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device));
        }
        
        /// <summary>
        /// Send a command and optionally wait for response
        /// </summary>
        public async Task<HIDResponse> SendCommandAsync(byte[] commandData, int timeoutMs = 200, bool expectsResponse = true)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(HIDCommandQueue));
            
            // Waits without blocking a thread. The slot is released in finally even when the
            // device throws, so one failed call cannot stall the calls queued after it.
            await _commandSemaphore.WaitAsync();
            try
            {
                // Send command
                if (!_device.SendCommand(commandData))
                {
                    return new HIDResponse
                    {
                        Success = false,
                        ErrorMessage = "Failed to send command"
                    };
                }
                
                // If command doesn't expect response, return immediately
                if (!expectsResponse)
                {
                    // The semaphore is still held during this delay, so the next queued command
                    // starts at least 50 ms after a send that expects no reply.
                    await Task.Delay(50); // Small delay to ensure command is processed
                    return new HIDResponse
                    {
                        Success = true,
                        Data = new byte[0],
                        ReceivedAt = DateTime.Now
                    };
                }
                
                // Wait for response
                return await ReceiveResponseAsync(timeoutMs);
            }
            finally
            {
                _commandSemaphore.Release();
            }
        }
        
        private async Task<HIDResponse> ReceiveResponseAsync(int timeoutMs)
        {
            // ReceiveData blocks for up to timeoutMs, so it runs on the thread pool. A null result
            // is reported as a timeout.
            return await Task.Run(() =>
            {
                var response = _device.ReceiveData(timeoutMs);
                
                if (response != null)
                {
                    return new HIDResponse
                    {
                        Success = true,
                        Data = response,
                        ReceivedAt = DateTime.Now
                    };
                }
                
                return new HIDResponse
                {
                    Success = false,
                    ErrorMessage = "No response received within timeout",
                    ReceivedAt = DateTime.Now
                };
            });
        }

        public void Dispose()
        {
            if (_disposed) return;
            
            // After this, SendCommandAsync throws ObjectDisposedException, and a second Dispose
            // call returns early.
            _disposed = true;
            
            _commandSemaphore?.Dispose();
        }
    }
}
