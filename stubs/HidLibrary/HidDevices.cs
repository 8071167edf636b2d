// Stand-in for HidLibrary's device enumeration: hands on to HidSharp's device list, so a presence
// check sees the same devices that HidSharp opens.
using System.Collections.Generic;
using HidSharp;

namespace HidLibrary
{
    public static class HidDevices
    {
        public static IEnumerable<HidDevice> Enumerate(int vendorId, int productId) =>
            DeviceList.Local.GetHidDevices(vendorId, productId);
    }
}
