/*
 * Drives one HID device model over 64-byte reports. Connect finds the device by vendor and product
 * id plus a vendor usage, opens a stream and wraps this object in an HIDCommandQueue; every later
 * request goes through that queue, so Connect must succeed first. Requests start with a marker
 * byte, a command group byte and a sub-command byte, except the configuration write, which uses
 * bytes 1 to 31 for settings. Operations set CurrentState to Busy, WritingEEPROM or Calibrating
 * while they run and return it to Connected; starting calibration leaves Calibrating in place
 * until the finish call.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using HidSharp;
using HidSharp.Reports;
using DRADARIO.Plugin.V1.HID.Commands;
using DRADARIO.Plugin.V1.HID.Interfaces;
using DRADARIO.Plugin.V1.HID.Types;
using SimHub.Plugins;

namespace DRADARIO.Plugin.V1.HID
{
    /// <summary>
    /// DRADARIO Porsche 911 Cup (V1) device implementation
    /// </summary>
    public class DRADARIOPorsche911CupDevice : DRADARIOBaseDevice
    {
        /// <summary>
        /// Written at byte 0 of every outgoing report and required at byte 0 of every reply this
        /// class parses.
        /// </summary>
        private const byte REPORT_ID_MAGIC = 0x78;
        /// <summary>
        /// Byte 1 selector for the configuration reads and for the button-tab enter and exit calls.
        /// The configuration write does not use it, because its byte 1 holds the first button flag.
        /// </summary>
        private const byte CMD_CONFIG = 0x02;
        /// <summary>
        /// Carries calibration start, finish, read and save, plus the firmware query.
        /// </summary>
        private const byte CMD_CLUTCH = 0x03;
        /// <summary>
        /// Sent as the byte 2 sub-command under CMD_CLUTCH, not as a command group of its own.
        /// </summary>
        private const byte CMD_GET_FIRMWARE = 0x06;

        /// <summary>
        /// HID usage values pack the usage page into the high 16 bits and the usage into the low 16
        /// bits, and Connect compares each half with these constants.
        /// </summary>
        private const int USAGE_PAGE = 0xFF00;
        private const int USAGE = 0x77;

        // Device's static identifiers
        public override int VendorId => 0x1FC9;
        /// <summary>
        /// Together with VendorId, this narrows the enumeration in Connect before the usage check
        /// picks the interface.
        /// </summary>
        public override int ProductId => 0x82D4;
        
        
        public DRADARIOPorsche911CupDevice()
        {
        }

        public override bool Connect()
        {
            try
            {
                // The failure paths below replace Connecting with Disconnected when no device
                // matches, or with Error when opening fails or an exception is thrown.
                CurrentState = DeviceState.Connecting;
                // Enumeration can return several interfaces with the same ids. FirstOrDefault
                // takes the earliest one, in enumeration order, that passes the usage check.
                var device = DeviceList.Local.GetHidDevices(VendorId, ProductId)
                    .FirstOrDefault(d =>
                    {
                        try
                        {
                            // A device whose descriptor cannot be read throws here and counts as a
                            // non-match, so the search moves on to the next candidate.
                            var rd = d.GetReportDescriptor();
                            // Every usage of every device item is checked. For example, 0xFF000077
                            // splits into page 0xFF00 and usage 0x77, which matches.
                            return rd.DeviceItems.Any(col =>
                                col.Usages.GetAllValues().Any(u =>
                                    ((u >> 16) & 0xFFFF) == USAGE_PAGE &&
                                    (u & 0xFFFF) == USAGE));
                        }
                        catch { return false; }
                    });

                if (device == null)
                {
                    OnErrorOccurred("Device not found (usagePage 0xFF00, usage 0x77).");
                    CurrentState = DeviceState.Disconnected;
                    return false;
                }

                // Stored before the open attempt, so it stays set if TryOpen fails.
                _hidDevice = device;

                if (!device.TryOpen(out var hidStream))
                {
                    OnErrorOccurred("Failed to open device");
                    CurrentState = DeviceState.Error;
                    return false;
                }

                _hidStream = hidStream;
                // The queue calls back into this object's SendCommand and ReceiveData. Every
                // request method below depends on the queue being created here.
                _commandQueue = new HIDCommandQueue(this);

                // Best-effort: some modules/OSes don't return a serial here
                _ = _hidDevice.GetSerialNumber();

                OnConnectionChanged(true);
                return true;
            }
            catch (Exception ex)
            {
                OnErrorOccurred($"Connection failed: {ex.Message}");
                // Closes the stream if one was assigned before the exception.
                _hidStream?.Dispose();
                CurrentState = DeviceState.Error;
                return false;
            }
        }

        public override void Disconnect()
        {
            // The lock serializes stream teardown with other code that takes the same lock. The
            // connection event is raised only after the lock is left.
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
                        // Cleared in finally, so even a failing stream Dispose leaves no device
                        // reference behind.
                        _hidDevice = null;
                    }
                }
            }

            // Raised even when nothing was connected, so repeated calls report false each time.
            OnConnectionChanged(false);
        }


        public override async Task<DeviceInfo> GetDeviceInfoAsync()
        {
            // The fixed identity fields are set up front, and only FirmwareVersion depends on the
            // exchange below. The serial falls back to "Unknown" when no device is held or no
            // serial is returned.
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

                // Prepare firmware request
                var command = new byte[64];
                // The report is laid out as marker, group and sub-command, and the remaining 61
                // bytes stay zero.
                command[0] = REPORT_ID_MAGIC;
                command[1] = CMD_CLUTCH;           // 0x03
                command[2] = CMD_GET_FIRMWARE;     // 0x06

                // Send request and wait for response
                var response = await _commandQueue.SendCommandAsync(command, 500);

                // A reply shorter than 64 bytes, or with another first byte, gives "Unknown"; an
                // exception gives "Error".
                if (response.Success && response.Data != null && response.Data.Length >= 64)
                {
                    // Check if response is firmware data
                    if (response.Data[0] == REPORT_ID_MAGIC)
                    {
                        // Skip offsets 0,1,2; version string from offset 3
                        info.FirmwareVersion = Encoding.ASCII
                            .GetString(response.Data, 3, 60)
                            .Trim('\0', ' ');
                    }
                    else
                    {
                        info.FirmwareVersion = "Unknown";
                    }
                }
                else
                {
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
                // Runs on every path, so the state ends as Connected even if it held another value
                // before the call.
                CurrentState = DeviceState.Connected;
            }

            // The cached DeviceInfo is replaced even when the firmware field holds "Unknown" or
            // "Error".
            DeviceInfo = info;
            return info;
        }

        /// <summary>
        /// Receive current configuration from the device
        /// </summary>
        public async Task<DRADARIOPorscheConfiguration> GetConfigurationAsync()
        {
            try
            {
                CurrentState = DeviceState.Busy;
                
                var command = new byte[64];
                command[0] = REPORT_ID_MAGIC;
                command[1] = CMD_CONFIG;
                
                // Allows 1000 ms for the reply, twice the 500 ms given to the firmware query.
                var response = await _commandQueue.SendCommandAsync(command, 1000);
                
                if (!response.Success || response.Data == null)
                {
                    // Failures raise ErrorOccurred and return null rather than throwing, so
                    // callers must check the result for null.
                    OnErrorOccurred($"Failed to get configuration: {response.ErrorMessage ?? "No response"}");
                    CurrentState = DeviceState.Connected;
                    return null;
                }
                
                // Check for valid response
                if (response.Data[0] != REPORT_ID_MAGIC)
                {
                    OnErrorOccurred($"Invalid response format - expected 0x78, got 0x{response.Data[0]:X2}");
                    CurrentState = DeviceState.Connected;
                    return null;
                }
                
                // Only byte 0 was validated. A reply shorter than 32 bytes throws inside the
                // parser, and the catch turns that into null.
                var config = ParseConfigurationFromResponse(response.Data);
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
        /// Get configuration specifically for button tab
        /// </summary>
        public async Task<DRADARIOPorscheConfiguration> GetConfigurationForButtonTabAsync()
        {
            try
            {
                CurrentState = DeviceState.Busy;

                var command = new byte[64];
                command[0] = REPORT_ID_MAGIC;
                command[1] = CMD_CONFIG;
                // The reply goes through the same parser as GetConfigurationAsync, so it is read
                // with the same byte layout.
                command[2] = 0x04; // Button tab subcommand

                var response = await _commandQueue.SendCommandAsync(command, 1000);

                if (!response.Success || response.Data == null)
                {
                    OnErrorOccurred($"Failed to get configuration for button tab: {response.ErrorMessage ?? "No response"}");
                    CurrentState = DeviceState.Connected;
                    return null;
                }

                // Check for valid response
                if (response.Data[0] != REPORT_ID_MAGIC)
                {
                    OnErrorOccurred($"Invalid response format - expected 0x78, got 0x{response.Data[0]:X2}");
                    CurrentState = DeviceState.Connected;
                    return null;
                }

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
        
        public async Task<bool> SetConfigurationAsync(DRADARIOPorscheConfiguration config, bool saveToEEPROM = false)
        {
            try
            {
                // WritingEEPROM marks a persistent write and Busy an update that is not saved;
                // both return to Connected on every path.
                CurrentState = saveToEEPROM ? DeviceState.WritingEEPROM : DeviceState.Busy;
                
                // A null config throws inside the builder, and the catch returns false.
                var command = BuildConfigurationReport(config);
                
                // Set EEPROM save flag
                command[35] = saveToEEPROM ? (byte)0x01 : (byte)0x00;
                
                // Use longer timeout for EEPROM write
                var timeoutMs = saveToEEPROM ? 2000 : 500;
                
                // This call waits for a reply, because expectsResponse defaults to true. It fails
                // if nothing arrives within 2000 ms when saving, or within 500 ms otherwise.
                var response = await _commandQueue.SendCommandAsync(command, timeoutMs);
                
                if (!response.Success)
                {
                    OnErrorOccurred($"Failed to set configuration: {response.ErrorMessage}");
                    CurrentState = DeviceState.Connected;
                    return false;
                }
                
                // Small delay to ensure EEPROM write completes
                if (saveToEEPROM)
                {
                    // This wait runs after the queue slot is released, so other callers can send
                    // during it while CurrentState still shows WritingEEPROM.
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
        
        public async Task<bool> StartClutchCalibrationAsync()
        {
            try
            {
                // On success the state stays Calibrating, and FinishClutchCalibrationAsync is what
                // returns it to Connected. The failure paths here reset it directly.
                CurrentState = DeviceState.Calibrating;
                
                var command = new byte[64];
                command[0] = REPORT_ID_MAGIC;
                command[1] = CMD_CLUTCH;
                command[2] = 0x02; // START_CALIBRATION
                
                // Fire and forget - device doesn't respond
                var response = await _commandQueue.SendCommandAsync(command, 100, false);
                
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
        
        public async Task<bool> FinishClutchCalibrationAsync()
        {
            try
            {
                // Sets Connected on success whether or not a start call came first.
                var command = new byte[64];
                command[0] = REPORT_ID_MAGIC;
                command[1] = CMD_CLUTCH;
                command[2] = 0x03; // FINISH_CALIBRATION
                
                // Fire and forget - device doesn't respond
                var response = await _commandQueue.SendCommandAsync(command, 100, false);
                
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
        
        public async Task<DRADARIOClutchCalibrationData> GetClutchCalibrationDataAsync()
        {
            try
            {
                var command = new byte[64];
                command[0] = REPORT_ID_MAGIC;
                command[1] = CMD_CLUTCH;
                command[2] = 0x04; // GET_CALIBRATION_DATA
                
                // Every failure in this method returns null without raising ErrorOccurred and
                // without touching CurrentState.
                var response = await _commandQueue.SendCommandAsync(command, 200);
                
                if (!response.Success || response.Data == null)
                {
                    return null;
                }
                
                // Check response
                if (response.Data[0] != REPORT_ID_MAGIC || response.Data[1] != 0x05)
                {
                    return null;
                }

                // Parse and return clutch calibration data
                return ParseClutchCalibrationData(response.Data);
            }
            catch (Exception)
            {
                // This catch also handles a reply too short for the parser, which reads up to byte
                // 52.
                return null;
            }
        }
        
        public async Task<bool> SaveClutchCalibrationAsync()
        {
            try
            {
                CurrentState = DeviceState.WritingEEPROM;
                
                var command = new byte[64];
                command[0] = REPORT_ID_MAGIC;
                command[1] = CMD_CLUTCH;
                command[2] = 0x05; // SAVE_CALIBRATION
                
                // This command doesn't respond - fire and forget
                var response = await _commandQueue.SendCommandAsync(command, 1000, false);
                
                if (!response.Success)
                {
                    OnErrorOccurred($"Failed to save calibration: {response.ErrorMessage}");
                    CurrentState = DeviceState.Connected;
                    return false;
                }
                
                // Small delay to ensure EEPROM write completes
                await Task.Delay(500);
                
                // The 500 ms wait above runs outside the queue while CurrentState still shows
                // WritingEEPROM.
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
        /// Neither tab call changes CurrentState or waits for a reply. The result only says whether
        /// the send went through.
        /// </summary>
        public async Task<bool> SendTabEnterButtonConfigAsync()
        {
            try
            {
                var command = new byte[64];
                command[0] = REPORT_ID_MAGIC;
                command[1] = CMD_CONFIG;          // 0x02
                command[2] = 0x02;                // Enter Button Config Tab (NO RESPONSE)
                
                var resp = await _commandQueue.SendCommandAsync(command, 100, false);
                return resp.Success;
            }
            catch (Exception ex)
            {
                OnErrorOccurred($"Error entering button config tab: {ex.Message}");
                return false;
            }
        }

        public async Task<bool> SendTabExitButtonConfigAsync()
        {
            try
            {
                var command = new byte[64];
                command[0] = REPORT_ID_MAGIC;
                command[1] = CMD_CONFIG;          // 0x02
                command[2] = 0x03;                // Exit Button Config Tab (NO RESPONSE)
                
                // Fire and forget - command doesn't respond
                var response = await _commandQueue.SendCommandAsync(command, 100, false);
                return response.Success;
            }
            catch (Exception ex)
            {
                OnErrorOccurred($"Error exiting button config tab: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Parse device configuration response
        /// </summary>
        private DRADARIOPorscheConfiguration ParseConfigurationFromResponse(byte[] response)
        {
            // Fields not assigned below keep whatever the new object starts with.
            var config = new DRADARIOPorscheConfiguration();
            
            // Parse button configuration (14 buttons, bytes 1-14)
            for (int i = 0; i < 14 && i < config.Buttons.Length; i++)
            {
                // Button i is read from byte i + 1, so button 0 is byte 1 and button 13 is byte
                // 14. The loop stops early if Buttons has fewer than 14 entries.
                config.Buttons[i].IsMagicMode = response[i + 1] == 0x01;
            }

            // Parse additional settings (bytes 15-25)
            config.Rotaries.TopLHRotaryMode = response[15] == 0x01;
            // Each flag is true only for exactly 0x01; values such as 0x02 or 0xFF read as false.
            config.Rotaries.TopRHRotaryMode = response[16] == 0x01;
            config.Rotaries.MDLRotaryMode = response[17] == 0x01;
            config.Rotaries.MasterMultiSwitch = response[18] == 0x01;
            config.Rotaries.MagicThumbEncoderLH = response[19] == 0x01;
            config.Rotaries.MagicThumbEncoderRH = response[20] == 0x01;
            config.Encoders.MagicEncoderLHValue = response[21] == 0x01;
            config.Encoders.MagicEncoderRHValue = response[22] == 0x01;
            config.Encoders.MagicFunkyLHValue = response[23] == 0x01;
            config.Encoders.MagicFunkyRHValue = response[24] == 0x01;
            config.Clutches.ClutchesEnabled = response[25] == 0x01;
            
            // Parse clutch configuration (bytes 26-31)
            config.Clutches.LeftClutchMode = (ClutchMode)response[26];
            // The mode bytes are cast without a range check, so a byte of 5 becomes a ClutchMode
            // with no named member.
            config.Clutches.RightClutchMode = (ClutchMode)response[27];
            // The activation values and the biting point at byte 31 are copied as raw values from
            // 0 to 255.
            config.Clutches.LeftClutchButtonActivationValue = response[28];
            config.Clutches.RightClutchButtonActivationValue = response[29];
            config.Clutches.MasterClutch = response[30] == 0x01;
            config.Clutches.BitingPoint = response[31];

            // The offsets match BuildConfigurationReport one for one, so reading a configuration
            // and writing it back keeps every decoded setting.
            return config;
        }
        
        private byte[] BuildConfigurationReport(DRADARIOPorscheConfiguration config)
        {
            // Bytes 1 to 31 hold the settings. Bytes 32 onward stay zero, except byte 35, which
            // SetConfigurationAsync sets as the save flag.
            var report = new byte[64];
            report[0] = REPORT_ID_MAGIC;
            // Build button configuration (14 buttons)
            for (int i = 0; i < 14 && i < config.Buttons.Length; i++)
            {
                // If Buttons has fewer than 14 entries, the bytes of the missing buttons stay
                // 0x00.
                report[i + 1] = config.Buttons[i].IsMagicMode ? (byte)0x01 : (byte)0x00;
            }
            
            // Additional settings starting at offset 15
            report[15] = config.Rotaries.TopLHRotaryMode ? (byte)0x01 : (byte)0x00;
            report[16] = config.Rotaries.TopRHRotaryMode ? (byte)0x01 : (byte)0x00;
            report[17] = config.Rotaries.MDLRotaryMode ? (byte)0x01 : (byte)0x00;
            report[18] = config.Rotaries.MasterMultiSwitch ? (byte)0x01 : (byte)0x00;
            report[19] = config.Rotaries.MagicThumbEncoderLH ? (byte)0x01 : (byte)0x00;
            report[20] = config.Rotaries.MagicThumbEncoderRH ? (byte)0x01 : (byte)0x00;
            report[21] = config.Encoders.MagicEncoderLHValue ? (byte)0x01 : (byte)0x00;
            report[22] = config.Encoders.MagicEncoderRHValue ? (byte)0x01 : (byte)0x00;
            report[23] = config.Encoders.MagicFunkyLHValue ? (byte)0x01 : (byte)0x00;
            report[24] = config.Encoders.MagicFunkyRHValue ? (byte)0x01 : (byte)0x00;
            report[25] = config.Clutches.ClutchesEnabled ? (byte)0x01 : (byte)0x00;
            
            // Clutch configuration starting at offset 26
            report[26] = (byte)config.Clutches.LeftClutchMode;
            report[27] = (byte)config.Clutches.RightClutchMode;
            // The (byte) casts keep only the low eight bits, so an activation value of 300 would
            // be sent as 44.
            report[28] = (byte)config.Clutches.LeftClutchButtonActivationValue;
            report[29] = (byte)config.Clutches.RightClutchButtonActivationValue;
            report[30] = config.Clutches.MasterClutch ? (byte)0x01 : (byte)0x00;
            report[31] = (byte)config.Clutches.BitingPoint;
            
            return report;
        }
        
        
        
        private DRADARIOClutchCalibrationData ParseClutchCalibrationData(byte[] response)
        {
            // Each 16-bit value is big-endian, high byte first, so bytes 0x01 and 0x2C give 300.
            // The eight values fill bytes 35 to 50, followed by the state at byte 51 and the
            // biting point at byte 52.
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
        

    }
}
