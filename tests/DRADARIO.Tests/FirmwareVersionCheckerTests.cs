/*
 * Runs both FirmwareVersionChecker variants, V1 and V133, against a local UpdateServer that serves
 * one fixed JSON document. Each test gets its own server on a free port. Check points the
 * DRADARIO_VERSION_URL environment variable at that server before each call and folds the two
 * variants' result types into one tuple, so every case is asserted once for both. The cases cover
 * current and older firmware, a device with no entry, a port with no listener, and empty inputs.
 */
using System;
using System.Threading.Tasks;
using DRADARIO.Stubs;
using Xunit;

namespace DRADARIO.Tests
{
    // Each part's FirmwareVersionChecker against the stand-in update server on 127.0.0.1.
    [Collection("Update server")]
    public class FirmwareVersionCheckerTests : IDisposable
    {
        /// <summary>
        /// Keys here use underscores where the device names passed in use spaces, yet the
        /// up-to-date and older-firmware cases still find their entries. An older version must
        /// therefore come back with the latest version and release date of its entry.
        /// </summary>
        private const string Document = @"{
            ""DRADARIO_Porsche_911_Cup"": { ""version"": ""DRADARIO_PORSCHE_911_CUP_v155"", ""release_date"": ""2024-03-18"" },
            ""DRADARIO_Mission_Sim"": { ""version"": ""DRADARIO_MISSION_SIM_v1.3.3"", ""release_date"": ""2024-06-05"" } }";

        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets a fresh server. FreePort
        /// binds port 0, reads the port the system assigned and releases it. Dispose then closes
        /// the listener after the test.
        /// </summary>
        private readonly UpdateServer _server = new UpdateServer(UpdateServer.FreePort(), Document);

        public void Dispose() => _server.Dispose();

        /// <summary>
        /// The url parameter overrides the server address only for the unreachable-server case;
        /// every other call uses this test's own server.
        /// </summary>
        private async Task<(bool Success, bool IsUpToDate, string Latest, string Date, string Error)> Check(
            string part, string device, string version, string url = null)
        {
            // The variable is process-wide, so it is set again before every check. The "Update
            // server" collection keeps other classes that set it from running in parallel with
            // this one.
            Environment.SetEnvironmentVariable("DRADARIO_VERSION_URL", url ?? _server.Url);
            if (part == "V1")
            {
                var r = await DRADARIO.Plugin.V1.Services.FirmwareVersionChecker.CheckVersionAsync(device, version);
                return (r.Success, r.IsUpToDate, r.LatestVersion, r.ReleaseDate, r.ErrorMessage);
            }
            var s = await DRADARIO.Plugin.V133.Services.FirmwareVersionChecker.CheckVersionAsync(device, version);
            return (s.Success, s.IsUpToDate, s.LatestVersion, s.ReleaseDate, s.ErrorMessage);
        }

        [Theory]
        [InlineData("V1", "DRADARIO Porsche 911 Cup", "DRADARIO_PORSCHE_911_CUP_v155")]
        [InlineData("V133", "DRADARIO Mission Sim", "DRADARIO_MISSION_SIM_v1.3.3")]
        public async Task CurrentFirmwareIsUpToDate(string part, string device, string version)
        {
            var r = await Check(part, device, version);
            Assert.True(r.Success);
            Assert.True(r.IsUpToDate);
        }

        /// <summary>
        /// One version step below the document's entry, for example v154 against v155, must be
        /// reported as not up to date.
        /// </summary>
        [Theory]
        [InlineData("V1", "DRADARIO Porsche 911 Cup", "DRADARIO_PORSCHE_911_CUP_v154", "DRADARIO_PORSCHE_911_CUP_v155", "2024-03-18")]
        [InlineData("V133", "DRADARIO Mission Sim", "DRADARIO_MISSION_SIM_v1.3.2", "DRADARIO_MISSION_SIM_v1.3.3", "2024-06-05")]
        public async Task OlderFirmwareIsBehindWithLatestVersionAndDate(string part, string device, string version, string latest, string date)
        {
            var r = await Check(part, device, version);
            Assert.True(r.Success);
            Assert.False(r.IsUpToDate);
            Assert.Equal(latest, r.Latest);
            Assert.Equal(date, r.Date);
        }

        [Theory]
        [InlineData("V1")]
        [InlineData("V133")]
        public async Task DeviceWithoutEntryFails(string part)
        {
            // The document has no key for this name, and both variants must report the same
            // message.
            var r = await Check(part, "DRADARIO Other Wheel", "X_v1.0");
            Assert.False(r.Success);
            Assert.Equal("No version info found for DRADARIO Other Wheel", r.Error);
        }

        [Theory]
        [InlineData("V1")]
        [InlineData("V133")]
        public async Task UnreachableServerFails(string part)
        {
            // FreePort hands back a port it has just released, so nothing listens there and the
            // request cannot connect.
            var r = await Check(part, "DRADARIO Mission Sim", "X_v1.0", $"http://127.0.0.1:{UpdateServer.FreePort()}/app-version");
            Assert.False(r.Success);
            Assert.Equal("Unable to connect to server", r.Error);
        }

        /// <summary>
        /// An empty device name and an empty version each give the same error in both variants.
        /// </summary>
        [Theory]
        [InlineData("V1", "", "DRADARIO_PORSCHE_911_CUP_v155")]
        [InlineData("V1", "DRADARIO Porsche 911 Cup", "")]
        [InlineData("V133", "", "DRADARIO_MISSION_SIM_v1.3.3")]
        [InlineData("V133", "DRADARIO Mission Sim", "")]
        public async Task EmptyDeviceNameOrVersionIsRejected(string part, string device, string version)
        {
            var r = await Check(part, device, version);
            Assert.False(r.Success);
            Assert.Equal("Device information not available", r.Error);
        }
    }
}
