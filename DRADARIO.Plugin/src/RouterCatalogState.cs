using System;
using System.Collections.Generic;

namespace DRADARIO.Plugin
{
    // Persisted snapshot of "last time each device was attached", keyed by
    // "VID:PID".
    public class RouterCatalogState
    {
        public int SchemaVersion { get; set; } = 1;

        // Key = MakeKey(vid, pid); value = UTC DateTime of last observed attach.
        public Dictionary<string, DateTime> LastSeenUtcByDevice { get; set; }
            = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Uppercase, four hex digits, no prefix. Vendor 0x1FC9 with product 0x8349 gives
        /// "1FC9:8349".
        /// </summary>
        public static string MakeKey(int vendorId, int productId)
        {
            return string.Format("{0:X4}:{1:X4}", vendorId, productId);
        }
    }
}
