/*
 * Drives one wheel model over a vendor-defined HID collection. Connect picks the interface by
 * usage page and usage, opens its stream and creates the command queue that every later request
 * goes through. Each operation builds a 64-byte report whose first byte selects the command
 * channel or the LED channel, and sends it through the queue. Where a reply is expected, the code
 * checks the echoed first byte before decoding fixed byte offsets. Reading and writing the
 * configuration share one byte layout, so ParseConfigurationFromResponse and
 * BuildConfigurationReport must stay in step. CurrentState is raised on entry to most operations
 * and set back to Connected on their exit paths; the exception is a successful calibration start,
 * which stays Calibrating until FinishClutchCalibrationAsync.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using HidSharp;
using DRADARIO.Plugin.V133.HID.Commands;
using DRADARIO.Plugin.V133.HID.Types;

namespace DRADARIO.Plugin.V133.HID
{
    public class DRADARIOPorsche911CupDevice : DRADARIOBaseDevice
    {
        #region Protocol constants

        /// <summary>
        /// Byte 0 of every command report. Every parsing path rejects a reply whose byte 0 differs,
        /// before any other offset is read.
        /// </summary>
        private const byte REPORT_ID_MAGIC     = 0x78;   // command channel
        /// <summary>
        /// Byte 1 for configuration traffic. Byte 2 then picks the sub-command: 0 is a plain read,
        /// 2 and 3 enter and leave the button tab, and 4 is the read used for the button tab.
        /// </summary>
        private const byte CMD_CONFIG          = 0x02;
        /// <summary>
        /// Byte 1 for the clutch calibration family, with sub-commands 2 to 5 in byte 2. It is also
        /// byte 1 of the firmware query, where CMD_GET_FIRMWARE goes in byte 2.
        /// </summary>
        private const byte CMD_CLUTCH          = 0x03;
        private const byte CMD_GET_FIRMWARE    = 0x06;
        /// <summary>
        /// Byte 0 of LED frames. These frames are always sent without waiting for a reply.
        /// </summary>
        private const byte REPORT_ID_LED       = 0x68;   // LED channel
        /// <summary>
        /// Number of LEDs PaintAllLedsAsync covers. With 20 per frame this takes six frames: five
        /// of 20 LEDs and a last one of 18.
        /// </summary>
        public  const  int LedsTotal           = 118;
        /// <summary>
        /// Each LED takes three bytes after a four-byte header, so 20 LEDs fill exactly 4 + 60 = 64
        /// bytes. Any larger value would write past the end of the frame array.
        /// </summary>
        private const  int LedsPerFrame        = 20;

        /// <summary>
        /// Connect accepts a collection only when a usage value has this page in its upper 16 bits
        /// and USAGE in its lower 16 bits.
        /// </summary>
        private const int USAGE_PAGE = 0xFF00;
        private const int USAGE      = 0x77;

        /// <summary>
        /// Byte 2 value for a plain configuration read. It is shared by GetConfigurationAsync and
        /// RefreshDiagnosticsAsync.
        /// </summary>
        private const byte RETRIEVE_SUBCHANNEL = 0x00;

        #endregion

        #region Overrides

        /// <summary>
        /// Used with ProductId only to enumerate candidates in Connect. The usage filter there then
        /// chooses among interfaces that share these ids.
        /// </summary>
        public override int VendorId  => 0x1FC9;
        public override int ProductId => 0x8349;

        public DRADARIOPorsche911CupDevice() { }

        /// <summary>
        /// Returns true only once the stream is open and a new command queue exists. Every other
        /// operation sends through that queue, so Connect must succeed first. Any exception ends in
        /// the Error state rather than Disconnected.
        /// </summary>
        public override bool Connect()
        {
            try
            {
                CurrentState = DeviceState.Connecting;

                // Keeps the first interface with these ids whose report descriptor declares the
                // vendor usage. A usage value packs page and id as page << 16 | usage, so
                // 0xFF000077 splits into page 0xFF00 and usage 0x77 and matches.
                var device = HidSharp.DeviceList.Local
                    .GetHidDevices(VendorId, ProductId)
                    .FirstOrDefault(d =>
                    {
                        // An interface whose descriptor cannot be read counts as a
                        // non-match, so one bad interface does not abort the search.
                        try
                        {
                            var desc = d.GetReportDescriptor();
                            return desc.DeviceItems.Any(col =>
                                col.Usages.GetAllValues()
                                .Any(u => ((u >> 16) & 0xFFFF) == USAGE_PAGE && (u & 0xFFFF) == USAGE));
                        }
                        catch { return false; }
                    });

                // No match means nothing was opened, so the state goes back to Disconnected, not
                // Error.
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

                _hidStream = stream;
                // A fresh queue is created for each connection. The queue calls back into this
                // device to write reports and read replies.
                _commandQueue = new Commands.HIDCommandQueue(this);

                var serialNumber = _hidDevice.GetSerialNumber();
                Debug.WriteLine($"[DRADARIOPorsche911Cup] Connected to serial: {serialNumber}");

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

        public override void Disconnect()
        {
            // Teardown runs under _hidLock. The finally clears _hidDevice even when disposing the
            // stream throws, so a second Disconnect skips the block.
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
                        _hidDevice = null;
                    }
                }
            }

            // Raised whether or not a device was open, so listeners hear of the disconnect even
            // after a failed Connect.
            OnConnectionChanged(false);
        }

        /// <summary>
        /// The fixed fields are filled before the query, so a failed firmware read still returns a
        /// usable DeviceInfo with FirmwareVersion set to Unknown or Error. Either way the result is
        /// also stored in DeviceInfo.
        /// </summary>
        public override async Task<DeviceInfo> GetDeviceInfoAsync()
        {
            var info = new DeviceInfo
            {
                DeviceType      = DeviceType.DRADARIO_Porsche_911_Cup,
                Name            = "DRADARIO Mission Sim",
                ProtocolVersion = "1.33",
                SerialNumber    = _hidDevice?.GetSerialNumber() ?? "Unknown"
            };

            try
            {
                CurrentState = DeviceState.Busy;

                // The firmware query puts the clutch command byte at position 1 and
                // CMD_GET_FIRMWARE at position 2 as its sub-command.
                var report = new byte[64];
                report[0] = REPORT_ID_MAGIC;
                report[1] = CMD_CLUTCH;
                report[2] = CMD_GET_FIRMWARE;

                Debug.WriteLine("[DRADARIOPorsche911Cup] Requesting firmware info...");
                var response = await _commandQueue.SendCommandAsync(report, 500);

                // The reply must be a full 64 bytes echoing the command channel before the version
                // text is read, because the text runs to byte 62.
                if (response.Success && response.Data != null && response.Data.Length >= 64 && response.Data[0] == REPORT_ID_MAGIC)
                {
                    // Bytes 3 to 62 hold the version as ASCII. NUL padding and spaces are trimmed
                    // from both ends.
                    info.FirmwareVersion = Encoding.ASCII.GetString(response.Data, 3, 60).Trim('\0', ' ');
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
                // State returns to Connected on every path, including after an exception.
                CurrentState = DeviceState.Connected;
            }

            DeviceInfo = info;
            return info;
        }

        #endregion

        #region Porsche specific methods

        /// <summary>
        /// Sends a plain read and decodes the full configuration. It returns null when the queue
        /// fails or times out, or when byte 0 is not the command channel. Each of those cases is
        /// reported through OnErrorOccurred, and state always returns to Connected.
        /// </summary>
        public async Task<DRADARIOPorscheConfiguration?> GetConfigurationAsync()
        {
            try
            {
                CurrentState = DeviceState.Busy;

                var report = new byte[64];
                report[0] = REPORT_ID_MAGIC;
                report[1] = CMD_CONFIG;
                report[2] = RETRIEVE_SUBCHANNEL;

                Debug.WriteLine("[DRADARIOPorsche911Cup] Requesting configuration...");
                var response = await _commandQueue.SendCommandAsync(report, 1000);

                if (!response.Success || response.Data == null)
                {
                    OnErrorOccurred($"Failed to get configuration: {response.ErrorMessage ?? "No response"}");
                    CurrentState = DeviceState.Connected;
                    return null;
                }

                // The reply length is not checked here. A short reply makes the parser's index
                // access throw, and the outer catch then returns null.
                if (response.Data[0] != REPORT_ID_MAGIC)
                {
                    OnErrorOccurred($"Invalid response format - expected 0x78, got 0x{response.Data[0]:X2}");
                    CurrentState = DeviceState.Connected;
                    return null;
                }

                var config = ParseConfigurationFromResponse(response.Data);

                Debug.WriteLine("[DRADARIOPorsche911Cup] Configuration retrieved successfully");

                // Dump the raw reply bytes to the debug log.
                try
                {
                    // The offsets mirror ParseConfigurationFromResponse: buttons at 1..20,
                    // encoders at 54..63, and rotary and clutch bytes at 22..32. The empty catch
                    // keeps a logging failure from discarding the config that was already parsed.
                    var r = response.Data;
                    var btns = new StringBuilder("[DRADARIOPorsche911Cup][DBG] Reply buttons 1..20: ");
                    for (int i = 1; i <= 20; i++) btns.Append(r[i]).Append(' ');
                    var encs = new StringBuilder("[DRADARIOPorsche911Cup][DBG] Reply encoders 54..63: ");
                    for (int i = 54; i <= 63; i++) encs.Append(r[i]).Append(' ');
                    Debug.WriteLine(btns.ToString());
                    Debug.WriteLine(encs.ToString());
                    Debug.WriteLine(
                        $"[DRADARIOPorsche911Cup][DBG] MDL: suppress={r[22]} asEnc={r[23]}  " +
                        $"Funky-ID: LH={r[24]} RH={r[25]}  " +
                        $"Clutch: on={r[26]} LHmode={r[27]} RHmode={r[28]} masterClutch={r[31]} bp={r[32]}");
                }
                catch { }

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
        /// Read just for live diagnostics. Sends the standard GET_CONFIG
        /// request but parses ONLY the diagnostics bytes — no CurrentState
        /// change and no config parsing. Returns null if the reply is bad.
        /// </summary>
        public async Task<DRADARIODiagnostics?> RefreshDiagnosticsAsync()
        {
            try
            {
                var report = new byte[64];
                report[0] = REPORT_ID_MAGIC;
                report[1] = CMD_CONFIG;
                report[2] = RETRIEVE_SUBCHANNEL;

                var response = await _commandQueue.SendCommandAsync(report, 500);

                // Only replies of at least 49 bytes that echo the command channel are parsed. No
                // error event is raised on any failure path; a bad reply simply yields null.
                if (!response.Success || response.Data == null || response.Data.Length < 49 ||
                    response.Data[0] != REPORT_ID_MAGIC)
                {
                    return null;
                }

                return ParseDiagnostics(response.Data);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[DRADARIOPorsche911Cup] Diagnostics refresh failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Sends the whole configuration in one report. With saveToEEPROM the device is asked to
        /// persist it, the reply timeout grows from 500 to 2000 ms, and a further 500 ms pause
        /// follows before success is reported.
        /// </summary>
        public async Task<bool> SetConfigurationAsync(DRADARIOPorscheConfiguration config, bool saveToEEPROM = false)
        {
            try
            {
                CurrentState = saveToEEPROM ? DeviceState.WritingEEPROM : DeviceState.Configuring;

                // Built fresh from config, so every field the layout carries is sent. Bytes the
                // layout does not use go out as zero.
                var report = BuildConfigurationReport(config);

                // Persist flag
                report[35] = saveToEEPROM ? (byte)1 : (byte)0;

                Debug.WriteLine($"[DRADARIOPorsche911Cup] Setting configuration (EEPROM: {saveToEEPROM})...");

                // Dump the outgoing packet bytes to the debug log.
                try
                {
                    var btns = new StringBuilder("[DRADARIOPorsche911Cup][DBG] Sent buttons 1..20: ");
                    for (int i = 1; i <= 20; i++) btns.Append(report[i]).Append(' ');
                    var encs = new StringBuilder("[DRADARIOPorsche911Cup][DBG] Sent encoders 54..63: ");
                    for (int i = 54; i <= 63; i++) encs.Append(report[i]).Append(' ');
                    Debug.WriteLine(btns.ToString());
                    Debug.WriteLine(encs.ToString());
                    Debug.WriteLine(
                        $"[DRADARIOPorsche911Cup][DBG] Sent MDL: suppress={report[22]} asEnc={report[23]}  " +
                        $"Funky-ID: LH={report[24]} RH={report[25]}  " +
                        $"Clutch: on={report[26]} LHmode={report[27]} RHmode={report[28]} masterClutch={report[31]} bp={report[32]}  persist={report[35]}");
                }
                catch { }

                int timeout = saveToEEPROM ? 2000 : 500;
                var response = await _commandQueue.SendCommandAsync(report, timeout);
                
                if (!response.Success)
                {
                    OnErrorOccurred($"Failed to set configuration: {response.ErrorMessage}");
                    CurrentState = DeviceState.Connected;
                    return false;
                }

                // A write reply carries the same diagnostics block as a read, so the caller's
                // config object gets fresh readings in place. A short or foreign reply leaves
                // Diagnostics as it was, but the write still counts as successful.
                if (response.Data != null && response.Data.Length >= 49 && response.Data[0] == REPORT_ID_MAGIC)
                {
                    config.Diagnostics = ParseDiagnostics(response.Data);
                }

                if (saveToEEPROM)
                {
                    await Task.Delay(500);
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
        /// Puts the device into calibration mode without reading a reply. On success CurrentState
        /// stays Calibrating; only FinishClutchCalibrationAsync or a failure returns it to
        /// Connected.
        /// </summary>
        public async Task<bool> StartClutchCalibrationAsync()
        {
            try
            {
                CurrentState = DeviceState.Calibrating;

                var report = new byte[64];
                report[0] = REPORT_ID_MAGIC;
                report[1] = CMD_CLUTCH;
                report[2] = 0x02; // TABENTER_CALIB

                // With expectsResponse false, Success means only that the report was written. The
                // queue then pauses 50 ms by default.
                var response = await _commandQueue.SendCommandAsync(report, 100, expectsResponse: false);
                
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
                var report = new byte[64];
                report[0] = REPORT_ID_MAGIC;
                report[1] = CMD_CLUTCH;
                report[2] = 0x03; // TABEXIT_CALIB

                var response = await _commandQueue.SendCommandAsync(report, 100, expectsResponse: false);
                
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
        /// Reads live calibration values. It accepts only replies with the command channel in byte
        /// 0 and 0x05 in byte 1. Failures are logged to debug output only and no state change is
        /// made, so it can run while CurrentState is Calibrating.
        /// </summary>
        public async Task<DRADARIOClutchCalibrationData?> GetClutchCalibrationDataAsync()
        {
            try
            {
                var report = new byte[64];
                report[0] = REPORT_ID_MAGIC;
                report[1] = CMD_CLUTCH;
                report[2] = 0x04; // TABCLUTCH_CALIB

                var response = await _commandQueue.SendCommandAsync(report, 200);
                
                if (!response.Success || response.Data == null) return null;
                // No length check is made. The parser reads up to byte 52, so a shorter reply
                // throws and the catch returns null.
                if (response.Data[0] != REPORT_ID_MAGIC || response.Data[1] != 0x05) return null;

                return ParseClutchCalibrationData(response.Data);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[DRADARIOPorsche911Cup] Error getting clutch data: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Asks the device to persist the calibration without reading a reply. It waits 500 ms
        /// after the write before setting the state back to Connected.
        /// </summary>
        public async Task<bool> SaveClutchCalibrationAsync()
        {
            try
            {
                CurrentState = DeviceState.WritingEEPROM;

                var report = new byte[64];
                report[0] = REPORT_ID_MAGIC;
                report[1] = CMD_CLUTCH;
                report[2] = 0x05; // TABCLUTCH_CALIB_SAVE

                var response = await _commandQueue.SendCommandAsync(report, 1000, expectsResponse: false);
                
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
        /// Sends the enter-button-tab sub-command. The result reflects only whether the report was
        /// written, and CurrentState is not touched.
        /// </summary>
        public async Task<bool> SendTabEnterButtonConfigAsync()
        {
            try
            {
                var report = new byte[64];
                report[0] = REPORT_ID_MAGIC;
                report[1] = CMD_CONFIG;
                report[2] = 0x02; // TABENTER_BUTTON

                var response = await _commandQueue.SendCommandAsync(report, 100, expectsResponse: false);
                return response.Success;
            }
            catch (Exception ex)
            {
                OnErrorOccurred($"Error entering button config tab: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Like the enter call, returns whether the queue sent the report.
        /// </summary>
        public async Task<bool> SendTabExitButtonConfigAsync()
        {
            try
            {
                var report = new byte[64];
                report[0] = REPORT_ID_MAGIC;
                report[1] = CMD_CONFIG;
                report[2] = 0x03; // TABEXIT_BUTTON

                var response = await _commandQueue.SendCommandAsync(report, 100, expectsResponse: false);
                return response.Success;
            }
            catch (Exception ex)
            {
                OnErrorOccurred($"Error exiting button config tab: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Paints every LED one colour, one frame at a time. Each frame header holds the start
        /// index, the LED count and a last-frame flag, followed by RGB triples. For 118 LEDs the
        /// frames start at 0, 20, 40, 60, 80 and 100, and only the sixth, carrying 18 LEDs, has the
        /// flag set to 1.
        /// </summary>
        public async Task<bool> PaintAllLedsAsync(byte r, byte g, byte b, int postFrameDelayMs = 50)
        {
            try
            {
                int remaining  = LedsTotal;
                int startIndex = 0;

                while (remaining > 0)
                {
                    int  count  = remaining > LedsPerFrame ? LedsPerFrame : remaining;
                    bool isLast = (remaining - count) == 0;

                    var frame = new byte[64];
                    frame[0] = REPORT_ID_LED;
                    // The start index is sent as a single byte, so it stays correct only while no
                    // frame starts past 255.
                    frame[1] = (byte)startIndex;
                    frame[2] = (byte)count;
                    frame[3] = isLast ? (byte)1 : (byte)0;

                    int idx = 4;
                    for (int i = 0; i < count; i++)
                    {
                        frame[idx++] = r;
                        frame[idx++] = g;
                        frame[idx++] = b;
                    }

                    // Each frame's send result is ignored, so the loop carries on after a failed
                    // write. postFrameDelayMs becomes the queue's pause after each frame.
                    await _commandQueue.SendCommandAsync(frame, 100, expectsResponse: false, postCommandDelayMs: postFrameDelayMs);
                    startIndex += count;
                    remaining  -= count;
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
        /// Works like GetConfigurationAsync but sends sub-command 4 and skips the debug dump. The
        /// reply checks and state handling are the same.
        /// </summary>
        public async Task<DRADARIOPorscheConfiguration?> GetConfigurationForButtonTabAsync()
        {
            try
            {
                CurrentState = DeviceState.Busy;

                var report = new byte[64];
                report[0] = REPORT_ID_MAGIC;
                report[1] = CMD_CONFIG;
                report[2] = 4;

                var response = await _commandQueue.SendCommandAsync(report, 1000);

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
        #endregion

        #region Serialization

        /// <summary>
        /// Decodes the shared 64-byte layout: buttons at 1..20, rotary flags 22..25, clutch
        /// settings 26..32 and 34, diagnostics 36..51 and encoders 54..63. A boolean is true only
        /// for a byte of exactly 1; any other value, 2 included, reads as false.
        /// </summary>
        private DRADARIOPorscheConfiguration ParseConfigurationFromResponse(byte[] r)
        {
            var config = new DRADARIOPorscheConfiguration();

            // Button i sits at byte i + 1, so button 0 is byte 1 and button 19 is byte 20. Unknown
            // flag bytes decode to Off.
            for (int i = 0; i < 20; i++) config.Buttons[i].MagicFlag = ToFlag(r[i + 1]);

            config.Rotaries.MdlSuppressButtons  = r[22] == 1;
            config.Rotaries.MdlAsEncoder        = r[23] == 1;
            config.Rotaries.FunkyLHIdMagic      = r[24] == 1;
            config.Rotaries.FunkyRHIdMagic      = r[25] == 1;

            config.Clutches.ClutchesEnabled                = r[26] == 1;
            // Unknown mode bytes fall back to Analog, so after parsing an out-of-range byte looks
            // the same as a genuine Analog setting.
            config.Clutches.LeftClutchMode                 = ToClutchMode(r[27]);
            config.Clutches.RightClutchMode                = ToClutchMode(r[28]);
            config.Clutches.LeftClutchButtonActivationValue = r[29];
            config.Clutches.RightClutchButtonActivationValue= r[30];
            config.Clutches.MasterClutch                   = r[31] == 1;
            config.Clutches.BitingPoint                    = r[32];
            config.Clutches.HallSensorTestMode             = r[34] == 1;

            config.Diagnostics = ParseDiagnostics(r);

            for (int i = 0; i < 10; i++) config.Encoders[i].MagicFlag = ToFlag(r[54 + i]);

            return config;
        }

        /// <summary>
        /// Inverse of ParseConfigurationFromResponse. Bytes not set here stay zero, and the caller
        /// fills byte 35 afterwards.
        /// </summary>
        private byte[] BuildConfigurationReport(DRADARIOPorscheConfiguration config)
        {
            var report = new byte[64];

            report[0] = REPORT_ID_MAGIC;

            // Enum values are cast straight to bytes. They round-trip through ToFlag only if
            // Group1 and Group2 have the underlying values 1 and 2.
            for (int i = 0; i < 20; i++) report[i + 1]   = (byte)config.Buttons[i].MagicFlag;
            for (int i = 0; i < 10; i++) report[i + 54]  = (byte)config.Encoders[i].MagicFlag;

            report[22] = (byte)(config.Rotaries.MdlSuppressButtons ? 1 : 0);
            report[23] = (byte)(config.Rotaries.MdlAsEncoder     ? 1 : 0);
            report[24] = (byte)(config.Rotaries.FunkyLHIdMagic   ? 1 : 0);
            report[25] = (byte)(config.Rotaries.FunkyRHIdMagic   ? 1 : 0);

            report[26] = (byte)(config.Clutches.ClutchesEnabled ? 1 : 0);
            report[27] = (byte)config.Clutches.LeftClutchMode;
            report[28] = (byte)config.Clutches.RightClutchMode;
            // Values are clamped to 0..100 before the byte cast, so 150 is sent as 100 and -5 as
            // 0, and nothing can wrap.
            report[29] = (byte)Clamp(config.Clutches.LeftClutchButtonActivationValue,  0, 100);
            report[30] = (byte)Clamp(config.Clutches.RightClutchButtonActivationValue, 0, 100);
            report[31] = (byte)(config.Clutches.MasterClutch ? 1 : 0);
            report[32] = (byte)Clamp(config.Clutches.BitingPoint, 0, 100);
            report[34] = (byte)(config.Clutches.HallSensorTestMode ? 1 : 0);

            return report;
        }

        /// <summary>
        /// Sixteen-bit values are big-endian, high byte first. For example, bytes 0x13 and 0x88
        /// give (0x13 &lt;&lt; 8) | 0x88 = 5000.
        /// </summary>
        private static DRADARIODiagnostics ParseDiagnostics(byte[] r) => new DRADARIODiagnostics
        {
            Rail5VMillivolts  = (r[36] << 8) | r[37],
            Rail3V3Millivolts = (r[38] << 8) | r[39],
            Rail5VRawAdc      = (r[40] << 8) | r[41],
            Rail3V3RawAdc     = (r[42] << 8) | r[43],
            MidlSwitchPosition= r[44],
            MagicGroup1Value  = r[45],
            MagicGroup2Value  = r[46],
            Btn05MagicFlag    = ToFlag(r[47]),
            Btn05LiveDispatch = r[48],
            LedsLoadMilliamps = (r[50] << 8) | r[51]
        };

        /// <summary>
        /// Uses a layout separate from the configuration reply. Four big-endian pairs per side
        /// start at byte 35 (min, max, raw, normalized), followed by the state at 51 and the biting
        /// point at 52. The state byte is cast without a range check, so an unknown value passes
        /// through as an undefined enum value.
        /// </summary>
        private DRADARIOClutchCalibrationData ParseClutchCalibrationData(byte[] response) => new DRADARIOClutchCalibrationData
        {
            LeftMin           = (response[35] << 8) | response[36],
            LeftMax           = (response[37] << 8) | response[38],
            LeftRaw           = (response[39] << 8) | response[40],
            LeftNormalized    = (response[41] << 8) | response[42],
            RightMin          = (response[43] << 8) | response[44],
            RightMax          = (response[45] << 8) | response[46],
            RightRaw          = (response[47] << 8) | response[48],
            RightNormalized   = (response[49] << 8) | response[50],
            State             = (ClutchCalibrationState)response[51],
            BitingPoint       = response[52]
        };

        /// <summary>
        /// Only 1 and 2 map to groups. Every other byte, 0 included, is Off.
        /// </summary>
        private static MagicFlag ToFlag(byte b) => b switch
        {
            0x01 => MagicFlag.Group1,
            0x02 => MagicFlag.Group2,
            _    => MagicFlag.Off
        };

        /// <summary>
        /// Maps rather than clamps: 1 gives Button, 2 gives Smart, and every other byte gives
        /// Analog.
        /// </summary>
        private static ClutchMode ToClutchMode(byte b) => b switch
        {
            0x01 => ClutchMode.Button,
            0x02 => ClutchMode.Smart,
            _    => ClutchMode.Analog
        };

        /// <summary>
        /// Both bounds are inclusive, so a value equal to lo or hi comes back unchanged.
        /// </summary>
        private static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;

        #endregion
    }
}
