/*
 * Runs clutch calibration for one wheel device by sending start and finish requests and polling
 * live paddle readings in between. A successful start sets the state to Active and sets
 * IsCalibrating, which starts a 100 ms timer. Each tick reads calibration data and copies it to
 * the bound properties on the UI thread, including the state the device reports. Finish stops
 * polling, asks the device to save, and on success shows Done for two seconds before returning to
 * Idle with zeroed readings. A one-slot semaphore serializes start and finish, and IsBusy pauses
 * polling while either runs.
 */
using System;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Input;
using DRADARIO.Plugin.V1.Common.Utilities;
using DRADARIO.Plugin.V1.HID;

namespace DRADARIO.Plugin.V1.ViewModels
{
    /// <summary>
    /// Drives clutch calibration for one wheel: Idle, then Active while the device reports live
    /// readings, then Done for a moment before going back to Idle. Start is enabled whenever the
    /// state is not Active, and Finish only in Active.
    /// </summary>
    public class DRADARIOPorsche911CupClutchViewModel : ViewModelBase
    {
        /// <summary>
        /// Required. Every start, finish, save and poll request goes through this device.
        /// </summary>
        private readonly DRADARIOPorsche911CupDevice _device;
        /// <summary>
        /// System.Timers raises Elapsed on a thread-pool thread, so tick handling must marshal
        /// property updates to the UI dispatcher.
        /// </summary>
        private Timer _calibrationTimer;
        private bool _isCalibrating;

        /// <summary>
        /// These hold the last polled readings for both paddles. They are zeroed only after a
        /// successful save.
        /// </summary>
        private int _leftMin;
        private int _leftMax;
        private int _leftRaw;
        private int _rightMin;
        private int _rightMax;
        private int _rightRaw;
        /// <summary>
        /// Set by Dispose after the semaphore is disposed, so command finally blocks skip Release
        /// on a disposed semaphore.
        /// </summary>
        private bool _disposed = false;
        private bool _isBusy = false;
        /// <summary>
        /// 1 while a poll read is running, so a slow read is never overlapped by the next tick.
        /// </summary>
        private int _pollInFlight;
        private ClutchCalibrationState _calibrationState;
        /// <summary>
        /// Initial and maximum count of 1, so a second start or finish waits until the running one
        /// releases.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _operationSemaphore = new System.Threading.SemaphoreSlim(1, 1);

        public DRADARIOPorsche911CupClutchViewModel(DRADARIOPorsche911CupDevice device, DRADARIOPluginSettings settings)
        {
            // A null device throws here. Settings is stored without a null check.
            _device = device ?? throw new ArgumentNullException(nameof(device));
            Settings = settings;

            // 100 ms gives about ten reads a second. AutoReset keeps it firing until Stop.
            _calibrationTimer = new Timer(100);
            _calibrationTimer.Elapsed += OnCalibrationTimerTick;
            _calibrationTimer.AutoReset = true;

            StartCalibrationCommand = new RelayCommand(
                async _ => await ExecuteStartCalibrationAsync(),
                _ => CanExecuteStartCalibration());

            FinishCalibrationCommand = new RelayCommand(
                async _ => await ExecuteFinishCalibrationAsync(),
                _ => CanExecuteFinishCalibration());
        }

        public DRADARIOPluginSettings Settings { get; }

        #region Calibration Properties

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

