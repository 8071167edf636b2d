/*
 * Plain carriers for a request report with its timeout, and for the result of one device exchange.
 */
using System;
using System.Threading.Tasks;

namespace DRADARIO.Plugin.V1.HID.Commands
{
    /// <summary>
    /// Represents an HID command to be sent to device
    /// </summary>
    public class HIDCommand
    {
        public byte[] Data { get; set; }
        public TaskCompletionSource<HIDResponse> ResponseHandler { get; set; }
        public int TimeoutMs { get; set; } = 200;
        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// Represents a response from HID device
    /// </summary>
    public class HIDResponse
    {
        public byte[] Data { get; set; }
        /// <summary>
        /// When false, Data is null and ErrorMessage says why; a command sent without waiting for a
        /// reply succeeds with an empty Data array.
        /// </summary>
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public DateTime ReceivedAt { get; set; } = DateTime.Now;
    }
}
