/*
 * Keeps a set of bindable fields in step with a device configuration object. It reads the
 * configuration from the device, copies it into the fields, and after each edit copies the fields
 * back into that same object and sends it in the background. An explicit save sends it again with
 * the EEPROM flag set. Tab initialization, reloads, saves and auto-saves all run under one
 * single-count semaphore, so they take turns on the device. Button and encoder slots carry a
 * MagicFlag group, and four index fields record which slot holds each group, so giving a group to
 * one slot takes it from the previous holder.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using DRADARIO.Plugin.V133.Common.Utilities;
using DRADARIO.Plugin.V133.HID;
using DRADARIO.Plugin.V133.HID.Types;

namespace DRADARIO.Plugin.V133.ViewModels
{
    /// <summary>
    /// ViewModel for the <c>Porsche 911 Cup</c> input-mapping tab.
    ///
    /// FIFO buttons[1] and buttons[8] are the FunkyLH-Push and FunkyRH-Push inputs.
    ///
    /// Each button slot (buttons[0..19]) and encoder slot (encoders[0..9]) carries a
    /// MagicFlag. MagicFlag.Off leaves the slot unassigned; MagicFlag.Group1 and
    /// MagicFlag.Group2 assign it to one of the two groups.
    ///
    /// Enforced invariant: per pool only one slot may hold Group1 and one may
    /// hold Group2.
    ///
    /// On slot selection the UI calls <see cref="ApplyArming"/>, which clears any
    /// prior occupant of the same group and writes the new MagicFlag to the chosen slot.
    ///
    /// The active slot for each group is recorded in the
    /// <see cref="_buttonG1Index"/>, <see cref="_buttonG2Index"/>,
    /// <see cref="_encoderG1Index"/>, <see cref="_encoderG2Index"/> fields.
    /// </summary>
    public class DRADARIOPorsche911CupButtonsViewModel : ViewModelBase
    {
        private readonly DRADARIOPorsche911CupDevice _device;
        /// <summary>
        /// Null until a read returns a configuration with at least one button. While it is null,
        /// UpdateConfiguration and every save path do nothing, and FunkyLHIdMagic and
        /// FunkyRHIdMagic read as false. Edits are copied into this same instance, and
        /// UpdateConfiguration also hands it to Settings.
        /// </summary>
        private DRADARIOPorscheConfiguration? _currentConfiguration;
        private bool _disposed = false;
        /// <summary>
        /// Set only while LoadConfigurationToUI copies a configuration in. During that time
        /// ApplyArming and ClearIfInGroup still update the flag arrays and group indices, but they
        /// skip their notifications and UpdateConfiguration.
        /// </summary>
        private bool _suppressNotifications;

        // ===== Rotary modes (per panel, independent) =====
        private bool _topLHRotaryMode;
        private bool _topRHRotaryMode;
        private bool _mdlRotaryMode;
        private bool _masterMultiSwitch;

        // ===== Clutches =====
        private bool _clutchesEnabled;
        private ClutchMode _leftClutchMode;
        private ClutchMode _rightClutchMode;
        private bool _masterClutch;
        /// <summary>
        /// The activation values and the biting point start at 50 and are stored as given. A valid
        /// load replaces them with the device's values.
        /// </summary>
        private int _leftClutchButtonActivationValue = 50;
        private int _rightClutchButtonActivationValue = 50;
        private int _bitingPoint = 50;
        /// <summary>
        /// Besides driving IsBusy and the command conditions, this flag blocks UpdateConfiguration.
        /// While a read is being applied, nothing is written back into the configuration or
        /// auto-saved.
        /// </summary>
        private bool _isLoadingConfiguration;
        private bool _isSavingConfiguration;
        /// <summary>
        /// Set by any edit that reaches UpdateConfiguration. Cleared by a valid load, at the end of
        /// tab initialization and at the start of an explicit save. Auto-saves leave it set, so
        /// Save stays available until an EEPROM write.
        /// </summary>
        private bool _hasUnsavedChanges;

        // ===== MDL Held/Encoder =====
        private bool _mdlSuppressButtons;
        /// <summary>
        /// Read together with _mdlSuppressButtons to give the three MDL modes; see MdlIsSwitch.
        /// </summary>
        private bool _mdlAsEncoder;

        /// <summary>
        /// The initial and maximum count are both 1, so only one device operation holds it at a
        /// time. A Release with nothing held throws SemaphoreFullException, which SafeRelease
        /// catches.
        /// </summary>
        private readonly SemaphoreSlim _operationSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Throws ArgumentNullException for a null device. The commands are built before
        /// InitializeTabAsync starts. The constructor returns while that first read is still
        /// running.
        /// </summary>
        public DRADARIOPorsche911CupButtonsViewModel(DRADARIOPorsche911CupDevice device, DRADARIOPluginSettings settings)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device));
            Settings = settings;

            // The second delegate is the enable condition: loading is offered only while neither a
            // load nor an explicit save is running. The load itself still waits for the semaphore,
            // so it queues behind tab initialization.
            LoadConfigurationCommand = new RelayCommand(
                async _ => await LoadConfigurationFromDeviceAsync(),
                _ => !IsLoadingConfiguration && !IsSavingConfiguration);

            // Save also needs HasUnsavedChanges. This is why the HasUnsavedChanges and
            // IsSavingConfiguration setters refresh the command states.
            SaveConfigurationCommand = new RelayCommand(
                async _ => await SaveConfigurationToDeviceAsync(),
                _ => HasUnsavedChanges && !IsLoadingConfiguration && !IsSavingConfiguration);

            // ExecuteSetSelection ignores any parameter that is not a string.
            SetSelectionCommand = new RelayCommand(ExecuteSetSelection);

            // Started without awaiting. Exceptions inside it are caught and logged. Once it holds
            // the semaphore, IsLoadingConfiguration keeps the load and save commands disabled
            // until it ends.
            _ = InitializeTabAsync();
        }

        /// <summary>
        /// Initializes the configuration tab with delayed reading and logging.
        /// Some firmware versions need more time to be ready after ENTER TAB.
        /// First loads data, then configures active mode (ENTER TAB BUTTON CONFIG)
        /// to ensure the device is properly prepared before user interaction.
        /// </summary>
        private async System.Threading.Tasks.Task InitializeTabAsync()
        {
            // CRITICAL: Acquire semaphore to prevent concurrent HID operations
            if (!await SafeWaitAsync())
                return;
            
            // Everything below runs while the semaphore is held, so a load or save issued
            // meanwhile waits for initialization to finish.
            try
            {
                System.Diagnostics.Debug.WriteLine("[Porsche Tab Init] ========== STARTING TAB INITIALIZATION ==========");
                
                // Raised before any device call, so UpdateConfiguration ignores edits and the
                // commands turn off while the tab is being filled.
                IsLoadingConfiguration = true;
                
                // CRITICAL: First exit any existing configuration mode to prevent
                // firmware from being confused by repeated enter commands
                try
                {
                    // This call has its own try block, so a failed exit is logged and
                    // initialization continues to the read instead of ending in the outer catch.
                    await _device.SendTabExitButtonConfigAsync();
                    await System.Threading.Tasks.Task.Delay(200);
                    System.Diagnostics.Debug.WriteLine("[Porsche Tab Init] ✓ Exited any existing config mode");
                }
                catch (Exception ex)
                {
                    // A failure here does not stop the read below; only the log records it.
                    System.Diagnostics.Debug.WriteLine($"[Porsche Tab Init] Exit mode failed (may not be active): {ex.Message}");
                }
                
                // ===== PHASE 1: OBTAIN STABLE CONFIGURATION =====
                System.Diagnostics.Debug.WriteLine("[Porsche Tab Init] Phase 1: Obtaining stable configuration...");
                
                // Additional delay if device is not ready yet
                if (_device.CurrentState != DeviceState.Connected)
                {
                    // The extra 500 ms is spent only when the device state is not Connected. The
                    // read below runs either way.
                    await System.Threading.Tasks.Task.Delay(500);
                }
                
                // Attempt to read configuration directly (first attempt optimistic)
                var config = await _device.GetConfigurationAsync();
                // A read counts as valid only when it is non-null and has a non-empty Buttons
                // array. A valid read replaces _currentConfiguration entirely. An invalid one
                // leaves the previous instance in place, which is null on a fresh tab.
                if (config != null && config.Buttons != null && config.Buttons.Length > 0)
                {
                    // SUCCESS on first attempt - configuration is stable
                    _currentConfiguration = config;
                    // IsLoadingConfiguration is still true here, so the property changes raised
                    // while the fields are filled cause no write-back or auto-save.
                    LoadConfigurationToUI(_currentConfiguration);
                    
                    System.Diagnostics.Debug.WriteLine($"[Porsche Tab Init] ✓ Config stable obtained on first attempt");
                    System.Diagnostics.Debug.WriteLine($"[Porsche Tab Init] ✓ Buttons={config.Buttons.Length}, Encoders={config.Encoders.Length}");
                    System.Diagnostics.Debug.WriteLine($"[Porsche Tab Init] Flags - TopLH={config.Rotaries?.TopLHRotaryMode}, TopRH={config.Rotaries?.TopRHRotaryMode}, MDL={config.Rotaries?.MDLRotaryMode}, Master={config.Rotaries?.MasterMultiSwitch}");
                    System.Diagnostics.Debug.WriteLine($"[Porsche Tab Init] Clutches={config.Clutches?.ClutchesEnabled}, Left={config.Clutches?.LeftClutchMode}, Right={config.Clutches?.RightClutchMode}, Master={config.Clutches?.MasterClutch}");
                    
                    // Communicate to device that we are in Button Configuration mode
                    System.Diagnostics.Debug.WriteLine("[Porsche Tab Init] Phase 2: Activating configuration mode...");
                    
                    // The enter command is sent only after a valid read has been applied. If both
                    // reads fail, it is never sent.
                    await _device.SendTabEnterButtonConfigAsync();
                    System.Diagnostics.Debug.WriteLine("[Porsche Tab Init] ✓ Button Configuration mode activated");
                    
                    System.Diagnostics.Debug.WriteLine("[Porsche Tab Init] ========== INITIALIZATION COMPLETE ==========");
                    // Returning inside the try still runs the finally, which clears the loading
                    // flag and releases the semaphore.
                    return;
                }
                
                // If first attempt failed, wait and retry once
                await System.Threading.Tasks.Task.Delay(300);
                System.Diagnostics.Debug.WriteLine("[Porsche Tab Init] Retry attempt after delay...");
                
                // Exactly one retry, made 300 ms after the first attempt, with the same validity
                // test.
                config = await _device.GetConfigurationAsync();
                if (config != null && config.Buttons != null && config.Buttons.Length > 0)
                {
                    // SUCCESS on retry
                    _currentConfiguration = config;
                    LoadConfigurationToUI(_currentConfiguration);
                    
                    System.Diagnostics.Debug.WriteLine($"[Porsche Tab Init] ✓ Config obtained on retry");
                    System.Diagnostics.Debug.WriteLine($"[Porsche Tab Init] ✓ Buttons={config.Buttons.Length}, Encoders={config.Encoders.Length}");
                    
                    // Activate configuration mode after successful retry
                    System.Diagnostics.Debug.WriteLine("[Porsche Tab Init] Phase 2: Activating configuration mode...");
                    await _device.SendTabEnterButtonConfigAsync();
                    System.Diagnostics.Debug.WriteLine("[Porsche Tab Init] ✓ Button Configuration mode activated");
                    
                    System.Diagnostics.Debug.WriteLine("[Porsche Tab Init] ========== INITIALIZATION COMPLETE ==========");
                }
                else
                {
                    // Failure leaves the fields at their previous values and the device without
                    // the enter command.
                    System.Diagnostics.Debug.WriteLine("[Porsche Tab Init] ✗ Configuration still null after retry");
                    System.Diagnostics.Debug.WriteLine("[Porsche Tab Init] ========== INITIALIZATION FAILED ==========");
                }
            }
            catch (System.Exception ex)
            {
                // Any exception ends here, including one from the enter command after a good read.
                // A configuration that was already applied stays in place.
                System.Diagnostics.Debug.WriteLine($"[Porsche Tab Init] ✗ Error: {ex.Message}");
                System.Diagnostics.Debug.WriteLine($"[Porsche Tab Init] ✗ Stack: {ex.StackTrace}");
                System.Diagnostics.Debug.WriteLine("[Porsche Tab Init] ========== INITIALIZATION FAILED ==========");
            }
            finally
            {
                // HasUnsavedChanges is cleared even when both reads failed. While no configuration
                // is loaded, edits cannot set it again, because UpdateConfiguration returns early.
                IsLoadingConfiguration = false;
                HasUnsavedChanges = false;
                SafeRelease();
            }
        }

        public DRADARIOPluginSettings Settings { get; }

        /// <summary>
        /// Selected input for displaying its image. Values: Button1-20, LeftEncoder, RightEncoder,
        /// LeftRotary, RightRotary, LeftClutch, RightClutch. Empty if no input is selected.
        /// </summary>
        private string _selectedInput = "";
        /// <summary>
        /// Holds the raw input name. SelectedInputText is raised with it because it is derived from
        /// the same field.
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

        public string SelectedInputText
        {
            get
            {
                // Maps each known input name to its display text. An empty or unknown name, for
                // example "Button21", falls to "No Input Selected".
                return _selectedInput switch
                {
                    "Button1" => "Button 1",
                    "Button2" => "Button 2",
                    "Button3" => "Button 3",
                    "Button4" => "Button 4",
                    "Button5" => "Button 5",
                    "Button6" => "Button 6",
                    "Button7" => "Button 7",
                    "Button8" => "Button 8",
                    "Button9" => "Button 9",
                    "Button10" => "Button 10",
                    "Button11" => "Button 11",
                    "Button12" => "Button 12",
                    "Button13" => "Button 13",
                    "Button14" => "Button 14",
                    "Button15" => "Button 15",
                    "Button16" => "Button 16",
                    "Button17" => "Button 17",
                    "Button18" => "Button 18",
                    "Button19" => "Button 19",
                    "Button20" => "Button 20",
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

        // ===== Button MagicFlag array (index 0-19) =====
        /// <summary>
        /// Index order is 0..19 (buttons[0..19]):
        ///   * Off    - slot not assigned to a group.
        ///   * Group1 - slot assigned to Group 1; at most one slot may hold it.
        ///   * Group2 - slot assigned to Group 2; at most one slot may hold it.
        /// </summary>
        private MagicFlag[] _buttonMagicFlags = new MagicFlag[20];       // buttons[0..19] MagicFlag
        /// <summary>
        /// Encoder property names count from 0; button names count from 1. Both arrays hold
        /// MagicFlag's zero value until a load fills them. They are only ever changed element by
        /// element, so their lengths of 20 and 10 stay fixed.
        /// </summary>
        private MagicFlag[] _encoderMagicFlags = new MagicFlag[10];      // encoders[0..9] MagicFlag

        // ===== Per-group occupant indices =====
        private int _buttonG1Index = -1;
        /// <summary>
        /// -1 means no slot in that pool holds the group. ApplyArming and ClearIfInGroup keep these
        /// in step with the flag arrays. RebuildFifoSlotsFromFlags recomputes them after a load.
        /// </summary>
        private int _buttonG2Index = -1;
        private int _encoderG1Index = -1;
        private int _encoderG2Index = -1;

        // ===== Button MagicFlag accessors =====
        public bool Button1IsMagic1
        {
            // Every button accessor pair follows this pattern, with property number N reading
            // array index N - 1. The getter compares one slot with a group. Writing true arms that
            // group on the slot. Writing false clears the slot only if it holds that same group.
            get => _buttonMagicFlags[0] == MagicFlag.Group1;
            set { if (value) ApplyArming(Pool.Buttons, 0, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 0, MagicFlag.Group1); }
        }
        public bool Button1IsMagic2
        {
            get => _buttonMagicFlags[0] == MagicFlag.Group2;
            set { if (value) ApplyArming(Pool.Buttons, 0, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 0, MagicFlag.Group2); }
        }
        /// <summary>
        /// True for either group. It has no setter and is refreshed through RaiseItemChanged.
        /// </summary>
        public bool Button1IsMagicMode => _buttonMagicFlags[0] != MagicFlag.Off;

        public bool Button2IsMagic1
        {
            get => _buttonMagicFlags[1] == MagicFlag.Group1;
            set { if (value) ApplyArming(Pool.Buttons, 1, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 1, MagicFlag.Group1); }
        }
        public bool Button2IsMagic2
        {
            get => _buttonMagicFlags[1] == MagicFlag.Group2;
            set { if (value) ApplyArming(Pool.Buttons, 1, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 1, MagicFlag.Group2); }
        }
        public bool Button2IsMagicMode => _buttonMagicFlags[1] != MagicFlag.Off;

        public bool Button3IsMagic1
        {
            get => _buttonMagicFlags[2] == MagicFlag.Group1;
            set { if (value) ApplyArming(Pool.Buttons, 2, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 2, MagicFlag.Group1); }
        }
        public bool Button3IsMagic2
        {
            get => _buttonMagicFlags[2] == MagicFlag.Group2;
            set { if (value) ApplyArming(Pool.Buttons, 2, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 2, MagicFlag.Group2); }
        }
        public bool Button3IsMagicMode => _buttonMagicFlags[2] != MagicFlag.Off;

        public bool Button4IsMagic1
        {
            get => _buttonMagicFlags[3] == MagicFlag.Group1;
            set { if (value) ApplyArming(Pool.Buttons, 3, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 3, MagicFlag.Group1); }
        }
        public bool Button4IsMagic2
        {
            get => _buttonMagicFlags[3] == MagicFlag.Group2;
            set { if (value) ApplyArming(Pool.Buttons, 3, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 3, MagicFlag.Group2); }
        }
        public bool Button4IsMagicMode => _buttonMagicFlags[3] != MagicFlag.Off;

        public bool Button5IsMagic1
        {
            get => _buttonMagicFlags[4] == MagicFlag.Group1;
            set { if (value) ApplyArming(Pool.Buttons, 4, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 4, MagicFlag.Group1); }
        }
        public bool Button5IsMagic2
        {
            get => _buttonMagicFlags[4] == MagicFlag.Group2;
            set { if (value) ApplyArming(Pool.Buttons, 4, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 4, MagicFlag.Group2); }
        }
        public bool Button5IsMagicMode => _buttonMagicFlags[4] != MagicFlag.Off;

        public bool Button6IsMagic1
        {
            get => _buttonMagicFlags[5] == MagicFlag.Group1;
            set { if (value) ApplyArming(Pool.Buttons, 5, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 5, MagicFlag.Group1); }
        }
        public bool Button6IsMagic2
        {
            get => _buttonMagicFlags[5] == MagicFlag.Group2;
            set { if (value) ApplyArming(Pool.Buttons, 5, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 5, MagicFlag.Group2); }
        }
        public bool Button6IsMagicMode => _buttonMagicFlags[5] != MagicFlag.Off;

        public bool Button7IsMagic1
        {
            get => _buttonMagicFlags[6] == MagicFlag.Group1;
            set { if (value) ApplyArming(Pool.Buttons, 6, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 6, MagicFlag.Group1); }
        }
        public bool Button7IsMagic2
        {
            get => _buttonMagicFlags[6] == MagicFlag.Group2;
            set { if (value) ApplyArming(Pool.Buttons, 6, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 6, MagicFlag.Group2); }
        }
        public bool Button7IsMagicMode => _buttonMagicFlags[6] != MagicFlag.Off;

        public bool Button8IsMagic1
        {
            get => _buttonMagicFlags[7] == MagicFlag.Group1;
            set { if (value) ApplyArming(Pool.Buttons, 7, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 7, MagicFlag.Group1); }
        }
        public bool Button8IsMagic2
        {
            get => _buttonMagicFlags[7] == MagicFlag.Group2;
            set { if (value) ApplyArming(Pool.Buttons, 7, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 7, MagicFlag.Group2); }
        }
        public bool Button8IsMagicMode => _buttonMagicFlags[7] != MagicFlag.Off;

        public bool Button9IsMagic1
        {
            get => _buttonMagicFlags[8] == MagicFlag.Group1;
            set { if (value) ApplyArming(Pool.Buttons, 8, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 8, MagicFlag.Group1); }
        }
        public bool Button9IsMagic2
        {
            get => _buttonMagicFlags[8] == MagicFlag.Group2;
            set { if (value) ApplyArming(Pool.Buttons, 8, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 8, MagicFlag.Group2); }
        }
        public bool Button9IsMagicMode => _buttonMagicFlags[8] != MagicFlag.Off;

        public bool Button10IsMagic1
        {
            get => _buttonMagicFlags[9] == MagicFlag.Group1;
            set { if (value) ApplyArming(Pool.Buttons, 9, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 9, MagicFlag.Group1); }
        }
        public bool Button10IsMagic2
        {
            get => _buttonMagicFlags[9] == MagicFlag.Group2;
            set { if (value) ApplyArming(Pool.Buttons, 9, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 9, MagicFlag.Group2); }
        }
        public bool Button10IsMagicMode => _buttonMagicFlags[9] != MagicFlag.Off;

        public bool Button11IsMagic1
        {
            get => _buttonMagicFlags[10] == MagicFlag.Group1;
            set { if (value) ApplyArming(Pool.Buttons, 10, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 10, MagicFlag.Group1); }
        }
        public bool Button11IsMagic2
        {
            get => _buttonMagicFlags[10] == MagicFlag.Group2;
            set { if (value) ApplyArming(Pool.Buttons, 10, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 10, MagicFlag.Group2); }
        }
        public bool Button11IsMagicMode => _buttonMagicFlags[10] != MagicFlag.Off;

        public bool Button12IsMagic1
        {
            get => _buttonMagicFlags[11] == MagicFlag.Group1;
            set { if (value) ApplyArming(Pool.Buttons, 11, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 11, MagicFlag.Group1); }
        }
        public bool Button12IsMagic2
        {
            get => _buttonMagicFlags[11] == MagicFlag.Group2;
            set { if (value) ApplyArming(Pool.Buttons, 11, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 11, MagicFlag.Group2); }
        }
        public bool Button12IsMagicMode => _buttonMagicFlags[11] != MagicFlag.Off;

        public bool Button13IsMagic1
        {
            get => _buttonMagicFlags[12] == MagicFlag.Group1;
            set { if (value) ApplyArming(Pool.Buttons, 12, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 12, MagicFlag.Group1); }
        }
        public bool Button13IsMagic2
        {
            get => _buttonMagicFlags[12] == MagicFlag.Group2;
            set { if (value) ApplyArming(Pool.Buttons, 12, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 12, MagicFlag.Group2); }
        }
        public bool Button13IsMagicMode => _buttonMagicFlags[12] != MagicFlag.Off;

        public bool Button14IsMagic1
        {
            get => _buttonMagicFlags[13] == MagicFlag.Group1;
            set { if (value) ApplyArming(Pool.Buttons, 13, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 13, MagicFlag.Group1); }
        }
        public bool Button14IsMagic2
        {
            get => _buttonMagicFlags[13] == MagicFlag.Group2;
            set { if (value) ApplyArming(Pool.Buttons, 13, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 13, MagicFlag.Group2); }
        }
        public bool Button14IsMagicMode => _buttonMagicFlags[13] != MagicFlag.Off;

        public bool Button15IsMagic1
        {
            get => _buttonMagicFlags[14] == MagicFlag.Group1;
            set { if (value) ApplyArming(Pool.Buttons, 14, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 14, MagicFlag.Group1); }
        }
        public bool Button15IsMagic2
        {
            get => _buttonMagicFlags[14] == MagicFlag.Group2;
            set { if (value) ApplyArming(Pool.Buttons, 14, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 14, MagicFlag.Group2); }
        }
        public bool Button15IsMagicMode => _buttonMagicFlags[14] != MagicFlag.Off;

        public bool Button16IsMagic1
        {
            get => _buttonMagicFlags[15] == MagicFlag.Group1;
            set { if (value) ApplyArming(Pool.Buttons, 15, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 15, MagicFlag.Group1); }
        }
        public bool Button16IsMagic2
        {
            get => _buttonMagicFlags[15] == MagicFlag.Group2;
            set { if (value) ApplyArming(Pool.Buttons, 15, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 15, MagicFlag.Group2); }
        }
        public bool Button16IsMagicMode => _buttonMagicFlags[15] != MagicFlag.Off;

        public bool Button17IsMagic1
        {
            get => _buttonMagicFlags[16] == MagicFlag.Group1;
            set { if (value) ApplyArming(Pool.Buttons, 16, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 16, MagicFlag.Group1); }
        }
        public bool Button17IsMagic2
        {
            get => _buttonMagicFlags[16] == MagicFlag.Group2;
            set { if (value) ApplyArming(Pool.Buttons, 16, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 16, MagicFlag.Group2); }
        }
        public bool Button17IsMagicMode => _buttonMagicFlags[16] != MagicFlag.Off;

        public bool Button18IsMagic1
        {
            get => _buttonMagicFlags[17] == MagicFlag.Group1;
            set { if (value) ApplyArming(Pool.Buttons, 17, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 17, MagicFlag.Group1); }
        }
        public bool Button18IsMagic2
        {
            get => _buttonMagicFlags[17] == MagicFlag.Group2;
            set { if (value) ApplyArming(Pool.Buttons, 17, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 17, MagicFlag.Group2); }
        }
        public bool Button18IsMagicMode => _buttonMagicFlags[17] != MagicFlag.Off;

        public bool Button19IsMagic1
        {
            get => _buttonMagicFlags[18] == MagicFlag.Group1;
            set { if (value) ApplyArming(Pool.Buttons, 18, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 18, MagicFlag.Group1); }
        }
        public bool Button19IsMagic2
        {
            get => _buttonMagicFlags[18] == MagicFlag.Group2;
            set { if (value) ApplyArming(Pool.Buttons, 18, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 18, MagicFlag.Group2); }
        }
        public bool Button19IsMagicMode => _buttonMagicFlags[18] != MagicFlag.Off;

        public bool Button20IsMagic1
        {
            get => _buttonMagicFlags[19] == MagicFlag.Group1;
            set { if (value) ApplyArming(Pool.Buttons, 19, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 19, MagicFlag.Group1); }
        }
        public bool Button20IsMagic2
        {
            get => _buttonMagicFlags[19] == MagicFlag.Group2;
            set { if (value) ApplyArming(Pool.Buttons, 19, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 19, MagicFlag.Group2); }
        }
        public bool Button20IsMagicMode => _buttonMagicFlags[19] != MagicFlag.Off;

        /// <summary>
        /// Read-only views of each button's raw flag. RaiseItemChanged raises these names after
        /// every change so bound views refresh.
        /// </summary>
        public MagicFlag Button1MagicFlag => _buttonMagicFlags[0];
        public MagicFlag Button2MagicFlag => _buttonMagicFlags[1];
        public MagicFlag Button3MagicFlag => _buttonMagicFlags[2];
        public MagicFlag Button4MagicFlag => _buttonMagicFlags[3];
        public MagicFlag Button5MagicFlag => _buttonMagicFlags[4];
        public MagicFlag Button6MagicFlag => _buttonMagicFlags[5];
        public MagicFlag Button7MagicFlag => _buttonMagicFlags[6];
        public MagicFlag Button8MagicFlag => _buttonMagicFlags[7];
        public MagicFlag Button9MagicFlag => _buttonMagicFlags[8];
        public MagicFlag Button10MagicFlag => _buttonMagicFlags[9];
        public MagicFlag Button11MagicFlag => _buttonMagicFlags[10];
        public MagicFlag Button12MagicFlag => _buttonMagicFlags[11];
        public MagicFlag Button13MagicFlag => _buttonMagicFlags[12];
        public MagicFlag Button14MagicFlag => _buttonMagicFlags[13];
        public MagicFlag Button15MagicFlag => _buttonMagicFlags[14];
        public MagicFlag Button16MagicFlag => _buttonMagicFlags[15];
        public MagicFlag Button17MagicFlag => _buttonMagicFlags[16];
        public MagicFlag Button18MagicFlag => _buttonMagicFlags[17];
        public MagicFlag Button19MagicFlag => _buttonMagicFlags[18];
        public MagicFlag Button20MagicFlag => _buttonMagicFlags[19];

        // ===== MDL Held/Encoder =====
        /// <summary>
        /// Three-state MDL settings: IsSwitch, IsEncoder, IsNoInput.
        /// _mdlSuppressButtons=false = Switch/Encoder, true = IsNoInput
        /// _mdlAsEncoder=false = IsSwitch, true = IsEncoder
        /// Mutually exclusive: only one can be true.
        /// </summary>
        public bool MdlIsSwitch
        {
            // Two fields encode three modes. If _mdlSuppressButtons is true, the mode is no input,
            // whatever _mdlAsEncoder holds. Otherwise _mdlAsEncoder chooses encoder over switch.
            // For example, suppress false and asEncoder true reads as encoder only.
            get => !_mdlSuppressButtons && !_mdlAsEncoder;
            set
            {
                // Writing false does nothing, and so does writing true when this mode is already
                // active. Only a real change into this mode raises the three MDL properties and
                // writes back.
                if (value && !MdlIsSwitch)
                {
                    _mdlSuppressButtons = false;
                    _mdlAsEncoder = false;
                    RaiseMdlModeChanged();
                    UpdateConfiguration();
                }
            }
        }

        public bool MdlIsEncoder
        {
            get => !_mdlSuppressButtons && _mdlAsEncoder;
            set
            {
                if (value && !MdlIsEncoder)
                {
                    _mdlSuppressButtons = false;
                    _mdlAsEncoder = true;
                    RaiseMdlModeChanged();
                    UpdateConfiguration();
                }
            }
        }

        public bool MdlIsNoInput
        {
            get => _mdlSuppressButtons;
            set
            {
                if (value && !MdlIsNoInput)
                {
                    // Only _mdlSuppressButtons changes, and _mdlAsEncoder is written back as it
                    // is. Leaving no-input through MdlIsSwitch or MdlIsEncoder sets both fields,
                    // so the kept value never shows in those getters.
                    _mdlSuppressButtons = true;
                    RaiseMdlModeChanged();
                    UpdateConfiguration();
                }
            }
        }

        /// <summary>
        /// All three are raised together because any write changes which one of them is true.
        /// </summary>
        private void RaiseMdlModeChanged()
        {
            OnPropertyChanged(nameof(MdlIsSwitch));
            OnPropertyChanged(nameof(MdlIsEncoder));
            OnPropertyChanged(nameof(MdlIsNoInput));
        }

        /// <summary>
        /// FunkyLH Id MagicFlag, stored in the device configuration's rotary settings.
        /// </summary>
        public bool FunkyLHIdMagic
        {
            // This value has no field of its own; it lives only in _currentConfiguration.Rotaries.
            // UpdateConfiguration therefore leaves it alone, and a reload replaces it together
            // with the configuration instance.
            get => _currentConfiguration?.Rotaries?.FunkyLHIdMagic == true;
            set
            {
                // The write is dropped when no configuration or rotary settings are loaded. An
                // unchanged value raises nothing.
                if (_currentConfiguration?.Rotaries == null) return;
                if (_currentConfiguration.Rotaries.FunkyLHIdMagic == value) return;
                _currentConfiguration.Rotaries.FunkyLHIdMagic = value;
                OnPropertyChanged(nameof(FunkyLHIdMagic));
                UpdateConfiguration();
            }
        }

        /// <summary>
        /// FunkyRH Id MagicFlag, stored in the device configuration's rotary settings.
        /// </summary>
        public bool FunkyRHIdMagic
        {
            get => _currentConfiguration?.Rotaries?.FunkyRHIdMagic == true;
            set
            {
                if (_currentConfiguration?.Rotaries == null) return;
                if (_currentConfiguration.Rotaries.FunkyRHIdMagic == value) return;
                _currentConfiguration.Rotaries.FunkyRHIdMagic = value;
                OnPropertyChanged(nameof(FunkyRHIdMagic));
                UpdateConfiguration();
            }
        }

        public string DummyMagicFlag => "0";

        /// <summary>
        /// Rotary mode, Topside LH.
        /// </summary>
        public bool TopLHRotaryMode
        {
            get => _topLHRotaryMode;
            set
            {
                // SetProperty's result gates the write-back, so choosing the current value again
                // starts no auto-save.
                if (SetProperty(ref _topLHRotaryMode, value))
                    UpdateConfiguration();
            }
        }

        /// <summary>Rotary mode, Topside RH.</summary>
        public bool TopRHRotaryMode
        {
            get => _topRHRotaryMode;
            set
            {
                if (SetProperty(ref _topRHRotaryMode, value))
                    UpdateConfiguration();
            }
        }

        /// <summary>Rotary mode, MDL.</summary>
        public bool MDLRotaryMode
        {
            get => _mdlRotaryMode;
            set
            {
                if (SetProperty(ref _mdlRotaryMode, value))
                    UpdateConfiguration();
            }
        }

        /// <summary>
        /// Master multi-switch flag, controllable from the UI.
        /// </summary>
        public bool MasterMultiSwitch
        {
            get => _masterMultiSwitch;
            set
            {
                if (SetProperty(ref _masterMultiSwitch, value))
                    UpdateConfiguration();
            }
        }

        // Encoder MagicFlag properties
        public bool Encoder0IsMagic1
        {
            // The encoder accessors follow the button pattern for the encoder pool, but the
            // property number equals the array index: Encoder0 is encoders[0].
            get => _encoderMagicFlags[0] == MagicFlag.Group1;
            set { if (value) ApplyArming(Pool.Encoders, 0, MagicFlag.Group1); else ClearIfInGroup(Pool.Encoders, 0, MagicFlag.Group1); }
        }
        public bool Encoder0IsMagic2
        {
            get => _encoderMagicFlags[0] == MagicFlag.Group2;
            set { if (value) ApplyArming(Pool.Encoders, 0, MagicFlag.Group2); else ClearIfInGroup(Pool.Encoders, 0, MagicFlag.Group2); }
        }
        public bool Encoder0IsMagicMode => _encoderMagicFlags[0] != MagicFlag.Off;

        public bool Encoder1IsMagic1
        {
            get => _encoderMagicFlags[1] == MagicFlag.Group1;
            set { if (value) ApplyArming(Pool.Encoders, 1, MagicFlag.Group1); else ClearIfInGroup(Pool.Encoders, 1, MagicFlag.Group1); }
        }
        public bool Encoder1IsMagic2
        {
            get => _encoderMagicFlags[1] == MagicFlag.Group2;
            set { if (value) ApplyArming(Pool.Encoders, 1, MagicFlag.Group2); else ClearIfInGroup(Pool.Encoders, 1, MagicFlag.Group2); }
        }
        public bool Encoder1IsMagicMode => _encoderMagicFlags[1] != MagicFlag.Off;

        public bool Encoder2IsMagic1
        {
            get => _encoderMagicFlags[2] == MagicFlag.Group1;
            set { if (value) ApplyArming(Pool.Encoders, 2, MagicFlag.Group1); else ClearIfInGroup(Pool.Encoders, 2, MagicFlag.Group1); }
        }
        public bool Encoder2IsMagic2
        {
            get => _encoderMagicFlags[2] == MagicFlag.Group2;
            set { if (value) ApplyArming(Pool.Encoders, 2, MagicFlag.Group2); else ClearIfInGroup(Pool.Encoders, 2, MagicFlag.Group2); }
        }
        public bool Encoder2IsMagicMode => _encoderMagicFlags[2] != MagicFlag.Off;

        public bool Encoder3IsMagic1
        {
            get => _encoderMagicFlags[3] == MagicFlag.Group1;
            set { if (value) ApplyArming(Pool.Encoders, 3, MagicFlag.Group1); else ClearIfInGroup(Pool.Encoders, 3, MagicFlag.Group1); }
        }
        public bool Encoder3IsMagic2
        {
            get => _encoderMagicFlags[3] == MagicFlag.Group2;
            set { if (value) ApplyArming(Pool.Encoders, 3, MagicFlag.Group2); else ClearIfInGroup(Pool.Encoders, 3, MagicFlag.Group2); }
        }
        public bool Encoder3IsMagicMode => _encoderMagicFlags[3] != MagicFlag.Off;

        public bool Encoder4IsMagic1
        {
            get => _encoderMagicFlags[4] == MagicFlag.Group1;
            set { if (value) ApplyArming(Pool.Encoders, 4, MagicFlag.Group1); else ClearIfInGroup(Pool.Encoders, 4, MagicFlag.Group1); }
        }
        public bool Encoder4IsMagic2
        {
            get => _encoderMagicFlags[4] == MagicFlag.Group2;
            set { if (value) ApplyArming(Pool.Encoders, 4, MagicFlag.Group2); else ClearIfInGroup(Pool.Encoders, 4, MagicFlag.Group2); }
        }
        public bool Encoder4IsMagicMode => _encoderMagicFlags[4] != MagicFlag.Off;

        public bool Encoder5IsMagic1
        {
            get => _encoderMagicFlags[5] == MagicFlag.Group1;
            set { if (value) ApplyArming(Pool.Encoders, 5, MagicFlag.Group1); else ClearIfInGroup(Pool.Encoders, 5, MagicFlag.Group1); }
        }
        public bool Encoder5IsMagic2
        {
            get => _encoderMagicFlags[5] == MagicFlag.Group2;
            set { if (value) ApplyArming(Pool.Encoders, 5, MagicFlag.Group2); else ClearIfInGroup(Pool.Encoders, 5, MagicFlag.Group2); }
        }
        public bool Encoder5IsMagicMode => _encoderMagicFlags[5] != MagicFlag.Off;

        public bool Encoder6IsMagic1
        {
            get => _encoderMagicFlags[6] == MagicFlag.Group1;
            set { if (value) ApplyArming(Pool.Encoders, 6, MagicFlag.Group1); else ClearIfInGroup(Pool.Encoders, 6, MagicFlag.Group1); }
        }
        public bool Encoder6IsMagic2
        {
            get => _encoderMagicFlags[6] == MagicFlag.Group2;
            set { if (value) ApplyArming(Pool.Encoders, 6, MagicFlag.Group2); else ClearIfInGroup(Pool.Encoders, 6, MagicFlag.Group2); }
        }
        public bool Encoder6IsMagicMode => _encoderMagicFlags[6] != MagicFlag.Off;

        public bool Encoder7IsMagic1
        {
            get => _encoderMagicFlags[7] == MagicFlag.Group1;
            set { if (value) ApplyArming(Pool.Encoders, 7, MagicFlag.Group1); else ClearIfInGroup(Pool.Encoders, 7, MagicFlag.Group1); }
        }
        public bool Encoder7IsMagic2
        {
            get => _encoderMagicFlags[7] == MagicFlag.Group2;
            set { if (value) ApplyArming(Pool.Encoders, 7, MagicFlag.Group2); else ClearIfInGroup(Pool.Encoders, 7, MagicFlag.Group2); }
        }
        public bool Encoder7IsMagicMode => _encoderMagicFlags[7] != MagicFlag.Off;

        public bool Encoder8IsMagic1
        {
            get => _encoderMagicFlags[8] == MagicFlag.Group1;
            set { if (value) ApplyArming(Pool.Encoders, 8, MagicFlag.Group1); else ClearIfInGroup(Pool.Encoders, 8, MagicFlag.Group1); }
        }
        public bool Encoder8IsMagic2
        {
            get => _encoderMagicFlags[8] == MagicFlag.Group2;
            set { if (value) ApplyArming(Pool.Encoders, 8, MagicFlag.Group2); else ClearIfInGroup(Pool.Encoders, 8, MagicFlag.Group2); }
        }
        public bool Encoder8IsMagicMode => _encoderMagicFlags[8] != MagicFlag.Off;

        public bool Encoder9IsMagic1
        {
            get => _encoderMagicFlags[9] == MagicFlag.Group1;
            set { if (value) ApplyArming(Pool.Encoders, 9, MagicFlag.Group1); else ClearIfInGroup(Pool.Encoders, 9, MagicFlag.Group1); }
        }
        public bool Encoder9IsMagic2
        {
            get => _encoderMagicFlags[9] == MagicFlag.Group2;
            set { if (value) ApplyArming(Pool.Encoders, 9, MagicFlag.Group2); else ClearIfInGroup(Pool.Encoders, 9, MagicFlag.Group2); }
        }
        public bool Encoder9IsMagicMode => _encoderMagicFlags[9] != MagicFlag.Off;

        // FunkyLHPush / FunkyRHPush properties (FIFO buttons[1] and buttons[8] respectively)
        public bool FunkyLHPushIsMagic1
        {
            // Aliases of Button2 at index 1. Both property families read and write the same slot,
            // so arming FunkyLHPushIsMagic1 also makes Button2IsMagic1 true. RaiseItemChanged
            // raises both families for index 1.
            get => _buttonMagicFlags[1] == MagicFlag.Group1;
            set { if (value) ApplyArming(Pool.Buttons, 1, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 1, MagicFlag.Group1); }
        }
        public bool FunkyLHPushIsMagic2
        {
            get => _buttonMagicFlags[1] == MagicFlag.Group2;
            set { if (value) ApplyArming(Pool.Buttons, 1, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 1, MagicFlag.Group2); }
        }
        public bool FunkyLHPushIsMagicMode => _buttonMagicFlags[1] != MagicFlag.Off;
        public bool FunkyRHPushIsMagic1
        {
            // The same aliasing for index 8, which Button9 also reads.
            get => _buttonMagicFlags[8] == MagicFlag.Group1;
            set { if (value) ApplyArming(Pool.Buttons, 8, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 8, MagicFlag.Group1); }
        }
        public bool FunkyRHPushIsMagic2
        {
            get => _buttonMagicFlags[8] == MagicFlag.Group2;
            set { if (value) ApplyArming(Pool.Buttons, 8, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 8, MagicFlag.Group2); }
        }
        public bool FunkyRHPushIsMagicMode => _buttonMagicFlags[8] != MagicFlag.Off;

        public MagicFlag Encoder0MagicFlag => _encoderMagicFlags[0];
        public MagicFlag Encoder1MagicFlag => _encoderMagicFlags[1];
        public MagicFlag Encoder2MagicFlag => _encoderMagicFlags[2];
        public MagicFlag Encoder3MagicFlag => _encoderMagicFlags[3];
        public MagicFlag Encoder4MagicFlag => _encoderMagicFlags[4];
        public MagicFlag Encoder5MagicFlag => _encoderMagicFlags[5];
        public MagicFlag Encoder6MagicFlag => _encoderMagicFlags[6];
        public MagicFlag Encoder7MagicFlag => _encoderMagicFlags[7];
        public MagicFlag Encoder8MagicFlag => _encoderMagicFlags[8];
        public MagicFlag Encoder9MagicFlag => _encoderMagicFlags[9];
        /// <summary>
        /// These two read the same slots as Button2MagicFlag and Button9MagicFlag.
        /// </summary>
        public MagicFlag FunkyLHPushMagicFlag => _buttonMagicFlags[1];
        public MagicFlag FunkyRHPushMagicFlag => _buttonMagicFlags[8];

        // ===== Clutches =====
        public bool ClutchesEnabled
        {
            get => _clutchesEnabled;
            // Routed through SetClutchesEnabled, which raises notifications and writes back even
            // when the value has not changed.
            set => SetClutchesEnabled(value);
        }

        public ClutchMode LeftClutchMode
        {
            get => _leftClutchMode;
            set
            {
                // The five derived properties are raised by hand because they are computed from
                // _leftClutchMode, not stored.
                if (SetProperty(ref _leftClutchMode, value))
                {
                    OnPropertyChanged(nameof(LeftClutchIsAnalog));
                    OnPropertyChanged(nameof(LeftClutchIsButton));
                    OnPropertyChanged(nameof(LeftClutchIsSmart));
                    OnPropertyChanged(nameof(LeftClutchShowAdvanced));
                    OnPropertyChanged(nameof(LeftClutchModeText));
                    // Runs after the field is updated, with both current modes, so it can force
                    // the other side off Analog. UpdateConfiguration follows and sends both sides
                    // in one write.
                    EnforceClutchModeRules(_leftClutchMode, _rightClutchMode, isLeftChanged: true);
                    UpdateConfiguration();
                }
            }
        }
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
        /// A side may be Analog only while the other side is not Smart. EnforceClutchModeRules
        /// raises these after each mode change.
        /// </summary>
        public bool LeftClutchCanBeAnalog => _rightClutchMode != ClutchMode.Smart;
        public bool RightClutchCanBeAnalog => _leftClutchMode != ClutchMode.Smart;

        /// <summary>
        /// Single-letter badges. Any ClutchMode value outside the three listed also shows "A".
        /// </summary>
        public string LeftClutchModeText => _leftClutchMode switch
        {
            ClutchMode.Analog => "A",
            ClutchMode.Button => "B",
            ClutchMode.Smart => "S",
            _ => "A"
        };

        public string RightClutchModeText => _rightClutchMode switch
        {
            ClutchMode.Analog => "A",
            ClutchMode.Button => "B",
            ClutchMode.Smart => "S",
            _ => "A"
        };

        public bool LeftClutchIsAnalog
        {
            get => _leftClutchMode == ClutchMode.Analog;
            // Only a true write changes the mode, and it goes through LeftClutchMode so the rules
            // and the write-back run. Writing false does nothing.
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
        /// The advanced settings show for Button and Smart and are hidden only for Analog.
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
            set
            {
                // MasterClutchIsLH and MasterClutchIsRH are two views of this one bool: false
                // means LH, true means RH. Both are raised together with it.
                if (SetProperty(ref _masterClutch, value))
                {
                    OnPropertyChanged(nameof(MasterClutchIsLH));
                    OnPropertyChanged(nameof(MasterClutchIsRH));
                    UpdateConfiguration();
                }
            }
        }
        public bool MasterClutchIsLH
        {
            get => !_masterClutch;
            // Writing false to either view does nothing. Only choosing a side changes
            // MasterClutch.
            set { if (value) MasterClutch = false; }
        }
        public bool MasterClutchIsRH
        {
            get => _masterClutch;
            set { if (value) MasterClutch = true; }
        }

        /// <summary>
        /// Stored and sent as given; no range is applied here.
        /// </summary>
        public int BitingPoint
        {
            get => _bitingPoint;
            set { if (SetProperty(ref _bitingPoint, value)) UpdateConfiguration(); }
        }

        public bool IsLoadingConfiguration
        {
            get => _isLoadingConfiguration;
            private set
            {
                // IsBusy is derived from both flags, so it is raised whenever either one changes.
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
                    // Refresh command states when IsSavingConfiguration changes
                    // This ensures buttons are properly enabled/disabled
                    OnPropertyChanged(nameof(IsBusy));
                    DRADARIO.Plugin.V133.Common.Utilities.CommandHelper.RefreshCommandStates();
                }
            }
        }

        private bool _isFrontView = true;  // true = Front view, false = Back view

        public bool IsFrontView
        {
            get => _isFrontView;
            set
            {
                // SetProperty gates this, so the selection is cleared only when the view actually
                // changes.
                if (SetProperty(ref _isFrontView, value))
                {
                    // Clear selection when switching views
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
                    // Refresh command states when HasUnsavedChanges changes
                    // This ensures save button enables as soon as user makes changes
                    DRADARIO.Plugin.V133.Common.Utilities.CommandHelper.RefreshCommandStates();
                }
            }
        }

        /// <summary>
        /// Falls back to a fixed label when the device reports no info or no name.
        /// </summary>
        public string DeviceName => _device.DeviceInfo?.Name ?? "DRADARIO Mission Sim";
        public bool HasConfiguration => _currentConfiguration != null;
        public bool IsBusy => IsLoadingConfiguration || IsSavingConfiguration;
        
        /// <summary>
        /// Looked up again on every read of the image properties below, from the device's vendor
        /// and product ids.
        /// </summary>
        private DeviceArtworkSet Artwork => DeviceArtwork.For(_device.VendorId, _device.ProductId);

        public string? FrontImagePath => Artwork.FrontImagePath;
        public string? BackImagePath => Artwork.BackImagePath;
        public string? BackNoClutchImagePath => Artwork.BackNoClutchImagePath;
        public bool HasFrontImage => !string.IsNullOrEmpty(FrontImagePath);
        public bool HasBackImage => !string.IsNullOrEmpty(BackImagePath);
        public bool HasBackNoClutchImage => !string.IsNullOrEmpty(BackNoClutchImagePath);
        /// <summary>
        /// When both images exist, exactly one of these two is true, chosen by ClutchesEnabled.
        /// SetClutchesEnabled and NotifyAllPropertiesChanged raise both.
        /// </summary>
        public bool ShowBackImageWithClutch => HasBackImage && ClutchesEnabled;
        public bool ShowBackImageWithoutClutch => HasBackNoClutchImage && !ClutchesEnabled;

        public ICommand LoadConfigurationCommand { get; }
        public ICommand SaveConfigurationCommand { get; }
        public ICommand SetSelectionCommand { get; }

        // ===== Arming Pools (slot index validity bounds) =====
        /// <summary>
        /// Buttons pool size is 20 (buttons[0..19]); encoders pool size is 10.
        /// The arming pool dispatcher below sanity-checks the supplied index
        /// against the corresponding pool size before honouring it.
        /// </summary>
        private enum Pool { Buttons, Encoders }

        /// <summary>
        /// Resolves the per-pool MagicFlag array. Slot indices stay inside
        /// their pool's bounds; group assignment is encoded in the per-slot
        /// MagicFlag array.
        /// </summary>
        private MagicFlag[] FlagArrayFor(Pool pool)
        {
            // Returns the field's array itself, so writing through the result changes the pool's
            // stored flags.
            return pool == Pool.Buttons ? _buttonMagicFlags : _encoderMagicFlags;
        }

        /// <summary>
        /// Makes index the only holder of group within the pool. Trace for buttons with Group1 on 4
        /// and Group2 on 9, arming index 9 as Group1. The cross check sets _buttonG2Index to -1.
        /// The previous Group1 holder, slot 4, is set Off. Slot 9 becomes Group1 and _buttonG1Index
        /// becomes 9. Slots 9 and 4 are then raised, and the configuration is written back.
        /// </summary>
        private void ApplyArming(Pool pool, int index, MagicFlag group)
        {
            // Off, or any other value, is not a group here; clearing goes through ClearIfInGroup.
            if (group != MagicFlag.Group1 && group != MagicFlag.Group2)
            {
                return;
            }

            var flags = FlagArrayFor(pool);

            // Sanity-check the index inside the dispatcher.
            if (index < 0 || index >= flags.Length) return;

            // Copies of the holders taken before any change. The checks below use these copies
            // while the fields are being updated.
            int g1 = pool == Pool.Buttons ? _buttonG1Index : _encoderG1Index;
            int g2 = pool == Pool.Buttons ? _buttonG2Index : _encoderG2Index;

            // If the user clicks the live slot again (re-applies the same
            // group) there's nothing to do: the slot keeps its MagicFlag and
            // the live index already points to it.
            if (group == MagicFlag.Group1 && g1 == index) return;
            if (group == MagicFlag.Group2 && g2 == index) return;

            // Slots whose state changes besides the chosen one: the previous
            // occupant of the chosen group, and the chosen slot's other group.
            int clearedPrior = -1;
            int clearedCross = -1;

            // If the new group is g1, but slot index was previously selected as g2 -> drop the
            // Group2 back-pointer, because the slot moves to Group1.
            if (group == MagicFlag.Group1 && g2 == index)
            {
                // The slot's flag is overwritten below, so only the other group's index needs
                // clearing. The slot is recorded so it is raised again.
                clearedCross = index;
                if (pool == Pool.Buttons) _buttonG2Index = -1;
                else _encoderG2Index = -1;
            }
            // Mirrored move for g2.
            else if (group == MagicFlag.Group2 && g1 == index)
            {
                clearedCross = index;
                if (pool == Pool.Buttons) _buttonG1Index = -1;
                else _encoderG1Index = -1;
            }

            int prior = group == MagicFlag.Group1 ? g1 : g2;
            // The previous holder of the chosen group loses its flag. A value of -1 means the
            // group was free, and nothing is cleared.
            if (prior != -1 && prior != index)
            {
                clearedPrior = prior;
                flags[prior] = MagicFlag.Off;
            }

            // Written after the previous holder is cleared, so the array now holds this group on
            // this slot alone.
            flags[index] = group;
            if (group == MagicFlag.Group1)
            {
                if (pool == Pool.Buttons) _buttonG1Index = index;
                else _encoderG1Index = index;
            }
            else
            {
                if (pool == Pool.Buttons) _buttonG2Index = index;
                else _encoderG2Index = index;
            }

            // The flags and indices are already updated at this point, so a suppressed call still
            // keeps one holder per group. Only the notifications and the write-back are skipped.
            if (_suppressNotifications) return;

            // In the cross case, clearedCross equals index, so the same slot is raised a second
            // time.
            RaiseItemChanged(pool, index);
            if (clearedPrior != -1) RaiseItemChanged(pool, clearedPrior);
            if (clearedCross != -1) RaiseItemChanged(pool, clearedCross);
            UpdateConfiguration();
        }

        /// <summary>
        /// Clears the live-channel back-pointer held by the named group, and
        /// flips the matching slot to MagicFlag.Off. No other slot is affected.
        /// </summary>
        private void ClearIfInGroup(Pool pool, int index, MagicFlag group)
        {
            // Undoes one group on one slot. For example, writing false to Button3IsMagic1 while
            // slot 2 holds Group2 leaves everything untouched, because the flag does not match.
            var flags = FlagArrayFor(pool);

            // Sanity-check the index against the corresponding pool size.
            if (index < 0 || index >= flags.Length) return;
            // This check also stops a false write from one group's accessor from resetting the
            // other group's holder index.
            if (flags[index] != group) return;

            flags[index] = MagicFlag.Off;
            if (group == MagicFlag.Group1)
            {
                if (pool == Pool.Buttons) _buttonG1Index = -1;
                else _encoderG1Index = -1;
            }
            else
            {
                if (pool == Pool.Buttons) _buttonG2Index = -1;
                else _encoderG2Index = -1;
            }

            if (_suppressNotifications) return;

            RaiseItemChanged(pool, index);
            UpdateConfiguration();
        }

        // Raises the WPF property changed notifications for a single arming item
        // (button or encoder).
        private void RaiseItemChanged(Pool pool, int index)
        {
            // The property names are built as strings, so a renamed accessor must keep this
            // pattern. Buttons add 1, so index 0 raises the Button1 names. Encoders do not, so
            // index 0 raises the Encoder0 names.
            if (pool == Pool.Buttons)
            {
                OnPropertyChanged($"Button{index + 1}IsMagic1");
                OnPropertyChanged($"Button{index + 1}IsMagic2");
                OnPropertyChanged($"Button{index + 1}IsMagicMode");
                OnPropertyChanged($"Button{index + 1}MagicFlag");

                // Dedicated Funky Push buttons (FIFO index 1 and 8) mirror those button slots.
                if (index == 1)
                {
                    // Slots 1 and 8 also have Funky push aliases, whose names must be raised for
                    // their bindings to refresh.
                    OnPropertyChanged(nameof(FunkyLHPushIsMagic1));
                    OnPropertyChanged(nameof(FunkyLHPushIsMagic2));
                    OnPropertyChanged(nameof(FunkyLHPushIsMagicMode));
                    OnPropertyChanged(nameof(FunkyLHPushMagicFlag));
                }
                else if (index == 8)
                {
                    OnPropertyChanged(nameof(FunkyRHPushIsMagic1));
                    OnPropertyChanged(nameof(FunkyRHPushIsMagic2));
                    OnPropertyChanged(nameof(FunkyRHPushIsMagicMode));
                    OnPropertyChanged(nameof(FunkyRHPushMagicFlag));
                }
            }
            else
            {
                OnPropertyChanged($"Encoder{index}IsMagic1");
                OnPropertyChanged($"Encoder{index}IsMagic2");
                OnPropertyChanged($"Encoder{index}IsMagicMode");
                OnPropertyChanged($"Encoder{index}MagicFlag");
            }
        }

        /// <summary>
        /// Recomputes <see cref="_buttonG1Index"/>, <see cref="_buttonG2Index"/>,
        /// <see cref="_encoderG1Index"/>, <see cref="_encoderG2Index"/> from the
        /// per-slot MagicFlag arrays. Used after a load.
        /// </summary>
        private void RebuildFifoSlotsFromFlags()
        {
            // Scans each pool in index order and takes the first slot holding each group. For
            // example, buttons loaded with Group1 on slots 3 and 7 and Group2 on slot 5 give
            // _buttonG1Index 3 and _buttonG2Index 5. A pool with no Group2 slot keeps -1.
            _buttonG1Index = _buttonG2Index = -1;
            for (int i = 0; i < _buttonMagicFlags.Length; i++)
            {
                if (_buttonMagicFlags[i] == MagicFlag.Group1 && _buttonG1Index == -1) _buttonG1Index = i;
                else if (_buttonMagicFlags[i] == MagicFlag.Group2 && _buttonG2Index == -1) _buttonG2Index = i;
            }

            _encoderG1Index = _encoderG2Index = -1;
            for (int i = 0; i < _encoderMagicFlags.Length; i++)
            {
                if (_encoderMagicFlags[i] == MagicFlag.Group1 && _encoderG1Index == -1) _encoderG1Index = i;
                else if (_encoderMagicFlags[i] == MagicFlag.Group2 && _encoderG2Index == -1) _encoderG2Index = i;
            }
        }

        // ===== Clutches: enable/disable and conditional reset =====
        private void SetClutchesEnabled(bool enabled)
        {
            // Unlike the other setters, there is no change check. The field, the notifications,
            // the settings callback and the write-back all run on every assignment.
            _clutchesEnabled = enabled;
            OnPropertyChanged(nameof(ClutchesEnabled));
            OnPropertyChanged(nameof(ShowBackImageWithClutch));
            OnPropertyChanged(nameof(ShowBackImageWithoutClutch));
            Settings?.NotifyPorscheClutchesEnabledChanged();
            // Disabling resets both modes to Analog and the master to LH (false) through the
            // fields. This bypasses the mode setters, so EnforceClutchModeRules and their own
            // write-backs do not run; both sides Analog already satisfies the Smart rule. The
            // activation values and the biting point keep their values.
            if (!enabled)
            {
                // When disabling: reset all sub-modes to default and recalculate dependent properties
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
                OnPropertyChanged(nameof(MasterClutchIsLH));
                OnPropertyChanged(nameof(MasterClutchIsRH));
                OnPropertyChanged(nameof(LeftClutchModeText));
                OnPropertyChanged(nameof(RightClutchModeText));
                OnPropertyChanged(nameof(LeftClutchCanBeAnalog));
                OnPropertyChanged(nameof(RightClutchCanBeAnalog));
            }
            // One write-back covers the enable flag and any reset above.
            UpdateConfiguration();
        }

        // ===== Clutches: mutual exclusion between LH/RH =====
        private void EnforceClutchModeRules(ClutchMode leftMode, ClutchMode rightMode, bool isLeftChanged)
        {
            // Trace: left set to Smart while right is Analog makes right Button, raises its
            // dependent properties and turns RightClutchCanBeAnalog false. Left set to Smart while
            // right is Button changes nothing, but RightClutchCanBeAnalog is still raised.
            if (isLeftChanged)
            {
                // Left changed to Smart -> Right may not stay Analog
                if (leftMode == ClutchMode.Smart && rightMode == ClutchMode.Analog)
                {
                    // The field is written directly, not through RightClutchMode. The rule
                    // therefore does not run again for the right side, and no second write-back is
                    // queued; the caller's UpdateConfiguration sends both modes.
                    _rightClutchMode = ClutchMode.Button;
                    OnPropertyChanged(nameof(RightClutchMode));
                    OnPropertyChanged(nameof(RightClutchIsAnalog));
                    OnPropertyChanged(nameof(RightClutchIsButton));
                    OnPropertyChanged(nameof(RightClutchIsSmart));
                    OnPropertyChanged(nameof(RightClutchShowAdvanced));
                    OnPropertyChanged(nameof(RightClutchModeText));
                }
                OnPropertyChanged(nameof(RightClutchCanBeAnalog));
            }
            else
            {
                // Right changed to Smart -> Left may not stay Analog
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

        /// <summary>
        /// Maps a zero-based index to its IsMagicMode property name, for example 0 to
        /// "Button1IsMagicMode".
        /// </summary>
        private string GetButtonPropertyName(int buttonIndex) => $"Button{buttonIndex + 1}IsMagicMode";

        /// <summary>
        /// Copies every field into _currentConfiguration, hands it to Settings, marks unsaved
        /// changes and starts a background write without EEPROM. Each loop stops at the shorter of
        /// the field array and the configuration array, so a configuration with 16 buttons receives
        /// flags 0 to 15 only.
        /// </summary>
        private void UpdateConfiguration()
        {
            // Does nothing without a loaded configuration or while a read is being applied. This
            // keeps LoadConfigurationToUI from sending the device's own values back to it.
            if (_currentConfiguration != null && !IsLoadingConfiguration)
            {
                // Copy per-slot MagicFlags into the configuration.
                for (int i = 0; i < _buttonMagicFlags.Length && i < _currentConfiguration.Buttons.Length; i++)
                    _currentConfiguration.Buttons[i].MagicFlag = _buttonMagicFlags[i];
                for (int i = 0; i < _encoderMagicFlags.Length && i < _currentConfiguration.Encoders.Length; i++)
                    _currentConfiguration.Encoders[i].MagicFlag = _encoderMagicFlags[i];

                // FunkyLHIdMagic and FunkyRHIdMagic are not copied here; their setters write into
                // Rotaries directly.
                _currentConfiguration.Rotaries.TopLHRotaryMode = _topLHRotaryMode;
                _currentConfiguration.Rotaries.TopRHRotaryMode = _topRHRotaryMode;
                _currentConfiguration.Rotaries.MDLRotaryMode = _mdlRotaryMode;
                _currentConfiguration.Rotaries.MasterMultiSwitch = _masterMultiSwitch;
                _currentConfiguration.Rotaries.MdlSuppressButtons = _mdlSuppressButtons;
                _currentConfiguration.Rotaries.MdlAsEncoder = _mdlAsEncoder;

                _currentConfiguration.Clutches.ClutchesEnabled = _clutchesEnabled;
                _currentConfiguration.Clutches.LeftClutchMode = _leftClutchMode;
                _currentConfiguration.Clutches.RightClutchMode = _rightClutchMode;
                _currentConfiguration.Clutches.LeftClutchButtonActivationValue = _leftClutchButtonActivationValue;
                _currentConfiguration.Clutches.RightClutchButtonActivationValue = _rightClutchButtonActivationValue;
                _currentConfiguration.Clutches.MasterClutch = _masterClutch;
                _currentConfiguration.Clutches.BitingPoint = _bitingPoint;

                // Settings receives a reference to the same instance, so later edits to the
                // configuration are visible there too.
                Settings.PorscheCurrentConfiguration = _currentConfiguration;
                // Set before the auto-save starts. The auto-save does not clear it; only an
                // explicit save or a load does.
                HasUnsavedChanges = true;
                // The auto-save waits for the semaphore, so while a load, save or initialization
                // holds it, this change is sent once that operation ends.
                _ = AutoSaveConfigurationAsync();
            }
        }

        /// <summary>
        /// Replaces the fields with the device's current configuration, but only when the read is
        /// valid. An invalid read leaves the fields and _currentConfiguration untouched.
        /// </summary>
        public async Task LoadConfigurationFromDeviceAsync()
        {
            if (!await SafeWaitAsync())
                return;
                
            try
            {
                // Returning here still runs the finally below, which releases the semaphore.
                if (IsLoadingConfiguration || IsSavingConfiguration)
                    return;
                    
                IsLoadingConfiguration = true;
                // Unlike initialization, this makes a single read with no delay or retry.
                var config = await _device.GetConfigurationAsync();
                
                // GUARD: Only apply if configuration is valid (has actual data)
                // This prevents resetting user changes if the read was stale/invalid
                if (config != null && config.Buttons != null && config.Buttons.Length > 0)
                {
                    System.Diagnostics.Debug.WriteLine($"[Porsche Tab] Loading fresh config: Buttons={config.Buttons.Length}, Encoders={config.Encoders.Length}");
                    // The previous instance is replaced. Settings keeps pointing at the old one
                    // until the next edit calls UpdateConfiguration.
                    _currentConfiguration = config;
                    LoadConfigurationToUI(_currentConfiguration);
                    // Fresh device state has nothing unsaved, so Save is disabled until the next
                    // edit.
                    HasUnsavedChanges = false;
                    System.Diagnostics.Debug.WriteLine($"[Porsche Tab] Applied fresh config - TopLH={config.Rotaries?.TopLHRotaryMode}, TopRH={config.Rotaries?.TopRHRotaryMode}, MDL={config.Rotaries?.MDLRotaryMode}, Master={config.Rotaries?.MasterMultiSwitch}, Clutches={config.Clutches?.ClutchesEnabled}, Left={config.Clutches?.LeftClutchMode}, Right={config.Clutches?.RightClutchMode}, Master={config.Clutches?.MasterClutch}");
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine("[Porsche Tab] No valid config from device, skipping UI refresh");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[Porsche Tab] Load configuration failed: {ex.Message}");
                System.Diagnostics.Debug.WriteLine($"[Porsche Tab] Stack trace: {ex.StackTrace}");
            }
            finally
            {
                // The flag drops only after LoadConfigurationToUI has finished, so the property
                // changes it raised could not start a write-back.
                IsLoadingConfiguration = false;
                SafeRelease();
            }
        }

        /// <summary>
        /// Awaits the whole write, including any wait for an operation that already holds the
        /// semaphore.
        /// </summary>
        public async Task SaveConfigurationToDeviceAsync()
        {
            // An explicit save waits for the semaphore and runs after any operation in progress.
            await SaveConfigurationAsync(saveToEEPROM: true);
        }

        /// <summary>
        /// Auto-save method that sends configuration to device without persisting to EEPROM.
        /// This is used when user makes changes in the UI to provide real-time feedback.
        /// Only explicit Save via 'SaveConfigurationToDeviceAsync' persists to EEPROM.
        /// </summary>
        private async Task AutoSaveConfigurationAsync()
        {
            // Queues behind the write in flight, so the last edit of a burst is always sent.
            await SaveConfigurationAsync(saveToEEPROM: false, waitForSemaphore: true);
        }

        /// <summary>
        /// Sends _currentConfiguration to the device under the semaphore. With waitForSemaphore
        /// false, it tries once without waiting and gives up if another operation holds the
        /// semaphore.
        /// </summary>
        private async Task SaveConfigurationAsync(bool saveToEEPROM, bool waitForSemaphore = true)
        {
            // Tracked so that the finally releases only a semaphore this call actually took.
            bool semaphoreAcquired = false;
            try
            {
                if (waitForSemaphore)
                {
                    semaphoreAcquired = await SafeWaitAsync();
                    if (!semaphoreAcquired)
                        return;
                }
                else
                {
                    semaphoreAcquired = await SafeWaitAsyncImmediate();
                    if (!semaphoreAcquired)
                        return;
                }
                
                // These checks return after the semaphore was taken, so the finally still releases
                // it.
                if (_currentConfiguration == null)
                    return;

                if (IsSavingConfiguration)
                    return;

                // Only an EEPROM save sets IsSavingConfiguration and changes HasUnsavedChanges;
                // auto-saves leave both alone.
                if (saveToEEPROM)
                {
                    IsSavingConfiguration = true;
                    // Cleared before the write, so an edit made while it runs sets it again.
                    HasUnsavedChanges = false;
                }

                System.Diagnostics.Debug.WriteLine($"[Porsche Tab] {(saveToEEPROM ? "Saving" : "Auto-saving")} configuration: TopLH={_currentConfiguration.Rotaries.TopLHRotaryMode}, TopRH={_currentConfiguration.Rotaries.TopRHRotaryMode}, MDL={_currentConfiguration.Rotaries.MDLRotaryMode}, Master={_currentConfiguration.Rotaries.MasterMultiSwitch}, Clutches={_currentConfiguration.Clutches.ClutchesEnabled}, Left={_currentConfiguration.Clutches.LeftClutchMode}, Right={_currentConfiguration.Clutches.RightClutchMode}, Master={_currentConfiguration.Clutches.MasterClutch}");
                // Sends the whole configuration object, passing saveToEEPROM through to the device
                // call.
                bool saved = await _device.SetConfigurationAsync(_currentConfiguration, saveToEEPROM);
                
                // If the send is refused or throws, HasUnsavedChanges is set again and Save stays
                // available.
                if (saveToEEPROM && !saved)
                {
                    HasUnsavedChanges = true;
                }
                System.Diagnostics.Debug.WriteLine($"[Porsche Tab] {(saveToEEPROM ? "Configuration saved" : "Configuration auto-saved")} successfully");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[Porsche Tab] {(saveToEEPROM ? "Save" : "Auto-save")} configuration failed: {ex.Message}");
                System.Diagnostics.Debug.WriteLine($"[Porsche Tab] Stack trace: {ex.StackTrace}");
                // For an EEPROM save, a thrown send is handled like a refused one. A failed
                // auto-save is only logged.
                if (saveToEEPROM) HasUnsavedChanges = true;
            }
            finally
            {
                // IsSavingConfiguration goes false before the semaphore is released, and its
                // setter refreshes the command states.
                if (saveToEEPROM)
                {
                    IsSavingConfiguration = false;
                }
                if (semaphoreAcquired)
                    SafeRelease();
            }
        }

        /// <summary>
        /// Copies a configuration into the fields without going through the public setters, so no
        /// rules, write-backs or auto-saves fire. Both callers run it while IsLoadingConfiguration
        /// is true. The flags are copied up to the shorter length, so slots the configuration lacks
        /// keep their previous flags. The group indices are then rebuilt from the result.
        /// </summary>
        private void LoadConfigurationToUI(DRADARIOPorscheConfiguration config)
        {
            // Guards the arming helpers while the copy runs. It is reset in finally, so an
            // exception during the copy cannot leave it on.
            _suppressNotifications = true;
            try
            {
                // Load Button MagicFlags
                for (int i = 0; i < config.Buttons.Length && i < _buttonMagicFlags.Length; i++)
                    _buttonMagicFlags[i] = config.Buttons[i].MagicFlag;

                // Load Encoder MagicFlags
                for (int i = 0; i < config.Encoders.Length && i < _encoderMagicFlags.Length; i++)
                    _encoderMagicFlags[i] = config.Encoders[i].MagicFlag;

                // Derive current group occupants from the reloaded MagicFlags.
                RebuildFifoSlotsFromFlags();

                // Load Rotaries
                SetProperty(ref _topLHRotaryMode, config.Rotaries.TopLHRotaryMode);
                SetProperty(ref _topRHRotaryMode, config.Rotaries.TopRHRotaryMode);
                SetProperty(ref _mdlRotaryMode, config.Rotaries.MDLRotaryMode);
                SetProperty(ref _masterMultiSwitch, config.Rotaries.MasterMultiSwitch);
                // The MDL fields are plain assignments. Their three derived properties are raised
                // later by NotifyAllPropertiesChanged.
                _mdlSuppressButtons = config.Rotaries.MdlSuppressButtons;
                _mdlAsEncoder = config.Rotaries.MdlAsEncoder;

                // Load Clutches
                SetProperty(ref _clutchesEnabled, config.Clutches.ClutchesEnabled);
                SetProperty(ref _leftClutchMode, config.Clutches.LeftClutchMode);
                SetProperty(ref _rightClutchMode, config.Clutches.RightClutchMode);
                SetProperty(ref _leftClutchButtonActivationValue, config.Clutches.LeftClutchButtonActivationValue);
                SetProperty(ref _rightClutchButtonActivationValue, config.Clutches.RightClutchButtonActivationValue);
                SetProperty(ref _masterClutch, config.Clutches.MasterClutch);
                SetProperty(ref _bitingPoint, config.Clutches.BitingPoint);
            }
            finally
            {
                _suppressNotifications = false;
            }
            // Runs after the flag is cleared and raises every bound property once, so the view
            // matches the loaded state.
            NotifyAllPropertiesChanged();
        }

        /// <summary>
        /// Notify WPF of changes to all properties (used after load)
        /// </summary>
        private void NotifyAllPropertiesChanged()
        {
            // Button MagicFlags
            for (int i = 0; i < 20; i++)
            {
                // The loops count 20 buttons and 10 encoders, matching the array sizes; the two
                // must change together.
                OnPropertyChanged($"Button{i + 1}IsMagic1");
                OnPropertyChanged($"Button{i + 1}IsMagic2");
                OnPropertyChanged($"Button{i + 1}IsMagicMode");
                OnPropertyChanged($"Button{i + 1}MagicFlag");
            }

            // Rotaries
            OnPropertyChanged(nameof(TopLHRotaryMode));
            OnPropertyChanged(nameof(TopRHRotaryMode));
            OnPropertyChanged(nameof(MDLRotaryMode));
            OnPropertyChanged(nameof(MasterMultiSwitch));
            OnPropertyChanged(nameof(MdlIsSwitch));
            OnPropertyChanged(nameof(MdlIsEncoder));
            OnPropertyChanged(nameof(MdlIsNoInput));

            OnPropertyChanged(nameof(FunkyLHIdMagic));
            OnPropertyChanged(nameof(FunkyRHIdMagic));

            // Encoder MagicFlags
            for (int i = 0; i < 10; i++)
            {
                OnPropertyChanged($"Encoder{i}IsMagic1");
                OnPropertyChanged($"Encoder{i}IsMagic2");
                OnPropertyChanged($"Encoder{i}IsMagicMode");
                OnPropertyChanged($"Encoder{i}MagicFlag");
            }
            // The Funky push aliases are raised separately because the button loop uses only the
            // ButtonN names.
            OnPropertyChanged(nameof(FunkyLHPushIsMagic1));
            OnPropertyChanged(nameof(FunkyLHPushIsMagic2));
            OnPropertyChanged(nameof(FunkyLHPushIsMagicMode));
            OnPropertyChanged(nameof(FunkyLHPushMagicFlag));
            OnPropertyChanged(nameof(FunkyRHPushIsMagic1));
            OnPropertyChanged(nameof(FunkyRHPushIsMagic2));
            OnPropertyChanged(nameof(FunkyRHPushIsMagicMode));
            OnPropertyChanged(nameof(FunkyRHPushMagicFlag));

            // Clutches
            OnPropertyChanged(nameof(ClutchesEnabled));
            OnPropertyChanged(nameof(ShowBackImageWithClutch));
            OnPropertyChanged(nameof(ShowBackImageWithoutClutch));
            // Called here as in SetClutchesEnabled, so the settings side also learns about a
            // loaded clutch state.
            Settings?.NotifyPorscheClutchesEnabledChanged();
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
            OnPropertyChanged(nameof(MasterClutchIsLH));
            OnPropertyChanged(nameof(MasterClutchIsRH));
            OnPropertyChanged(nameof(BitingPoint));

            // HasConfiguration turns true on the first valid load.
            OnPropertyChanged(nameof(HasConfiguration));
        }

        private void ExecuteSetSelection(object parameter)
        {
            // Non-string parameters, including null, leave the selection as it is.
            if (parameter is string input)
            {
                SelectedInput = input;
            }
        }

        /// <summary>
        /// Sets _disposed first, after which SafeWaitAsync, SafeWaitAsyncImmediate and SafeRelease
        /// return early. It then spends up to 500 ms taking the device out of button-configuration
        /// mode, and up to 500 ms more on the semaphore, before disposing it. A second call does
        /// nothing.
        /// </summary>
        public override void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;

                // Exit Button Configuration mode on device.
                // SEMAPHORE INTENTIONALLY NOT ACQUIRED:
                // Dispose runs on the UI thread. If a command were still running holding the semaphore,
                // WaitAsync() would deadlock the UI. The wait here is bounded by a timeout.
                try
                {
                    // Wait with a timeout returns false if the exit call takes longer, and that
                    // call then carries on by itself.
                    Task.Run(async () =>
                    {
                        try
                        {
                            await _device.SendTabExitButtonConfigAsync();
                        }
                        catch (Exception)
                        {
                            // Exiting config mode is best effort.
                        }
                    }).Wait(TimeSpan.FromMilliseconds(500));
                }
                catch (Exception)
                {
                    // Ignore errors while leaving config mode.
                }
                finally
                {
                    // Try a short wait-release on the semaphore first, then dispose it.
                    try
                    {
                        // Taking the count and handing it straight back waits, for at most 500 ms,
                        // until the semaphore is free before it is disposed.
                        if (_operationSemaphore != null && _operationSemaphore.Wait(TimeSpan.FromMilliseconds(500)))
                        {
                            _operationSemaphore.Release();
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        // The semaphore was already disposed in another path, so a simple skip is enough.
                    }
                    catch (Exception)
                    {
                        // On wait error, skip the wait-release and proceed directly to disposal.
                    }

                    try
                    {
                        // Runs whether or not the wait above succeeded.
                        _operationSemaphore?.Dispose();
                    }
                    catch (ObjectDisposedException)
                    {
                        // Duplicate dispose: ignore.
                    }
                }
            }
        }

        // ===== SEMAPHORE ACQUISITION/RELEASE METHODS =====
        
        /// <summary>
        /// Safely acquire semaphore, catching ObjectDisposedException on async boundaries.
        /// Returns true if acquired, false if already disposed.
        /// </summary>
        private async Task<bool> SafeWaitAsync()
        {
            // Checked before waiting, so nothing new queues on a semaphore that is being disposed.
            if (_disposed)
                return false;

            try
            {
                // Waits with no timeout until the current holder releases.
                await _operationSemaphore.WaitAsync();
                return !_disposed; // Double-check after wait in case Dispose happened during await
            }
            catch (ObjectDisposedException ex)
            {
                System.Diagnostics.Debug.WriteLine($"[Porsche SafeWait] ObjectDisposedException caught: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Safely acquire semaphore without waiting. Returns true if acquired, false if held or disposed.
        /// </summary>
        private async Task<bool> SafeWaitAsyncImmediate()
        {
            if (_disposed)
                return false;

            try
            {
                // A zero timeout makes WaitAsync return true only when the count is free at this
                // moment, and false otherwise.
                return await _operationSemaphore.WaitAsync(0);
            }
            catch (ObjectDisposedException ex)
            {
                System.Diagnostics.Debug.WriteLine($"[Porsche SafeWaitNonBlocking] ObjectDisposedException caught: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Safely release semaphore with guard against disposal during failed wait.
        /// </summary>
        private void SafeRelease()
        {
            // Once Dispose has begun, the release is skipped, because the semaphore may already be
            // disposed.
            if (_disposed)
                return;

            try
            {
                // With a maximum count of 1, releasing when nothing is held throws
                // SemaphoreFullException, which is caught below instead of propagating.
                _operationSemaphore.Release();
            }
            catch (ObjectDisposedException ex)
            {
                System.Diagnostics.Debug.WriteLine($"[Porsche SafeRelease] ObjectDisposedException caught (expected on Dispose): {ex.Message}");
                // Expected: Dispose() might have disposed the semaphore while we were in finally block
            }
            catch (SemaphoreFullException ex)
            {
                System.Diagnostics.Debug.WriteLine($"[Porsche SafeRelease] SemaphoreFullException caught: {ex.Message}");
                // Expected: Multiple release attempts or already released
            }
        }
    }
}
