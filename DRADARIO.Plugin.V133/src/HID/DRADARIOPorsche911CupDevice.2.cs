using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using HidSharp;
using DRADARIO.Plugin.V133.HID.Commands;
using DRADARIO.Plugin.V133.HID.Interfaces;
using DRADARIO.Plugin.V133.HID.Types;

namespace DRADARIO.Plugin.V133.HID
{
    /// <summary>
    /// DRADARIO Porsche 911 Cup steering wheel device implementation
    /// Protocol Version: 1.33
    /// Report ID: 0x78 (120) - Magic number
    /// Report Size: 64 bytes
    /// </summary>
    public class DRADARIOPorsche911CupDevice : DRADARIOBaseDevice
    {
        // Magic number report ID (0x78 = 120)
        private const byte REPORT_ID_MAGIC = 0x78;

        // Command codes (sent in byte 1 of magic number report)
        private const byte CMD_CONFIG = 0x02;            // 2
        /// <summary>
        /// The 0x03 family carries the firmware read (sub 0x06) and the calibration sub-commands
        /// 0x02 to 0x05, all sent in byte 2.
        /// </summary>
        private const byte CMD_CLUTCH = 0x03;            // 3

        // Sub-command of the 0x03 family (sent in byte 2)
        private const byte CMD_GET_FIRMWARE = 0x06;      // 6  firmware read

        // Addressable LED frame report — direct RGB control of the 118 LEDs.
        // Each frame carries up to 20 LEDs; the host sends the 118 LEDs
        // as 6 frames.
        private const byte REPORT_ID_LED = 0x68;

        /// <summary>Total number of LEDs the host treats as one buffer.</summary>
        public const int LedsTotal = 118;

        /// <summary>LEDs per on-wire frame.</summary>
        private const int LedsPerFrame = 20;

        // Retrieve-data sub-channel.
        private const byte RETRIEVE_SUBCHANNEL = 0x00;    // 0

        // HID Usage Page and Usage for the DRADARIO Porsche 911 Cup control
        // collection (declared in the HID report descriptor).
        private const int USAGE_PAGE = 0xFF00;
        /// <summary>
        /// Connect matches a collection on both the usage page and this usage. Only the collection
        /// that carries them is opened, even when another collection shares the same VID and PID.
        /// </summary>
        private const int USAGE = 0x0077;  // 119 decimal

        // VID / PID exposed for the plug-in's existing call sites.
        public override int VendorId => 0x1fc9;   // 8137 NXP
        /// <summary>
        /// The artwork registry in DeviceArtwork keys on the same pair (0x1fc9, 0x8349), so a
        /// change here must be made there too.
        /// </summary>
        public override int ProductId => 0x8349;  // 33609 DRADARIO Porsche 911 Cup

        public DRADARIOPorsche911CupDevice()
        {
        }

        /// <summary>
        /// Connect to the DRADARIO Porsche 911 Cup device
        /// </summary>
        public override bool Connect()
        {
            try
            {
                CurrentState = DeviceState.Connecting;

                // Build candidate devices fresh for this instance.
                var candidates = DeviceList.Local
                    .GetHidDevices(VendorId, ProductId)
                    .Where(d =>
                    {
                        try
                        {
                            // HidSharp packs each usage as page << 16 | usage, so this collection
                            // shows up as 0xFF000077. A descriptor that fails to parse only drops
                            // that candidate; it does not abort Connect.
                            return d.GetReportDescriptor().DeviceItems
                                .Any(col => col.Usages.GetAllValues().Any(u =>
                                    ((u >> 16) & 0xFFFF) == USAGE_PAGE && (u & 0xFFFF) == USAGE));
                        }
                        catch { return false; }
                    });

                // Only the first matching collection is used. Any further match is ignored.
                var device = candidates.FirstOrDefault();
                if (device == null)
                {
                    OnErrorOccurred("Device not found (usagePage 0xFF00, usage 0x77).");
                    CurrentState = DeviceState.Disconnected;
                    return false;
                }

                _hidDevice = device;
                if (!device.TryOpen(out var stream))
                {
                    OnErrorOccurred("Failed to open device");
                    CurrentState = DeviceState.Error;
                    return false;
                }

                // The queue below sends through this instance, so the stream is stored before any
                // command can be queued.
                _hidStream = stream;

                // Command queue serializes HID commands.
                _commandQueue = new HIDCommandQueue(this);

                // Read the serial number once the stream is open.
                _ = _hidDevice.GetSerialNumber();

                OnConnectionChanged(true);
                return true;
            }
            catch (Exception ex)
            {
                OnErrorOccurred($"Connection failed: {ex.Message}");
                _hidStream?.Dispose();
                CurrentState = DeviceState.Error;
                return false;
            }
        }