        public bool IsCalibrating
        {
            get => _isCalibrating;
            private set
            {
                // SetProperty returns true only on an actual change, so setting the same value
                // twice neither restarts the timer nor refreshes commands.
                if (SetProperty(ref _isCalibrating, value))
                {
                    OnPropertyChanged(nameof(CalibrationStatusText));
                    OnPropertyChanged(nameof(InstructionText));

                    if (value)
                        _calibrationTimer.Start();
                    else
                        _calibrationTimer.Stop();

                    // Finish's CanExecute reads IsCalibrating, so it has to be re-queried after
                    // this changes.
                    CommandHelper.RefreshCommandStates();
                }
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set => SetProperty(ref _isBusy, value);
        }

        public ClutchCalibrationState CalibrationState
        {
            get => _calibrationState;
            private set
            {
                // Polls also write here with the state the device reports, so the texts and
                // command states can change without any command running.
                if (SetProperty(ref _calibrationState, value))
                {
                    OnPropertyChanged(nameof(CalibrationStatusText));
                    OnPropertyChanged(nameof(InstructionText));
                    CommandHelper.RefreshCommandStates();
                }
            }
        }

        /// <summary>
        /// Falls back to the fixed name when DeviceInfo or its Name is null.
        /// </summary>
        public string DeviceName => _device.DeviceInfo?.Name ?? "DRADARIO Porsche 911 Cup";

        public string CalibrationStatusText
        {
            get
            {
                // The default branch covers enum values other than the three handled states.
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

        #endregion

        #region Commands

        public ICommand StartCalibrationCommand { get; }
        public ICommand FinishCalibrationCommand { get; }
        public ICommand ResetCalibrationCommand { get; }

        #endregion

        #region Command Implementations

        private async Task ExecuteStartCalibrationAsync()
        {
            // Waits for any start or finish still holding the device.
            await _operationSemaphore.WaitAsync();
            try
            {
                IsBusy = true;

                // False means the device refused. A thrown exception is swallowed by the catch
                // below, so it also leaves the state unchanged.
                var success = await _device.StartClutchCalibrationAsync();

                // If the device refuses, the state stays as it was and no polling starts.
                if (success)
                {
                    CalibrationState = ClutchCalibrationState.Active;
                    // Because of the IsCalibrating setter, this starts the timer whenever the flag
                    // changes from false to true. The Enabled check below only matters if the flag
                    // was already true.
                    IsCalibrating = true;

                    // ENSURE TIMER IS RUNNING
                    if (!_calibrationTimer.Enabled)
                    {
                        _calibrationTimer.Start();
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                IsBusy = false;
                // If Dispose ran while this awaited, the semaphore is already disposed and is not
                // released.
                if (!_disposed)
                    _operationSemaphore.Release();
            }
        }

        private bool CanExecuteStartCalibration()
        {
            // Done also allows a new run, so a failed save does not block calibration for good.
            return CalibrationState != ClutchCalibrationState.Active && !IsBusy;
        }

        private async Task ExecuteFinishCalibrationAsync()
        {
            await _operationSemaphore.WaitAsync();
            try
            {
                IsBusy = true;
                var success = await _device.FinishClutchCalibrationAsync();

                // When the device refuses, the state stays Active and IsCalibrating stays true.
                // Polling continues and Finish can be pressed again.
                if (success)
                {
                    // Stopping the timer first prevents a new poll during the save. A read already
                    // in flight is dropped by the IsCalibrating check on the UI thread.
                    IsCalibrating = false;
                    await Task.Delay(300);

                    // False covers both a device refusal and an exception during the save.
                    var eepromSuccess = await SaveCalibrationToEEPROMAsync();

                    if (eepromSuccess)
                    {
                        // Calibration succeeded
                        CalibrationState = ClutchCalibrationState.Done;
                        await Task.Delay(2000);

                        // After the 2000 ms Done display the state returns to Idle, and the
                        // readings are cleared so the next run starts from zero on screen.
                        CalibrationState = ClutchCalibrationState.Idle;

                        // RESET DISPLAY VALUES ON UI
                        LeftClutchMin = LeftClutchMax = LeftClutchCurrent = 0;
                        RightClutchMin = RightClutchMax = RightClutchCurrent = 0;
                    }
                    else
                    {
                        // Errore EEPROM
                        CalibrationState = ClutchCalibrationState.Done;
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                IsBusy = false;
                if (!_disposed)
                    _operationSemaphore.Release();
            }
        }

        private bool CanExecuteFinishCalibration()
        {
            // Both the state and the flag are required. A poll that reports a device state other
            // than Active disables Finish even while polling continues.
            return CalibrationState == ClutchCalibrationState.Active && IsCalibrating && !IsBusy;
        }

        private async Task<bool> SaveCalibrationToEEPROMAsync()
        {
            try
            {
                // Any exception is turned into false, so the caller only sees success or failure.
                return await _device.SaveClutchCalibrationAsync();
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion

        /// <summary>
        /// An async void handler, so nothing awaits it. All its exceptions must be caught here.
        /// </summary>
        private async void OnCalibrationTimerTick(object sender, ElapsedEventArgs e)
        {
            // Skips the poll while start or finish holds the device, or while the last read runs.
            if (!IsCalibrating || IsBusy) return;
            // Exchange returns the previous value. For example, if a read takes 250 ms, the ticks
            // at 100 and 200 ms see 1 and return, and the next read starts on the first tick after
            // the flag is cleared.
            if (System.Threading.Interlocked.Exchange(ref _pollInFlight, 1) == 1) return;

            try
            {
                var calibData = await _device.GetClutchCalibrationDataAsync();
                if (calibData != null)
                {
                    // Update on UI
                    System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                    {
                        // A read that returns after finish stopped polling is dropped.
                        if (!IsCalibrating) return;
                        // Invoke blocks the timer thread until the UI thread applies the values.
                        // When Application.Current is null the update is skipped.
                        LeftClutchMin = calibData.LeftMin;
                        LeftClutchMax = calibData.LeftMax;
                        LeftClutchCurrent = calibData.LeftRaw;
                        RightClutchMin = calibData.RightMin;
                        RightClutchMax = calibData.RightMax;
                        RightClutchCurrent = calibData.RightRaw;
                        // If the device reports Idle or Done, Start becomes enabled and Finish
                        // disabled, while IsCalibrating stays true and polling keeps running.
                        CalibrationState = calibData.State;
                    });
                }
            }
            catch (Exception)
            {
                // Ignore timer errors
            }
            finally
            {
                // The flag is cleared even after a failed read so that later ticks can poll again.
                System.Threading.Interlocked.Exchange(ref _pollInFlight, 0);
            }
        }

        public override void Dispose()
        {
            if (!_disposed)
            {
                // The finish request is started without being awaited, so Dispose returns at once.
                // The catch covers only exceptions thrown before the call returns its task.
                try
                {
                    // Asks a device still in calibration mode to leave it before the timer and
                    // semaphore are released.
                    if (_device.CurrentState == DeviceState.Calibrating)
                        _device.FinishClutchCalibrationAsync();
                }
                catch (Exception)
                {
                    // Ignore errors when stopping calibration during dispose
                }

                // The timer is stopped before it is disposed, so no further ticks start new reads.
                _calibrationTimer?.Stop();
                _calibrationTimer?.Dispose();
                _operationSemaphore?.Dispose();
                // A repeated Dispose call finds this flag set and does nothing.
                _disposed = true;
            }
        }
    }
}
