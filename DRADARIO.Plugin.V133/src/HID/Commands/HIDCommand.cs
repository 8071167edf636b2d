using System;
using System.Threading.Tasks;

namespace DRADARIO.Plugin.V133.HID.Commands
{
    /// <summary>
    /// HID command structure for communication with DRADARIO devices
    /// </summary>
    public class HIDCommand
    {
        /// <summary>
        /// Command data to send
        /// </summary>
        public byte[] Data { get; set; }

        /// <summary>
        /// Timeout in milliseconds
        /// </summary>
        public int TimeoutMs { get; set; } = 200;

        /// <summary>
        /// Task for tracking response
        /// </summary>
        public TaskCompletionSource<HIDResponse> ResponseHandler { get; set; }

        /// <summary>
        /// Command timestamp
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// HID response structure from DRADARIO devices
    /// </summary>
    public class HIDResponse
    {
        /// <summary>
        /// Response data
        /// </summary>
        public byte[] Data { get; set; }

        /// <summary>
        /// Command success status
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Error message if any
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Response timestamp
        /// </summary>
        public DateTime ReceivedAt { get; set; } = DateTime.Now;
    }
}