        /// <summary>
        /// Disconnect from the device
        /// </summary>
        public override void Disconnect()
        {
            lock (_hidLock)
            {
                if (_hidDevice != null)
                {
                    try
                    {
                        _hidStream?.Dispose();
                        _hidStream = null;
                    }
                    catch (Exception ex)
                    {
                        OnErrorOccurred($"Error during disconnect: {ex.Message}");
                    }
                    finally
                    {
                        // Cleared in finally, so the device reference is dropped even when
                        // disposing the stream throws. A second Disconnect then skips this block.
                        _hidDevice = null;
                    }
                }
            }

            // Raised outside _hidLock, so handlers never run while the lock is held. It is also
            // raised when no device was open.
            OnConnectionChanged(false);
        }

        /// <summary>
        /// Retrieve device information.
        ///
        /// The firmware version is read with the 0x03/0x06 request; the
        /// echo carries it as NUL-padded ASCII at bytes 3..62.
        /// </summary>
        public override async Task<DeviceInfo> GetDeviceInfoAsync()
        {
            // SerialNumber falls back to "Unknown" when no device is held. The name and protocol
            // fields are fixed text.
            var info = new DeviceInfo
            {
                DeviceType = Types.DeviceType.DRADARIO_Porsche_911_Cup,
                Name = "DRADARIO Mission Sim",
                ProtocolVersion = "1.33",
                SerialNumber = _hidDevice?.GetSerialNumber() ?? "Unknown"
            };

            try
            {
                CurrentState = DeviceState.Busy;

                byte[] firmwareCmd = new byte[64];
                firmwareCmd[0] = REPORT_ID_MAGIC;
                // The firmware read reuses the 0x03 family; sub-command 0x06 in byte 2 selects it.
                firmwareCmd[1] = CMD_CLUTCH;      // 0x03
                firmwareCmd[2] = CMD_GET_FIRMWARE;  // 0x06

                var response = await _commandQueue.SendCommandAsync(firmwareCmd, timeoutMs: 500, expectsResponse: true, postCommandDelayMs: 50);

                // The 64-byte check covers the text window: 60 bytes from offset 3 end at byte 62.
                if (response.Success && response.Data != null && response.Data.Length >= 64
                    && response.Data[0] == REPORT_ID_MAGIC)
                {
                    // Firmware lives at echo bytes 3..62 (NUL-padded ASCII)
                    info.FirmwareVersion = Encoding.ASCII.GetString(response.Data, 3, 60).Trim('\0', ' ');
                }
                else
                {
                    // "Unknown" means no usable echo and "Error" means an exception. Neither
                    // contains "_v", so the firmware checker cannot parse either and reports the
                    // wheel as not up to date.
                    info.FirmwareVersion = "Unknown";
                }
            }
            catch (Exception ex)
            {
                OnErrorOccurred($"Error getting device info: {ex.Message}");
                info.FirmwareVersion = "Error";
            }
            finally
            {
                // The state always returns to Connected here, whatever the outcome of the read.
                CurrentState = DeviceState.Connected;
            }

            // DeviceInfo is cached only after the read, including when it holds "Unknown" or
            // "Error".
            DeviceInfo = info;
            return info;
        }

