/*
 * Runs the V133 wheel device class against a Wheel object with product ID 0x8349. The Wheel is
 * installed as HidSharp's DeviceList.Local, and it answers vendor reports by changing its Ram,
 * Eeprom, calibration and LED-frame state, which the tests then read directly. Each test builds a
 * new Wheel, device and error list, and most call Connect first. The "wheel" collection keeps this
 * global device list from being swapped by other classes while these tests run.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using DRADARIO.Plugin.V133;
using DRADARIO.Plugin.V133.HID;
using DRADARIO.Plugin.V133.HID.Commands;
using DRADARIO.Plugin.V133.HID.Types;
using DRADARIO.Plugin.V133.ViewModels;
using DRADARIO.Stubs;
using Xunit;

namespace DRADARIO.Tests
{
    // The 003 wheel class (PID 0x8349) against the stand-in wheel.
    [Collection("wheel")]
    public class V133WheelTests
    {
        /// <summary>
        /// Installing replaces DeviceList.Local as a whole. Each test instance therefore starts
        /// with only this wheel present until it plugs in another.
        /// </summary>
        private readonly Wheel _wheel = new Wheel(0x8349).PlugIn();
        private readonly DRADARIOPorsche911CupDevice _device = new DRADARIOPorsche911CupDevice();
        private readonly List<string> _errors = new List<string>();

        /// <summary>
        /// Errors are kept in the order they are raised, so tests can check them by index or as an
        /// exact sequence.
        /// </summary>
        public V133WheelTests() => _device.ErrorOccurred += (s, e) => _errors.Add(e);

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
            _wheel.Firmware = "DRADARIO_MISSION_SIM_v1.3.3";
            _device.Connect();
            var info = await _device.GetDeviceInfoAsync();
            Assert.Equal("DR-0001", info.SerialNumber);
            Assert.Equal("DRADARIO_MISSION_SIM_v1.3.3", info.FirmwareVersion);
        }

        [Fact]
        public async Task ConfigurationSavedToEepromReadsBackClamped()
        {
            // Bytes 36..51 are what the wheel measures, and a set never overwrites them. The
            // wheel's reply to the set still carries these two bytes, and the assert below expects
            // Diagnostics to read 500 from them.
            _wheel.Ram[50] = 0x01;
            _wheel.Ram[51] = 0xF4;
            _device.Connect();
            var config = new DRADARIOPorscheConfiguration();
            config.Buttons[0].MagicFlag = MagicFlag.Group2;
            config.Buttons[19].MagicFlag = MagicFlag.Group1;
            config.Encoders[9].MagicFlag = MagicFlag.Group2;
            config.Rotaries.MdlAsEncoder = true;
            config.Clutches.RightClutchMode = ClutchMode.Button;
            config.Clutches.HallSensorTestMode = true;
            // Out-of-range values go in: -5, 120 and a biting point of 150. They read back clamped
            // as 0, 100 and 100.
            config.Clutches.LeftClutchButtonActivationValue = -5;
            config.Clutches.RightClutchButtonActivationValue = 120;
            config.Clutches.BitingPoint = 150;

            // With saveToEEPROM true, report byte 35 is 1, so the wheel copies every written byte
            // into Eeprom as well as Ram.
            Assert.True(await _device.SetConfigurationAsync(config, saveToEEPROM: true));
            Assert.Equal(500, config.Diagnostics.LedsLoadMilliamps);
            var read = await _device.GetConfigurationAsync();

            Assert.Equal(MagicFlag.Group2, read.Buttons[0].MagicFlag);
            Assert.Equal(MagicFlag.Group1, read.Buttons[19].MagicFlag);
            Assert.Equal(MagicFlag.Off, read.Buttons[1].MagicFlag);
            Assert.Equal(MagicFlag.Group2, read.Encoders[9].MagicFlag);
            Assert.True(read.Rotaries.MdlAsEncoder);
            Assert.True(read.Rotaries.FunkyLHIdMagic);
            Assert.Equal(ClutchMode.Button, read.Clutches.RightClutchMode);
            Assert.True(read.Clutches.HallSensorTestMode);
            Assert.Equal((0, 100, 100), (read.Clutches.LeftClutchButtonActivationValue,
                read.Clutches.RightClutchButtonActivationValue, read.Clutches.BitingPoint));
            // Byte 32 is where the 0x8349 layout keeps the biting point, so the clamped 100 is
            // what was sent.
            Assert.Equal(100, _wheel.Eeprom[32]);
        }

        [Fact]
        public async Task ClutchCalibrationTracksPaddlesUntilSaved()
        {
            _device.Connect();
            // Start resets the wheel's minimums to 65535 and maximums to 0, so the first reading
            // sets both.
            Assert.True(await _device.StartClutchCalibrationAsync());
            Assert.Equal(DeviceState.Calibrating, _device.CurrentState);
            _wheel.LeftRaw = 1200;
            _wheel.RightRaw = 900;
            // The first reading, 1200 and 900, becomes both the minimum and the maximum. The
            // second, 200 and 3100, widens the spans to 200..1200 on the left and 900..3100 on the
            // right.
            await _device.GetClutchCalibrationDataAsync();
            _wheel.LeftRaw = 200;
            _wheel.RightRaw = 3100;
            Assert.Equal(ClutchCalibrationState.Active, (await _device.GetClutchCalibrationDataAsync()).State);

            Assert.True(await _device.FinishClutchCalibrationAsync());
            // After finish the wheel stops tracking, so readings of 1000 leave the saved span
            // unchanged.
            _wheel.LeftRaw = _wheel.RightRaw = 1000;
            var data = await _device.GetClutchCalibrationDataAsync();
            Assert.Equal(ClutchCalibrationState.Done, data.State);
            Assert.Equal((200, 1200, 900, 3100), (data.LeftMin, data.LeftMax, data.RightMin, data.RightMax));
            Assert.True(await _device.SaveClutchCalibrationAsync());
            Assert.Equal(new[] { 200, 1200, 900, 3100 }, _wheel.SavedCalibration);
            Assert.Equal(DeviceState.Connected, _device.CurrentState);
        }

        [Fact]
        public async Task ClutchPageCanStartAgainAfterTheSaveFails()
        {
            _device.Connect();
            var page = new DRADARIOPorsche911CupClutchViewModel(_device, new DRADARIOPluginSettings());
            page.StartCalibrationCommand.Execute(null);
            // The wheel's own CalibrationState shows when each command has reached it. The page
            // commands run asynchronously, so the test polls up to 100 times at 10 ms.
            for (int i = 0; i < 100 && _wheel.CalibrationState != 1; i++) await Task.Delay(10);
            page.FinishCalibrationCommand.Execute(null);
            for (int i = 0; i < 100 && _wheel.CalibrationState != 2; i++) await Task.Delay(10);
            _device.Disconnect(); // the wheel goes before the save that follows the finish
            // The page may show Done while still busy with the failed save, so the test waits for
            // both conditions before asserting.
            for (int i = 0; i < 100 && (page.CalibrationState != ClutchCalibrationState.Done || page.IsBusy); i++)
                await Task.Delay(20);

            Assert.Equal(ClutchCalibrationState.Done, page.CalibrationState);
            Assert.Null(_wheel.SavedCalibration);
            Assert.True(page.StartCalibrationCommand.CanExecute(null));
            page.Dispose();
        }

        [Fact]
        public async Task DiagnosticsRefreshReadsWhatTheWheelMeasures()
        {
            // These bytes fill Ram 36..51, the measured range, and every configuration reply
            // echoes them back.
            byte[] measured = { 0x13, 0x88, 0x0C, 0xE4, 0x0C, 0x1F, 0x08, 0x00, 2, 7, 9, 2, 1, 0, 0x01, 0xF4 };
            measured.CopyTo(_wheel.Ram, 36);
            _device.Connect();
            var d = await _device.RefreshDiagnosticsAsync();
            Assert.Equal((5000, 3300, 3103, 2048), (d.Rail5VMillivolts, d.Rail3V3Millivolts, d.Rail5VRawAdc, d.Rail3V3RawAdc));
            Assert.Equal((2, 7, 9, 1, 500), (d.MidlSwitchPosition, d.MagicGroup1Value, d.MagicGroup2Value, d.Btn05LiveDispatch, d.LedsLoadMilliamps));
            Assert.Equal(MagicFlag.Group2, d.Btn05MagicFlag);
        }

        [Fact]
        public async Task PaintAllLedsSendsSixFrames()
        {
            _device.Connect();
            // The six frames address LEDs from offsets 0 to 100 in steps of 20. Five frames carry
            // 20 LEDs and the last carries 18, making 118 in all. Byte 3 is set only on the last
            // frame, and from byte 4 each frame repeats the 10, 20, 30 triplet once per LED.
            Assert.True(await _device.PaintAllLedsAsync(10, 20, 30, 0));
            var frames = _wheel.LedFrames;
            Assert.Equal(new[] { 0, 20, 40, 60, 80, 100 }, frames.Select(f => (int)f[1]));
            Assert.Equal(new[] { 20, 20, 20, 20, 20, 18 }, frames.Select(f => (int)f[2]));
            Assert.Equal(new[] { 0, 0, 0, 0, 0, 1 }, frames.Select(f => (int)f[3]));
            Assert.All(frames, f => Assert.Equal(Enumerable.Repeat(new byte[] { 10, 20, 30 }, f[2]).SelectMany(c => c), f.Skip(4).Take(3 * f[2])));
        }

        [Fact]
        public void ConnectFailsWithoutWheelOrSerial()
        {
            // Unplug installs an empty list, so Connect finds no vendor interface.
            Wheel.Unplug();
            Assert.False(_device.Connect());
            Assert.Equal("Device not found (usagePage 0xFF00, usage 0x77).", _errors[0]);

            // A null serial makes the interface fall back to HidDevice's own GetSerialNumber, and
            // Connect is expected to fail with a "Connection failed: " message and the Error
            // state.
            new Wheel(0x8349, serialNumber: null).PlugIn();
            Assert.False(_device.Connect());
            Assert.StartsWith("Connection failed: ", _errors[1]);
            Assert.Equal(DeviceState.Error, _device.CurrentState);
        }

        [Fact]
        public async Task CommandWhileDisconnectedFails()
        {
            _device.Connect();
            _device.Disconnect();
            Assert.False(await _device.SetConfigurationAsync(new DRADARIOPorscheConfiguration()));
            // Both errors are raised, in this order, by a single failed set.
            Assert.Equal(new[] { "Device not connected", "Failed to set configuration: Failed to send command" }, _errors);
        }

        [Fact]
        public async Task QueueDisposedDuringACommandStillServesTheCallerBehindIt()
        {
            _device.Connect();
            // With Answers false, the wheel takes each report but queues no reply, so every read
            // waits until it times out.
            _wheel.Answers = false;
            var queue = new HIDCommandQueue(_device);
            var report = new byte[64];
            report[0] = 0x78;
            var first = queue.SendCommandAsync(report, 300);
            var second = queue.SendCommandAsync(report, 300);
            // The queue is disposed while the first command is still waiting. The first must
            // report failure, and the second must still complete within 2 seconds, whatever its
            // result.
            queue.Dispose();
            Assert.False((await first).Success);
            Assert.Same(second, await Task.WhenAny(second, Task.Delay(2000)));
        }

        [Fact]
        public async Task ButtonsPageAnnouncesWhatItsLoadShows()
        {
            _device.Connect();
            var config = new DRADARIOPorscheConfiguration();
            config.Clutches.ClutchesEnabled = true;
            config.Clutches.MasterClutch = true;
            // Writing the configuration first means the page's initial load reads these clutch
            // settings back.
            await _device.SetConfigurationAsync(config);
            var page = new DRADARIOPorsche911CupButtonsViewModel(_device, new DRADARIOPluginSettings());
            var raised = new List<string>();
            page.PropertyChanged += (s, e) => raised.Add(e.PropertyName);
            // Loading runs asynchronously from the constructor, so the test polls up to about 5
            // seconds.
            for (int i = 0; i < 100 && page.IsLoadingConfiguration; i++)
                await Task.Delay(50);
            // The stored MasterClutch flag shows up on the page as MasterClutchIsRH, and the load
            // must notify it along with the other derived properties.
            Assert.True(page.MasterClutchIsRH);
            Assert.Contains(nameof(page.MasterClutchIsRH), raised);
            Assert.Contains(nameof(page.ShowBackImageWithClutch), raised);
            Assert.Contains(nameof(page.IsBusy), raised);
            page.Dispose();
        }

        [Fact]
        public void ManagerPresenceCheckSeesOnlyItsWheel()
        {
            // GetAvailableDeviceTypes is not public, so the test calls it through reflection on
            // the shared HIDDeviceManager instance.
            var check = typeof(HIDDeviceManager).GetMethod("GetAvailableDeviceTypes", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.Equal(DeviceType.DRADARIO_Porsche_911_Cup, Assert.Single((List<DeviceType>)check.Invoke(HIDDeviceManager.Instance, null)));
            // Plugging in the 0x82D4 wheel replaces the 0x8349 one, and the V133 manager must then
            // see no supported wheel.
            new Wheel(0x82D4).PlugIn();
            Assert.Empty((List<DeviceType>)check.Invoke(HIDDeviceManager.Instance, null));
        }
    }
}
