/*
 * The magic-group, clutch and MDL rules all live in the buttons view model's property setters.
 * Each setter clears or moves related properties, so every test sets a sequence of properties and
 * checks the state after each step. The firmware page class instead reads DeviceName and
 * FirmwareVersion from settings and asks a local UpdateServer.
 */
using System;
using System.Threading.Tasks;
using DRADARIO.Plugin.V133;
using DRADARIO.Plugin.V133.HID;
using DRADARIO.Plugin.V133.ViewModels;
using DRADARIO.Stubs;
using Xunit;

namespace DRADARIO.Tests
{
    // The rules of the 003 buttons page, on its view model built as ButtonsConfigurationViewModel builds it,
    // over a wheel that is not connected: no configuration is read, so edits stay in the view model. Once one
    // is read, every edit refreshes the WPF commands (CommandHelper), which cannot run here.
    public class V133ViewModelTests
    {
        /// <summary>
        /// The device is new and never connected, so the page loads no configuration and the
        /// setters act on view-model state alone.
        /// </summary>
        private static DRADARIOPorsche911CupButtonsViewModel ButtonsPage() =>
            new DRADARIOPorsche911CupButtonsViewModel(new DRADARIOPorsche911CupDevice(), new DRADARIOPluginSettings());

        [Fact]
        public void MagicGroupHoldsOneInputPerPool()
        {
            var vm = ButtonsPage();
            // Button3 and Button5 share a pool but Encoder4 does not. Setting Button5 therefore
            // clears Button3 and leaves Encoder4 in Group1.
            vm.Button3IsMagic1 = true;
            vm.Encoder4IsMagic1 = true;
            vm.Button5IsMagic1 = true;
            Assert.False(vm.Button3IsMagic1);
            Assert.True(vm.Encoder4IsMagic1);

            // Moving an input to Group2 replaces its Group1 flag instead of adding to it.
            vm.Button5IsMagic2 = true;
            Assert.Equal(MagicFlag.Group2, vm.Button5MagicFlag);
            // Clearing IsMagic2 on a button that is in Group1 leaves it in Group1, and Button5's
            // Group2 flag is untouched.
            vm.Button7IsMagic1 = true;
            vm.Button7IsMagic2 = false;
            Assert.Equal((MagicFlag.Group1, MagicFlag.Group2), (vm.Button7MagicFlag, vm.Button5MagicFlag));

            // FunkyLHPush is backed by Button2's flag and shares a pool with Button7, so putting
            // it into Group1 turns Button7 off.
            vm.FunkyLHPushIsMagic1 = true;
            Assert.Equal((MagicFlag.Group1, MagicFlag.Off), (vm.Button2MagicFlag, vm.Button7MagicFlag));
        }

        [Fact]
        public void SmartClutchMovesAnalogPartnerAndDisablingResets()
        {
            var vm = ButtonsPage();
            // Clutch modes are only checked once ClutchesEnabled is set.
            vm.ClutchesEnabled = true;
            // A smart left clutch forces the right one to Button and removes the Analog choice for
            // it.
            vm.LeftClutchIsSmart = true;
            Assert.Equal(ClutchMode.Button, vm.RightClutchMode);
            Assert.False(vm.RightClutchCanBeAnalog);

            // Setting the right clutch to Smart and the master to RH carries Smart over to the
            // left clutch.
            vm.RightClutchMode = ClutchMode.Smart;
            vm.MasterClutchIsRH = true;
            Assert.Equal(ClutchMode.Smart, vm.LeftClutchMode);

            var raised = new System.Collections.Generic.List<string>();
            vm.PropertyChanged += (s, e) => raised.Add(e.PropertyName);
            // Disabling resets both modes to Analog and clears the master. The recorded names show
            // that the derived flags and texts are notified as well.
            vm.ClutchesEnabled = false;
            Assert.Equal((ClutchMode.Analog, ClutchMode.Analog, false), (vm.LeftClutchMode, vm.RightClutchMode, vm.MasterClutch));
            Assert.Contains(nameof(vm.RightClutchCanBeAnalog), raised);
            Assert.Contains(nameof(vm.LeftClutchModeText), raised);
            Assert.Contains(nameof(vm.MasterClutchIsRH), raised);
        }

        [Fact]
        public void MdlIsOneOfSwitchEncoderNoInput()
        {
            var vm = ButtonsPage();
            // Switch, encoder and no-input behave as one choice. Clearing NoInput after Encoder
            // was replaced leaves NoInput set rather than going back to Encoder or Switch, and
            // each later true setter clears the other two.
            vm.MdlIsEncoder = true;
            vm.MdlIsNoInput = true;
            vm.MdlIsNoInput = false;
            Assert.Equal((false, false, true), (vm.MdlIsSwitch, vm.MdlIsEncoder, vm.MdlIsNoInput));

            vm.MdlIsEncoder = true;
            Assert.Equal((false, true, false), (vm.MdlIsSwitch, vm.MdlIsEncoder, vm.MdlIsNoInput));
            vm.MdlIsSwitch = true;
            Assert.Equal((true, false, false), (vm.MdlIsSwitch, vm.MdlIsEncoder, vm.MdlIsNoInput));
        }
    }

    // The 003 firmware page against the stand-in update server: it checks the wheel in the settings when it
    // opens and again when asked, and shows whether it is behind, the latest version and the error.
    [Collection("Update server")]
    public class V133FirmwarePageTests
    {
        [Fact]
        public async Task PageShowsTheCheckOfTheWheelInTheSettings()
        {
            // The document has only a Mission Sim entry, so the later check with the name "Other"
            // finds nothing.
            using (var server = new UpdateServer(UpdateServer.FreePort(),
                @"{ ""DRADARIO_Mission_Sim"": { ""version"": ""X_v1.3.3"", ""release_date"": ""2024-06-05"" } }"))
            {
                // The page reads the same process-wide variable, which is why this class is in the
                // "Update server" collection.
                Environment.SetEnvironmentVariable("DRADARIO_VERSION_URL", server.Url);
                var settings = new DRADARIOPluginSettings { DeviceName = "DRADARIO Mission Sim", FirmwareVersion = "X_v1.3.2" };
                var page = new FirmwareUpdateViewModel(settings);
                // The page starts its check on its own when it is built, so the test polls up to
                // 100 times at 50 ms, about 5 seconds, for StatusMessage to appear.
                for (int i = 0; i < 100 && page.StatusMessage == null; i++)
                    await Task.Delay(50);
                Assert.Equal((false, "X_v1.3.3", "2024-06-05", "Firmware X_v1.3.3 is available"),
                    (page.IsUpToDate, page.LatestVersion, page.ReleaseDate, page.StatusMessage));

                // CheckVersionAsync reads DeviceName from settings again, so changing it between
                // checks changes the result.
                settings.DeviceName = "Other";
                await page.CheckVersionAsync();
                Assert.Equal((false, "No version info found for Other"), (page.IsUpToDate, page.StatusMessage));
            }
        }
    }
}
