/*
 * Drives a two-paddle clutch calibration session on the device and exposes its live readings for
 * data binding. Starting asks the device to enter calibration mode, switches the state to Active
 * and starts a 100 ms timer. Each tick polls the device and copies the minimum, maximum and raw
 * values for each paddle onto the UI thread. Finishing asks the device to apply the calibration,
 * stops polling, saves to EEPROM, shows Done for two seconds and then clears every value back to
 * Idle. Start and finish share one semaphore, so only one of them talks to the device at a time.
 */
using System;
using System.Windows.Input;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Diagnostics;
using DRADARIO.Plugin.V133.HID;
using DRADARIO.Plugin.V133.Common.Utilities;

namespace DRADARIO.Plugin.V133.ViewModels
{
    public class DRADARIOPorsche911CupClutchViewModel : ViewModelBase, System.ComponentModel.INotifyPropertyChanged
    {
        private readonly DRADARIOPorsche911CupDevice _device;
        /// <summary>
        /// Polls every 100 ms, about ten reads a second, while IsCalibrating is true; its Elapsed
        /// handler runs on a thread-pool thread, not the UI thread.
        /// </summary>
        private System.Timers.Timer _calibrationTimer;
        /// <summary>
        /// Initial and maximum count of 1, so start and finish each wait for the other to release
        /// before calling the device.
        /// </summary>
        private readonly SemaphoreSlim _operationSemaphore = new SemaphoreSlim(1, 1);

        // Campi privati
        private bool _isCalibrating = false;
        private int _leftMin = 0;
        private int _leftMax = 0;
        private int _leftRaw = 0;
        private int _rightMin = 0;
        private int _rightMax = 0;
        private int _rightRaw = 0;
        private bool _disposed = false;
        private bool _isBusy = false;
        /// <summary>
        /// 1 while a poll read is running, so a slow read is never overlapped by the next tick.
        /// </summary>
        private int _pollInFlight;
        /// <summary>
        /// The timer tick overwrites this with the state the device reports, so it can change
        /// without either command running.
        /// </summary>
        private ClutchCalibrationState _calibrationState = ClutchCalibrationState.Idle;

        public DRADARIOPluginSettings Settings { get; }

        public int LeftClutchMin
        {
            get => _leftMin;
            private set => SetProperty(ref _leftMin, value);
        }

        public int LeftClutchMax
        {
            get => _leftMax;
            private set => SetProperty(ref _leftMax, value);
        }

        public int LeftClutchCurrent
        {
            get => _leftRaw;
            private set => SetProperty(ref _leftRaw, value);
        }

        public int RightClutchMin
        {
            get => _rightMin;
            private set => SetProperty(ref _rightMin, value);
        }

        public int RightClutchMax
        {
            get => _rightMax;
            private set => SetProperty(ref _rightMax, value);
        }

        public int RightClutchCurrent
        {
            get => _rightRaw;
            private set => SetProperty(ref _rightRaw, value);
        }

        /// <summary>
        /// Setting this also starts or stops the polling timer, so the timer runs exactly while the
        /// flag is true; setting the same value again does nothing because SetProperty reports no
        /// change.
        /// </summary>
        public bool IsCalibrating
        {
            get => _isCalibrating;
            private set
            {
                if (SetProperty(ref _isCalibrating, value))
                {
                    OnPropertyChanged(nameof(CalibrationStatusText));
                    OnPropertyChanged(nameof(InstructionText));
                    if (value) _calibrationTimer.Start();
                    else _calibrationTimer.Stop();
                    CommandHelper.RefreshCommandStates();
                }
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set => SetProperty(ref _isBusy, value);
        }

        /// <summary>
        /// A change re-raises both text properties, which are computed from this value, and
        /// refreshes command states, since start needs a state other than Active and finish needs
        /// Active.
        /// </summary>
        public ClutchCalibrationState CalibrationState
        {
            get => _calibrationState;
            private set
            {
                if (SetProperty(ref _calibrationState, value))
                {
                    OnPropertyChanged(nameof(CalibrationStatusText));
                    OnPropertyChanged(nameof(InstructionText));
                    CommandHelper.RefreshCommandStates();
                }
            }
        }

        /// <summary>
        /// Falls back to a fixed label when the device has no info or its name is null.
        /// </summary>
        public string DeviceName => _device.DeviceInfo?.Name ?? "DRADARIO Mission Sim";

        public string CalibrationStatusText
        {
            get
            {
                switch (CalibrationState)
                {
                    case ClutchCalibrationState.Idle:
                        return "Ready to calibrate";
                    case ClutchCalibrationState.Active:
                        return "Calibration in progress";
                    case ClutchCalibrationState.Done:
                        return "Calibration completed";
                    default:
                        return "Unknown state";
                }
            }
        }

        public string InstructionText
        {
            get
            {
                switch (CalibrationState)
                {
                    case ClutchCalibrationState.Idle:
                        return "Click 'Start Calibration' to begin the clutch calibration process";
                    case ClutchCalibrationState.Active:
                        return "Push both clutch paddles to their maximum position several times, then click 'Finish Calibration'";
                    case ClutchCalibrationState.Done:
                        return "Calibration completed successfully.";
                    default:
                        return "Unknown state";
                }
            }
        }

        public ICommand StartCalibrationCommand { get; }
        public ICommand FinishCalibrationCommand { get; }
        public ICommand ResetCalibrationCommand { get; }

        public DRADARIOPorsche911CupClutchViewModel(DRADARIOPorsche911CupDevice device, DRADARIOPluginSettings settings)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device));
            Settings = settings;

