/*
 * Exercises the 001 buttons page and firmware page through their public properties and commands,
 * and asserts the rules each one enforces. The buttons tests build a new device and page for every
 * test and read back flags after a series of writes, so the order of the writes matters. The
 * firmware test points the version check at a local HTTP server through an environment variable,
 * then polls StatusMessage, because the checks started by construction and by the command finish
 * later.
 */
using System;
using System.Threading.Tasks;
using DRADARIO.Plugin.V1;
using DRADARIO.Plugin.V1.HID;
using DRADARIO.Plugin.V1.ViewModels;
using DRADARIO.Stubs;
using Xunit;

namespace DRADARIO.Tests
{
    // The rules of the 001 buttons page, on its view model built as ButtonsConfigurationViewModel builds it,
    // over a wheel that is not connected: no configuration is read, so edits stay in the view model. Once one
    // is read, every edit refreshes the WPF commands (CommandHelper), which cannot run here.
    public class V1ViewModelTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each fact, so every test starts from a
        /// fresh device and page with default values.
        /// </summary>
        private readonly DRADARIOPorsche911CupDevice _device = new DRADARIOPorsche911CupDevice();
        private readonly DRADARIOPorsche911CupButtonsViewModel _page;

        public V1ViewModelTests() => _page = new DRADARIOPorsche911CupButtonsViewModel(_device, new DRADARIOPluginSettings());

        public void Dispose()
        {
            // The page is disposed before the device it was built over.
            _page.Dispose();
            _device.Dispose();
        }

        [Fact]
        public void OneMagicButtonPerSide()
        {
            // Seven flags are set in this order, and the result depends on that order: setting 5
            // cleared 1, setting 12 cleared 7, 13 and 14 stay on together, and 4 ends off even
            // though it was set last.
            _page.Button1IsMagicMode = true;
            _page.Button5IsMagicMode = true;
            _page.Button7IsMagicMode = true;
            _page.Button12IsMagicMode = true;
            _page.Button13IsMagicMode = true;
            _page.Button14IsMagicMode = true;
            _page.Button4IsMagicMode = true;

            Assert.Equal((false, true), (_page.Button1IsMagicMode, _page.Button5IsMagicMode));
            Assert.Equal((false, true), (_page.Button7IsMagicMode, _page.Button12IsMagicMode));
            Assert.Equal((true, true), (_page.Button13IsMagicMode, _page.Button14IsMagicMode));
            Assert.False(_page.Button4IsMagicMode);
        }

        [Fact]
        public void OneMagicEncoderAtATimeFunkyEncodersApart()
        {
            // The expected state shows that turning on the right encoder cleared the left thumb
            // encoder, while both funky encoders stay on together and are not affected by the
            // others.
            _page.MagicThumbEncoderLH = true;
            _page.MagicEncoderRHValue = true;
            _page.MagicFunkyLHValue = true;
            _page.MagicFunkyRHValue = true;

            Assert.False(_page.MagicThumbEncoderLH);
            Assert.True(_page.MagicEncoderRHValue);
            Assert.True(_page.MagicFunkyLHValue && _page.MagicFunkyRHValue);
        }

        [Fact]
        public void SmartClutchMovesAnalogOppositeToButtonAndDisablingResets()
        {
            _page.ClutchesEnabled = true;
            // Making the right clutch smart forces the left clutch into Button mode and removes
            // Analog as a choice for it.
            _page.RightClutchIsSmart = true;
            Assert.Equal(ClutchMode.Button, _page.LeftClutchMode);
            Assert.False(_page.LeftClutchCanBeAnalog);

            _page.MasterClutch = true;
            // The handler is attached only after setup, so raised records just the notifications
            // caused by disabling the clutches.
            var raised = new System.Collections.Generic.List<string>();
            _page.PropertyChanged += (s, e) => raised.Add(e.PropertyName);
            // Disabling the clutches resets both modes to Analog and switches the master clutch
            // off, and it also announces the derived properties such as CanBeAnalog and the mode
            // text.
            _page.ClutchesEnabled = false;
            Assert.Equal((ClutchMode.Analog, ClutchMode.Analog, false), (_page.LeftClutchMode, _page.RightClutchMode, _page.MasterClutch));
            Assert.Contains(nameof(_page.LeftClutchCanBeAnalog), raised);
            Assert.Contains(nameof(_page.RightClutchModeText), raised);

            // This is the mirror case: a smart left clutch pushes the right clutch into Button
            // mode.
            _page.LeftClutchIsSmart = true;
            Assert.Equal(ClutchMode.Button, _page.RightClutchMode);
            Assert.False(_page.RightClutchCanBeAnalog);
        }
    }

    // The 001 firmware page against the stand-in update server: it checks the wheel in the settings when it
    // opens, and again on its command.
    [Collection("Update server")]
    public class V1FirmwarePageTests
    {
        [Fact]
        public async Task PageShowsTheCheckOfTheWheelInTheSettings()
        {
            // The entry's key has underscores where the settings' DeviceName has spaces, and the
            // first assertion expects the lookup to find it.
            using (var server = new UpdateServer(UpdateServer.FreePort(),
                @"{ ""DRADARIO_Porsche_911_Cup"": { ""version"": ""X_v155"", ""release_date"": ""2024-03-18"" } }"))
            {
                // The variable is set for the whole process, so this class sits in the "Update
                // server" collection, and xUnit does not run it in parallel with other tests in
                // that collection.
                Environment.SetEnvironmentVariable("DRADARIO_VERSION_URL", server.Url);
                var settings = new DRADARIOPluginSettings { DeviceName = "DRADARIO Porsche 911 Cup", FirmwareVersion = "X_v154" };
                var page = new FirmwareUpdateViewModel(settings);
                // Waits up to 100 × 50 ms = 5 s for the check started by the constructor to post a
                // message.
                for (int i = 0; i < 100 && page.StatusMessage == null; i++)
                    await Task.Delay(50);
                // The wheel reports X_v154 and the server lists X_v155, so an update is reported.
                Assert.Equal((false, "Firmware X_v155 is available"), (page.IsUpToDate, page.StatusMessage));

                settings.FirmwareVersion = "X_v155";
                // Execute returns before the check finishes, so the loop waits for the specific
                // up-to-date message rather than any non-null one.
                page.CheckVersionCommand.Execute(null);
                for (int i = 0; i < 100 && page.StatusMessage != "Firmware is up to date"; i++)
                    await Task.Delay(50);
                Assert.Equal((true, "Firmware is up to date"), (page.IsUpToDate, page.StatusMessage));

                settings.DeviceName = "Other";
                // For a name with no entry on the server, the check is awaited directly and no
                // polling is needed.
                await page.CheckVersionAsync();
                Assert.Equal((false, "No version info found for Other"), (page.IsUpToDate, page.StatusMessage));
            }
        }
    }
}
