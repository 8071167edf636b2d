using System.Linq;
using DRADARIO.Plugin.HID;
using Xunit;

namespace DRADARIO.Tests
{
    public class V133LoaderTests
    {
        [Fact]
        public void LoaderReadsTheV133Manifest()
        {
            var loader = new InnerPluginLoader();
            loader.DiscoverAndLoad();

            var device = loader.SupportedDevices.Single(d => d.VendorId == 0x1FC9 && d.ProductId == 0x8349);
            Assert.Equal("DRADARIO Mission Sim", device.DeviceName);
            Assert.Equal(0x1FC9, device.VendorId);
            Assert.Equal(0x8349, device.ProductId);
            Assert.Equal("V133", device.PluginVariant);
            Assert.Equal("DRADARIO.Plugin.V133", device.InnerAssemblyName);
        }
    }
}
