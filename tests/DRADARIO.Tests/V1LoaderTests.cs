using System.Linq;
using DRADARIO.Plugin.HID;
using Xunit;

namespace DRADARIO.Tests
{
    public class V1LoaderTests
    {
        [Fact]
        public void LoaderReadsTheV1Manifest()
        {
            var loader = new InnerPluginLoader();
            loader.DiscoverAndLoad();

            var device = loader.SupportedDevices.Single(d => d.VendorId == 0x1FC9 && d.ProductId == 0x82D4);
            Assert.Equal("DRADARIO Porsche 911 Cup", device.DeviceName);
            Assert.Equal(0x1FC9, device.VendorId);
            Assert.Equal(0x82D4, device.ProductId);
            Assert.Equal("V1", device.PluginVariant);
            Assert.Equal("DRADARIO.Plugin.V1", device.InnerAssemblyName);
        }
    }
}