        /// <summary>
        /// Get current configuration from device.
        /// Uses command 0x02 with subcommand 0x00
        /// </summary>
        public async Task<DRADARIOPorscheConfiguration> GetConfigurationAsync()
        {
            try
            {
                CurrentState = DeviceState.Busy;

                // Command 0x02 - Get configuration
                // Byte 0: Magic number (0x78)
                // Byte 1: Command (0x02)
                // Byte 2: Retrieve-data sub-channel (0x00)
                byte[] getConfigCmd = new byte[64];
                getConfigCmd[0] = REPORT_ID_MAGIC;
                getConfigCmd[1] = CMD_CONFIG;
                getConfigCmd[2] = RETRIEVE_SUBCHANNEL;

                // 1000 ms read timeout.
                var response = await _commandQueue.SendCommandAsync(getConfigCmd, timeoutMs: 1000, expectsResponse: true, postCommandDelayMs: 50);

                if (!response.Success || response.Data == null)
                {
                    OnErrorOccurred($"Failed to get configuration: {response.ErrorMessage ?? "No response"}");
                    CurrentState = DeviceState.Connected;
                    return null;
                }

                // There is no length check. The parse reads up to byte 63, so a response shorter
                // than 64 bytes throws there and ends in the catch below with null.
                if (response.Data[0] != REPORT_ID_MAGIC)
                {
                    OnErrorOccurred($"Invalid response format - expected 0x78, got 0x{response.Data[0]:X2}");
                    CurrentState = DeviceState.Connected;
                    return null;
                }

                DRADARIOPorscheConfiguration config = ParseConfigurationFromResponse(response.Data);

                CurrentState = DeviceState.Connected;
                return config;
            }
            catch (Exception ex)
            {
                OnErrorOccurred($"Error getting configuration: {ex.Message}");
                CurrentState = DeviceState.Connected;
                return null;
            }
        }

