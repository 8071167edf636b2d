/*
 * Keeps the rim's button, rotary, encoder and clutch settings in private fields that the view
 * binds to, and mirrors them to the device. On construction it sends a tab-exit message, reads the
 * device configuration, copies it into the fields and then sends a tab-enter message. Every edit
 * goes through UpdateConfiguration. That method writes all fields back into one shared
 * configuration object and starts a RAM write without awaiting it. The save command writes that
 * same object to EEPROM. A single-slot semaphore keeps initialization, reloads and EEPROM saves
 * from overlapping, and a RAM write waits for the slot when it is taken.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Threading;
using System.Linq;
using DRADARIO.Plugin.V1.Common.Utilities;
using DRADARIO.Plugin.V1.HID;

namespace DRADARIO.Plugin.V1.ViewModels
{
    /// <summary>
    /// DRADARIO Porsche 911 Cup Spa Edition Buttons Tab ViewModel
    /// Handles magic button modes, rotary encoders, and clutch paddle configuration
    /// Uses a semaphore to serialize tab entry/exit, load and save operations
    /// </summary>
    public class DRADARIOPorsche911CupButtonsViewModel : ViewModelBase, INotifyPropertyChanged
    {
        #region Private Fields

        /// <summary>
        /// Every read and write goes through this device; the constructor rejects null, so the rest
        /// of the class never checks it.
        /// </summary>
        private readonly DRADARIOPorsche911CupDevice _device;
        /// <summary>
        /// Holds the object last read from the device, or null until a read returns at least one
        /// button. While it is null, UpdateConfiguration does nothing, so edits stay only in the
        /// fields below. After a load, UpdateConfiguration changes this object in place and also
        /// stores the same reference in Settings.
        /// </summary>
        private DRADARIOPorscheConfiguration _currentConfiguration;
        
        // Semaphore to protect tab entry/exit operations and prevent race conditions
        private readonly SemaphoreSlim _operationSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Makes Dispose send its tab exit only once; later calls do nothing.
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// Holds a key such as "Button4" or "LeftClutch" from the view; an empty or unknown key
        /// shows as "No Input Selected".
        /// </summary>
        private string _selectedInput = "";

        // Button magic modes (18 buttons - matches the 18 buttons in UI)
        private bool[] _buttonMagicModes = new bool[18];

        // Rotary switches
        private bool _topLHRotaryMode = false;
        private bool _topRHRotaryMode = false;
        private bool _mdlRotaryMode = false;
        private bool _masterMultiSwitch = false;

        // Encoder magic modes
        private bool _magicThumbEncoderLH = false;
        private bool _magicThumbEncoderRH = false;
        private bool _magicEncoderLHValue = false;
        private bool _magicEncoderRHValue = false;
        /// <summary>
        /// The two funky flags stay outside the exclusive group of the four thumb/encoder flags
        /// above, so either, both or neither can be on.
        /// </summary>
        private bool _magicFunkyLHValue = false;
        private bool _magicFunkyRHValue = false;

        // Clutches
        private bool _clutchesEnabled = false;
        /// <summary>
        /// These defaults last only until a configuration loads; LoadConfigurationToUI overwrites
        /// every one of them with the device's values.
        /// </summary>
        private ClutchMode _leftClutchMode = ClutchMode.Analog;
        private ClutchMode _rightClutchMode = ClutchMode.Analog;
        private int _leftClutchButtonActivationValue = 50;
        private int _rightClutchButtonActivationValue = 50;
        private bool _masterClutch = false;
        private int _bitingPoint = 50;

        /// <summary>
        /// While true, UpdateConfiguration returns without writing, so no setter reached during a
        /// load or initialization sends anything to the device.
        /// </summary>
        private bool _isLoadingConfiguration = false;
        /// <summary>
        /// Only EEPROM saves set this. RAM auto-saves leave it false, so they never disable the
        /// commands.
        /// </summary>
        private bool _isSavingConfiguration = false;
        private bool _isFrontView = true;
        /// <summary>
        /// UpdateConfiguration sets this on every edit. A successful reload, a successful EEPROM
        /// save or the end of initialization clears it. The save command is enabled only while it
        /// is true.
        /// </summary>
        private bool _hasUnsavedChanges = false;

        #endregion

        #region Constructor

        /// <summary>
        /// Settings is stored as given and later receives the shared configuration object from
        /// UpdateConfiguration.
        /// </summary>
        public DRADARIOPorsche911CupButtonsViewModel(DRADARIOPorsche911CupDevice device, DRADARIOPluginSettings settings)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device));
            Settings = settings;

            // Initialize commands with parameterless lambdas for RelayCommand compatibility
            LoadConfigurationCommand = new RelayCommand(
                async _ => await LoadConfigurationFromDeviceAsync(),
                _ => !IsLoadingConfiguration && !IsSavingConfiguration);

            // The command does not await the async lambda. Errors are caught and logged inside
            // SaveConfigurationAsync, so none reach the command.
            SaveConfigurationCommand = new RelayCommand(
                async _ => await SaveConfigurationToDeviceAsync(),
                _ => HasUnsavedChanges && !IsLoadingConfiguration && !IsSavingConfiguration);

            // Initialization starts right after this without being awaited. It takes the semaphore
            // first, so a load or save issued in the meantime waits until initialization has
            // finished.
            SetSelectionCommand = new RelayCommand(ExecuteSetSelection);

            // Initialize tab with delay to ensure device is ready
            // This prevents timing issues where device isn't ready to receive commands
            _ = InitializeTabAsync();
        }

        /// <summary>
        /// Tab initialization with delay and protection
        /// 1. Unlock first (required before any reads/writes)
        /// 2. Wait for device to be ready
        /// 3. Load configuration
        /// 4. Lock the tab (enables magic modes)
        /// </summary>
        private async Task InitializeTabAsync()
        {
            // Holds the single slot for the whole exit/load/enter sequence, so no user load or
            // save can interleave with it.
            await _operationSemaphore.WaitAsync();
            try
            {
                // Stays true until the finally block, so any setter reached during the load sends
                // nothing back to the device.
                IsLoadingConfiguration = true;
                System.Diagnostics.Debug.WriteLine("[ButtonsViewModel] Initializing tab...");
                
                // Step 1: Unlock tab FIRST (required before any peripheral operations)
                try
                {
                    // A failure here is only logged; the sequence still goes on to the read.
                    await _device.SendTabExitButtonConfigAsync();
                    System.Diagnostics.Debug.WriteLine("[ButtonsViewModel] Device unlocked");
                    
                    // Wait after unlock to ensure device processes it
                    await Task.Delay(200);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"[ButtonsViewModel] Unlock failed: {ex.Message}");
                }
                
                // Step 2: Verify device is ready
                if (_device.CurrentState != DeviceState.Connected)
                {
                    System.Diagnostics.Debug.WriteLine($"[ButtonsViewModel] Device not ready (state: {_device.CurrentState}), waiting...");
                    // This is a single fixed wait. The state is not checked again, and the read
                    // below runs whatever the state is.
                    await Task.Delay(500);
                }
                
                // Step 3: Load configuration
                var loadedConfig = await _device.GetConfigurationAsync();
                
                // Validate loaded configuration - don't proceed if null or empty
                if (loadedConfig != null && loadedConfig.Buttons != null && loadedConfig.Buttons.Length > 0)
                {
                    // A configuration counts only if it has a non-null, non-empty Buttons array.
                    // The enter message is sent only after such a configuration has been shown.
                    _currentConfiguration = loadedConfig;
                    LoadConfigurationToUI(_currentConfiguration);
                    
                    // Step 4: Lock tab AFTER loading config (enables magic modes)
                    await _device.SendTabEnterButtonConfigAsync();
                    System.Diagnostics.Debug.WriteLine("[ButtonsViewModel] Tab initialized successfully");
                }
                else
                {
                    // A first read that fails gets exactly one retry after 300 ms. If that also
                    // fails, no enter message is sent and _currentConfiguration keeps its old
                    // value (null on first use), so later edits stay local.
                    System.Diagnostics.Debug.WriteLine("[ButtonsViewModel] Failed to load configuration - invalid or null data");
                    
                    // Retry once more after delay
                    await Task.Delay(300);
                    loadedConfig = await _device.GetConfigurationAsync();
                    
                    if (loadedConfig != null && loadedConfig.Buttons != null && loadedConfig.Buttons.Length > 0)
                    {
                        _currentConfiguration = loadedConfig;
                        LoadConfigurationToUI(_currentConfiguration);
                        // The retry keeps the same order as the first attempt: show the
                        // configuration first, then send enter.
                        await _device.SendTabEnterButtonConfigAsync();
                        System.Diagnostics.Debug.WriteLine("[ButtonsViewModel] Configuration loaded on retry");
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from the read or the enter step ends initialization here. The
                // finally block still clears the flags and frees the slot.
                System.Diagnostics.Debug.WriteLine($"[ButtonsViewModel] Error during initialization: {ex.Message}");
            }
            finally
            {
                IsLoadingConfiguration = false;
                // Cleared even after a failure, since nothing has been edited yet at this point.
                HasUnsavedChanges = false;
                if (!_disposed) _operationSemaphore.Release();
            }
        }

        /// <summary>
        /// Exits the tab on dispose, waiting at most 500ms so the UI thread is not blocked for long
        /// </summary>
        public override void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                
                // Wait blocks the calling thread for at most 500 ms. If the exit message takes
                // longer, Wait returns false, Dispose carries on and the send keeps running on the
                // thread pool. Errors from the send are caught inside the task.
                try
                {
                    // Async cleanup with timeout
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await _device.SendTabExitButtonConfigAsync();
                            System.Diagnostics.Debug.WriteLine("[ButtonsViewModel] Tab exited successfully");
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Debug.WriteLine($"[ButtonsViewModel] Error during tab exit: {ex.Message}");
                        }
                    }).Wait(TimeSpan.FromMilliseconds(500)); // Give it 500ms to complete
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"[ButtonsViewModel] Error during dispose: {ex.Message}");
                }
                
                // This runs after the bounded wait, whether or not the exit message has completed.
                // An operation still running skips its Release, because _disposed is already set.
                _operationSemaphore?.Dispose();
            }
        }

        #endregion

        #region Public Properties

        public DRADARIOPluginSettings Settings { get; }

        public string SelectedInput
        {
            get => _selectedInput;
            set
            {
                // SelectedInputText is derived from this key, so both notifications are raised on
                // a change.
                if (_selectedInput != value)
                {
                    _selectedInput = value;
                    OnPropertyChanged(nameof(SelectedInputText));
                    OnPropertyChanged(nameof(SelectedInput));
                }
            }
        }

        public string SelectedInputText
        {
            get
            {
                // Button4 and Button10 are shown as the funky encoders; these are indices 3 and 9,
                // which SetButtonMagicMode leaves untouched.
                switch (_selectedInput)
                {
                    case "Button1": return "Button 1";
                    case "Button2": return "Button 2";
                    case "Button3": return "Button 3";
                    case "Button4": return "Left Funky Encoder";
                    case "Button5": return "Button 5";
                    case "Button6": return "Button 6";
                    case "Button7": return "Button 7";
                    case "Button8": return "Button 8";
                    case "Button9": return "Button 9";
                    case "Button10": return "Right Funky Encoder";
                    case "Button11": return "Button 11";
                    case "Button12": return "Button 12";
                    case "Button13": return "Button 13";
                    case "Button14": return "Button 14";
                    case "LeftEncoder": return "Left Encoder";
                    case "RightEncoder": return "Right Encoder";
                    case "LeftRotary": return "Left Rotary";
                    case "RightRotary": return "Right Rotary";
                    case "LeftClutch": return "Left Paddle Mode";
                    case "RightClutch": return "Right Paddle Mode";
                    default: return "No Input Selected";
                }
            }
        }

        // Button Magic Mode Properties (18 buttons)
        public bool Button1IsMagicMode
        {
            // Each ButtonNIsMagicMode reads and writes index N-1. These names must match the
            // "Button{index+1}IsMagicMode" pattern from GetButtonPropertyName, or notifications
            // raised by index reach no binding.
            get => _buttonMagicModes[0];
            set => SetButtonMagicMode(0, value);
        }

        public bool Button2IsMagicMode
        {
            get => _buttonMagicModes[1];
            set => SetButtonMagicMode(1, value);
        }

        public bool Button3IsMagicMode
        {
            get => _buttonMagicModes[2];
            set => SetButtonMagicMode(2, value);
        }

        public bool Button4IsMagicMode
        {
            get => _buttonMagicModes[3];
            // This setter has no effect because SetButtonMagicMode returns early for index 3; the
            // value changes only when a configuration loads.
            set => SetButtonMagicMode(3, value);
        }

        public bool Button5IsMagicMode
        {
            get => _buttonMagicModes[4];
            set => SetButtonMagicMode(4, value);
        }

        public bool Button6IsMagicMode
        {
            get => _buttonMagicModes[5];
            set => SetButtonMagicMode(5, value);
        }

        public bool Button7IsMagicMode
        {
            get => _buttonMagicModes[6];
            set => SetButtonMagicMode(6, value);
        }

        public bool Button8IsMagicMode
        {
            get => _buttonMagicModes[7];
            set => SetButtonMagicMode(7, value);
        }

        public bool Button9IsMagicMode
        {
            get => _buttonMagicModes[8];
            set => SetButtonMagicMode(8, value);
        }

        public bool Button10IsMagicMode
        {
            get => _buttonMagicModes[9];
            // As with Button4, index 9 is skipped by SetButtonMagicMode, so only a load changes
            // it.
            set => SetButtonMagicMode(9, value);
        }

        public bool Button11IsMagicMode
        {
            get => _buttonMagicModes[10];
            set => SetButtonMagicMode(10, value);
        }

        public bool Button12IsMagicMode
        {
            get => _buttonMagicModes[11];
            set => SetButtonMagicMode(11, value);
        }

        public bool Button13IsMagicMode
        {
            // Buttons 13 to 18 (indices 12 to 17) belong to neither side group, so turning one on
            // never clears another.
            get => _buttonMagicModes[12];
            set => SetButtonMagicMode(12, value);
        }

        public bool Button14IsMagicMode
        {
            get => _buttonMagicModes[13];
            set => SetButtonMagicMode(13, value);
        }

        public bool Button15IsMagicMode
        {
            get => _buttonMagicModes[14];
            set => SetButtonMagicMode(14, value);
        }

        public bool Button16IsMagicMode
        {
            get => _buttonMagicModes[15];
            set => SetButtonMagicMode(15, value);
        }

        public bool Button17IsMagicMode
        {
            get => _buttonMagicModes[16];
            set => SetButtonMagicMode(16, value);
        }

        public bool Button18IsMagicMode
        {
            get => _buttonMagicModes[17];
            set => SetButtonMagicMode(17, value);
        }

        // Rotary Properties
        public bool TopLHRotaryMode
        {
            get => _topLHRotaryMode;
            set
            {
                // UpdateConfiguration runs only when SetProperty reports a real change, so setting
                // the same value again sends nothing; the other rotary setters follow the same
                // pattern.
                if (SetProperty(ref _topLHRotaryMode, value))
                {
                    UpdateConfiguration();
                }
            }
        }

        public bool TopRHRotaryMode
        {
            get => _topRHRotaryMode;
            set
            {
                if (SetProperty(ref _topRHRotaryMode, value))
                {
                    UpdateConfiguration();
                }
            }
        }

        public bool MDLRotaryMode
        {
            get => _mdlRotaryMode;
            set
            {
                if (SetProperty(ref _mdlRotaryMode, value))
                {
                    UpdateConfiguration();
                }
            }
        }

        public bool MasterMultiSwitch
        {
            get => _masterMultiSwitch;
            set
            {
                if (SetProperty(ref _masterMultiSwitch, value))
                {
                    UpdateConfiguration();
                }
            }
        }

        // Encoder Properties - MUTUALLY EXCLUSIVE (only one can be true at a time)
        public bool MagicThumbEncoderLH
        {
            get => _magicThumbEncoderLH;
            // Exclusivity, the field write and the notification all happen in SetEncoderMagicMode.
            set => SetEncoderMagicMode(nameof(MagicThumbEncoderLH), value);
        }

        public bool MagicThumbEncoderRH
        {
            get => _magicThumbEncoderRH;
            set => SetEncoderMagicMode(nameof(MagicThumbEncoderRH), value);
        }

        public bool MagicEncoderLHValue
        {
            get => _magicEncoderLHValue;
            set => SetEncoderMagicMode(nameof(MagicEncoderLHValue), value);
        }

        public bool MagicEncoderRHValue
        {
            get => _magicEncoderRHValue;
            set => SetEncoderMagicMode(nameof(MagicEncoderRHValue), value);
        }

        // Funky Encoders - INDEPENDENT (can both be enabled)
        public bool MagicFunkyLHValue
        {
            get => _magicFunkyLHValue;
            set
            {
                // There is no exclusivity here, unlike the four encoder properties above.
                if (SetProperty(ref _magicFunkyLHValue, value))
                {
                    UpdateConfiguration();
                }
            }
        }

        public bool MagicFunkyRHValue
        {
            get => _magicFunkyRHValue;
            set
            {
                if (SetProperty(ref _magicFunkyRHValue, value))
                {
                    UpdateConfiguration();
                }
            }
        }

        // Clutch Properties
        public bool ClutchesEnabled
        {
            get => _clutchesEnabled;
            // SetClutchesEnabled has no equality check, so even assigning the current value
            // notifies and sends a RAM write.
            set => SetClutchesEnabled(value);
        }

        public ClutchMode LeftClutchMode
        {
            get => _leftClutchMode;
            set
            {
                // The field is already updated when the rule runs, so EnforceClutchModeRules sees
                // the new left mode. UpdateConfiguration then runs after the rule, so a forced
                // change to the right clutch goes out in the same write.
                if (SetProperty(ref _leftClutchMode, value))
                {
                    OnPropertyChanged(nameof(LeftClutchIsAnalog));
                    OnPropertyChanged(nameof(LeftClutchIsButton));
                    OnPropertyChanged(nameof(LeftClutchIsSmart));
                    OnPropertyChanged(nameof(LeftClutchShowAdvanced));
                    OnPropertyChanged(nameof(LeftClutchModeText));

                    // Enforce rule: a Smart clutch moves an Analog opposite clutch to Button
                    EnforceClutchModeRules(_leftClutchMode, _rightClutchMode, true);

                    UpdateConfiguration();
                }
            }
        }

        public ClutchMode RightClutchMode
        {
            get => _rightClutchMode;
            set
            {
                // Mirrors the left setter; passing false tells the rule that the right side
                // changed, so it may force the left clutch.
                if (SetProperty(ref _rightClutchMode, value))
                {
                    OnPropertyChanged(nameof(RightClutchIsAnalog));
                    OnPropertyChanged(nameof(RightClutchIsButton));
                    OnPropertyChanged(nameof(RightClutchIsSmart));
                    OnPropertyChanged(nameof(RightClutchShowAdvanced));
                    OnPropertyChanged(nameof(RightClutchModeText));

                    // Enforce rule: a Smart clutch moves an Analog opposite clutch to Button
                    EnforceClutchModeRules(_leftClutchMode, _rightClutchMode, false);

                    UpdateConfiguration();
                }
            }
        }

        // Mode Lock Properties (for checkbox Enabled state)
        public bool LeftClutchCanBeAnalog => _rightClutchMode != ClutchMode.Smart; // Analog is locked out if RH is smart, but allowed if RH is button

        /// <summary>
        /// The Analog choice is disabled only when the opposite clutch is Smart. For example, with
        /// left Smart, RightClutchCanBeAnalog is false; with left Button or Analog it is true.
        /// </summary>
        public bool RightClutchCanBeAnalog => _leftClutchMode != ClutchMode.Smart; // Analog is locked out if LH is smart, but allowed if LH is button

        // Mode Text Properties (for status bar display)
        public string LeftClutchModeText
        {
            get
            {
                // Gives one letter per mode; any value outside the three named modes also shows as
                // "A".
                switch (_leftClutchMode)
                {
                    case ClutchMode.Analog: return "A";
                    case ClutchMode.Button: return "B";
                    case ClutchMode.Smart: return "S";
                    default: return "A";
                }
            }
        }

        public string RightClutchModeText
        {
            get
            {
                switch (_rightClutchMode)
                {
                    case ClutchMode.Analog: return "A";
                    case ClutchMode.Button: return "B";
                    case ClutchMode.Smart: return "S";
                    default: return "A";
                }
            }
        }

        // Radio button properties for Left Clutch Mode
        public bool LeftClutchIsAnalog
        {
            get => _leftClutchMode == ClutchMode.Analog;
            // Only a true value acts. The radio being unchecked reports false and is ignored, so
            // the mode changes once, through the newly checked radio.
            set { if (value) LeftClutchMode = ClutchMode.Analog; }
        }

        public bool LeftClutchIsButton
        {
            get => _leftClutchMode == ClutchMode.Button;
            set { if (value) LeftClutchMode = ClutchMode.Button; }
        }

        public bool LeftClutchIsSmart
        {
            get => _leftClutchMode == ClutchMode.Smart;
            set { if (value) LeftClutchMode = ClutchMode.Smart; }
        }

        /// <summary>
        /// True for Button and Smart, so the extra clutch settings are hidden only in Analog.
        /// </summary>
        public bool LeftClutchShowAdvanced => _leftClutchMode != ClutchMode.Analog;

        // Radio button properties for Right Clutch Mode
        public bool RightClutchIsAnalog
        {
            get => _rightClutchMode == ClutchMode.Analog;
            set { if (value) RightClutchMode = ClutchMode.Analog; }
        }

        public bool RightClutchIsButton
        {
            get => _rightClutchMode == ClutchMode.Button;
            set { if (value) RightClutchMode = ClutchMode.Button; }
        }

        public bool RightClutchIsSmart
        {
            get => _rightClutchMode == ClutchMode.Smart;
            set { if (value) RightClutchMode = ClutchMode.Smart; }
        }

        public bool RightClutchShowAdvanced => _rightClutchMode != ClutchMode.Analog;

        public int LeftClutchButtonActivationValue
        {
            get => _leftClutchButtonActivationValue;
            set
            {
                // No range check happens here; any int the view sends is copied into the
                // configuration and written to RAM.
                if (SetProperty(ref _leftClutchButtonActivationValue, value))
                {
                    UpdateConfiguration();
                }
            }
        }

        public int RightClutchButtonActivationValue
        {
            get => _rightClutchButtonActivationValue;
            set
            {
                if (SetProperty(ref _rightClutchButtonActivationValue, value))
                {
                    UpdateConfiguration();
                }
            }
        }

        public bool MasterClutch
        {
            get => _masterClutch;
            set
            {
                if (SetProperty(ref _masterClutch, value))
                {
                    UpdateConfiguration();
                }
            }
        }

        public int BitingPoint
        {
            get => _bitingPoint;
            set
            {
                // Like the activation values, this is passed through unchecked.
                if (SetProperty(ref _bitingPoint, value))
                {
                    UpdateConfiguration();
                }
            }
        }

        // State Properties
        public bool IsLoadingConfiguration
        {
            get => _isLoadingConfiguration;
            // UpdateConfiguration also reads this as its suppression flag, so setting it true
            // blocks device writes from setters.
            private set
            {
                if (SetProperty(ref _isLoadingConfiguration, value)) OnPropertyChanged(nameof(IsBusy));
            }
        }

        public bool IsSavingConfiguration
        {
            get => _isSavingConfiguration;
            private set
            {
                if (SetProperty(ref _isSavingConfiguration, value))
                {
                    OnPropertyChanged(nameof(IsBusy));
                    // Both commands' can-execute lambdas read this flag, so their states are
                    // refreshed whenever it flips.
                    CommandHelper.RefreshCommandStates();
                }
            }
        }

        public bool IsFrontView
        {
            get => _isFrontView;
            set
            {
                if (SetProperty(ref _isFrontView, value))
                {
                    // Switching view clears the selection, so the status text falls back to "No
                    // Input Selected".
                    SelectedInput = "";
                }
            }
        }

        public bool HasUnsavedChanges
        {
            get => _hasUnsavedChanges;
            private set
            {
                if (SetProperty(ref _hasUnsavedChanges, value))
                {
                    // The save command is enabled only while this is true, so command states are
                    // refreshed on each change.
                    CommandHelper.RefreshCommandStates();
                }
            }
        }

        /// <summary>
        /// Falls back to a fixed name when DeviceInfo or its Name is null.
        /// </summary>
        public string DeviceName => _device.DeviceInfo?.Name ?? "DRADARIO Porsche 911 Cup";
        public bool HasConfiguration => _currentConfiguration != null;
        /// <summary>
        /// True during a load or an EEPROM save; RAM auto-saves never count.
        /// </summary>
        public bool IsBusy => IsLoadingConfiguration || IsSavingConfiguration;

        // Commands
        public ICommand LoadConfigurationCommand { get; }
        public ICommand SaveConfigurationCommand { get; }
        public ICommand SetSelectionCommand { get; }

        #endregion

        #region Private Methods - Button Magic Mode Logic

        /// <summary>
        /// Sets magic mode for a button - IMPORTANT: Magic modes are MUTUALLY EXCLUSIVE per side
        /// Left side buttons (1-3, 5-6) can only have ONE magic mode at a time
        /// Right side buttons (7-9, 11-12) can only have ONE magic mode at a time
        /// Top rotaries and encoders are independent from button magic modes
        /// Clutches are independent from button magic modes
        /// </summary>
        private void SetButtonMagicMode(int buttonIndex, bool isMagicMode)
        {
            // Indices outside 0 to 17 are ignored. Indices 3 and 9, the funky encoders, are
            // ignored as well, so their Button4/Button10 setters never change anything.
            if (buttonIndex < 0 || buttonIndex >= 18) return;

            // Buttons 4 and 10 (Funky switch encoders LH and RH) don't have this property - skip
            if (buttonIndex == 3 || buttonIndex == 9) return;

            // If setting this button to ON, disable all other buttons on the same side
            if (isMagicMode && !_buttonMagicModes[buttonIndex])
            {
                // Front View buttons (LH side: buttons 1-3, 5-6)
                if (IsLeftFrontButton(buttonIndex))
                {
                    // Example: Button5 (index 4) is on and the user turns on Button2 (index 1).
                    // Index 4 is cleared and Button5IsMagicMode is notified; then index 1 is set
                    // below.
                    DisableOtherLeftFrontButtons(buttonIndex);
                }
                // Right View buttons (RH side: buttons 7-9, 11-12)
                else if (IsRightFrontButton(buttonIndex))
                {
                    DisableOtherRightFrontButtons(buttonIndex);
                }
            }
            
            // Set the button state
            if (SetProperty(ref _buttonMagicModes[buttonIndex], isMagicMode))
            {
                // UpdateConfiguration copies the whole array, so buttons cleared above go out in
                // this same write. The clearing branch runs only on an off-to-on change, and such
                // a change always passes the check, so the cleared buttons are never left unsent.
                UpdateConfiguration();
                // The explicit notification names the ButtonNIsMagicMode property the view binds
                // to.
                OnPropertyChanged(GetButtonPropertyName(buttonIndex));
            }
        }

        /// <summary>
        /// Sets encoder magic mode - MUTUALLY EXCLUSIVE among the 4 encoder paddles
        /// Only ONE encoder paddle magic mode can be active at a time
        /// </summary>
        private void SetEncoderMagicMode(string propertyName, bool isMagicMode)
        {
            // If setting this encoder to ON, disable ALL other encoder paddle modes
            if (isMagicMode)
            {
                // Clears the other three flags before setting this one. For example, if the LH
                // thumb encoder is on and the RH encoder is enabled, the thumb flag is cleared
                // first.
                DisableAllEncoderMagicModes(propertyName);
            }
            
            // A name matching none of the four cases leaves changed false, so nothing is written
            // or sent.
            bool changed = false;
            
            // Set the appropriate encoder mode
            switch (propertyName)
            {
                case nameof(MagicThumbEncoderLH):
                    // The explicit notification that follows names the bound property.
                    changed = SetProperty(ref _magicThumbEncoderLH, isMagicMode, nameof(SetEncoderMagicMode));
                    OnPropertyChanged(nameof(MagicThumbEncoderLH));
                    break;
                    
                case nameof(MagicThumbEncoderRH):
                    changed = SetProperty(ref _magicThumbEncoderRH, isMagicMode, nameof(SetEncoderMagicMode));
                    OnPropertyChanged(nameof(MagicThumbEncoderRH));
                    break;
                    
                case nameof(MagicEncoderLHValue):
                    changed = SetProperty(ref _magicEncoderLHValue, isMagicMode, nameof(SetEncoderMagicMode));
                    OnPropertyChanged(nameof(MagicEncoderLHValue));
                    break;
                    
                case nameof(MagicEncoderRHValue):
                    changed = SetProperty(ref _magicEncoderRHValue, isMagicMode, nameof(SetEncoderMagicMode));
                    OnPropertyChanged(nameof(MagicEncoderRHValue));
                    break;
            }
            
            if (changed)
            {
                // One write covers both the target and any flags cleared above. Turning a flag on
                // from off always counts as a change, so cleared flags are never left unsent.
                UpdateConfiguration();
            }
        }

        #endregion

        #region Private Methods - Clutch Settings

        private void SetClutchesEnabled(bool enabled)
        {
            // The field is written without comparing, so every call notifies and sends.
            _clutchesEnabled = enabled;
            OnPropertyChanged(nameof(ClutchesEnabled));

            // Disabling sets both modes to Analog and turns the master clutch off. Activation
            // values and the biting point keep their values.
            if (!enabled)
            {
                // When disabling, reset both clutches to Analog and turn off the master clutch
                _leftClutchMode = ClutchMode.Analog;
                _rightClutchMode = ClutchMode.Analog;
                _masterClutch = false;

                OnPropertyChanged(nameof(LeftClutchMode));
                OnPropertyChanged(nameof(LeftClutchIsAnalog));
                OnPropertyChanged(nameof(LeftClutchIsButton));
                OnPropertyChanged(nameof(LeftClutchIsSmart));
                OnPropertyChanged(nameof(LeftClutchShowAdvanced));
                OnPropertyChanged(nameof(RightClutchMode));
                OnPropertyChanged(nameof(RightClutchIsAnalog));
                OnPropertyChanged(nameof(RightClutchIsButton));
                OnPropertyChanged(nameof(RightClutchIsSmart));
                OnPropertyChanged(nameof(RightClutchShowAdvanced));
                OnPropertyChanged(nameof(MasterClutch));
                OnPropertyChanged(nameof(LeftClutchModeText));
                OnPropertyChanged(nameof(RightClutchModeText));
                OnPropertyChanged(nameof(LeftClutchCanBeAnalog));
                OnPropertyChanged(nameof(RightClutchCanBeAnalog));
            }

            // This runs after the resets, so they are part of the same RAM write.
            UpdateConfiguration();
        }

        private void EnforceClutchModeRules(ClutchMode leftMode, ClutchMode rightMode, bool isLeftChanged)
        {
            // Example: left is Analog and right is Analog, and the user picks Smart on the right.
            // The call gets (Analog, Smart, false), so left becomes Button and
            // LeftClutchCanBeAnalog turns false.
            if (isLeftChanged)
            {
                // Only a Smart/Analog pair is changed. Smart with Button, or Smart with Smart,
                // stays as it is.
                if (leftMode == ClutchMode.Smart && rightMode == ClutchMode.Analog)
                {
                    // The field is written directly, so RightClutchMode's setter does not run
                    // again and the rule cannot recurse.
                    _rightClutchMode = ClutchMode.Button;
                    OnPropertyChanged(nameof(RightClutchMode));
                    OnPropertyChanged(nameof(RightClutchIsAnalog));
                    OnPropertyChanged(nameof(RightClutchIsButton));
                    OnPropertyChanged(nameof(RightClutchIsSmart));
                    OnPropertyChanged(nameof(RightClutchShowAdvanced));
                    OnPropertyChanged(nameof(RightClutchModeText));
                }
                // The opposite side's Analog lock depends on the mode just chosen, so it is
                // notified on every call, even when nothing was forced.
                OnPropertyChanged(nameof(RightClutchCanBeAnalog));
            }
            else
            {
                if (rightMode == ClutchMode.Smart && leftMode == ClutchMode.Analog)
                {
                    _leftClutchMode = ClutchMode.Button;
                    OnPropertyChanged(nameof(LeftClutchMode));
                    OnPropertyChanged(nameof(LeftClutchIsAnalog));
                    OnPropertyChanged(nameof(LeftClutchIsButton));
                    OnPropertyChanged(nameof(LeftClutchIsSmart));
                    OnPropertyChanged(nameof(LeftClutchShowAdvanced));
                    OnPropertyChanged(nameof(LeftClutchModeText));
                }
                OnPropertyChanged(nameof(LeftClutchCanBeAnalog));
            }
        }

        #endregion

        #region Private Methods - Mutual Exclusivity Helpers

        /// <summary>
        /// Checks if button is on the LH side (buttons 1-3, 5-6)
        /// </summary>
        private bool IsLeftFrontButton(int buttonIndex)
        {
            // Covers indices 0 to 2 and 4 to 5. Index 3 is excluded, and indices 12 to 17 fall in
            // neither group.
            return buttonIndex == 0 || buttonIndex == 1 || buttonIndex == 2 || 
                   buttonIndex == 4 || buttonIndex == 5;
        }

        /// <summary>
        /// Checks if button is on the RH side (buttons 7-9, 11-12)
        /// </summary>
        private bool IsRightFrontButton(int buttonIndex)
        {
            return buttonIndex == 6 || buttonIndex == 7 || buttonIndex == 8 || 
                   buttonIndex == 10 || buttonIndex == 11;
        }

        /// <summary>
        /// Disables all other LH side buttons (1-3, 5-6), except the specified one
        /// Used for LH side mutual exclusivity
        /// </summary>
        private void DisableOtherLeftFrontButtons(int exceptIndex)
        {
            // Fields are cleared directly without a device write; the caller's single
            // UpdateConfiguration sends the result.
            int[] leftButtons = { 0, 1, 2, 4, 5 }; // Buttons 1-3, 5-6
            foreach (int i in leftButtons)
            {
                if (i != exceptIndex && _buttonMagicModes[i])
                {
                    _buttonMagicModes[i] = false;
                    OnPropertyChanged(GetButtonPropertyName(i));
                }
            }
        }

        /// <summary>
        /// Disables all other RH side buttons (7-9, 11-12), except the specified one
        /// Used for RH side mutual exclusivity
        /// </summary>
        private void DisableOtherRightFrontButtons(int exceptIndex)
        {
            // Holds the same layout as the left group, shifted by six, with index 9 left out.
            int[] rightButtons = { 6, 7, 8, 10, 11 }; // Buttons 7-9, 11-12
            foreach (int i in rightButtons)
            {
                if (i != exceptIndex && _buttonMagicModes[i])
                {
                    _buttonMagicModes[i] = false;
                    OnPropertyChanged(GetButtonPropertyName(i));
                }
            }
        }

        /// <summary>
        /// Disables all encoder magic modes except the one specified
        /// Ensures only ONE encoder paddle can have magic mode active at a time
        /// </summary>
        private void DisableAllEncoderMagicModes(string exceptProperty)
        {
            // Direct field writes here send nothing; SetEncoderMagicMode sends once after setting
            // its target.
            if (exceptProperty != nameof(MagicThumbEncoderLH) && _magicThumbEncoderLH)
            {
                _magicThumbEncoderLH = false;
                OnPropertyChanged(nameof(MagicThumbEncoderLH));
            }
            
            if (exceptProperty != nameof(MagicThumbEncoderRH) && _magicThumbEncoderRH)
            {
                _magicThumbEncoderRH = false;
                OnPropertyChanged(nameof(MagicThumbEncoderRH));
            }
            
            if (exceptProperty != nameof(MagicEncoderLHValue) && _magicEncoderLHValue)
            {
                _magicEncoderLHValue = false;
                OnPropertyChanged(nameof(MagicEncoderLHValue));
            }
            
            if (exceptProperty != nameof(MagicEncoderRHValue) && _magicEncoderRHValue)
            {
                _magicEncoderRHValue = false;
                OnPropertyChanged(nameof(MagicEncoderRHValue));
            }
        }

        /// <summary>
        /// Gets the property name for a button by index (for UI binding)
        /// </summary>
        private string GetButtonPropertyName(int buttonIndex)
        {
            // Example: index 0 gives "Button1" and index 17 gives "Button18", matching the public
            // property names.
            return $"Button{buttonIndex + 1}IsMagicMode";
        }

        #endregion

        #region Configuration Methods

        /// <summary>
        /// Copies the UI state into the current configuration and auto-saves it to device RAM
        /// </summary>
        private void UpdateConfiguration()
        {
            // Nothing happens before a valid configuration exists, or while a load or
            // initialization runs.
            if (_currentConfiguration != null && !IsLoadingConfiguration)
            {
                // Update button magic modes
                for (int i = 0; i < _buttonMagicModes.Length && i < _currentConfiguration.Buttons.Length; i++)
                {
                    // The loop stops at the shorter array. For example, if the device reports 14
                    // buttons, flags 15 to 18 are never copied and stay only in this view model.
                    _currentConfiguration.Buttons[i].IsMagicMode = _buttonMagicModes[i];
                }

                // Update rotary settings
                _currentConfiguration.Rotaries.TopLHRotaryMode = _topLHRotaryMode;
                _currentConfiguration.Rotaries.TopRHRotaryMode = _topRHRotaryMode;
                _currentConfiguration.Rotaries.MDLRotaryMode = _mdlRotaryMode;
                _currentConfiguration.Rotaries.MasterMultiSwitch = _masterMultiSwitch;
                _currentConfiguration.Rotaries.MagicThumbEncoderLH = _magicThumbEncoderLH;
                _currentConfiguration.Rotaries.MagicThumbEncoderRH = _magicThumbEncoderRH;

                // Update encoder settings
                _currentConfiguration.Encoders.MagicEncoderLHValue = _magicEncoderLHValue;
                _currentConfiguration.Encoders.MagicEncoderRHValue = _magicEncoderRHValue;
                _currentConfiguration.Encoders.MagicFunkyLHValue = _magicFunkyLHValue;
                _currentConfiguration.Encoders.MagicFunkyRHValue = _magicFunkyRHValue;

                // Update clutch settings
                _currentConfiguration.Clutches.ClutchesEnabled = _clutchesEnabled;
                _currentConfiguration.Clutches.LeftClutchMode = _leftClutchMode;
                _currentConfiguration.Clutches.RightClutchMode = _rightClutchMode;
                _currentConfiguration.Clutches.LeftClutchButtonActivationValue = _leftClutchButtonActivationValue;
                _currentConfiguration.Clutches.RightClutchButtonActivationValue = _rightClutchButtonActivationValue;
                _currentConfiguration.Clutches.MasterClutch = _masterClutch;
                _currentConfiguration.Clutches.BitingPoint = _bitingPoint;

                // Settings receives the same object reference, so later in-place edits also show
                // there.
                Settings.PorscheCurrentConfiguration = _currentConfiguration;

                // The unsaved flag stays set after the RAM write, because only an EEPROM save or a
                // reload clears it.
                HasUnsavedChanges = true;

                // Auto-save to device RAM immediately
                _ = AutoSaveConfigurationAsync();
            }
        }

        public async Task LoadConfigurationFromDeviceAsync()
        {
            // Waits for the slot, so a reload never overlaps initialization or an EEPROM save.
            await _operationSemaphore.WaitAsync();
            try
            {
                // This return is inside try, so the finally block still resets the flag and frees
                // the slot.
                if (IsLoadingConfiguration || IsSavingConfiguration) return;

                IsLoadingConfiguration = true;

                System.Diagnostics.Debug.WriteLine("[ButtonsViewModel] Loading configuration...");
                
                var loadedConfig = await _device.GetConfigurationAsync();
                
                // Uses the same validity rule as initialization. On failure, the previous
                // configuration and field values stay as they were.
                if (loadedConfig != null && loadedConfig.Buttons != null && loadedConfig.Buttons.Length > 0)
                {
                    _currentConfiguration = loadedConfig;
                    LoadConfigurationToUI(_currentConfiguration);
                    // Unlike initialization, a reload sends no tab exit or enter messages.
                    HasUnsavedChanges = false;

                    System.Diagnostics.Debug.WriteLine("[ButtonsViewModel] Configuration loaded successfully");
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine("[ButtonsViewModel] Failed to load configuration or invalid data");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[ButtonsViewModel] Error loading configuration: {ex.Message}");
            }
            finally
            {
                IsLoadingConfiguration = false;
                if (!_disposed) _operationSemaphore.Release();
            }
        }

        /// <summary>
        /// Saves the current configuration to the device EEPROM
        /// </summary>
        public async Task SaveConfigurationToDeviceAsync()
        {
            // Waits for the slot, so a user save always runs, after any load or initialization in
            // progress.
            await SaveConfigurationAsync(saveToEEPROM: true, waitForSemaphore: true);
        }

        /// <summary>
        /// Saves the current configuration to device RAM, after any operation that is running
        /// </summary>
        private async Task AutoSaveConfigurationAsync()
        {
            // Waits for the slot, so the last edit always reaches the device even when it came
            // while an earlier write was running.
            await SaveConfigurationAsync(saveToEEPROM: false, waitForSemaphore: true);
        }

        /// <summary>
        /// Sends the current configuration to the device, to EEPROM or RAM
        /// </summary>
        private async Task SaveConfigurationAsync(bool saveToEEPROM, bool waitForSemaphore = true)
        {
            bool semaphoreAcquired = false;

            try
            {
                if (waitForSemaphore)
                {
                    await _operationSemaphore.WaitAsync();
                    semaphoreAcquired = true;
                }
                else
                {
                    // A zero timeout makes this return at once, with false when another operation
                    // holds the slot.
                    semaphoreAcquired = await _operationSemaphore.WaitAsync(0);
                    if (!semaphoreAcquired) return;
                }

                // With no configuration, nothing is sent. The return is inside try, so the finally
                // block frees the slot.
                if (_currentConfiguration == null || IsSavingConfiguration) return;

                if (saveToEEPROM)
                {
                    IsSavingConfiguration = true;
                    // Cleared before the write, so an edit made while it runs sets it again.
                    HasUnsavedChanges = false;
                }

                string saveTarget = saveToEEPROM ? "EEPROM" : "device RAM";
                System.Diagnostics.Debug.WriteLine($"[ButtonsViewModel] Saving configuration to {saveTarget}...");

                // Every save, to RAM or EEPROM, sends the same shared object that
                // UpdateConfiguration edits.
                bool saved = await _device.SetConfigurationAsync(_currentConfiguration, saveToEEPROM);
                
                if (saveToEEPROM && !saved)
                {
                    // Only a successful EEPROM write keeps the flag cleared; a refused write or an
                    // exception sets it again.
                    HasUnsavedChanges = true;
                }

                System.Diagnostics.Debug.WriteLine($"[ButtonsViewModel] Configuration saved successfully to {saveTarget}");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[ButtonsViewModel] Error saving configuration: {ex.Message}");
                if (saveToEEPROM) HasUnsavedChanges = true;
            }
            finally
            {
                if (saveToEEPROM)
                {
                    IsSavingConfiguration = false;
                }

                // The slot is released only if it was taken, and not once Dispose has begun, since
                // Dispose disposes the semaphore. A save that did not take it must not release, because
                // SemaphoreSlim throws SemaphoreFullException when Release would push the count
                // above its maximum of 1.
                if (semaphoreAcquired && !_disposed)
                {
                    _operationSemaphore.Release();
                }
            }
        }

        /// <summary>
        /// Copies a configuration into the UI state
        /// </summary>
        private void LoadConfigurationToUI(DRADARIOPorscheConfiguration config)
        {
            // Load button magic modes
            for (int i = 0; i < config.Buttons.Length && i < _buttonMagicModes.Length; i++)
            {
                // The array is filled directly. Flags past the configuration's length keep their
                // old values, and all 18 are notified later in NotifyAllPropertiesChanged.
                _buttonMagicModes[i] = config.Buttons[i].IsMagicMode;
            }

            // Load rotary settings
            SetProperty(ref _topLHRotaryMode, config.Rotaries.TopLHRotaryMode, nameof(TopLHRotaryMode));
            // Fields are written through SetProperty, not through the public setters. So
            // UpdateConfiguration, encoder exclusivity and the side-group clearing do not run, and
            // the values are shown exactly as the device reports them.
            SetProperty(ref _topRHRotaryMode, config.Rotaries.TopRHRotaryMode, nameof(TopRHRotaryMode));
            SetProperty(ref _mdlRotaryMode, config.Rotaries.MDLRotaryMode, nameof(MDLRotaryMode));
            SetProperty(ref _masterMultiSwitch, config.Rotaries.MasterMultiSwitch, nameof(MasterMultiSwitch));
            SetProperty(ref _magicThumbEncoderLH, config.Rotaries.MagicThumbEncoderLH, nameof(MagicThumbEncoderLH));
            SetProperty(ref _magicThumbEncoderRH, config.Rotaries.MagicThumbEncoderRH, nameof(MagicThumbEncoderRH));

            // Load encoder settings
            SetProperty(ref _magicEncoderLHValue, config.Encoders.MagicEncoderLHValue, nameof(MagicEncoderLHValue));
            SetProperty(ref _magicEncoderRHValue, config.Encoders.MagicEncoderRHValue, nameof(MagicEncoderRHValue));
            SetProperty(ref _magicFunkyLHValue, config.Encoders.MagicFunkyLHValue, nameof(MagicFunkyLHValue));
            SetProperty(ref _magicFunkyRHValue, config.Encoders.MagicFunkyRHValue, nameof(MagicFunkyRHValue));

            // Load clutch settings
            SetProperty(ref _clutchesEnabled, config.Clutches.ClutchesEnabled, nameof(ClutchesEnabled));
            // Setting the clutch modes here skips EnforceClutchModeRules, so the loaded pair of
            // modes is kept exactly as read.
            SetProperty(ref _leftClutchMode, config.Clutches.LeftClutchMode, nameof(LeftClutchMode));
            SetProperty(ref _rightClutchMode, config.Clutches.RightClutchMode, nameof(RightClutchMode));
            SetProperty(ref _leftClutchButtonActivationValue, config.Clutches.LeftClutchButtonActivationValue, nameof(LeftClutchButtonActivationValue));
            SetProperty(ref _rightClutchButtonActivationValue, config.Clutches.RightClutchButtonActivationValue, nameof(RightClutchButtonActivationValue));
            SetProperty(ref _masterClutch, config.Clutches.MasterClutch, nameof(MasterClutch));
            SetProperty(ref _bitingPoint, config.Clutches.BitingPoint, nameof(BitingPoint));

            // Notify all property changes
            NotifyAllPropertiesChanged();
        }

        /// <summary>
        /// Raises every bound name, including derived ones such as the radio flags, the CanBeAnalog
        /// locks, the mode letters and HasConfiguration. Fields are written directly during a load,
        /// so only these notifications make them visible in the view.
        /// </summary>
        private void NotifyAllPropertiesChanged()
        {
            // Notify button magic modes
            for (int i = 0; i < 18; i++)
            {
                // Notifies all 18 button names, including Button4 and Button10, whose values can
                // change only through a load.
                OnPropertyChanged(GetButtonPropertyName(i));
            }

            // Notify rotary properties
            OnPropertyChanged(nameof(TopLHRotaryMode));
            OnPropertyChanged(nameof(TopRHRotaryMode));
            OnPropertyChanged(nameof(MDLRotaryMode));
            OnPropertyChanged(nameof(MasterMultiSwitch));
            OnPropertyChanged(nameof(MagicThumbEncoderLH));
            OnPropertyChanged(nameof(MagicThumbEncoderRH));

            // Notify encoder properties
            OnPropertyChanged(nameof(MagicEncoderLHValue));
            OnPropertyChanged(nameof(MagicEncoderRHValue));
            OnPropertyChanged(nameof(MagicFunkyLHValue));
            OnPropertyChanged(nameof(MagicFunkyRHValue));

            // Notify clutch properties
            OnPropertyChanged(nameof(ClutchesEnabled));
            OnPropertyChanged(nameof(LeftClutchMode));
            OnPropertyChanged(nameof(RightClutchMode));
            OnPropertyChanged(nameof(LeftClutchIsAnalog));
            OnPropertyChanged(nameof(LeftClutchIsButton));
            OnPropertyChanged(nameof(LeftClutchIsSmart));
            OnPropertyChanged(nameof(LeftClutchShowAdvanced));
            OnPropertyChanged(nameof(LeftClutchCanBeAnalog));
            OnPropertyChanged(nameof(LeftClutchModeText));
            OnPropertyChanged(nameof(RightClutchIsAnalog));
            OnPropertyChanged(nameof(RightClutchIsButton));
            OnPropertyChanged(nameof(RightClutchIsSmart));
            OnPropertyChanged(nameof(RightClutchShowAdvanced));
            OnPropertyChanged(nameof(RightClutchCanBeAnalog));
            OnPropertyChanged(nameof(RightClutchModeText));
            OnPropertyChanged(nameof(LeftClutchButtonActivationValue));
            OnPropertyChanged(nameof(RightClutchButtonActivationValue));
            OnPropertyChanged(nameof(MasterClutch));
            OnPropertyChanged(nameof(BitingPoint));
            OnPropertyChanged(nameof(HasConfiguration));
        }

        private void ExecuteSetSelection(object parameter)
        {
            // Non-string parameters are ignored and leave the current selection as it is.
            if (parameter is string selection)
            {
                SelectedInput = selection;
                OnPropertyChanged(nameof(SelectedInput));
                OnPropertyChanged(nameof(SelectedInputText));
            }
        }

        #endregion
    }
}