            _calibrationTimer = new System.Timers.Timer(100);
            _calibrationTimer.Elapsed += OnCalibrationTimerTick;
            _calibrationTimer.AutoReset = true;

            StartCalibrationCommand = new RelayCommand(async (_) => await ExecuteStartCalibrationAsync(), (_) => CanExecuteStartCalibration());
            FinishCalibrationCommand = new RelayCommand(async (_) => await ExecuteFinishCalibrationAsync(), (_) => CanExecuteFinishCalibration());
        }

        /// <summary>
        /// Asks the device to enter calibration mode and switches to Active and begins polling only
        /// on success. A false result or an exception leaves the state as it was and is only
        /// logged, and the finally block always clears IsBusy and releases the semaphore.
        /// </summary>
        private async Task ExecuteStartCalibrationAsync()
        {
            await _operationSemaphore.WaitAsync();
            try
            {
                IsBusy = true;
                Debug.WriteLine("[ClutchViewModel] Starting calibration...");

                bool success = await _device.StartClutchCalibrationAsync();
                if (success)
                {
                    CalibrationState = ClutchCalibrationState.Active;
                    IsCalibrating = true;
                    Debug.WriteLine("[ClutchViewModel] Calibration started successfully");
                    
                    // Ensure timer is running to show real-time values
                    if (!_calibrationTimer.Enabled)
                    {
                        _calibrationTimer.Start();
                    }
                }
                else
                {
                    Debug.WriteLine("[ClutchViewModel] Failed to start calibration");
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[ClutchViewModel] Error starting calibration: {ex.Message}");
            }
            finally
            {
                IsBusy = false;
                if (!_disposed) _operationSemaphore.Release();
            }
        }

        /// <summary>
        /// Enabled outside Active with no operation in flight; after a failed save the state stays
        /// Done, and a new run can still start from there.
        /// </summary>
        private bool CanExecuteStartCalibration()
        {
            return CalibrationState != ClutchCalibrationState.Active && !IsBusy;
        }

        /// <summary>
        /// The order is fixed: the device finishes and applies the calibration, the code waits 300
        /// ms, then saves, and on success shows Done for 2000 ms before clearing everything. The
        /// semaphore is held through both delays, so the success path blocks a new start for at
        /// least 2.3 seconds plus device time.
        /// </summary>
        private async Task ExecuteFinishCalibrationAsync()
        {
            await _operationSemaphore.WaitAsync();
            try
            {
                IsBusy = true;
                Debug.WriteLine("[ClutchViewModel] Finishing calibration...");

                // 1. FIRST: Finish calibration mode - this applies and locks the calibration in the device
                bool success = await _device.FinishClutchCalibrationAsync();
                if (success)
                {
                    // Stops the polling timer before the save, so no new tick copies device values
                    // or state during it.
                    IsCalibrating = false;
                    
                    // 2. After calibration is applied and locked, save to EEPROM
                    // The calibration is now active in the device RAM and can be saved
                    Debug.WriteLine("[ClutchViewModel] Saving to EEPROM...");
                    await Task.Delay(300); // Give device time to process the finish command
                    
                    bool savedSuccess = await SaveCalibrationToEEPROMAsync();
                    if (savedSuccess)
                    {
                        Debug.WriteLine("[ClutchViewModel] Calibration finished and saved");
                        CalibrationState = ClutchCalibrationState.Done;
                        
                        // Brief pause to show "Done" before the reset
                        await Task.Delay(2000); // 2 secondi per vedere il messaggio
                        
                        // Auto-reset per nuova calibrazione
                        CalibrationState = ClutchCalibrationState.Idle;
                        // Chained assignment runs right to left: Min, then Max, then Current
                        // become 0, each raising its own change notification.
                        LeftClutchCurrent = LeftClutchMax = LeftClutchMin = 0;
                        RightClutchCurrent = RightClutchMax = RightClutchMin = 0;
                        
                        Debug.WriteLine("[ClutchViewModel] Auto-reset completed - ready for new calibration");
                    }
                    else
                    {
                        // The last polled values are kept, and Idle is not restored on this path.
                        CalibrationState = ClutchCalibrationState.Done; // Still completed even if save failed
                        Debug.WriteLine("[ClutchViewModel] Calibration finished but save failed");
                    }
                }
                else
                {
                    Debug.WriteLine("[ClutchViewModel] Failed to finish calibration");
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[ClutchViewModel] Error finishing calibration: {ex.Message}");
            }
            finally
            {
                IsBusy = false;
                if (!_disposed) _operationSemaphore.Release();
            }
        }

        /// <summary>
        /// Requires both the Active state and the flag, so a device-reported state change during
        /// polling, such as to Done, disables finish even while IsCalibrating is still true.
        /// </summary>
        private bool CanExecuteFinishCalibration()
        {
            return CalibrationState == ClutchCalibrationState.Active && IsCalibrating && !IsBusy;
        }

        /// <summary>
        /// Turns the device save into true or false, logging an exception and returning false
        /// instead of letting it reach the finish flow.
        /// </summary>
        private async Task<bool> SaveCalibrationToEEPROMAsync()
        {
            try
            {
                bool success = await _device.SaveClutchCalibrationAsync();
                if (success)
                {
                    Debug.WriteLine("[ClutchViewModel] Calibration saved to EEPROM");
                    return true;
                }
                else
                {
                    Debug.WriteLine("[ClutchViewModel] Failed to save to EEPROM");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[ClutchViewModel] Error saving to EEPROM: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Skips the read when not calibrating, while a start or finish has IsBusy set, or while
        /// the previous read still runs, so polling does not overlap those device calls. Writes go
        /// through the UI dispatcher because this runs on a timer thread; a null result is ignored.
        /// </summary>
        private async void OnCalibrationTimerTick(object sender, ElapsedEventArgs e)
        {
            if (!IsCalibrating || IsBusy) return;
            if (Interlocked.Exchange(ref _pollInFlight, 1) == 1) return;

            try
            {
                var calibData = await _device.GetClutchCalibrationDataAsync();
                
                if (calibData != null)
                {
                    System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                    {
                        // A read that returns after finish stopped polling is dropped.
                        if (!IsCalibrating) return;
                        LeftClutchMin = calibData.LeftMin;
                        LeftClutchMax = calibData.LeftMax;
                        LeftClutchCurrent = calibData.LeftRaw;
                        
                        RightClutchMin = calibData.RightMin;
                        RightClutchMax = calibData.RightMax;
                        RightClutchCurrent = calibData.RightRaw;
                        
                        // Taking the device's state here can move the view model out of Active,
                        // which updates the texts and command states through the setter.
                        CalibrationState = calibData.State;
                    });
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[ClutchViewModel] Error polling calibration data: {ex.Message}");
            }
            finally
            {
                Interlocked.Exchange(ref _pollInFlight, 0);
            }
        }

        /// <summary>
        /// Guarded by _disposed so it runs once: it asks the device to leave calibration mode if it
        /// is still in it, then stops and releases the timer and the semaphore.
        /// </summary>
        public override void Dispose()
        {
            if (!_disposed)
            {
                // Ensure we exit calibration mode if active
                try
                {
                    if (_device.CurrentState == DeviceState.Calibrating)
                        _device.FinishClutchCalibrationAsync();
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"[ClutchViewModel] Error during calibration exit: {ex.Message}");
                }

                _calibrationTimer?.Stop();
                _calibrationTimer?.Dispose();
                _operationSemaphore?.Dispose();
                _disposed = true;
            }
        }
    }
} 
