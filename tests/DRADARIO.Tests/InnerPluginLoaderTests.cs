/*
 * Builds the router's InnerPluginLoader and checks that discovery yields one supported-device
 * entry for each wheel product ID. Each entry must carry the device name, the variant and an inner
 * assembly name formed as "DRADARIO.Plugin." plus the variant.
 */
using System.Linq;
using DRADARIO.Plugin.HID;
using Xunit;

namespace DRADARIO.Tests
{
    // The router's loader finds each inner plug-in built beside it and reads its manifest.
    public class InnerPluginLoaderTests
    {
        [Theory]
        [InlineData(0x82D4, "DRADARIO Porsche 911 Cup", "V1")]
        [InlineData(0x8349, "DRADARIO Mission Sim", "V133")]
        public void LoaderReadsTheManifest(int productId, string deviceName, string variant)
        {
            // DiscoverAndLoad must run before SupportedDevices is read, because the list is filled
            // by discovery.
            var loader = new InnerPluginLoader();
            loader.DiscoverAndLoad();

            // Single fails on zero matches and also on two or more, so a duplicate manifest entry
            // for the same vendor and product would fail the test.
            var device = loader.SupportedDevices.Single(d => d.VendorId == 0x1FC9 && d.ProductId == productId);
            Assert.Equal(deviceName, device.DeviceName);
            Assert.Equal(variant, device.PluginVariant);
            Assert.Equal("DRADARIO.Plugin." + variant, device.InnerAssemblyName);
        }
    }
}