        /// <summary>
        /// Send a 0x02 read request and parse the diagnostics block.
        /// Used as a periodic poll for the UI.
        /// </summary>
        public async Task<DRADARIODiagnostics> RefreshDiagnosticsAsync()
        {
            try
            {
                var cmd = new byte[64];
                cmd[0] = REPORT_ID_MAGIC;
                cmd[1] = CMD_CONFIG;
                cmd[2] = RETRIEVE_SUBCHANNEL;

                var response = await _commandQueue.SendCommandAsync(
                    cmd, timeoutMs: 500, expectsResponse: true, postCommandDelayMs: 50);

                // Every failure yields null, and this method raises no error event. A periodic
                // poll therefore just skips that cycle, and CurrentState is left untouched.
                if (!response.Success || response.Data == null || response.Data.Length < 49
                    || response.Data[0] != REPORT_ID_MAGIC)
                    return null;

                return ParseDiagnostics(response.Data);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Set device configuration (buttons, rotaries, clutches)
        /// </summary>
        public async Task<bool> SetConfigurationAsync(DRADARIOPorscheConfiguration config, bool saveToEEPROM = false)
        {
            try
            {
                // WritingEEPROM is shown only for a committing write. Every exit path puts the
                // state back to Connected.
                CurrentState = saveToEEPROM ? DeviceState.WritingEEPROM : DeviceState.Busy;

                byte[] configCmd = BuildConfigurationReport(config);

                // Set save flag if requested
                if (saveToEEPROM)
                {
                    // BuildConfigurationReport always leaves byte 35 at zero, so a plain set is
                    // not persisted. Only this flag asks the wheel to commit.
                    configCmd[35] = 0x01;  // Save to EEPROM
                }

                // 500 ms read timeout, 2 s when committing to EEPROM.
                int responseTimeout = saveToEEPROM ? 2000 : 500;
                // The EEPROM commit gets 2000 ms to echo instead of 500.
                var response = await _commandQueue.SendCommandAsync(configCmd, timeoutMs: responseTimeout, expectsResponse: true, postCommandDelayMs: 50);

                if (!response.Success)
                {
                    OnErrorOccurred($"Failed to set configuration: {response.ErrorMessage}");
                    CurrentState = DeviceState.Connected;
                    return false;
                }

                // Update diagnostics from response
                if (response.Data != null && response.Data.Length >= 49 && response.Data[0] == REPORT_ID_MAGIC)
                {
                    // The set echo carries the same diagnostics block as a 0x02 read. If the echo
                    // does not start with 0x78, the caller's previous diagnostics are kept.
                    config.Diagnostics = ParseDiagnostics(response.Data);
                }

                if (saveToEEPROM)
                {
                    // After a commit, a further 500 ms passes before the state returns to
                    // Connected.
                    await Task.Delay(500);
                }

                CurrentState = DeviceState.Connected;
                return true;
            }
            catch (Exception ex)
            {
                OnErrorOccurred($"Error setting configuration: {ex.Message}");
                CurrentState = DeviceState.Connected;
                return false;
            }
        }

        /// <summary>
        /// Start clutch calibration
        /// </summary>
        public async Task<bool> StartClutchCalibrationAsync()
        {
            try
            {
                // On success the state stays Calibrating. Only FinishClutchCalibrationAsync or a
                // failure path sets it back to Connected.
                CurrentState = DeviceState.Calibrating;

                // Clutch calibration - Start
                // Byte 0: Magic number (0x78)
                // Byte 1: Command (0x03)
                // Byte 2: Sub-command (0x02 = start)
                byte[] calibCmd = new byte[64];
                calibCmd[0] = REPORT_ID_MAGIC;
                calibCmd[1] = CMD_CLUTCH;
                calibCmd[2] = 0x02;  // Start calibration

                // Fire-and-forget: the wheel does not echo a response.
                var response = await _commandQueue.SendCommandAsync(calibCmd, timeoutMs: 100, expectsResponse: false);

                // With no echo awaited, Success only means the report was written.
                if (!response.Success)
                {
                    OnErrorOccurred($"Failed to start calibration: {response.ErrorMessage}");
                    CurrentState = DeviceState.Connected;
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                OnErrorOccurred($"Error starting calibration: {ex.Message}");
                CurrentState = DeviceState.Connected;
                return false;
            }
        }

        /// <summary>
        /// Finish clutch calibration
        /// </summary>
        public async Task<bool> FinishClutchCalibrationAsync()
        {
            try
            {
                // Clutch calibration - Finish
                // Byte 0: Magic number (0x78)
                // Byte 1: Command (0x03)
                // Byte 2: Sub-command (0x03 = finish)
                byte[] calibCmd = new byte[64];
                calibCmd[0] = REPORT_ID_MAGIC;
                calibCmd[1] = CMD_CLUTCH;
                calibCmd[2] = 0x03;  // Finish calibration

                var response = await _commandQueue.SendCommandAsync(calibCmd, timeoutMs: 100, expectsResponse: false);

                if (!response.Success)
                {
                    OnErrorOccurred($"Failed to finish calibration: {response.ErrorMessage}");
                    CurrentState = DeviceState.Connected;
                    return false;
                }

                CurrentState = DeviceState.Connected;
                return true;
            }
            catch (Exception ex)
            {
                OnErrorOccurred($"Error finishing calibration: {ex.Message}");
                CurrentState = DeviceState.Connected;
                return false;
            }
        }

        /// <summary>
        /// Get clutch calibration data
        /// </summary>
        public async Task<DRADARIOClutchCalibrationData> GetClutchCalibrationDataAsync()
        {
            try
            {
                // Clutch calibration - Get data
                // Byte 0: Magic number (0x78)
                // Byte 1: Command (0x03)
                // Byte 2: Sub-command (0x04 = get data)
                byte[] calibCmd = new byte[64];
                calibCmd[0] = REPORT_ID_MAGIC;
                calibCmd[1] = CMD_CLUTCH;
                calibCmd[2] = 0x04;  // Get clutch calibration data

                // 200 ms read timeout.
                var response = await _commandQueue.SendCommandAsync(calibCmd, timeoutMs: 200, expectsResponse: true, postCommandDelayMs: 50);

                if (!response.Success || response.Data == null)
                {
                    return null;
                }

                // The get-data echo carries 0x05 in byte 1, not the 0x03 of the request.
                if (response.Data[0] != REPORT_ID_MAGIC || response.Data[1] != 0x05)
                {
                    return null;
                }

                // The parse reads up to byte 52 with no length check; a shorter echo throws into
                // the catch and yields null.
                return ParseClutchCalibrationData(response.Data);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Save clutch calibration to EEPROM.
        /// </summary>
        public async Task<bool> SaveClutchCalibrationAsync()
        {
            try
            {
                CurrentState = DeviceState.WritingEEPROM;

                byte[] saveCmd = new byte[64];
                saveCmd[0] = REPORT_ID_MAGIC;
                saveCmd[1] = CMD_CLUTCH;
                saveCmd[2] = 0x05;  // Save calibration to EEPROM

                // With expectsResponse false the queue never uses timeoutMs. The wait is the
                // default 50 ms post delay plus the 500 ms below.
                var response = await _commandQueue.SendCommandAsync(saveCmd, timeoutMs: 1000, expectsResponse: false);

                if (!response.Success)
                {
                    OnErrorOccurred($"Failed to save calibration: {response.ErrorMessage}");
                    CurrentState = DeviceState.Connected;
                    return false;
                }

                await Task.Delay(500);

                CurrentState = DeviceState.Connected;
                return true;
            }
            catch (Exception ex)
            {
                OnErrorOccurred($"Error saving calibration: {ex.Message}");
                CurrentState = DeviceState.Connected;
                return false;
            }
        }

        /// <summary>
        /// Engage button-configuration mode. Call BEFORE
        /// <see cref="GetConfigurationForButtonTabAsync"/> on entry to the
        /// "Button Configuration" tab.
        /// </summary>
        public async Task<bool> SendTabEnterButtonConfigAsync()
        {
            try
            {
                byte[] cmd = new byte[64];
                cmd[0] = REPORT_ID_MAGIC;            // 0x78
                cmd[1] = CMD_CONFIG;                 // 0x02
                // Sub-channel 0x02 of the 0x02 command is tab-enter; 0x03 is tab-exit and 0x04 is
                // the button-tab read.
                cmd[2] = 0x02;                       // sub-channel: tab-enter

                var resp = await _commandQueue.SendCommandAsync(
                    cmd, timeoutMs: 100, expectsResponse: false);

                return resp.Success;
            }
            catch (Exception ex)
            {
                OnErrorOccurred($"Error entering button config tab: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Disengage button-configuration mode when the user leaves the
        /// button tab. Pairs with <see cref="SendTabEnterButtonConfigAsync"/>.
        /// Safe to call repeatedly.
        /// </summary>
        public async Task<bool> SendTabExitButtonConfigAsync()
        {
            try
            {
                byte[] cmd = new byte[64];
                cmd[0] = REPORT_ID_MAGIC;
                cmd[1] = CMD_CONFIG;
                cmd[2] = 0x03;   // tab-exit

                // Fire-and-forget: the wheel does not echo on this command.
                var response = await _commandQueue.SendCommandAsync(cmd, timeoutMs: 100, expectsResponse: false);
                return response.Success;
            }
            catch (Exception ex)
            {
                OnErrorOccurred($"Error exiting button config tab: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Paint the wheel's full LED chain to the same RGB.
        ///
        /// 118 LEDs are sent as 6 frames of up to 20 LEDs each. Each frame
        /// is laid out as:
        ///
        ///   byte 0: 0x68                (REPORT_ID_LED)
        ///   byte 1: starting LED index
        ///   byte 2: count of LEDs in this frame (1..20)
        ///   byte 3: update trigger: 0x01 on final frame, 0x00 otherwise
        ///   bytes 4..: triplets of R, G, B per LED
        ///
        /// Frames 1..5 send 0x00 for byte 3; the final frame sends 0x01 to
        /// flush the update. Frames are issued sequentially with a delay
        /// after each one.
        /// </summary>
        public async Task<bool> PaintAllLedsAsync(byte r, byte g, byte b, int postFrameDelayMs = 50)
        {
            try
            {
                // 118 LEDs = 5 full frames of 20 plus one of 18. The frames start at 0, 20, 40,
                // 60, 80 and 100, and only the 18-LED frame has the trigger byte set to 1.
                int remaining = LedsTotal;
                int startIndex = 0;

                while (remaining > 0)
                {
                    // 4 header bytes + 20 × 3 = 64 exactly fills the report. A larger LedsPerFrame
                    // would write past the end of the 64-byte array.
                    int count = Math.Min(LedsPerFrame, remaining);
                    bool isLast = (remaining - count) == 0;

                    byte[] frame = new byte[64];
                    frame[0] = REPORT_ID_LED;
                    // The start index fits in one byte because the last frame starts at 100. A
                    // LedsTotal above 255 would wrap this value.
                    frame[1] = (byte)startIndex;
                    frame[2] = (byte)count;
                    frame[3] = isLast ? (byte)0x01 : (byte)0x00;

                    // Triplets live at offset 4, 5, 6 (R, G, B) for LED 0,
                    // then +3 per LED. 20 LEDs * 3 bytes = 60 -> bytes 4..63.
                    int idx = 4;
                    // In the short final frame, bytes past the 18th LED (4 + 54 = 58 onward) stay
                    // zero.
                    for (int i = 0; i < count; i++)
                    {
                        frame[idx++] = r;
                        frame[idx++] = g;
                        frame[idx++] = b;
                    }

                    // Fire-and-forget — wheel does NOT echo.
                    await _commandQueue.SendCommandAsync(frame, timeoutMs: 100, expectsResponse: false, postCommandDelayMs: postFrameDelayMs);

                    // Each frame holds the queue during its post delay. At the default of 50 ms, a
                    // full paint blocks other commands for at least 300 ms.
                    startIndex += count;
                    remaining -= count;
                }

                return true;
            }
            catch (Exception ex)
            {
                OnErrorOccurred($"Error painting LEDs: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Get configuration for button configuration tab using command 0x02 with sub-command 0x04
        /// </summary>
        public async Task<DRADARIOPorscheConfiguration> GetConfigurationForButtonTabAsync()
        {
            try
            {
                CurrentState = DeviceState.Busy;

                // Command: 0x78 0x02 0x04 (Sub-command 0x04 for button tab config retrieval)
                byte[] getConfigCmd = new byte[64];
                getConfigCmd[0] = REPORT_ID_MAGIC;
                getConfigCmd[1] = CMD_CONFIG;
                getConfigCmd[2] = 0x04;  // Sub-command for button tab configuration

                var response = await _commandQueue.SendCommandAsync(getConfigCmd, timeoutMs: 1000, expectsResponse: true, postCommandDelayMs: 50);

                if (!response.Success || response.Data == null)
                {
                    OnErrorOccurred($"Failed to get configuration for button tab: {response.ErrorMessage ?? "No response"}");
                    CurrentState = DeviceState.Connected;
                    return null;
                }

                if (response.Data[0] != REPORT_ID_MAGIC)
                {
                    OnErrorOccurred($"Invalid response format - expected 0x78, got 0x{response.Data[0]:X2}");
                    CurrentState = DeviceState.Connected;
                    return null;
                }

                DRADARIOPorscheConfiguration config = ParseConfigurationFromResponse(response.Data);

                CurrentState = DeviceState.Connected;
                return config;
            }
            catch (Exception ex)
            {
                OnErrorOccurred($"Error getting configuration for button tab: {ex.Message}");
                CurrentState = DeviceState.Connected;
                return null;
            }
        }

        #region Private Parsing Methods

        /// <summary>
        /// Layout read: 1..20 buttons, 22..25 rotaries, 26..32 and 34 clutches, 36..51 diagnostics,
        /// 54..63 encoders. Bytes 21 and 33 are not read, and 35 is the save flag. The response
        /// must hold 64 bytes.
        /// </summary>
        private DRADARIOPorscheConfiguration ParseConfigurationFromResponse(byte[] response)
        {
            var config = new DRADARIOPorscheConfiguration();

            // Button magic flags live at report bytes 1..20.
            for (int i = 0; i < 20; i++)
            {
                // This assumes the new configuration already holds at least 20 buttons and 10
                // encoders.
                config.Buttons[i].MagicFlag = ToFlag(response[i + 1]);
            }

            // Rotary configuration
            config.Rotaries.MdlSuppressButtons = response[22] == 1;
            config.Rotaries.MdlAsEncoder = response[23] == 1;
            config.Rotaries.FunkyLHIdMagic = response[24] == 1;
            config.Rotaries.FunkyRHIdMagic = response[25] == 1;

            // Clutch configuration
            config.Clutches.ClutchesEnabled = response[26] == 1;
            // Mode bytes other than 1 or 2 read as Analog, so an unknown mode is rewritten as
            // Analog on the next set.
            config.Clutches.LeftClutchMode = ToClutchMode(response[27]);
            config.Clutches.RightClutchMode = ToClutchMode(response[28]);
            // Activation values and the biting point are taken unclamped on read. They are clamped
            // to 0..100 only when written back.
            config.Clutches.LeftClutchButtonActivationValue = response[29];
            config.Clutches.RightClutchButtonActivationValue = response[30];
            config.Clutches.MasterClutch = response[31] == 1;
            config.Clutches.BitingPoint = response[32];
            config.Clutches.HallSensorTestMode = response[34] == 1;

            // Diagnostics
            config.Diagnostics = ParseDiagnostics(response);

            // Encoder magic flags (E1..E10 at byte[54..63])
            for (int i = 0; i < 10; i++)
            {
                config.Encoders[i].MagicFlag = ToFlag(response[54 + i]);
            }

            return config;
        }

        /// <summary>
        /// This mirrors ParseConfigurationFromResponse. Bytes 21, 33 and 36..53 stay zero, and byte
        /// 35 is left for the caller to set as the save flag.
        /// </summary>
        private byte[] BuildConfigurationReport(DRADARIOPorscheConfiguration config)
        {
            byte[] report = new byte[64];
            report[0] = REPORT_ID_MAGIC;

            // Same indexing as ParseConfigurationFromResponse:
            // write MagicFlags into report bytes 1..20.
            for (int i = 0; i < 20; i++)
            {
                // The round trip with ToFlag holds only while MagicFlag's underlying values are
                // Off 0, Group1 1 and Group2 2. The same applies to ClutchMode below: Analog 0,
                // Button 1, Smart 2.
                report[i + 1] = (byte)config.Buttons[i].MagicFlag;
            }

            // Rotary configuration
            report[22] = (byte)(config.Rotaries.MdlSuppressButtons ? 0x01 : 0x00);
            report[23] = (byte)(config.Rotaries.MdlAsEncoder ? 0x01 : 0x00);
            report[24] = (byte)(config.Rotaries.FunkyLHIdMagic ? 0x01 : 0x00);
            report[25] = (byte)(config.Rotaries.FunkyRHIdMagic ? 0x01 : 0x00);

            // Clutch configuration
            report[26] = (byte)(config.Clutches.ClutchesEnabled ? 0x01 : 0x00);
            report[27] = (byte)config.Clutches.LeftClutchMode;
            report[28] = (byte)config.Clutches.RightClutchMode;
            // Out-of-range values are pinned rather than rejected. For example, 150 is sent as 100
            // and -5 as 0.
            report[29] = (byte)Clamp(config.Clutches.LeftClutchButtonActivationValue, 0, 100);
            report[30] = (byte)Clamp(config.Clutches.RightClutchButtonActivationValue, 0, 100);
            report[31] = (byte)(config.Clutches.MasterClutch ? 0x01 : 0x00);
            report[32] = (byte)Clamp(config.Clutches.BitingPoint, 0, 100);
            report[34] = (byte)(config.Clutches.HallSensorTestMode ? 0x01 : 0x00);

            // Encoder magic flags (E1..E10 at byte[54..63])
            for (int i = 0; i < 10; i++)
            {
                report[54 + i] = (byte)config.Encoders[i].MagicFlag;
            }

            return report;
        }

        /// <summary>
        /// 16-bit fields are big-endian: bytes 0x13, 0x88 give (0x13 &lt;&lt; 8) | 0x88 = 5000 mV.
        /// The method reads up to byte 51.
        /// </summary>
        private static DRADARIODiagnostics ParseDiagnostics(byte[] response)
        {
            // Diagnostics block of the 0x02 response (16-bit values MSB first):
            //   [36..37] 5V rail mV, [38..39] 3V3 rail mV,
            //   [40..41] 5V rail raw ADC, [42..43] 3V3 rail raw ADC,
            //   [44] mdl switch position, [45..46] magic group values,
            //   [47] button 5 magic flag, [48] button 5 live dispatch,
            //   [50..51] LED load in mA.
            return new DRADARIODiagnostics
            {
                Rail5VMillivolts   = (response[36] << 8) | response[37],
                Rail3V3Millivolts  = (response[38] << 8) | response[39],
                Rail5VRawAdc       = (response[40] << 8) | response[41],
                Rail3V3RawAdc      = (response[42] << 8) | response[43],
                MidlSwitchPosition = response[44],
                MagicGroup1Value   = response[45],
                MagicGroup2Value   = response[46],
                Btn05MagicFlag     = ToFlag(response[47]),
                Btn05LiveDispatch  = response[48],
                LedsLoadMilliamps  = (response[50] << 8) | response[51],
            };
        }

        /// <summary>
        /// The calibration echo uses its own offsets: four big-endian pairs per side from byte 35,
        /// the state at 51 and the biting point at 52. It needs at least 53 bytes.
        /// </summary>
        private DRADARIOClutchCalibrationData ParseClutchCalibrationData(byte[] response)
        {
            return new DRADARIOClutchCalibrationData
            {
                LeftMin = (response[35] << 8) | response[36],
                LeftMax = (response[37] << 8) | response[38],
                LeftRaw = (response[39] << 8) | response[40],
                LeftNormalized = (response[41] << 8) | response[42],
                RightMin = (response[43] << 8) | response[44],
                RightMax = (response[45] << 8) | response[46],
                RightRaw = (response[47] << 8) | response[48],
                RightNormalized = (response[49] << 8) | response[50],
                State = (ClutchCalibrationState)response[51],
                BitingPoint = response[52]
            };
        }

        /// <summary>
        /// Any byte other than 1 or 2 reads as Off, so an unrecognised flag is lost on the next
        /// write.
        /// </summary>
        private static MagicFlag ToFlag(byte b)
        {
            switch (b)
            {
                case 0x01: return MagicFlag.Group1;
                case 0x02: return MagicFlag.Group2;
                default:   return MagicFlag.Off;
            }
        }

        private static ClutchMode ToClutchMode(byte b)
        {
            switch (b)
            {
                case 0x01: return ClutchMode.Button;
                case 0x02: return ClutchMode.Smart;
                default:   return ClutchMode.Analog;
            }
        }

        /// <summary>
        /// Both bounds are inclusive.
        /// </summary>
        private static int Clamp(int v, int lo, int hi)
        {
            if (v < lo) return lo;
            if (v > hi) return hi;
            return v;
        }

        #endregion
    }
}
