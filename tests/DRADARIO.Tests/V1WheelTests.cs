/*
 * Tests the 001 device class against a Wheel that each test plugs in before it builds the device,
 * then connects it. Every test calls Connect before sending commands, because a command sent while
 * disconnected fails. Messages from ErrorOccurred are collected in order, so tests can assert on
 * their exact text and position. Unplug and PlugIn act on state shared by every Wheel, so the
 * class is in the "wheel" collection and its tests never run in parallel with each other.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using DRADARIO.Plugin.V1;
using DRADARIO.Plugin.V1.HID;
using DRADARIO.Plugin.V1.HID.Types;
using DRADARIO.Plugin.V1.ViewModels;
using DRADARIO.Stubs;
using Xunit;

namespace DRADARIO.Tests
{
    // The 001 wheel class (PID 0x82D4) against the stand-in wheel.
    [Collection("wheel")]
    public class V1WheelTests
    {
        /// <summary>
        /// A fresh wheel with PID 0x82D4 is plugged in for every test, before the device field is
        /// created.
        /// </summary>
        private readonly Wheel _wheel = new Wheel(0x82D4).PlugIn();
        private readonly DRADARIOPorsche911CupDevice _device = new DRADARIOPorsche911CupDevice();
        private readonly List<string> _errors = new List<string>();

        /// <summary>
        /// Errors are appended in the order they are raised, which lets later asserts index them as
        /// _errors[0], _errors[1] and so on.
        /// </summary>
        public V1WheelTests() => _device.ErrorOccurred += (s, e) => _errors.Add(e);

        [Fact]
        public void ConnectOpensTheVendorInterface()
        {
            Assert.True(_device.Connect());
            Assert.True(_wheel.IsOpen);
            Assert.Equal(DeviceState.Connected, _device.CurrentState);
        }

        [Fact]
        public async Task DeviceInfoReadsSerialAndFirmware()
        {
            // The firmware string set on the wheel comes back unchanged in FirmwareVersion.
            _wheel.Firmware = "DRADARIO_PORSCHE_911_CUP_v155";
            _device.Connect();
            var info = await _device.GetDeviceInfoAsync();
            Assert.Equal("DR-0001", info.SerialNumber);
            Assert.Equal("DRADARIO_PORSCHE_911_CUP_v155", info.FirmwareVersion);
        }

        [Fact]
        public async Task ConfigurationSetInRamReadsBackAsSet()
        {
            _device.Connect();
            var config = new DRADARIOPorscheConfiguration();
            config.Buttons[13].IsMagicMode = true;
            config.Rotaries.MDLRotaryMode = true;
            config.Encoders.MagicFunkyRHValue = true;
            config.Clutches.ClutchesEnabled = true;
            config.Clutches.RightClutchMode = ClutchMode.Smart;
            config.Clutches.LeftClutchButtonActivationValue = 77;
            config.Clutches.BitingPoint = 42;

            Assert.True(await _device.SetConfigurationAsync(config));
            var read = await _device.GetConfigurationAsync();

            Assert.True(read.Buttons[13].IsMagicMode);
            // Button 0 was never touched, which checks that setting button 13 did not spill into a
            // neighbouring button.
            Assert.False(read.Buttons[0].IsMagicMode);
            Assert.True(read.Rotaries.MDLRotaryMode);
            Assert.True(read.Encoders.MagicFunkyRHValue);
            Assert.True(read.Clutches.ClutchesEnabled);
            Assert.Equal(ClutchMode.Smart, read.Clutches.RightClutchMode);
            Assert.Equal(77, read.Clutches.LeftClutchButtonActivationValue);
            Assert.Equal(42, read.Clutches.BitingPoint);
            // The EEPROM still holds 64 zero bytes, which shows that SetConfigurationAsync changed
            // only the configuration held in RAM.
            Assert.Equal(new byte[64], _wheel.Eeprom);
        }

        [Fact]
        public async Task ClutchCalibrationTracksPaddlesUntilSaved()
        {
            _device.Connect();
            Assert.True(await _device.StartClutchCalibrationAsync());
            Assert.Equal(DeviceState.Calibrating, _device.CurrentState);
            // After the first reading at 300/500 and the second at 3800/4000, the calibration
            // holds min/max of 300–3800 on the left and 500–4000 on the right.
            _wheel.LeftRaw = 300;
            _wheel.RightRaw = 500;
            await _device.GetClutchCalibrationDataAsync();
            _wheel.LeftRaw = 3800;
            _wheel.RightRaw = 4000;
            Assert.Equal(ClutchCalibrationState.Active, (await _device.GetClutchCalibrationDataAsync()).State);

            Assert.True(await _device.FinishClutchCalibrationAsync());
            // Once calibration is finished, a reading of 1000 on both paddles no longer moves the
            // recorded ranges.
            _wheel.LeftRaw = _wheel.RightRaw = 1000;
            var data = await _device.GetClutchCalibrationDataAsync();
            Assert.Equal(ClutchCalibrationState.Done, data.State);
            Assert.Equal((300, 3800, 500, 4000), (data.LeftMin, data.LeftMax, data.RightMin, data.RightMax));
            // Saving sends the four limits to the wheel in the order left min, left max, right
            // min, right max, and returns the device to Connected.
            Assert.True(await _device.SaveClutchCalibrationAsync());
            Assert.Equal(new[] { 300, 3800, 500, 4000 }, _wheel.SavedCalibration);
            Assert.Equal(DeviceState.Connected, _device.CurrentState);
        }

        [Fact]
        public async Task ClutchPageCanStartAgainAfterTheSaveFails()
        {
            _device.Connect();
            var page = new DRADARIOPorsche911CupClutchViewModel(_device, new DRADARIOPluginSettings());
            // The commands run asynchronously, so each loop waits up to 1 s for the wheel's
            // calibration state to change after the start and after the finish.
            page.StartCalibrationCommand.Execute(null);
            for (int i = 0; i < 100 && _wheel.CalibrationState != 1; i++) await Task.Delay(10);
            page.FinishCalibrationCommand.Execute(null);
            for (int i = 0; i < 100 && _wheel.CalibrationState != 2; i++) await Task.Delay(10);
            _device.Disconnect(); // the wheel goes before the save that follows the finish
            // Waits up to 2 s for the page to reach Done and stop being busy after the failed
            // save.
            for (int i = 0; i < 100 && (page.CalibrationState != ClutchCalibrationState.Done || page.IsBusy); i++)
                await Task.Delay(20);

            Assert.Equal(ClutchCalibrationState.Done, page.CalibrationState);
            Assert.Null(_wheel.SavedCalibration);
            // After the failed save the page lets calibration start again.
            Assert.True(page.StartCalibrationCommand.CanExecute(null));
            page.Dispose();
        }

        [Fact]
        public void ConnectFailsWithoutWheelOrSerial()
        {
            // With no wheel present, Connect reports the usage page and usage it searched for.
            Wheel.Unplug();
            Assert.False(_device.Connect());
            Assert.Equal("Device not found (usagePage 0xFF00, usage 0x77).", _errors[0]);

            // A wheel without a serial number is found, but connecting to it fails, which sets the
            // device state to Error.
            new Wheel(0x82D4, serialNumber: null).PlugIn();
            Assert.False(_device.Connect());
            Assert.StartsWith("Connection failed: ", _errors[1]);
            Assert.Equal(DeviceState.Error, _device.CurrentState);
        }

        [Fact]
        public async Task CommandWhileDisconnectedFails()
        {
            _device.Connect();
            _device.Disconnect();
            Assert.False(await _device.StartClutchCalibrationAsync());
            // The failure shows up as two messages: the low-level one first, then the command's
            // wrapped message.
            Assert.Equal(new[] { "Device not connected", "Failed to start calibration: Failed to send command" }, _errors);
        }

        [Fact]
        public async Task ReplyThatNeverComesTimesOut()
        {
            _device.Connect();
            // The wheel stops replying, so the configuration request has to end by timing out.
            _wheel.Answers = false;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            Assert.Null(await _device.GetConfigurationAsync());
            Assert.Contains("Failed to get configuration: No response received within timeout", _errors);
            Assert.InRange(watch.ElapsedMilliseconds, 0, 2000); // its own 1 s, not the stream's 3 s
        }

        [Fact]
        public async Task ButtonsPageClosedDuringAReloadLetsTheReloadEnd()
        {
            _device.Connect();
            var page = new DRADARIOPorsche911CupButtonsViewModel(_device, new DRADARIOPluginSettings());
            // Waits for the configuration load started by the page's constructor to finish before
            // starting a second load.
            for (int i = 0; i < 100 && page.IsLoadingConfiguration; i++)
                await Task.Delay(50);
            _wheel.Answers = false;
            // The page is disposed while the reload is still waiting for a reply, and the reload
            // task must still complete without throwing.
            var reload = page.LoadConfigurationFromDeviceAsync();
            page.Dispose();
            Assert.Null(await Record.ExceptionAsync(() => reload));
        }

        [Fact]
        public void ManagerPresenceCheckSeesOnlyItsWheel()
        {
            // Reflection is used to call the manager's private presence check on its singleton.
            var check = typeof(HIDDeviceManager).GetMethod("GetAvailableDeviceTypes", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.Equal(DeviceType.DRADARIO_Porsche_911_Cup, Assert.Single((List<DeviceType>)check.Invoke(HIDDeviceManager.Instance, null)));
            // With a second wheel of PID 0x8349 also plugged in, the check reports no device types
            // at all.
            new Wheel(0x8349).PlugIn();
            Assert.Empty((List<DeviceType>)check.Invoke(HIDDeviceManager.Instance, null));
        }
    }
}
