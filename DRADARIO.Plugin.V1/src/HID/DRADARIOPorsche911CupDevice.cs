/*
 * Drives one specific wheel through 64-byte vendor reports that all begin with report ID 0x78, and
 * defines the plain classes those reports are decoded into and encoded from. Connect finds the
 * matching HID interface and creates the HIDCommandQueue that every later request goes through, so
 * Connect must succeed before any async method is called. Each request fills a zeroed 64-byte
 * buffer, sets bytes 1 and 2, awaits the queue, checks byte 0 of the reply and maps fixed byte
 * offsets onto the objects. Most methods hold CurrentState at Busy, Calibrating or WritingEEPROM
 * while working and return it to Connected on their exit paths.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using HidSharp;
using HidSharp.Reports;
using DRADARIO.Plugin.V1.HID.Commands;
using DRADARIO.Plugin.V1.HID.Types;

namespace DRADARIO.Plugin.V1.HID
{
    /// <summary>
    /// Configuration for a single button
    /// </summary>
    public class DRADARIOButtonConfiguration
    {
        /// <summary>
        /// ButtonNumber and DefaultValue start equal to the slot's 1-based index; of these four,
        /// only IsMagicMode is ever read from or written to the device report.
        /// </summary>
        public int ButtonNumber { get; set; }
        public bool IsMagicMode { get; set; }
        public int DefaultValue { get; set; }
        public int MagicValue { get; set; }
    }

    /// <summary>
    /// Configuration for rotary encoders
    /// </summary>
    public class DRADARIORotaryConfiguration
    {
        public bool TopLHRotaryMode { get; set; }
        public bool TopRHRotaryMode { get; set; }
        public bool MDLRotaryMode { get; set; }
        public bool MasterMultiSwitch { get; set; }
        public bool MagicThumbEncoderLH { get; set; }
        public bool MagicThumbEncoderRH { get; set; }
    }

    /// <summary>
    /// Configuration for encoders
    /// </summary>
    public class DRADARIOEncoderConfiguration
    {
        public bool MagicEncoderLHValue { get; set; }
        public bool MagicEncoderRHValue { get; set; }
        public bool MagicFunkyLHValue { get; set; }
        public bool MagicFunkyRHValue { get; set; }
    }

    /// <summary>
    /// Configuration for clutch system
    /// </summary>
    public class DRADARIOClutchConfiguration
    {
        public bool ClutchesEnabled { get; set; }
        public ClutchMode LeftClutchMode { get; set; }
        public ClutchMode RightClutchMode { get; set; }
        public int LeftClutchButtonActivationValue { get; set; }
        public int RightClutchButtonActivationValue { get; set; }
        public bool MasterClutch { get; set; }
        public int BitingPoint { get; set; }
    }

    /// <summary>
    /// Clutch calibration data
    /// </summary>
    public class DRADARIOClutchCalibrationData
    {
        /// <summary>
        /// Min, Max, Raw and Normalized come from two-byte fields in the calibration reply, so each
        /// lies in 0 to 65535; State and BitingPoint come from single bytes.
        /// </summary>
        public int LeftMin { get; set; }
        public int LeftMax { get; set; }
        public int LeftRaw { get; set; }
        public int LeftNormalized { get; set; }
        public int RightMin { get; set; }
        public int RightMax { get; set; }
        public int RightRaw { get; set; }
        public int RightNormalized { get; set; }
        public ClutchCalibrationState State { get; set; }
        public int BitingPoint { get; set; }
    }

    /// <summary>
    /// Complete configuration for the Porsche 911 Cup device
    /// </summary>
    public class DRADARIOPorscheConfiguration
    {
        /// <summary>
        /// Has eighteen slots, but only the first 14 are carried in the device report; buttons 15
        /// to 18 always keep the defaults set in the constructor.
        /// </summary>
        public DRADARIOButtonConfiguration[] Buttons { get; set; } = new DRADARIOButtonConfiguration[18];
        public DRADARIORotaryConfiguration Rotaries { get; set; } = new DRADARIORotaryConfiguration();
        public DRADARIOEncoderConfiguration Encoders { get; set; } = new DRADARIOEncoderConfiguration();
        public DRADARIOClutchConfiguration Clutches { get; set; } = new DRADARIOClutchConfiguration();

        /// <summary>
        /// Fills every slot so parsing can assign IsMagicMode without null checks; slot 0 holds
        /// button 1.
        /// </summary>
        public DRADARIOPorscheConfiguration()
        {
            // Initialize buttons with default values
            for (int i = 0; i < 18; i++)
            {
                Buttons[i] = new DRADARIOButtonConfiguration
                {
                    ButtonNumber = i + 1,
                    IsMagicMode = false,
                    DefaultValue = i + 1,
                    MagicValue = 0
                };
            }
        }
    }

    /// <summary>
    /// Device class for DRADARIO Porsche 911 Cup wheelbase
    /// </summary>
    public class DRADARIOPorsche911CupDevice : DRADARIOBaseDevice
    {
        // Vendor configuration
        public override int VendorId => 0x1FC9;  // 8137 in decimal
        /// <summary>
        /// Together with VendorId this narrows DeviceList to the wheel's interfaces; the usage
        /// filter in Connect then picks the one that carries the vendor reports.
        /// </summary>
        public override int ProductId => 0x82D4; // 33492 in decimal
        
        // Report IDs and command codes
        private const byte REPORT_ID_MAGIC = 0x78; // 120 in decimal
        /// <summary>
        /// These are values written to byte 1 of an outgoing report: 0x02 prefixes configuration
        /// and tab requests, and 0x03 prefixes calibration and firmware requests. CMD_GET_FIRMWARE
        /// is used as the byte-2 subcommand.
        /// </summary>
        private const byte CMD_CONFIG = 0x02;
        private const byte CMD_CLUTCH = 0x03;
        private const byte CMD_GET_FIRMWARE = 0x06;

        // Top-level collection identifying usage criteria (independent of generated ID)
        private const int USAGE_PAGE = 0xFF00;  // 65280
        private const int USAGE = 0x77;         // 119

        /// <summary>
        /// Connect to the device
        /// </summary>
        public override bool Connect()
        {
            try
            {
                // Connecting is raised before the search, so every failure path below must move
                // the state on: to Disconnected when nothing is found, or to Error when opening or
                // enumeration fails.
                CurrentState = DeviceState.Connecting;
                
                // Find the device exposing the vendor usage page and usage
                var device = DeviceList.Local.GetHidDevices(VendorId, ProductId)
                    .FirstOrDefault(d =>
                    {
                        try
                        {
                            // A descriptor that cannot be read throws, and the catch makes that
                            // interface a non-match so the search continues with the next one.
                            // Each usage value packs the page into its upper 16 bits and the usage
                            // into its lower 16, so 0xFF000077 matches page 0xFF00, usage 0x77.
                            var desc = d.GetReportDescriptor();
                            // Match usage page 0xFF00 with usage 0x77
                            return desc.DeviceItems.Any(col =>
                                col.Usages.GetAllValues().Any(u => ((u >> 16) & 0xFFFF) == USAGE_PAGE && (u & 0xFFFF) == USAGE)
                            );
                        }
                        catch
                        {
                            return false;
                        }
                    });

                if (device == null)
                {
                    OnErrorOccurred("Device not found (usagePage 0xFF00, usage 0x77).");
                    CurrentState = DeviceState.Disconnected;
                    return false;
                }

                _hidDevice = device;
                // TryOpen reports failure through its return value instead of throwing, so this
                // path sets Error directly rather than through the catch below.
                if (!device.TryOpen(out var stream))
                {
                    OnErrorOccurred("Failed to open device");
                    CurrentState = DeviceState.Error;
                    return false;
                }

                _hidStream = stream;
                // The queue is created only after the stream opens, because it writes through this
                // device's SendCommand; every async method below depends on it existing.
                _commandQueue = new HIDCommandQueue(this);

                // Get device information
                var serialNumber = _hidDevice.GetSerialNumber();
                Debug.WriteLine($"[DRADARIOPorsche911Cup] Connected to serial: {serialNumber}");

                // Sets IsConnected and moves the state to Connected; until this runs, SendCommand
                // rejects every write with "Device not connected".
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
            // The stream is closed under the same lock that SendCommand and ReceiveData hold, so a
            // read or write already under way finishes before teardown.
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
                        // Cleared in finally so the device counts as released even if disposing
                        // the stream threw.
                        _hidDevice = null;
                    }
                }
            }
            // Runs outside the lock and on every call, so calling Disconnect while already
            // disconnected still raises ConnectionChanged(false).
            OnConnectionChanged(false);
        }

        /// <summary>
        /// Get device information including firmware version
        /// </summary>
        public override async Task<DeviceInfo> GetDeviceInfoAsync()
        {
            // Identity fields are filled first so a DeviceInfo is returned even when the firmware
            // request fails; with no device held, the serial becomes "Unknown".
            var info = new DeviceInfo
            {
                DeviceType = DeviceType.DRADARIO_Porsche_911_Cup,
                Name = "DRADARIO Porsche 911 Cup",
                ProtocolVersion = "1.0",
                SerialNumber = _hidDevice?.GetSerialNumber() ?? "Unknown"
            };

            try
            {
                CurrentState = DeviceState.Busy;
                
                // Request firmware version using command 03 06
                var command = new byte[64];
                command[0] = REPORT_ID_MAGIC;
                command[1] = CMD_CLUTCH;
                command[2] = CMD_GET_FIRMWARE;
                
                Debug.WriteLine("[DRADARIOPorsche911Cup] Requesting firmware info...");
                var response = await _commandQueue.SendCommandAsync(command, 500);
                
                // The reply is accepted only when it is at least 64 bytes long and echoes 0x78 in
                // byte 0; anything else, including a timeout, yields "Unknown". Bytes 3 to 62 are
                // then read as ASCII with NUL and space padding trimmed from both ends, so "V1.0"
                // followed by zeros becomes "V1.0".
                if (response.Success && response.Data != null && response.Data.Length >= 64 && response.Data[0] == REPORT_ID_MAGIC)
                {
                    // Extract firmware version string from response
                    info.FirmwareVersion = System.Text.Encoding.ASCII.GetString(response.Data, 3, 60).Trim('\0', ' ');
                    Debug.WriteLine($"[DRADARIOPorsche911Cup] Firmware version: {info.FirmwareVersion}");
                }
                else
                {
                    info.FirmwareVersion = "Unknown";
                    Debug.WriteLine($"[DRADARIOPorsche911Cup] Failed to get firmware version: {response.ErrorMessage ?? "Invalid response"}");
                }
            }
            catch (Exception ex)
            {
                OnErrorOccurred($"Error getting device info: {ex.Message}");
                info.FirmwareVersion = "Error";
            }
            finally
            {
                // Runs on every path, so the Busy state set above never outlives the call.
                CurrentState = DeviceState.Connected;
            }

            // The cached DeviceInfo is replaced even when the firmware read failed, so its
            // FirmwareVersion may be "Unknown" or "Error".
            DeviceInfo = info;
            return info;
        }

        /// <summary>
        /// Get device configuration
        /// </summary>
        public async Task<DRADARIOPorscheConfiguration> GetConfigurationAsync()
        {
            try
            {
                CurrentState = DeviceState.Busy;
                
                // Command structure for GET: 78 02 00 ... (64 bytes total)
                var command = new byte[64];
                command[0] = REPORT_ID_MAGIC;
                // Byte 2 stays 0, which separates this full read from the tab enter, tab exit and
                // button-page requests that share byte 1 = 0x02.
                command[1] = CMD_CONFIG;
                // All other bytes remain 0
                
                Debug.WriteLine("[DRADARIOPorsche911Cup] Requesting configuration...");
                var response = await _commandQueue.SendCommandAsync(command, 1000);
                
                if (!response.Success || response.Data == null)
                {
                    // On failure the state returns to Connected and null is returned; callers can
                    // tell a failure only by the null.
                    OnErrorOccurred($"Failed to get configuration: {response.ErrorMessage ?? "No response"}");
                    CurrentState = DeviceState.Connected;
                    return null;
                }

                // Byte 0 must echo 0x78; otherwise a reply to some other report would be decoded
                // at the wrong offsets.
                if (response.Data[0] != REPORT_ID_MAGIC)
                {
                    OnErrorOccurred($"Invalid response format - expected 0x{REPORT_ID_MAGIC:X2}, got 0x{response.Data[0]:X2}");
                    CurrentState = DeviceState.Connected;
                    return null;
                }

                var config = ParseConfigurationFromResponse(response.Data);
                Debug.WriteLine("[DRADARIOPorsche911Cup] Configuration retrieved successfully");
                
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
        /// Set device configuration
        /// </summary>
        public async Task<bool> SetConfigurationAsync(DRADARIOPorscheConfiguration config, bool saveToEEPROM = false)
        {
            try
            {
                // WritingEEPROM replaces Busy when the write is persistent, so listeners can tell
                // a save from a change made in RAM only.
                CurrentState = saveToEEPROM ? DeviceState.WritingEEPROM : DeviceState.Busy;
                
                // The built report holds the configuration in bytes 0 to 31, where byte 1 is the
                // first button flag rather than a command code; byte 35 then selects persistence,
                // 1 for EEPROM and 0 for RAM only.
                var command = BuildConfigurationReport(config);

                // EEPROM flag at byte index 35, value 0x01
                command[35] = (byte)(saveToEEPROM ? 0x01 : 0x00);

                Debug.WriteLine($"[DRADARIOPorsche911Cup] Setting configuration (EEPROM: {saveToEEPROM})...");
                
                // Increase timeout for EEPROM save operations
                var timeout = saveToEEPROM ? 2000 : 500;
                // The timeout is 2000 ms when saving and 500 ms otherwise; the queue waits for a
                // reply either way, so a device that does not answer a set makes this return
                // false.
                var response = await _commandQueue.SendCommandAsync(command, timeout);
                
                if (!response.Success)
                {
                    OnErrorOccurred($"Failed to set configuration: {response.ErrorMessage}");
                    CurrentState = DeviceState.Connected;
                    return false;
                }

                // If saving to EEPROM, wait longer for the device to complete the operation
                if (saveToEEPROM)
                {
                    // The extra 500 ms keeps this call open after the reply, so a caller awaiting
                    // it does not issue its next command until then.
                    await Task.Delay(500); // Additional delay for EEPROM write completion
                    Debug.WriteLine("[DRADARIOPorsche911Cup] Configuration saved to EEPROM");
                }
                else
                {
                    Debug.WriteLine("[DRADARIOPorsche911Cup] Configuration set in RAM");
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
                // On success the state stays Calibrating; it returns to Connected only through
                // FinishClutchCalibrationAsync or a failure here.
                CurrentState = DeviceState.Calibrating;
                
                var command = new byte[64];
                command[0] = REPORT_ID_MAGIC;
                command[1] = CMD_CLUTCH;
                command[2] = 0x02; // Calibration start subcommand
                
                Debug.WriteLine("[DRADARIOPorsche911Cup] Starting clutch calibration...");
                // No reply is read, so success means only that the write went through, followed by
                // the queue's 50 ms pause.
                var response = await _commandQueue.SendCommandAsync(command, 100, expectsResponse: false);
                
                if (!response.Success)
                {
                    OnErrorOccurred($"Failed to start calibration: {response.ErrorMessage}");
                    CurrentState = DeviceState.Connected;
                    return false;
                }
                
                Debug.WriteLine("[DRADARIOPorsche911Cup] Clutch calibration started");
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
            // Sends 78 03 03 without checking that calibration was started, and sets the state to
            // Connected on both success and failure.
            try
            {
                var command = new byte[64];
                command[0] = REPORT_ID_MAGIC;
                command[1] = CMD_CLUTCH;
                command[2] = 0x03; // Calibration finish subcommand
                
                Debug.WriteLine("[DRADARIOPorsche911Cup] Finishing clutch calibration...");
                var response = await _commandQueue.SendCommandAsync(command, 100, expectsResponse: false);
                
                if (!response.Success)
                {
                    OnErrorOccurred($"Failed to finish calibration: {response.ErrorMessage}");
                    CurrentState = DeviceState.Connected;
                    return false;
                }
                
                Debug.WriteLine("[DRADARIOPorsche911Cup] Clutch calibration finished");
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
            // Unlike the other requests, this one leaves CurrentState alone, reports failures only
            // to debug output rather than through ErrorOccurred, and uses the queue's default 200
            // ms timeout.
            try
            {
                var command = new byte[64];
                command[0] = REPORT_ID_MAGIC;
                command[1] = CMD_CLUTCH;
                command[2] = 0x04; // Get clutch data subcommand
                
                var response = await _commandQueue.SendCommandAsync(command);
                
                if (!response.Success || response.Data == null)
                {
                    Debug.WriteLine($"[DRADARIOPorsche911Cup] Failed to get clutch data: {response.ErrorMessage ?? "No response"}");
                    return null;
                }

                // The reply must begin with the bytes 0x78 0x05 before the fixed offsets in
                // ParseClutchCalibrationData are read.
                if (response.Data[0] != REPORT_ID_MAGIC || response.Data[1] != 0x05)
                {
                    Debug.WriteLine("[DRADARIOPorsche911Cup] Invalid clutch data response format");
                    return null;
                }

                return ParseClutchCalibrationData(response.Data);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[DRADARIOPorsche911Cup] Error getting clutch data: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Save clutch calibration to EEPROM
        /// </summary>
        public async Task<bool> SaveClutchCalibrationAsync()
        {
            try
            {
                // WritingEEPROM covers both the send and the 500 ms wait that follows it.
                CurrentState = DeviceState.WritingEEPROM;
                
                var command = new byte[64];
                command[0] = REPORT_ID_MAGIC;
                command[1] = CMD_CLUTCH;
                command[2] = 0x05; // Save calibration subcommand
                
                Debug.WriteLine("[DRADARIOPorsche911Cup] Saving clutch calibration to EEPROM...");
                // No reply is read, so success means only that the write went through; the further
                // 500 ms wait below starts after the queue's own 50 ms pause.
                var response = await _commandQueue.SendCommandAsync(command, 1000, expectsResponse: false);
                
                if (!response.Success)
                {
                    OnErrorOccurred($"Failed to save calibration: {response.ErrorMessage}");
                    CurrentState = DeviceState.Connected;
                    return false;
                }
                
                // Wait for EEPROM operation to complete
                await Task.Delay(500);
                
                Debug.WriteLine("[DRADARIOPorsche911Cup] Clutch calibration saved to EEPROM");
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
        /// Tell device we entered the Button Configuration tab
        /// </summary>
        public async Task<bool> SendTabEnterButtonConfigAsync()
        {
            try
            {
                var command = new byte[64];
                command[0] = REPORT_ID_MAGIC;
                command[1] = CMD_CONFIG; // 02
                command[2] = 0x02;            // Subcommand for tab enter
                // The returned value is the write result alone; no reply is read.
                var response = await _commandQueue.SendCommandAsync(command, 100, expectsResponse: false);
                return response.Success;
            }
            catch (Exception ex)
            {
                OnErrorOccurred($"Error entering button config tab: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Tell device we are leaving the Button Configuration tab
        /// </summary>
        public async Task<bool> SendTabExitButtonConfigAsync()
        {
            try
            {
                var command = new byte[64];
                command[0] = REPORT_ID_MAGIC;
                command[1] = CMD_CONFIG; // 02
                command[2] = 0x03;            // Subcommand for tab exit
                // A failed write returns false, as does an exception, for example after the queue
                // was disposed.
                var response = await _commandQueue.SendCommandAsync(command, 100, expectsResponse: false);
                return response.Success;
            }
            catch (Exception ex)
            {
                OnErrorOccurred($"Error exiting button config tab: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Get configuration data specifically for the Button Configuration tab
        /// </summary>
        public async Task<DRADARIOPorscheConfiguration> GetConfigurationForButtonTabAsync()
        {
            try
            {
                CurrentState = DeviceState.Busy;
                
                var command = new byte[64];
                command[0] = REPORT_ID_MAGIC;
                command[1] = CMD_CONFIG; // 02
                // Byte 2 = 0x04 asks for the button page; apart from that, the request and the
                // reply checks mirror GetConfigurationAsync.
                command[2] = 0x04;            // Subcommand for "Get button page"
                
                var response = await _commandQueue.SendCommandAsync(command, 1000);
                
                if (!response.Success || response.Data == null)
                {
                    OnErrorOccurred($"Failed to get configuration for button tab: {response.ErrorMessage ?? "No response"}");
                    CurrentState = DeviceState.Connected;
                    return null;
                }

                if (response.Data[0] != REPORT_ID_MAGIC)
                {
                    OnErrorOccurred($"Invalid response format - expected 0x{REPORT_ID_MAGIC:X2}, got 0x{response.Data[0]:X2}");
                    CurrentState = DeviceState.Connected;
                    return null;
                }

                // Reuse the standard parser so button fields are consistent
                var config = ParseConfigurationFromResponse(response.Data);
                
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

        #region Private Helper Methods

        /// <summary>
        /// Decodes the fixed layout: bytes 1 to 14 are button magic flags, 15 to 20 rotary flags,
        /// 21 to 24 encoder flags, and 25 to 31 clutch fields. A flag is true only for exactly
        /// 0x01, so 0x02 or 0xFF read as false. Clutch modes are cast straight from the byte, so an
        /// unknown byte gives a ClutchMode value with no name. A reply shorter than 32 bytes
        /// throws, and the callers' catch turns that into null.
        /// </summary>
        private DRADARIOPorscheConfiguration ParseConfigurationFromResponse(byte[] response)
        {
            var config = new DRADARIOPorscheConfiguration();
            
            // Parse button configurations (bytes 1-14)
            for (int i = 0; i < 14 && i < config.Buttons.Length; i++)
            {
                // Reply byte i+1 maps to button slot i, so byte 1 is button 1 and byte 14 is
                // button 14.
                config.Buttons[i].IsMagicMode = response[i + 1] == 0x01;
            }

            // Parse rotary configurations
            config.Rotaries.TopLHRotaryMode = response[15] == 0x01;
            config.Rotaries.TopRHRotaryMode = response[16] == 0x01;
            config.Rotaries.MDLRotaryMode = response[17] == 0x01;
            config.Rotaries.MasterMultiSwitch = response[18] == 0x01;
            config.Rotaries.MagicThumbEncoderLH = response[19] == 0x01;
            config.Rotaries.MagicThumbEncoderRH = response[20] == 0x01;

            // Parse encoder configurations
            config.Encoders.MagicEncoderLHValue = response[21] == 0x01;
            config.Encoders.MagicEncoderRHValue = response[22] == 0x01;
            config.Encoders.MagicFunkyLHValue = response[23] == 0x01;
            config.Encoders.MagicFunkyRHValue = response[24] == 0x01;

            // Parse clutch configuration
            config.Clutches.ClutchesEnabled = response[25] == 0x01;
            config.Clutches.LeftClutchMode = (ClutchMode)response[26];
            config.Clutches.RightClutchMode = (ClutchMode)response[27];
            config.Clutches.LeftClutchButtonActivationValue = response[28];
            config.Clutches.RightClutchButtonActivationValue = response[29];
            config.Clutches.MasterClutch = response[30] == 0x01;
            // The biting point is a single unsigned byte, 0 to 255.
            config.Clutches.BitingPoint = response[31];

            return config;
        }

        /// <summary>
        /// Mirrors ParseConfigurationFromResponse: each field goes back to the same offset,
        /// booleans become 0x01 or 0x00, and bytes 32 to 63 stay zero for the caller to fill.
        /// </summary>
        private byte[] BuildConfigurationReport(DRADARIOPorscheConfiguration config)
        {
            var command = new byte[64];
            command[0] = REPORT_ID_MAGIC;

            // Button configurations (bytes 1-14)
            for (int i = 0; i < 14 && i < config.Buttons.Length; i++)
            {
                command[i + 1] = (byte)(config.Buttons[i].IsMagicMode ? 0x01 : 0x00);
            }

            // Rotary configurations
            command[15] = (byte)(config.Rotaries.TopLHRotaryMode ? 0x01 : 0x00);
            command[16] = (byte)(config.Rotaries.TopRHRotaryMode ? 0x01 : 0x00);
            command[17] = (byte)(config.Rotaries.MDLRotaryMode ? 0x01 : 0x00);
            command[18] = (byte)(config.Rotaries.MasterMultiSwitch ? 0x01 : 0x00);
            command[19] = (byte)(config.Rotaries.MagicThumbEncoderLH ? 0x01 : 0x00);
            command[20] = (byte)(config.Rotaries.MagicThumbEncoderRH ? 0x01 : 0x00);

            // Encoder configurations
            command[21] = (byte)(config.Encoders.MagicEncoderLHValue ? 0x01 : 0x00);
            command[22] = (byte)(config.Encoders.MagicEncoderRHValue ? 0x01 : 0x00);
            command[23] = (byte)(config.Encoders.MagicFunkyLHValue ? 0x01 : 0x00);
            command[24] = (byte)(config.Encoders.MagicFunkyRHValue ? 0x01 : 0x00);

            // Clutch configuration
            command[25] = (byte)(config.Clutches.ClutchesEnabled ? 0x01 : 0x00);
            command[26] = (byte)config.Clutches.LeftClutchMode;
            command[27] = (byte)config.Clutches.RightClutchMode;
            // Integer fields are cast to byte, which keeps only the low 8 bits, so an activation
            // value or biting point of 300 is sent as 44 and -1 as 255.
            command[28] = (byte)config.Clutches.LeftClutchButtonActivationValue;
            command[29] = (byte)config.Clutches.RightClutchButtonActivationValue;
            command[30] = (byte)(config.Clutches.MasterClutch ? 0x01 : 0x00);
            command[31] = (byte)config.Clutches.BitingPoint;

            return command;
        }

        /// <summary>
        /// Each 16-bit value is big-endian, high byte first: bytes 35 = 0x01 and 36 = 0x2C give
        /// LeftMin 300. Offsets 35 to 52 are read directly, so a reply shorter than 53 bytes throws
        /// IndexOutOfRangeException, which GetClutchCalibrationDataAsync turns into null.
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

        #endregion
    }
}
