/*
 * Backs the button-configuration tab of a Porsche 911 Cup device. It reads the device's
 * configuration into bindable properties, writes each edit back into that same configuration
 * object and sends it to the device. The constructor starts an initialization that sends the
 * tab-exit message, reads the configuration (retrying once) and then sends the tab-enter message.
 * Setters that change a value call UpdateConfiguration, which copies every field into the shared
 * configuration, stores it in the plugin settings and starts a temporary auto-save; the Save
 * command instead writes permanently to EEPROM. A one-slot semaphore keeps initialization, loads
 * and saves from overlapping, and Dispose sends the exit message and then disposes that semaphore.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using DRADARIO.Plugin.V1.Common.Utilities;
using DRADARIO.Plugin.V1.HID;

namespace DRADARIO.Plugin.V1.ViewModels
{
    /// <summary>
    /// ViewModel for DRADARIO Porsche 911 Cup Buttons tab
    /// </summary>
    public class DRADARIOPorsche911CupButtonsViewModel : ViewModelBase
    {
        /// <summary>
        /// Device used for every read and write; the constructor rejects null, so the rest of the
        /// class never checks it.
        /// </summary>
        private readonly DRADARIOPorsche911CupDevice _device;
        /// <summary>
        /// Stays null until a read returns a configuration with at least one button.
        /// UpdateConfiguration changes this one object in place, and the same instance is handed to
        /// the settings and to the device on save.
        /// </summary>
        private DRADARIOPorscheConfiguration _currentConfiguration;
        /// <summary>
        /// Set at the start of Dispose so that operations still running skip releasing the
        /// semaphore after it has been disposed.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Backing fields for the bound properties. LoadConfigurationToUI writes them directly, and
        /// UpdateConfiguration copies them into the configuration.
        /// </summary>
        private bool _topLHRotaryMode;
        private bool _topRHRotaryMode;
        private bool _mdlRotaryMode;
        private bool _masterMultiSwitch;

        /// <summary>
        /// The four encoder magic flags below, up to and including the right encoder value, are
        /// kept mutually exclusive by SetEncoderMagicMode; the two funky flags after them are
        /// independent.
        /// </summary>
        private bool _magicThumbEncoderLH;
        private bool _magicThumbEncoderRH;
        private bool _magicEncoderLHValue;
        private bool _magicEncoderRHValue;
        private bool _magicFunkyLHValue;
        private bool _magicFunkyRHValue;

        private bool _clutchesEnabled;
        private ClutchMode _leftClutchMode;
        private ClutchMode _rightClutchMode;
        private bool _masterClutch;

        /// <summary>
        /// While this flag is true, UpdateConfiguration does nothing, so values pushed into the UI
        /// during a load are not written back or auto-saved.
        /// </summary>
        private bool _isLoadingConfiguration;
        private bool _isSavingConfiguration;
        /// <summary>
        /// Set by each change that reaches UpdateConfiguration and cleared by a successful load, by
        /// the end of initialization, or at the start of a permanent save. Auto-saves leave it
        /// alone, so Save stays enabled after an auto-save.
        /// </summary>
        private bool _hasUnsavedChanges;

        /// <summary>
        /// Only one of tab initialisation, device load or device save runs at a time. Auto-saves
        /// wait for it as well.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _operationSemaphore = new System.Threading.SemaphoreSlim(1, 1);
        /// <summary>
        /// Empty means no input is selected; SelectedInputText then shows "No Input Selected".
        /// </summary>
        private string _selectedInput = string.Empty;

        /// <summary>
        /// Slot i backs the property Button{i+1}IsMagicMode and is copied to and from
        /// config.Buttons[i]; copying stops at whichever of the two arrays is shorter.
        /// </summary>
        private readonly bool[] _buttonMagicModes = new bool[18];

        /// <summary>
        /// Defaults that are used until a configuration has been read from the device.
        /// </summary>
        private int _leftClutchButtonActivationValue = 50;
        private int _rightClutchButtonActivationValue = 50;
        private int _bitingPoint = 50;

        /// <summary>
        /// Switching between front and rear view clears the current selection.
        /// </summary>
        private bool _isFrontView = true;

        /// <summary>
        /// Settings is stored without a null check; UpdateConfiguration later writes the
        /// configuration to it.
        /// </summary>
        public DRADARIOPorsche911CupButtonsViewModel(DRADARIOPorsche911CupDevice device, DRADARIOPluginSettings settings)
        {
            // Commands are created before initialization starts, so their CanExecute checks
            // already see the loading flag that InitializeTabAsync sets.
            _device = device ?? throw new ArgumentNullException(nameof(device));
            Settings = settings;

            LoadConfigurationCommand = new RelayCommand(
                async _ => await LoadConfigurationFromDeviceAsync(),
                _ => !IsLoadingConfiguration && !IsSavingConfiguration);

            // Save is allowed only when there are unsaved changes and no load or save is running.
            // The state changes that call CommandHelper.RefreshCommandStates re-evaluate this.
            SaveConfigurationCommand = new RelayCommand(
                async _ => await SaveConfigurationToDeviceAsync(),
                _ => HasUnsavedChanges && !IsLoadingConfiguration && !IsSavingConfiguration);

            // The selection key arrives as the command parameter; see ExecuteSetSelection.
            SetSelectionCommand = new RelayCommand(ExecuteSetSelection);

            // Not awaited, so the constructor returns before the device is read. Initialization
            // takes the semaphore first, so loads, saves and auto-saves started meanwhile wait for
            // it.
            _ = InitializeTabAsync();
        }

        /// <summary>
        /// Initialize Button Config Tab: Clear State -> Load Config -> Overwrite State
        /// </summary>
        private async Task InitializeTabAsync()
        {
            // Holds the semaphore for the whole sequence. The exit message is sent first, the
            // configuration is read, and only after a successful read is the enter message sent.
            await _operationSemaphore.WaitAsync();
            try
            {
                IsLoadingConfiguration = true;

                // 1. Clear State: Send Tab_Exit_Button_Config to ensure device is in clean state
                try
                {
                    // Failures here are swallowed so that the configuration read below is still
                    // attempted.
                    await _device.SendTabExitButtonConfigAsync();
                    await Task.Delay(200); // Wait for device to process
                }
                catch
                {
                    // Ignore errors if device not ready yet
                }

                // Ensure device is connected before reading config
                if (_device.CurrentState != DeviceState.Connected)
                {
                    // A single fixed wait; the read below runs whether or not the device has
                    // connected by then.
                    await Task.Delay(500);
                }

                // 2. Load Config: Read config (Get Config will capture whatever state the device sends back)
                var config = await _device.GetConfigurationAsync();
                // A configuration is accepted only when it has a non-empty Buttons array;
                // otherwise the existing configuration (null on first run) is kept.
                if (config != null && config.Buttons != null && config.Buttons.Length > 0)
                {
                    // LoadConfigurationToUI runs while IsLoadingConfiguration is true, so none of
                    // the pushed values trigger UpdateConfiguration or an auto-save.
                    _currentConfiguration = config;
                    LoadConfigurationToUI(_currentConfiguration);

                    // 3. Overwrite State: Send Tab_Enter_Button_Config to set device state
                    await _device.SendTabEnterButtonConfigAsync();
                }
                else
                {
                    // One retry after a short wait. If this read also fails, no configuration is
                    // set, the enter message is not sent and later edits are not stored anywhere.
                    await Task.Delay(300);
                    config = await _device.GetConfigurationAsync();
                    if (config != null && config.Buttons != null && config.Buttons.Length > 0)
                    {
                        _currentConfiguration = config;
                        LoadConfigurationToUI(_currentConfiguration);

                        // 3. Overwrite State: Send Tab_Enter_Button_Config to set device state
                        await _device.SendTabEnterButtonConfigAsync();
                    }
                }
            }
            catch
            {
                // Failed to initialize tab
            }
            finally
            {
                // The finally block runs on success, failure or exception: the loading flag is
                // cleared and changes are marked saved even when nothing was read.
                IsLoadingConfiguration = false;
                HasUnsavedChanges = false;
                // After Dispose the semaphore is not released, because Dispose may already have
                // disposed it.
                if (!_disposed) _operationSemaphore.Release();
            }
        }

        public DRADARIOPluginSettings Settings { get; }

        #region Properties

        /// <summary>
        /// The setter raises notifications only when the key actually changes, for both the key and
        /// its display text.
        /// </summary>
        public string SelectedInput
        {
            get => _selectedInput;
            set
            {
                if (_selectedInput != value)
                {
                    _selectedInput = value;
                    OnPropertyChanged(nameof(SelectedInputText));
                    OnPropertyChanged(nameof(SelectedInput));
                }
            }
        }

        /// <summary>
        /// Maps the selection keys sent by the view to labels; Button4 and Button10 are the left
        /// and right funky encoders. Any other key, including empty, gives "No Input Selected".
        /// </summary>
        public string SelectedInputText
        {
            get
            {
                return _selectedInput switch
                {
                    "Button1" => "Button 1",
                    "Button2" => "Button 2",
                    "Button3" => "Button 3",
                    "Button4" => "Left Funky Encoder",
                    "Button5" => "Button 5",
                    "Button6" => "Button 6",
                    "Button7" => "Button 7",
                    "Button8" => "Button 8",
                    "Button9" => "Button 9",
                    "Button10" => "Right Funky Encoder",
                    "Button11" => "Button 11",
                    "Button12" => "Button 12",
                    "Button13" => "Button 13",
                    "Button14" => "Button 14",
                    "LeftEncoder" => "Left Encoder",
                    "RightEncoder" => "Right Encoder",
                    "LeftRotary" => "Left Rotary",
                    "RightRotary" => "Right Rotary",
                    "LeftClutch" => "Left Paddle Mode",
                    "RightClutch" => "Right Paddle Mode",
                    _ => "No Input Selected"
                };
            }
        }

        /// <summary>
        /// Each ButtonNIsMagicMode property reads slot N-1 of _buttonMagicModes and writes through
        /// SetButtonMagicMode, which applies the group rules.
        /// </summary>
        public bool Button1IsMagicMode { get => _buttonMagicModes[0]; set => SetButtonMagicMode(0, value); }
        public bool Button2IsMagicMode { get => _buttonMagicModes[1]; set => SetButtonMagicMode(1, value); }
        public bool Button3IsMagicMode { get => _buttonMagicModes[2]; set => SetButtonMagicMode(2, value); }
        public bool Button4IsMagicMode { get => _buttonMagicModes[3]; set => SetButtonMagicMode(3, value); }
        public bool Button5IsMagicMode { get => _buttonMagicModes[4]; set => SetButtonMagicMode(4, value); }
        public bool Button6IsMagicMode { get => _buttonMagicModes[5]; set => SetButtonMagicMode(5, value); }
        public bool Button7IsMagicMode { get => _buttonMagicModes[6]; set => SetButtonMagicMode(6, value); }
        public bool Button8IsMagicMode { get => _buttonMagicModes[7]; set => SetButtonMagicMode(7, value); }
        public bool Button9IsMagicMode { get => _buttonMagicModes[8]; set => SetButtonMagicMode(8, value); }
        public bool Button10IsMagicMode { get => _buttonMagicModes[9]; set => SetButtonMagicMode(9, value); }
        public bool Button11IsMagicMode { get => _buttonMagicModes[10]; set => SetButtonMagicMode(10, value); }
        public bool Button12IsMagicMode { get => _buttonMagicModes[11]; set => SetButtonMagicMode(11, value); }
        public bool Button13IsMagicMode { get => _buttonMagicModes[12]; set => SetButtonMagicMode(12, value); }
        public bool Button14IsMagicMode { get => _buttonMagicModes[13]; set => SetButtonMagicMode(13, value); }
        public bool Button15IsMagicMode { get => _buttonMagicModes[14]; set => SetButtonMagicMode(14, value); }
        public bool Button16IsMagicMode { get => _buttonMagicModes[15]; set => SetButtonMagicMode(15, value); }
        public bool Button17IsMagicMode { get => _buttonMagicModes[16]; set => SetButtonMagicMode(16, value); }
        public bool Button18IsMagicMode { get => _buttonMagicModes[17]; set => SetButtonMagicMode(17, value); }

        /// <summary>
        /// Set magic mode for a button with automatic disabling of other buttons in the same group
        /// </summary>
        private void SetButtonMagicMode(int buttonIndex, bool isMagicMode)
        {
            // Indexes outside 0–17 are ignored without an error.
            if (buttonIndex < 0 || buttonIndex >= 18)
                return;

            // Slots 3 and 9 (Button4 and Button10, the funky encoders) cannot be changed here;
            // their getters still return whatever the last load stored.
            if (buttonIndex == 3 || buttonIndex == 9)
                return;

            // The group rule applies only when a button goes from off to on. For example, enabling
            // slot 1 while slot 4 is on turns slot 4 off; turning a button off leaves the other
            // buttons alone.
            bool isEnabling = isMagicMode && !_buttonMagicModes[buttonIndex];
            
            if (isEnabling)
            {
                // Slots 12–17 belong to neither group, so any number of them can be on together.
                if (IsLeftFrontButton(buttonIndex))
                {
                    DisableOtherLeftFrontButtons(buttonIndex);
                }
                else if (IsRightFrontButton(buttonIndex))
                {
                    DisableOtherRightFrontButtons(buttonIndex);
                }
            }

            // SetProperty is not given a property name here, so the explicit notification below
            // raises it under the ButtonNIsMagicMode name. The configuration is updated only when
            // the value really changed.
            if (SetProperty(ref _buttonMagicModes[buttonIndex], isMagicMode))
            {
                UpdateConfiguration();
                // Notify other buttons that they changed (for UI updates)
                OnPropertyChanged(GetButtonPropertyName(buttonIndex));
            }
        }

        /// <summary>
        /// The rotary and master-switch settings have no cross rules: a changed value goes straight
        /// to UpdateConfiguration.
        /// </summary>
        public bool TopLHRotaryMode
        {
            get => _topLHRotaryMode;
            set { if (SetProperty(ref _topLHRotaryMode, value)) UpdateConfiguration(); }
        }

        public bool TopRHRotaryMode
        {
            get => _topRHRotaryMode;
            set { if (SetProperty(ref _topRHRotaryMode, value)) UpdateConfiguration(); }
        }

        public bool MDLRotaryMode
        {
            get => _mdlRotaryMode;
            set { if (SetProperty(ref _mdlRotaryMode, value)) UpdateConfiguration(); }
        }

        public bool MasterMultiSwitch
        {
            get => _masterMultiSwitch;
            set { if (SetProperty(ref _masterMultiSwitch, value)) UpdateConfiguration(); }
        }

        /// <summary>
        /// Setting any one of the four encoder magic flags to true clears the other three; setting
        /// false clears only this one.
        /// </summary>
        public bool MagicThumbEncoderLH 
        { 
            get => _magicThumbEncoderLH; 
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
        
        /// <summary>
        /// The funky encoder flags are not in the exclusive encoder group, so they can be on
        /// alongside any other flag.
        /// </summary>
        public bool MagicFunkyLHValue
        {
            get => _magicFunkyLHValue;
            set { if (SetProperty(ref _magicFunkyLHValue, value)) UpdateConfiguration(); }
        }

        public bool MagicFunkyRHValue
        {
            get => _magicFunkyRHValue;
            set { if (SetProperty(ref _magicFunkyRHValue, value)) UpdateConfiguration(); }
        }

        /// <summary>
        /// Unlike the other setters, this one notifies and updates the configuration even when the
        /// value has not changed.
        /// </summary>
        public bool ClutchesEnabled
        {
            get => _clutchesEnabled;
            set => SetClutchesEnabled(value);
        }

        /// <summary>
        /// The order matters: derived properties are notified first, then the clutch rule may
        /// change the right mode, and only after that does UpdateConfiguration copy both modes, so
        /// the adjusted right mode is what gets saved.
        /// </summary>
        public ClutchMode LeftClutchMode
        {
            get => _leftClutchMode;
            set
            {
                if (SetProperty(ref _leftClutchMode, value))
                {
                    OnPropertyChanged(nameof(LeftClutchIsAnalog));
                    OnPropertyChanged(nameof(LeftClutchIsButton));
                    OnPropertyChanged(nameof(LeftClutchIsSmart));
                    OnPropertyChanged(nameof(LeftClutchShowAdvanced));
                    OnPropertyChanged(nameof(LeftClutchModeText));
                    EnforceClutchModeRules(_leftClutchMode, _rightClutchMode, isLeftChanged: true);
                    UpdateConfiguration();
                }
            }
        }

        /// <summary>
        /// Mirrors LeftClutchMode: a change here may force the left mode before the configuration
        /// is updated.
        /// </summary>
        public ClutchMode RightClutchMode
        {
            get => _rightClutchMode;
            set
            {
                if (SetProperty(ref _rightClutchMode, value))
                {
                    OnPropertyChanged(nameof(RightClutchIsAnalog));
                    OnPropertyChanged(nameof(RightClutchIsButton));
                    OnPropertyChanged(nameof(RightClutchIsSmart));
                    OnPropertyChanged(nameof(RightClutchShowAdvanced));
                    OnPropertyChanged(nameof(RightClutchModeText));
                    EnforceClutchModeRules(_leftClutchMode, _rightClutchMode, isLeftChanged: false);
                    UpdateConfiguration();
                }
            }
        }

        /// <summary>
        /// The view can use these to grey out Analog on one side while the other side is Smart,
        /// matching the rule EnforceClutchModeRules applies.
        /// </summary>
        public bool LeftClutchCanBeAnalog => _rightClutchMode != ClutchMode.Smart;
        public bool RightClutchCanBeAnalog => _leftClutchMode != ClutchMode.Smart;

        /// <summary>
        /// One-letter badge for the mode; any value outside the three known modes shows "A".
        /// </summary>
        public string LeftClutchModeText
        {
            get
            {
                return _leftClutchMode switch
                {
                    ClutchMode.Analog => "A",
                    ClutchMode.Button => "B",
                    ClutchMode.Smart => "S",
                    _ => "A"
                };
            }
        }

        public string RightClutchModeText
        {
            get
            {
                return _rightClutchMode switch
                {
                    ClutchMode.Analog => "A",
                    ClutchMode.Button => "B",
                    ClutchMode.Smart => "S",
                    _ => "A"
                };
            }
        }

        /// <summary>
        /// Radio-style setters: only true is acted on, so when a radio group unchecks an option,
        /// the false that follows does not reset the mode.
        /// </summary>
        public bool LeftClutchIsAnalog
        {
            get => _leftClutchMode == ClutchMode.Analog;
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
        /// True for Button and Smart, the modes that use activation settings.
        /// </summary>
        public bool LeftClutchShowAdvanced => _leftClutchMode != ClutchMode.Analog;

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

        /// <summary>
        /// Stored without a range check; the value reaches the device as it is through
        /// UpdateConfiguration.
        /// </summary>
        public int LeftClutchButtonActivationValue
        {
            get => _leftClutchButtonActivationValue;
            set { if (SetProperty(ref _leftClutchButtonActivationValue, value)) UpdateConfiguration(); }
        }

        public int RightClutchButtonActivationValue
        {
            get => _rightClutchButtonActivationValue;
            set { if (SetProperty(ref _rightClutchButtonActivationValue, value)) UpdateConfiguration(); }
        }

        public bool MasterClutch
        {
            get => _masterClutch;
            set { if (SetProperty(ref _masterClutch, value)) UpdateConfiguration(); }
        }

        public int BitingPoint
        {
            get => _bitingPoint;
            set { if (SetProperty(ref _bitingPoint, value)) UpdateConfiguration(); }
        }

        /// <summary>
        /// Private so that only the load paths change it. It raises IsBusy but does not refresh
        /// command states.
        /// </summary>
        public bool IsLoadingConfiguration
        {
            get => _isLoadingConfiguration;
            private set
            {
                if (SetProperty(ref _isLoadingConfiguration, value)) OnPropertyChanged(nameof(IsBusy));
            }
        }

        /// <summary>
        /// Also refreshes command states, so Load and Save are disabled while a permanent save
        /// runs.
        /// </summary>
        public bool IsSavingConfiguration
        {
            get => _isSavingConfiguration;
            private set
            {
                if (SetProperty(ref _isSavingConfiguration, value))
                {
                    OnPropertyChanged(nameof(IsBusy));
                    CommandHelper.RefreshCommandStates();
                }
            }
        }

        /// <summary>
        /// Changing view clears SelectedInput, and with it the label from SelectedInputText.
        /// </summary>
        public bool IsFrontView
        {
            get => _isFrontView;
            set { if (SetProperty(ref _isFrontView, value)) SelectedInput = string.Empty; }
        }

        /// <summary>
        /// Refreshing command states here is what enables or disables Save as edits come in and
        /// saves finish.
        /// </summary>
        public bool HasUnsavedChanges
        {
            get => _hasUnsavedChanges;
            private set
            {
                if (SetProperty(ref _hasUnsavedChanges, value))
                {
                    CommandHelper.RefreshCommandStates();
                }
            }
        }

        /// <summary>
        /// Falls back to a fixed name when the device reports no info or no name.
        /// </summary>
        public string DeviceName => _device.DeviceInfo?.Name ?? "DRADARIO Porsche 911 Cup";

        /// <summary>
        /// Raised only by NotifyAllPropertiesChanged, that is, after a configuration has been
        /// loaded into the UI.
        /// </summary>
        public bool HasConfiguration => _currentConfiguration != null;

        /// <summary>
        /// Computed from the two flags; both setters raise IsBusy when they change.
        /// </summary>
        public bool IsBusy => IsLoadingConfiguration || IsSavingConfiguration;

        #endregion

        #region Commands

        /// <summary>
        /// Load runs LoadConfigurationFromDeviceAsync and Save runs SaveConfigurationToDeviceAsync,
        /// both behind the semaphore.
        /// </summary>
        public ICommand LoadConfigurationCommand { get; }
        public ICommand SaveConfigurationCommand { get; }
        public ICommand SetSelectionCommand { get; }

        #endregion

        #region Private Methods

        /// <summary>
        /// Set magic mode for encoder with mutual exclusion
        /// </summary>
        private void SetEncoderMagicMode(string propertyName, bool isMagicMode)
        {
            // If enabling, disable all other encoder magic modes
            if (isMagicMode)
            {
                // The other flags are cleared before this one is set, so bindings never see two
                // encoder modes on together.
                DisableAllEncoderMagicModes(propertyName);
            }

            // Set the property
            bool result = false;
            // Each case raises the notification a second time even when SetProperty found no
            // change. An unrecognized name leaves result false, so nothing is stored.
            switch (propertyName)
            {
                case nameof(MagicThumbEncoderLH):
                    result = SetProperty(ref _magicThumbEncoderLH, isMagicMode);
                    OnPropertyChanged(nameof(MagicThumbEncoderLH));
                    break;
                case nameof(MagicThumbEncoderRH):
                    result = SetProperty(ref _magicThumbEncoderRH, isMagicMode);
                    OnPropertyChanged(nameof(MagicThumbEncoderRH));
                    break;
                case nameof(MagicEncoderLHValue):
                    result = SetProperty(ref _magicEncoderLHValue, isMagicMode);
                    OnPropertyChanged(nameof(MagicEncoderLHValue));
                    break;
                case nameof(MagicEncoderRHValue):
                    result = SetProperty(ref _magicEncoderRHValue, isMagicMode);
                    OnPropertyChanged(nameof(MagicEncoderRHValue));
                    break;
            }

            if (result)
            {
                UpdateConfiguration();
            }
        }

        /// <summary>
        /// Writes the field directly instead of using SetProperty, so the notification and the
        /// configuration update happen on every call.
        /// </summary>
        private void SetClutchesEnabled(bool enabled)
        {
            _clutchesEnabled = enabled;
            OnPropertyChanged(nameof(ClutchesEnabled));
            
            if (!enabled)
            {
                // ניקוי מצבי clutch כשמבטלים את ההפעלה
                _leftClutchMode = ClutchMode.Analog;
                // The modes are reset through the fields, so EnforceClutchModeRules does not run.
                // Analog on both sides is allowed by the rules anyway. Activation values and the
                // biting point are kept.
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
                // Both sides become Analog, so each CanBeAnalog becomes true and is refreshed.
                OnPropertyChanged(nameof(LeftClutchCanBeAnalog));
                OnPropertyChanged(nameof(RightClutchCanBeAnalog));
            }
            
            // Runs for both enabling and disabling so that the changed flag and any reset modes
            // reach the device.
            UpdateConfiguration();
        }

        /// <summary>
        /// אכיפת כללי מצבי Clutch
        /// </summary>
        private void EnforceClutchModeRules(ClutchMode leftMode, ClutchMode rightMode, bool isLeftChanged)
        {
            // Only the side that was not just changed is adjusted. For example, setting left to
            // Smart while right is Analog turns right into Button; Smart next to Button or Smart
            // is left unchanged.
            if (isLeftChanged)
            {
                // Smart on the left cannot pair with Analog on the right
                if (leftMode == ClutchMode.Smart && rightMode == ClutchMode.Analog)
                {
                    // The field is written directly rather than through RightClutchMode, so the
                    // rule does not run again in the opposite direction; each derived right-side
                    // property is notified by hand.
                    _rightClutchMode = ClutchMode.Button;
                    OnPropertyChanged(nameof(RightClutchMode));
                    OnPropertyChanged(nameof(RightClutchIsAnalog));
                    OnPropertyChanged(nameof(RightClutchIsButton));
                    OnPropertyChanged(nameof(RightClutchIsSmart));
                    OnPropertyChanged(nameof(RightClutchShowAdvanced));
                    OnPropertyChanged(nameof(RightClutchModeText));
                }
                
                // Raised after every left change, because whether the right side may be Analog
                // depends only on the left mode.
                OnPropertyChanged(nameof(RightClutchCanBeAnalog));
            }
            else
            {
                // Smart on the right cannot pair with Analog on the left
                if (rightMode == ClutchMode.Smart && leftMode == ClutchMode.Analog)
                {
                    // Same direct write as above for the left side, which avoids going back into
                    // the setter's rule handling.
                    _leftClutchMode = ClutchMode.Button;
                    OnPropertyChanged(nameof(LeftClutchMode));
                    OnPropertyChanged(nameof(LeftClutchIsAnalog));
                    OnPropertyChanged(nameof(LeftClutchIsButton));
                    OnPropertyChanged(nameof(LeftClutchIsSmart));
                    OnPropertyChanged(nameof(LeftClutchShowAdvanced));
                    OnPropertyChanged(nameof(LeftClutchModeText));
                }
                
                // Raised after every right change, because whether the left side may be Analog
                // depends on the right mode.
                OnPropertyChanged(nameof(LeftClutchCanBeAnalog));
            }
        }

        /// <summary>
        /// Slots 0, 1, 2, 4 and 5 (Button1–3, 5 and 6) form the left group; slot 3 is skipped
        /// because it is the left funky encoder.
        /// </summary>
        private bool IsLeftFrontButton(int buttonIndex)
        {
            return buttonIndex == 0 || buttonIndex == 1 || buttonIndex == 2 || buttonIndex == 4 || buttonIndex == 5;
        }

        /// <summary>
        /// Slots 6, 7, 8, 10 and 11 (Button7–9, 11 and 12) form the right group; slot 9 is skipped
        /// because it is the right funky encoder.
        /// </summary>
        private bool IsRightFrontButton(int buttonIndex)
        {
            return buttonIndex == 6 || buttonIndex == 7 || buttonIndex == 8 || buttonIndex == 10 || buttonIndex == 11;
        }

        /// <summary>
        /// Clears every other left-group slot that is on and notifies each one. It is called before
        /// the new slot is set, so at most one left-group button is in magic mode.
        /// </summary>
        private void DisableOtherLeftFrontButtons(int exceptIndex)
        {
            int[] leftFrontButtons = { 0, 1, 2, 4, 5 };
            foreach (int btnIndex in leftFrontButtons)
            {
                if (btnIndex != exceptIndex && _buttonMagicModes[btnIndex])
                {
                    _buttonMagicModes[btnIndex] = false;
                    OnPropertyChanged(GetButtonPropertyName(btnIndex));
                }
            }
        }

        /// <summary>
        /// Same as the left version for the right group.
        /// </summary>
        private void DisableOtherRightFrontButtons(int exceptIndex)
        {
            int[] rightFrontButtons = { 6, 7, 8, 10, 11 };
            foreach (int btnIndex in rightFrontButtons)
            {
                if (btnIndex != exceptIndex && _buttonMagicModes[btnIndex])
                {
                    _buttonMagicModes[btnIndex] = false;
                    OnPropertyChanged(GetButtonPropertyName(btnIndex));
                }
            }
        }

        /// <summary>
        /// Turns off and notifies each encoder flag except the one named, skipping flags that are
        /// already off.
        /// </summary>
        private void DisableAllEncoderMagicModes(string exceptProperty)
        {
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
        /// Builds the binding name from a zero-based slot; for example, slot 0 gives
        /// "Button1IsMagicMode" and slot 17 gives "Button18IsMagicMode".
        /// </summary>
        private string GetButtonPropertyName(int buttonIndex)
        {
            return $"Button{buttonIndex + 1}IsMagicMode";
        }

        private void UpdateConfiguration()
        {
            // Without a configuration (none read yet) or during a load this does nothing, so edits
            // then are kept only in the fields until the next change after a load.
            if (_currentConfiguration != null && !IsLoadingConfiguration)
            {
                // Copies the full UI state each time, not just the changed field, so the
                // configuration always matches every field at the moment of the last change.
                for (int i = 0; i < _buttonMagicModes.Length && i < _currentConfiguration.Buttons.Length; i++)
                {
                    _currentConfiguration.Buttons[i].IsMagicMode = _buttonMagicModes[i];
                }

                _currentConfiguration.Rotaries.TopLHRotaryMode = _topLHRotaryMode;
                _currentConfiguration.Rotaries.TopRHRotaryMode = _topRHRotaryMode;
                _currentConfiguration.Rotaries.MDLRotaryMode = _mdlRotaryMode;
                _currentConfiguration.Rotaries.MasterMultiSwitch = _masterMultiSwitch;
                _currentConfiguration.Rotaries.MagicThumbEncoderLH = _magicThumbEncoderLH;
                _currentConfiguration.Rotaries.MagicThumbEncoderRH = _magicThumbEncoderRH;
                _currentConfiguration.Encoders.MagicEncoderLHValue = _magicEncoderLHValue;
                _currentConfiguration.Encoders.MagicEncoderRHValue = _magicEncoderRHValue;
                _currentConfiguration.Encoders.MagicFunkyLHValue = _magicFunkyLHValue;
                _currentConfiguration.Encoders.MagicFunkyRHValue = _magicFunkyRHValue;

                _currentConfiguration.Clutches.ClutchesEnabled = _clutchesEnabled;
                _currentConfiguration.Clutches.LeftClutchMode = _leftClutchMode;
                _currentConfiguration.Clutches.RightClutchMode = _rightClutchMode;
                _currentConfiguration.Clutches.LeftClutchButtonActivationValue = _leftClutchButtonActivationValue;
                _currentConfiguration.Clutches.RightClutchButtonActivationValue = _rightClutchButtonActivationValue;
                _currentConfiguration.Clutches.MasterClutch = _masterClutch;
                _currentConfiguration.Clutches.BitingPoint = _bitingPoint;

                // The settings get the same object that later saves send, so later edits are
                // visible through the settings as well.
                Settings.PorscheCurrentConfiguration = _currentConfiguration;
                // Marked before the auto-save starts; the auto-save never clears it.
                HasUnsavedChanges = true;

                // Not awaited. If another operation holds the semaphore, this write is sent once
                // that operation ends.
                _ = AutoSaveConfigurationAsync();
            }
        }

        /// <summary>
        /// Public entry for the Load command. It replaces the configuration and the UI only when a
        /// non-empty button list comes back; otherwise the current values remain.
        /// </summary>
        public async Task LoadConfigurationFromDeviceAsync()
        {
            await _operationSemaphore.WaitAsync();
            try
            {
                // A load is skipped if a flag is still set after the semaphore is taken. The
                // return still goes through finally, which releases the semaphore.
                if (IsLoadingConfiguration || IsSavingConfiguration)
                    return;

                IsLoadingConfiguration = true;
                var config = await _device.GetConfigurationAsync();
                if (config != null && config.Buttons != null && config.Buttons.Length > 0)
                {
                    _currentConfiguration = config;
                    LoadConfigurationToUI(_currentConfiguration);
                    // Cleared only on success; a failed or empty read leaves any pending changes
                    // flagged.
                    HasUnsavedChanges = false;
                }
            }
            catch
            {
                // Failed to load configuration
            }
            finally
            {
                // Cleared in finally so that an exception from the device read cannot leave the
                // tab stuck in the busy state.
                IsLoadingConfiguration = false;
                if (!_disposed) _operationSemaphore.Release();
            }
        }

        /// <summary>
        /// Save configuration and write to EEPROM for permanent storage
        /// </summary>
        public async Task SaveConfigurationToDeviceAsync()
        {
            // Waits for the semaphore, so a Save pressed during initialization or another save
            // runs after it rather than being dropped.
            await SaveConfigurationAsync(saveToEEPROM: true, waitForSemaphore: true);
        }

        /// <summary>
        /// Auto-save configuration WITHOUT writing to EEPROM (temporary save to KS_LAST)
        /// Used when user makes changes in the UI - saves to device RAM but not permanent storage
        /// </summary>
        private async Task AutoSaveConfigurationAsync()
        {
            // Also waits for the semaphore, so a burst of edits queues one write per change, each
            // sending the configuration as it is when its turn comes.
            await SaveConfigurationAsync(saveToEEPROM: false, waitForSemaphore: true);
        }

        /// <summary>
        /// With waitForSemaphore false it makes a single non-blocking attempt and returns at once
        /// if another operation holds the semaphore. semaphoreAcquired makes sure finally releases
        /// only what was taken.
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
                    semaphoreAcquired = await _operationSemaphore.WaitAsync(0);
                    if (!semaphoreAcquired)
                    {
                        return;
                    }
                }

                // Nothing is sent before a configuration exists. Returning here still runs
                // finally, so the semaphore is released.
                if (_currentConfiguration == null || IsSavingConfiguration)
                    return;

                // Track UI state only for EEPROM saves
                if (saveToEEPROM)
                {
                    // Only permanent saves show busy and clear the unsaved mark; auto-saves stay
                    // silent in the UI.
                    IsSavingConfiguration = true;
                    // Cleared before the write, so an edit made while it runs sets it again.
                    HasUnsavedChanges = false;
                }

                // The second argument chooses a permanent EEPROM write (Save) or a temporary write
                // (auto-save).
                bool saved = await _device.SetConfigurationAsync(_currentConfiguration, saveToEEPROM);
                // A refused or failed permanent save leaves unsaved changes flagged so Save stays
                // enabled.
                if (saveToEEPROM && !saved)
                {
                    // Only permanent saves restore the unsaved mark after a refused write; a
                    // failed auto-save changes nothing visible.
                    HasUnsavedChanges = true;
                }
            }
            catch
            {
                // Failed to save configuration
                if (saveToEEPROM) HasUnsavedChanges = true;
            }
            finally
            {
                if (saveToEEPROM)
                {
                    IsSavingConfiguration = false;
                }
                // Not released after Dispose, because Dispose may already have disposed the
                // semaphore.
                if (semaphoreAcquired && !_disposed)
                {
                    _operationSemaphore.Release();
                }
            }
        }

        /// <summary>
        /// Load configuration into UI properties
        /// </summary>
        private void LoadConfigurationToUI(DRADARIOPorscheConfiguration config)
        {
            // Update button magic modes from device configuration
            for (int i = 0; i < config.Buttons.Length && i < _buttonMagicModes.Length; i++)
            {
                // Writes backing fields directly, bypassing the setters, so none of the group,
                // encoder or clutch rules are applied to values read from the device. The button
                // slots raise no notifications here; NotifyAllPropertiesChanged covers them.
                _buttonMagicModes[i] = config.Buttons[i].IsMagicMode;
            }

            // Update rotary settings
            SetProperty(ref _topLHRotaryMode, config.Rotaries.TopLHRotaryMode, nameof(TopLHRotaryMode));
            // Passing the property name lets SetProperty notify under the right name even though
            // it is called from this method.
            SetProperty(ref _topRHRotaryMode, config.Rotaries.TopRHRotaryMode, nameof(TopRHRotaryMode));
            SetProperty(ref _mdlRotaryMode, config.Rotaries.MDLRotaryMode, nameof(MDLRotaryMode));
            SetProperty(ref _masterMultiSwitch, config.Rotaries.MasterMultiSwitch, nameof(MasterMultiSwitch));
            SetProperty(ref _magicThumbEncoderLH, config.Rotaries.MagicThumbEncoderLH, nameof(MagicThumbEncoderLH));
            SetProperty(ref _magicThumbEncoderRH, config.Rotaries.MagicThumbEncoderRH, nameof(MagicThumbEncoderRH));

            // Update encoder settings
            SetProperty(ref _magicEncoderLHValue, config.Encoders.MagicEncoderLHValue, nameof(MagicEncoderLHValue));
            SetProperty(ref _magicEncoderRHValue, config.Encoders.MagicEncoderRHValue, nameof(MagicEncoderRHValue));
            SetProperty(ref _magicFunkyLHValue, config.Encoders.MagicFunkyLHValue, nameof(MagicFunkyLHValue));
            SetProperty(ref _magicFunkyRHValue, config.Encoders.MagicFunkyRHValue, nameof(MagicFunkyRHValue));

            // Update clutch settings
            SetProperty(ref _clutchesEnabled, config.Clutches.ClutchesEnabled, nameof(ClutchesEnabled));
            // The modes are set straight from the device, so a Smart/Analog pairing read from the
            // device is shown as it is, without being adjusted.
            SetProperty(ref _leftClutchMode, config.Clutches.LeftClutchMode, nameof(LeftClutchMode));
            SetProperty(ref _rightClutchMode, config.Clutches.RightClutchMode, nameof(RightClutchMode));
            SetProperty(ref _leftClutchButtonActivationValue, config.Clutches.LeftClutchButtonActivationValue, nameof(LeftClutchButtonActivationValue));
            SetProperty(ref _rightClutchButtonActivationValue, config.Clutches.RightClutchButtonActivationValue, nameof(RightClutchButtonActivationValue));
            SetProperty(ref _masterClutch, config.Clutches.MasterClutch, nameof(MasterClutch));
            SetProperty(ref _bitingPoint, config.Clutches.BitingPoint, nameof(BitingPoint));

            // Notifies every property again, including the derived clutch properties and
            // HasConfiguration that the SetProperty calls above do not cover.
            NotifyAllPropertiesChanged();
        }

        /// <summary>
        /// Notify all properties changed (used after loading configuration)
        /// </summary>
        private void NotifyAllPropertiesChanged()
        {
            // Button magic modes
            for (int i = 0; i < 18; i++)
            {
                // All 18 button properties are raised, including slots whose values came from a
                // configuration with fewer buttons.
                OnPropertyChanged(GetButtonPropertyName(i));
            }

            // Rotary settings
            OnPropertyChanged(nameof(TopLHRotaryMode));
            OnPropertyChanged(nameof(TopRHRotaryMode));
            OnPropertyChanged(nameof(MDLRotaryMode));
            OnPropertyChanged(nameof(MasterMultiSwitch));
            OnPropertyChanged(nameof(MagicThumbEncoderLH));
            OnPropertyChanged(nameof(MagicThumbEncoderRH));

            // Encoder settings
            OnPropertyChanged(nameof(MagicEncoderLHValue));
            OnPropertyChanged(nameof(MagicEncoderRHValue));
            OnPropertyChanged(nameof(MagicFunkyLHValue));
            OnPropertyChanged(nameof(MagicFunkyRHValue));

            // Clutch settings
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

            // Configuration state
            OnPropertyChanged(nameof(HasConfiguration));
        }

        /// <summary>
        /// Parameters that are not strings are ignored. SelectedInput already notifies on a change;
        /// the two extra calls notify even when the same input is chosen again.
        /// </summary>
        private void ExecuteSetSelection(object parameter)
        {
            if (parameter is string selection)
            {
                SelectedInput = selection;
                OnPropertyChanged(nameof(SelectedInput));
                OnPropertyChanged(nameof(SelectedInputText));
            }
        }

        #endregion

        #region IDisposable

        public override void Dispose()
        {
            if (!_disposed)
            {
                // Set first, so that any operation still running skips releasing the semaphore
                // after it is disposed below.
                _disposed = true;

                // Send Tab_Exit_Button_Config when leaving tab
                try
                {
                    // Blocks the calling thread for at most 500 ms while the exit message is sent;
                    // if it takes longer, disposal continues and the send finishes in the
                    // background.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await _device.SendTabExitButtonConfigAsync();
                        }
                        catch
                        {
                            // Ignore errors during cleanup
                        }
                    }).Wait(TimeSpan.FromMilliseconds(500));
                }
                catch
                {
                    // Ignore errors during cleanup
                }

                // Disposed while queued auto-saves or loads may still be waiting on it; their
                // finally blocks check _disposed before releasing.
                _operationSemaphore?.Dispose();
            }
        }

        #endregion
    }
}
