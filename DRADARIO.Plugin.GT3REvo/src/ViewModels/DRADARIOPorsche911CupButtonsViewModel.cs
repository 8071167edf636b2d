/*
 * Backs the button-configuration tab of the wheel. It reads a configuration object from the
 * device, mirrors it into private fields that the view binds to as many bool and enum properties,
 * and writes edits back into that same object. Every user edit goes through UpdateConfiguration,
 * which copies the fields into the configuration, marks changes as pending and queues a live push.
 * Only SaveConfigurationToDeviceAsync asks the device to persist the data. Arming a magic group on
 * a slot evicts the slot that held that group before, and per-pool index fields track each holder.
 * Initialisation, load, save and live pushes take turns on one semaphore, and nothing is pushed
 * until a first load has succeeded.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using DRADARIO.Plugin.GT3REvo.Common.Utilities;
using DRADARIO.Plugin.GT3REvo.HID;
using DRADARIO.Plugin.GT3REvo.HID.Types;

namespace DRADARIO.Plugin.GT3REvo.ViewModels
{
    /// <summary>
    /// Several notifications build property names as strings at run time, such as "Button3IsMagic1"
    /// or "Encoder5IsSwitchMode". Renaming any of these properties without changing those format
    /// strings silently breaks the bindings that depend on them.
    /// </summary>
    public class DRADARIOPorsche911CupButtonsViewModel : ViewModelBase, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Device handle used for all reads, writes and tab enter and exit commands. The
        /// constructor rejects null, so later code uses it without a null check.
        /// </summary>
        private readonly DRADARIOPorsche911CupDevice _device;
        /// <summary>
        /// Set once, at the start of Dispose. From then on, SafeWaitAsync, SafeWaitAsyncImmediate
        /// and SafeRelease refuse to touch the semaphore.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Gates device operations one at a time. Load, manual save, initialisation and live pushes
        /// wait for it.
        /// </summary>
        private readonly SemaphoreSlim _operationSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Starts empty, which SelectedInputText shows as "No Input Selected". Switching between
        /// front and back view also resets it to empty.
        /// </summary>
        private string _selectedInput = "";
        /// <summary>
        /// The configuration object last read from the device. UpdateConfiguration mutates it in
        /// place and hands it to Settings and to the device. It stays null until a load returns at
        /// least one button entry.
        /// </summary>
        private DRADARIOPorscheConfiguration _currentConfiguration;

        /// <summary>
        /// Per-slot magic flag (<c>Off</c>/<c>Group1</c>/<c>Group2</c>) for the 22 button slots.
        /// </summary>
        private MagicFlag[] _buttonMagicFlags = new MagicFlag[22];
        /// <summary>
        /// Slot index of the current group-1 or group-2 holder in the button pool. ApplyArming
        /// reads these to find which slot to evict, and RebuildFifoSlotsFromFlags recomputes them
        /// after a load.
        /// </summary>
        private int _buttonG1Index = -1; // -1 means none
        private int _buttonG2Index = -1; // -1 means none

        // Encoder magic-flag slots (10 entries).
        private MagicFlag[] _encoderMagicFlags = new MagicFlag[10];
        /// <summary>
        /// Same holder tracking for the encoder pool. Encoders accept group 1 only, so after a
        /// rebuild _encoderG2Index is -1.
        /// </summary>
        private int _encoderG1Index = -1; // -1 means none
        private int _encoderG2Index = -1; // -1 means none

        /// <summary>
        /// Pool selector for the shared magic-flag FIFO helpers. <see cref="Buttons"/> refers
        /// to the 22-slot button array (<see cref="_buttonMagicFlags"/>); <see cref="Encoders"/>
        /// refers to the 10-slot encoder array (<see cref="_encoderMagicFlags"/>).
        /// </summary>
        private enum Pool { Buttons, Encoders }

        /// <summary>
        /// Encoder slots eligible for a magic flag.
        /// </summary>
        private static readonly int[] EncoderMagicEligible = new[] { 0, 1, 3, 4, 5 };

        /// <summary>
        /// Map from UI rotary index (Encoder N in the UI) to the slot in
        /// <c>_encoderMagicFlags</c>; -1 means the UI rotary has no slot.
        /// </summary>
        private static readonly int[] EncoderSlotForUiRotary = new[]
        { 4, 1, 5, 3, 0, 1, 2, 3, -1, -1 };

        /// <summary>
        /// Map from UI encoder index to the gray/switch mode entry in
        /// <c>_graySwitchModes</c>. Encoders 4..7 map to entries 0..3; everything else is -1.
        /// </summary>
        private static readonly int[] GraySwitchForEncoder = new[]
        { -1, -1, -1, -1, 0, 1, 2, 3, -1, -1 };

        // Gray/switch mode per entry; drives Encoder4..7 IsSwitchMode / IsEncoderMode.
        private readonly GraySwitchMode[] _graySwitchModes = new GraySwitchMode[4];
        /// <summary>
        /// While true, SetGraySwitchMode, ApplyArming and ClearIfInGroup change state without
        /// raising notifications or calling UpdateConfiguration. LoadConfigurationToUI sets it only
        /// around its bulk copy and clears it in a finally block.
        /// </summary>
        private bool _suppressNotifications; // used during bulk load
        private bool _clutchesEnabled;
        private ClutchMode _leftClutchMode;
        private ClutchMode _rightClutchMode;
        private bool _masterClutch; // false = LH master, true = RH master
        private bool _isLoadingConfiguration;
        private bool _isSavingConfiguration;
        private bool _hasUnsavedChanges;
        /// <summary>
        /// Only LoadConfigurationToUI assigns this field, and only to true. UpdateConfiguration and
        /// SaveConfigurationAsync both do nothing while it is false, so nothing reaches the wheel
        /// before it has been read once.
        /// </summary>
        private bool _configurationLoaded; // True after the first configuration load
        /// <summary>
        /// Together these two fields encode the three MDL states. Suppress on means NoInput
        /// whatever the other field holds. Otherwise the encoder field picks Encoder (true) or
        /// Switch (false).
        /// </summary>
        private bool _mdlSuppressButtons = false;
        private bool _mdlAsEncoder = false; 

        /// <summary>
        /// Commands get their CanExecute rules here, and tab initialisation starts without being
        /// awaited. Its exceptions are caught inside InitializeTabAsync, so none escape from this
        /// unobserved task.
        /// </summary>
        public DRADARIOPorsche911CupButtonsViewModel(DRADARIOPorsche911CupDevice device, DRADARIOPluginSettings settings)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device));
            Settings = settings;
            
            // Initialize commands
            LoadConfigurationCommand = new RelayCommand(async _ => await LoadConfigurationFromDeviceAsync(), _ => !IsLoadingConfiguration && !IsSavingConfiguration);
            // Save is offered only when edits are pending and neither a load nor a save is
            // running. The setters of IsSavingConfiguration and HasUnsavedChanges call
            // CommandHelper.RefreshCommandStates so this is re-evaluated.
            SaveConfigurationCommand = new RelayCommand(async _ => await SaveConfigurationToDeviceAsync(), _ => HasUnsavedChanges && !IsLoadingConfiguration && !IsSavingConfiguration);
            SetSelectionCommand = new RelayCommand(ExecuteSetSelection);
            
            // Initialize tab data asynchronously (fire-and-forget)
            // This will load configuration from the device if already connected
            _ = InitializeTabAsync();
        }

        /// <summary>
        /// Initializes the Porsche tab by loading configuration from the device.
        /// Sends the tab exit command first to ensure a clean state, then loads the configuration
        /// (retrying once) and enters button configuration mode.
        /// </summary>
        private async Task InitializeTabAsync()
        {
            // Holding the semaphore for the whole sequence keeps live pushes and manual load or
            // save from interleaving with the exit, read and enter commands. It returns early if
            // the view model is already disposed.
            if (!await SafeWaitAsync()) return;
            try
            {
                // While this flag is true, UpdateConfiguration returns before copying anything.
                // The property writes made by LoadConfigurationToUI therefore trigger no push back
                // to the wheel.
                IsLoadingConfiguration = true;
                
                // Send tab exit first to ensure clean state (tolerate failures - device might not respond)
                try
                {
                    await _device.SendTabExitButtonConfigAsync();
                    // The fixed 200 ms pause gives the device time to handle the exit command
                    // before the configuration read.
                    await Task.Delay(200);
                }
                catch (Exception ex)
                {
                    // Continue anyway - device might be in an unknown state
                    System.Diagnostics.Debug.WriteLine($"[DRADARIO Porsche Buttons] Error sending tab exit command: {ex.Message}");
                }
                
                // Ensure device is connected before trying to read configuration
                if (_device.CurrentState != DeviceState.Connected)
                {
                    // This is a single 500 ms wait with no re-check of the state afterwards. The
                    // read below runs whether or not the device has connected by then.
                    await Task.Delay(500);
                }
                
                // Load configuration
                DRADARIOPorscheConfiguration config = await _device.GetConfigurationAsync();
                
                // If we got configuration data, we're done
                if (config != null && config.Buttons != null && config.Buttons.Length > 0)
                {
                    _currentConfiguration = config;
                    LoadConfigurationToUI(_currentConfiguration);
                    // Enter button-config mode is sent only after usable data has been loaded into
                    // the UI. If both reads fail, the wheel is left in the state the exit command
                    // produced.
                    await _device.SendTabEnterButtonConfigAsync();
                }
                else
                {
                    // Retry once after a short delay
                    await Task.Delay(300);
                    
                    // Second and last attempt after a 300 ms pause. A null result, or one without
                    // buttons, leaves the UI unloaded and the user must press Load.
                    config = await _device.GetConfigurationAsync();
                    
                    if (config != null && config.Buttons != null && config.Buttons.Length > 0)
                    {
                        _currentConfiguration = config;
                        LoadConfigurationToUI(_currentConfiguration);
                        await _device.SendTabEnterButtonConfigAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                // Ignore errors - UI will show without data, user can click Load if needed
                System.Diagnostics.Debug.WriteLine($"[DRADARIO Porsche Buttons] Error initializing tab: {ex.Message}");
            }
            finally
            {
                // This runs even when both reads failed, leaving no pending changes and Save
                // disabled. The semaphore is released last.
                IsLoadingConfiguration = false;
                HasUnsavedChanges = false;
                SafeRelease();
            }
        }

        public DRADARIOPluginSettings Settings { get; }

        /// <summary>
        /// The currently-selected input keyword (e.g. "Button1", "LeftEncoder").
        /// Set by clicking an input element in either the front or back view.
        /// Notifies on every change so bindings that depend on the chosen input update live.
        /// </summary>
        public string SelectedInput
        {
            get => _selectedInput;
            set
            {
                // The guard skips notifications when the same keyword is set again. A click on the
                // already selected element raises nothing.
                if (_selectedInput != value)
                {
                    _selectedInput = value;
                    OnPropertyChanged(nameof(SelectedInputText));
                    OnPropertyChanged(nameof(SelectedInput));
                }
            }
        }

        /// <summary>
        /// Human-readable display name for <see cref="SelectedInput"/>.
        /// </summary>
        public string SelectedInputText
        {
            get
            {
                // Matching is exact and case-sensitive. Any keyword not listed here, including the
                // empty string, falls through to the default text.
                switch (_selectedInput)
                {
                    case "Button1": return "Button 1";
                    case "Button2": return "Button 2";
                    case "Button3": return "Button 3";
                    case "Button4": return "Button 4";
                    case "Button5": return "Button 5";
                    case "Button6": return "Button 6";
                    case "Button7": return "Button 7";
                    case "Button8": return "Button 8";
                    case "Button9": return "Button 9";
                    case "Button10": return "Button 10";
                    case "Button11": return "Button 11";
                    case "Button12": return "Button 12";
                    case "Button13": return "Button 13";
                    case "Button14": return "Button 14";
                    case "Button15": return "Button 15";
                    case "Button16": return "Button 16";
                    case "Button17": return "Button 17";
                    case "Button18": return "Button 18";
                    case "Button19": return "Button 19";
                    case "Button20": return "Button 20";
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

        // Per-button magic-flag arming.
        public bool Button1IsMagic1
        { get => _buttonMagicFlags[0] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 0, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 0, MagicFlag.Group1); } }
        /// <summary>
        /// Each MagicN setter sends true to ApplyArming and false to ClearIfInGroup for its slot. A
        /// false only clears the slot if it currently holds that same group, so clearing group 2 on
        /// a group-1 slot does nothing.
        /// </summary>
        public bool Button1IsMagic2
        { get => _buttonMagicFlags[0] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 0, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 0, MagicFlag.Group2); } }
        /// <summary>
        /// This read-only property is true for either group. It has no setter of its own, so it
        /// changes only through RaiseItemChanged or NotifyAllPropertiesChanged.
        /// </summary>
        public bool Button1IsMagicMode => _buttonMagicFlags[0] != MagicFlag.Off;

        public bool Button2IsMagic1
        { get => _buttonMagicFlags[1] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 1, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 1, MagicFlag.Group1); } }
        public bool Button2IsMagic2
        { get => _buttonMagicFlags[1] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 1, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 1, MagicFlag.Group2); } }
        public bool Button2IsMagicMode => _buttonMagicFlags[1] != MagicFlag.Off;

        public bool Button3IsMagic1
        { get => _buttonMagicFlags[2] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 2, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 2, MagicFlag.Group1); } }
        public bool Button3IsMagic2
        { get => _buttonMagicFlags[2] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 2, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 2, MagicFlag.Group2); } }
        public bool Button3IsMagicMode => _buttonMagicFlags[2] != MagicFlag.Off;
        public bool Button4IsMagic1
        { get => _buttonMagicFlags[3] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 3, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 3, MagicFlag.Group1); } }
        public bool Button4IsMagic2
        { get => _buttonMagicFlags[3] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 3, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 3, MagicFlag.Group2); } }
        public bool Button4IsMagicMode => _buttonMagicFlags[3] != MagicFlag.Off;
        public bool Button5IsMagic1
        { get => _buttonMagicFlags[4] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 4, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 4, MagicFlag.Group1); } }
        public bool Button5IsMagic2
        { get => _buttonMagicFlags[4] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 4, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 4, MagicFlag.Group2); } }
        public bool Button5IsMagicMode => _buttonMagicFlags[4] != MagicFlag.Off;
        public bool Button6IsMagic1
        { get => _buttonMagicFlags[5] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 5, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 5, MagicFlag.Group1); } }
        public bool Button6IsMagic2
        { get => _buttonMagicFlags[5] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 5, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 5, MagicFlag.Group2); } }
        public bool Button6IsMagicMode => _buttonMagicFlags[5] != MagicFlag.Off;
        public bool Button7IsMagic1
        { get => _buttonMagicFlags[6] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 6, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 6, MagicFlag.Group1); } }
        public bool Button7IsMagic2
        { get => _buttonMagicFlags[6] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 6, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 6, MagicFlag.Group2); } }
        public bool Button7IsMagicMode => _buttonMagicFlags[6] != MagicFlag.Off;
        public bool Button8IsMagic1
        { get => _buttonMagicFlags[7] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 7, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 7, MagicFlag.Group1); } }
        public bool Button8IsMagic2
        { get => _buttonMagicFlags[7] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 7, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 7, MagicFlag.Group2); } }
        public bool Button8IsMagicMode => _buttonMagicFlags[7] != MagicFlag.Off;
        public bool Button9IsMagic1
        { get => _buttonMagicFlags[8] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 8, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 8, MagicFlag.Group1); } }
        public bool Button9IsMagic2
        { get => _buttonMagicFlags[8] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 8, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 8, MagicFlag.Group2); } }
        public bool Button9IsMagicMode => _buttonMagicFlags[8] != MagicFlag.Off;
        public bool Button10IsMagic1
        { get => _buttonMagicFlags[9] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 9, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 9, MagicFlag.Group1); } }
        public bool Button10IsMagic2
        { get => _buttonMagicFlags[9] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 9, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 9, MagicFlag.Group2); } }
        public bool Button10IsMagicMode => _buttonMagicFlags[9] != MagicFlag.Off;
        public bool Button11IsMagic1
        { get => _buttonMagicFlags[10] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 10, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 10, MagicFlag.Group1); } }
        public bool Button11IsMagic2
        { get => _buttonMagicFlags[10] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 10, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 10, MagicFlag.Group2); } }
        public bool Button11IsMagicMode => _buttonMagicFlags[10] != MagicFlag.Off;
        public bool Button12IsMagic1
        { get => _buttonMagicFlags[11] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 11, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 11, MagicFlag.Group1); } }
        public bool Button12IsMagic2
        { get => _buttonMagicFlags[11] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 11, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 11, MagicFlag.Group2); } }
        public bool Button12IsMagicMode => _buttonMagicFlags[11] != MagicFlag.Off;
        public bool Button13IsMagic1
        { get => _buttonMagicFlags[12] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 12, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 12, MagicFlag.Group1); } }
        public bool Button13IsMagic2
        { get => _buttonMagicFlags[12] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 12, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 12, MagicFlag.Group2); } }
        public bool Button13IsMagicMode => _buttonMagicFlags[12] != MagicFlag.Off;
        public bool Button14IsMagic1
        { get => _buttonMagicFlags[13] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 13, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 13, MagicFlag.Group1); } }
        public bool Button14IsMagic2
        { get => _buttonMagicFlags[13] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 13, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 13, MagicFlag.Group2); } }
        public bool Button14IsMagicMode => _buttonMagicFlags[13] != MagicFlag.Off;
        public bool Button15IsMagic1
        { get => _buttonMagicFlags[14] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 14, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 14, MagicFlag.Group1); } }
        public bool Button15IsMagic2
        { get => _buttonMagicFlags[14] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 14, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 14, MagicFlag.Group2); } }
        public bool Button15IsMagicMode => _buttonMagicFlags[14] != MagicFlag.Off;
        public bool Button16IsMagic1
        { get => _buttonMagicFlags[15] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 15, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 15, MagicFlag.Group1); } }
        public bool Button16IsMagic2
        { get => _buttonMagicFlags[15] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 15, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 15, MagicFlag.Group2); } }
        public bool Button16IsMagicMode => _buttonMagicFlags[15] != MagicFlag.Off;
        public bool Button17IsMagic1
        { get => _buttonMagicFlags[16] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 16, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 16, MagicFlag.Group1); } }
        public bool Button17IsMagic2
        { get => _buttonMagicFlags[16] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 16, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 16, MagicFlag.Group2); } }
        public bool Button17IsMagicMode => _buttonMagicFlags[16] != MagicFlag.Off;
        public bool Button18IsMagic1
        { get => _buttonMagicFlags[17] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 17, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 17, MagicFlag.Group1); } }
        public bool Button18IsMagic2
        { get => _buttonMagicFlags[17] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 17, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 17, MagicFlag.Group2); } }
        public bool Button18IsMagicMode => _buttonMagicFlags[17] != MagicFlag.Off;
        public bool Button19IsMagic1
        { get => _buttonMagicFlags[18] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 18, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 18, MagicFlag.Group1); } }
        public bool Button19IsMagic2
        { get => _buttonMagicFlags[18] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 18, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 18, MagicFlag.Group2); } }
        public bool Button19IsMagicMode => _buttonMagicFlags[18] != MagicFlag.Off;
        public bool Button20IsMagic1
        { get => _buttonMagicFlags[19] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 19, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 19, MagicFlag.Group1); } }
        public bool Button20IsMagic2
        { get => _buttonMagicFlags[19] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 19, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 19, MagicFlag.Group2); } }
        public bool Button20IsMagicMode => _buttonMagicFlags[19] != MagicFlag.Off;
        /// <summary>
        /// Slots 20 and 21 (Button21 and Button22) behave exactly like the others in ApplyArming
        /// and in the copy to and from the configuration's button list.
        /// </summary>
        public bool Button21IsMagic1
        { get => _buttonMagicFlags[20] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 20, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 20, MagicFlag.Group1); } }
        public bool Button21IsMagic2
        { get => _buttonMagicFlags[20] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 20, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 20, MagicFlag.Group2); } }
        public bool Button21IsMagicMode => _buttonMagicFlags[20] != MagicFlag.Off;
        public bool Button22IsMagic1
        { get => _buttonMagicFlags[21] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 21, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 21, MagicFlag.Group1); } }
        public bool Button22IsMagic2
        { get => _buttonMagicFlags[21] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 21, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 21, MagicFlag.Group2); } }
        public bool Button22IsMagicMode => _buttonMagicFlags[21] != MagicFlag.Off;

        // Enum exposures for binding to logic functions
        public MagicFlag Button1MagicFlag => _buttonMagicFlags[0];
        /// <summary>
        /// These enum views let bindings pick a look per group. They are notified together with the
        /// bools of the same slot by RaiseItemChanged.
        /// </summary>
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
        public MagicFlag Button21MagicFlag => _buttonMagicFlags[20];
        
        // Gray switch / encoder mode selector for Encoder4..7.
        public bool Encoder4IsSwitchMode
        {
            // Entry 0 of _graySwitchModes backs Encoder4, as GraySwitchForEncoder maps UI encoders
            // 4 to 7 onto entries 0 to 3.
            get => GetGraySwitchMode(0) == GraySwitchMode.Switch;
            // This is a radio-pair setter: only true does anything. Unchecking one button of the
            // pair never changes the mode, so the other button must be checked.
            set { if (value) SetGraySwitchMode(0, GraySwitchMode.Switch); }
        }
        public bool Encoder4IsEncoderMode
        {
            get => GetGraySwitchMode(0) == GraySwitchMode.Encoder;
            set { if (value) SetGraySwitchMode(0, GraySwitchMode.Encoder); }
        }

        public bool Encoder5IsSwitchMode
        {
            get => GetGraySwitchMode(1) == GraySwitchMode.Switch;
            set { if (value) SetGraySwitchMode(1, GraySwitchMode.Switch); }
        }
        public bool Encoder5IsEncoderMode
        {
            get => GetGraySwitchMode(1) == GraySwitchMode.Encoder;
            set { if (value) SetGraySwitchMode(1, GraySwitchMode.Encoder); }
        }

        public bool Encoder6IsSwitchMode
        {
            get => GetGraySwitchMode(2) == GraySwitchMode.Switch;
            set { if (value) SetGraySwitchMode(2, GraySwitchMode.Switch); }
        }
        public bool Encoder6IsEncoderMode
        {
            get => GetGraySwitchMode(2) == GraySwitchMode.Encoder;
            set { if (value) SetGraySwitchMode(2, GraySwitchMode.Encoder); }
        }

        public bool Encoder7IsSwitchMode
        {
            get => GetGraySwitchMode(3) == GraySwitchMode.Switch;
            set { if (value) SetGraySwitchMode(3, GraySwitchMode.Switch); }
        }
        public bool Encoder7IsEncoderMode
        {
            get => GetGraySwitchMode(3) == GraySwitchMode.Encoder;
            set { if (value) SetGraySwitchMode(3, GraySwitchMode.Encoder); }
        }
        /// <summary>
        /// Placed apart from Button1 to 21 but reads slot 21 like the others. RaiseItemChanged
        /// notifies it under the name "Button22MagicFlag".
        /// </summary>
        public MagicFlag Button22MagicFlag => _buttonMagicFlags[21];

        // MDL mode: mutually-exclusive 3-state radio across Switch / Encoder / NoInput.
        public bool MdlIsSwitch
        {
            // Switch is the state where both MDL fields are false.
            get => !_mdlSuppressButtons && !_mdlAsEncoder;
            set
            {
                // Re-selecting the active state is ignored, so it neither raises notifications nor
                // pushes the configuration. All three MDL getters are re-raised because exactly
                // one of them flips to true.
                if (value && MdlIsSwitch == false)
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
                if (value && MdlIsEncoder == false)
                {
                    _mdlSuppressButtons = false;
                    _mdlAsEncoder = true;
                    RaiseMdlModeChanged();
                    UpdateConfiguration();
                }
            }
        }
        /// <summary>
        /// Choosing NoInput sets only the suppress field and keeps _mdlAsEncoder. The getters for
        /// Switch and Encoder stay false while suppress is on, whatever that stored value is.
        /// </summary>
        public bool MdlIsNoInput
        {
            get => _mdlSuppressButtons;
            set
            {
                if (value && MdlIsNoInput == false)
                {
                    _mdlSuppressButtons = true;
                    RaiseMdlModeChanged();
                    UpdateConfiguration();
                }
            }
        }
        /// <summary>
        /// Raises all three names, since any transition changes two of them.
        /// </summary>
        private void RaiseMdlModeChanged()
        {
            OnPropertyChanged(nameof(MdlIsSwitch));
            OnPropertyChanged(nameof(MdlIsEncoder));
            OnPropertyChanged(nameof(MdlIsNoInput));
        }
        // Funky LH / RH "IdMagic" on/off toggles, stored in the rotary configuration.
        public bool FunkyLHIdMagic
        {
            // This value has no backing field. It lives in the loaded configuration's rotary
            // section and reads false while no configuration is loaded.
            get { var r = _currentConfiguration?.Rotaries; return r != null && r.FunkyLHIdMagic; }
            set
            {
                var r = _currentConfiguration?.Rotaries;
                if (r == null) return;
                if (r.FunkyLHIdMagic == value) return;
                // This writes straight into the configuration object, so UpdateConfiguration has
                // nothing to copy for it. It still calls UpdateConfiguration to mark changes
                // pending and trigger the live push. Setting it before any load does nothing.
                r.FunkyLHIdMagic = value;
                OnPropertyChanged(nameof(FunkyLHIdMagic));
                UpdateConfiguration();
            }
        }
        public bool FunkyRHIdMagic
        {
            get { var r = _currentConfiguration?.Rotaries; return r != null && r.FunkyRHIdMagic; }
            set
            {
                var r = _currentConfiguration?.Rotaries;
                if (r == null) return;
                if (r.FunkyRHIdMagic == value) return;
                r.FunkyRHIdMagic = value;
                OnPropertyChanged(nameof(FunkyRHIdMagic));
                UpdateConfiguration();
            }
        }

        // Constant placeholder value for bindings that need a magic-flag text.
        public string DummyMagicFlag => "0";

        // Rotary toggle properties for front view
        private bool _topLHRotaryMode;
        /// <summary>
        /// Plain mirrors of the rotary options. LoadConfigurationToUI fills them and
        /// UpdateConfiguration copies them back.
        /// </summary>
        private bool _topRHRotaryMode;
        private bool _mdlRotaryMode;
        private bool _masterMultiSwitch;
        
        public bool TopLHRotaryMode 
        { 
            get => _topLHRotaryMode; 
            // The push happens only when SetProperty reports an actual change.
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


        // Per-encoder magic-flag arming. Each UI encoder binds to its slot in _encoderMagicFlags.
        public bool Encoder0IsMagic1
        { get => _encoderMagicFlags[4] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Encoders, 4, MagicFlag.Group1); else ClearIfInGroup(Pool.Encoders, 4, MagicFlag.Group1); } }
        /// <summary>
        /// UI Encoder0 reads encoder slot 4, following EncoderSlotForUiRotary[0]. Setting the
        /// group-2 variant to true has no effect, because ApplyArming accepts only group 1 for
        /// encoders.
        /// </summary>
        public bool Encoder0IsMagic2
        { get => _encoderMagicFlags[4] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Encoders, 4, MagicFlag.Group2); else ClearIfInGroup(Pool.Encoders, 4, MagicFlag.Group2); } }
        public bool Encoder0IsMagicMode => _encoderMagicFlags[4] != MagicFlag.Off;
        public bool Encoder1IsMagic1
        { get => _encoderMagicFlags[1] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Encoders, 1, MagicFlag.Group1); else ClearIfInGroup(Pool.Encoders, 1, MagicFlag.Group1); } }
        public bool Encoder1IsMagic2
        { get => _encoderMagicFlags[1] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Encoders, 1, MagicFlag.Group2); else ClearIfInGroup(Pool.Encoders, 1, MagicFlag.Group2); } }
        /// <summary>
        /// Encoder1 and Encoder5 both read slot 1, so arming either one shows as armed on both.
        /// RaiseItemChanged notifies both names for that slot.
        /// </summary>
        public bool Encoder1IsMagicMode => _encoderMagicFlags[1] != MagicFlag.Off;
        public bool Encoder2IsMagic1
        { get => _encoderMagicFlags[5] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Encoders, 5, MagicFlag.Group1); else ClearIfInGroup(Pool.Encoders, 5, MagicFlag.Group1); } }
        public bool Encoder2IsMagic2
        { get => _encoderMagicFlags[5] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Encoders, 5, MagicFlag.Group2); else ClearIfInGroup(Pool.Encoders, 5, MagicFlag.Group2); } }
        public bool Encoder2IsMagicMode => _encoderMagicFlags[5] != MagicFlag.Off;
        public bool Encoder3IsMagic1
        { get => _encoderMagicFlags[3] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Encoders, 3, MagicFlag.Group1); else ClearIfInGroup(Pool.Encoders, 3, MagicFlag.Group1); } }
        public bool Encoder3IsMagic2
        { get => _encoderMagicFlags[3] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Encoders, 3, MagicFlag.Group2); else ClearIfInGroup(Pool.Encoders, 3, MagicFlag.Group2); } }
        public bool Encoder3IsMagicMode => _encoderMagicFlags[3] != MagicFlag.Off;
        public bool Encoder4IsMagic1
        { get => _encoderMagicFlags[0] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Encoders, 0, MagicFlag.Group1); else ClearIfInGroup(Pool.Encoders, 0, MagicFlag.Group1); } }
        public bool Encoder4IsMagic2
        { get => _encoderMagicFlags[0] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Encoders, 0, MagicFlag.Group2); else ClearIfInGroup(Pool.Encoders, 0, MagicFlag.Group2); } }
        public bool Encoder4IsMagicMode => _encoderMagicFlags[0] != MagicFlag.Off;
        public bool Encoder5IsMagic1
        { get => _encoderMagicFlags[1] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Encoders, 1, MagicFlag.Group1); else ClearIfInGroup(Pool.Encoders, 1, MagicFlag.Group1); } }
        public bool Encoder5IsMagic2
        { get => _encoderMagicFlags[1] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Encoders, 1, MagicFlag.Group2); else ClearIfInGroup(Pool.Encoders, 1, MagicFlag.Group2); } }
        public bool Encoder5IsMagicMode => _encoderMagicFlags[1] != MagicFlag.Off;
        public bool Encoder6IsMagic1
        { get => _encoderMagicFlags[2] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Encoders, 2, MagicFlag.Group1); else ClearIfInGroup(Pool.Encoders, 2, MagicFlag.Group1); } }
        /// <summary>
        /// Encoder6 reads slot 2, and slot 2 is not in EncoderMagicEligible, so ApplyArming returns
        /// without setting a flag when this is set to true.
        /// </summary>
        public bool Encoder6IsMagic2
        { get => _encoderMagicFlags[2] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Encoders, 2, MagicFlag.Group2); else ClearIfInGroup(Pool.Encoders, 2, MagicFlag.Group2); } }
        public bool Encoder6IsMagicMode => _encoderMagicFlags[2] != MagicFlag.Off;
        public bool Encoder7IsMagic1
        { get => _encoderMagicFlags[3] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Encoders, 3, MagicFlag.Group1); else ClearIfInGroup(Pool.Encoders, 3, MagicFlag.Group1); } }
        public bool Encoder7IsMagic2
        { get => _encoderMagicFlags[3] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Encoders, 3, MagicFlag.Group2); else ClearIfInGroup(Pool.Encoders, 3, MagicFlag.Group2); } }
        public bool Encoder7IsMagicMode => _encoderMagicFlags[3] != MagicFlag.Off;
        public bool Encoder8IsMagic1
        { get => _encoderMagicFlags[8] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Encoders, 8, MagicFlag.Group1); else ClearIfInGroup(Pool.Encoders, 8, MagicFlag.Group1); } }
        /// <summary>
        /// Slot 8 is not in EncoderMagicEligible, so arming through these setters returns early in
        /// ApplyArming and the flag keeps whatever value a load left there.
        /// </summary>
        public bool Encoder8IsMagic2
        { get => _encoderMagicFlags[8] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Encoders, 8, MagicFlag.Group2); else ClearIfInGroup(Pool.Encoders, 8, MagicFlag.Group2); } }
        public bool Encoder8IsMagicMode => _encoderMagicFlags[8] != MagicFlag.Off;
        public bool Encoder9IsMagic1
        { get => _encoderMagicFlags[9] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Encoders, 9, MagicFlag.Group1); else ClearIfInGroup(Pool.Encoders, 9, MagicFlag.Group1); } }
        public bool Encoder9IsMagic2
        { get => _encoderMagicFlags[9] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Encoders, 9, MagicFlag.Group2); else ClearIfInGroup(Pool.Encoders, 9, MagicFlag.Group2); } }
        public bool Encoder9IsMagicMode => _encoderMagicFlags[9] != MagicFlag.Off;

        // Funky LH Push shares the button slot at index 1.
        public bool FunkyLHPushIsMagic1
        { get => _buttonMagicFlags[1] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 1, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 1, MagicFlag.Group1); } }
        /// <summary>
        /// Same slot as Button2: arming FunkyLH Push arms Button2 and the reverse. RaiseItemChanged
        /// keeps both sets of names in step for slot 1.
        /// </summary>
        public bool FunkyLHPushIsMagic2
        { get => _buttonMagicFlags[1] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 1, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 1, MagicFlag.Group2); } }
        public bool FunkyLHPushIsMagicMode => _buttonMagicFlags[1] != MagicFlag.Off;
        // Funky RH Push shares the button slot at index 8.
        public bool FunkyRHPushIsMagic1
        { get => _buttonMagicFlags[8] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 8, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 8, MagicFlag.Group1); } }
        /// <summary>
        /// Same slot as Button9: arming FunkyRH Push arms Button9 and the reverse. RaiseItemChanged
        /// notifies both sets of names for slot 8.
        /// </summary>
        public bool FunkyRHPushIsMagic2
        { get => _buttonMagicFlags[8] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 8, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 8, MagicFlag.Group2); } }
        public bool FunkyRHPushIsMagicMode => _buttonMagicFlags[8] != MagicFlag.Off;

        // Enum exposures for front-view (encoders + funky)
        public MagicFlag Encoder0MagicFlag => _encoderMagicFlags[4];
        /// <summary>
        /// Encoder1MagicFlag and Encoder5MagicFlag are the same value, as are Encoder3MagicFlag and
        /// Encoder7MagicFlag, because each pair reads the same slot.
        /// </summary>
        public MagicFlag Encoder1MagicFlag => _encoderMagicFlags[1];
        public MagicFlag Encoder2MagicFlag => _encoderMagicFlags[5];
        public MagicFlag Encoder3MagicFlag => _encoderMagicFlags[3];
        public MagicFlag Encoder4MagicFlag => _encoderMagicFlags[0];
        public MagicFlag Encoder5MagicFlag => _encoderMagicFlags[1];
        public MagicFlag Encoder6MagicFlag => _encoderMagicFlags[2];
        public MagicFlag Encoder7MagicFlag => _encoderMagicFlags[3];
        public MagicFlag Encoder8MagicFlag => _encoderMagicFlags[8];
        public MagicFlag Encoder9MagicFlag => _encoderMagicFlags[9];
        public MagicFlag FunkyLHPushMagicFlag => _buttonMagicFlags[1];
        public MagicFlag FunkyRHPushMagicFlag => _buttonMagicFlags[8];

        // Clutch properties
        public bool ClutchesEnabled
        {
            get => _clutchesEnabled;
            // The setter has no equality check. Assigning the current value again still resets
            // both clutch modes to their defaults and pushes the configuration.
            set => SetClutchesEnabled(value);
        }

        public ClutchMode LeftClutchMode
        {
            get => _leftClutchMode;
            set
            {
                // Dependent radio, text and advanced-panel flags are re-raised before the rule
                // check. EnforceClutchModeRules may then change the right clutch before the single
                // UpdateConfiguration push.
                if (SetProperty(ref _leftClutchMode, value))
                {
                    OnPropertyChanged(nameof(LeftClutchIsAnalog));
                    OnPropertyChanged(nameof(LeftClutchIsButton));
                    OnPropertyChanged(nameof(LeftClutchIsSmart));
                    OnPropertyChanged(nameof(LeftClutchShowAdvanced));
                    OnPropertyChanged(nameof(LeftClutchModeText));
                    // The new left mode is passed along with the current right mode. A change to
                    // Smart while the right clutch is Analog moves the right clutch to Button.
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
                    // This is the mirror case: right set to Smart while left is Analog moves the
                    // left clutch to Button.
                    EnforceClutchModeRules(_leftClutchMode, _rightClutchMode, isLeftChanged: false);
                    UpdateConfiguration();
                }
            }
        }

        // Mutual exclusion: Can Analog only be selected if the other clutch is NOT Smart
        public bool LeftClutchCanBeAnalog => _rightClutchMode != ClutchMode.Smart;
        /// <summary>
        /// Read-only rule flags. They are re-raised by EnforceClutchModeRules, SetClutchesEnabled
        /// and NotifyAllPropertiesChanged, not by the mode setters themselves.
        /// </summary>
        public bool RightClutchCanBeAnalog => _leftClutchMode != ClutchMode.Smart;

        // Abbreviated text for compact display of current selection
        public string LeftClutchModeText
        {
            get
            {
                switch (_leftClutchMode)
                {
                    case ClutchMode.Analog: return "A";
                    case ClutchMode.Button: return "B";
                    case ClutchMode.Smart: return "S";
                    // A value outside the three known modes displays as "A".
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

        // Individual radio button properties to avoid enum converter conflicts
        // Left clutch radio buttons
        public bool LeftClutchIsAnalog
        {
            get => _leftClutchMode == ClutchMode.Analog;
            // Like the other radio bools, only true acts. It goes through LeftClutchMode, so the
            // Smart/Analog rule and the push still apply.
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
        /// This compares the underlying enum number: any mode whose value is above zero shows the
        /// advanced panel.
        /// </summary>
        public bool LeftClutchShowAdvanced => (int)_leftClutchMode > 0;

        // Right clutch radio buttons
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

        public bool RightClutchShowAdvanced => (int)_rightClutchMode > 0;

        /// <summary>
        /// Both defaults are 50. No code in this class clamps these fields to the 0 to 100 range;
        /// they are copied to the configuration as set.
        /// </summary>
        private int _leftClutchButtonActivationValue = 50; // 0-100%
        private int _rightClutchButtonActivationValue = 50; // 0-100%

        public int LeftClutchButtonActivationValue
        {
            get => _leftClutchButtonActivationValue;
            set
            {
                // This pushes the configuration on every distinct value. A slider bound here sends
                // one live update per step it passes through.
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
                    // MasterClutch is a single bool, so the LH and RH radio properties are
                    // re-raised with it.
                    OnPropertyChanged(nameof(MasterClutchIsLH));
                    OnPropertyChanged(nameof(MasterClutchIsRH));
                    UpdateConfiguration();
                }
            }
        }
        
        public bool MasterClutchIsLH
        {
            // False means the left-hand clutch is master. Its setter only acts on true, like the
            // other radio pairs.
            get => !_masterClutch;
            set { if (value) MasterClutch = false; }
        }
        
        public bool MasterClutchIsRH
        {
            get => _masterClutch;
            set { if (value) MasterClutch = true; }
        }

        private int _bitingPoint = 50; // 0-100%
        /// <summary>
        /// Like the activation values, this is passed through to the configuration without range
        /// checks.
        /// </summary>
        public int BitingPoint
        {
            get => _bitingPoint;
            set
            {
                if (SetProperty(ref _bitingPoint, value))
                {
                    UpdateConfiguration();
                }
            }
        }

        public bool IsLoadingConfiguration
        {
            get => _isLoadingConfiguration;
            private set
            {
                // This only notifies IsBusy when the flag changes.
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
                    // Save and Load CanExecute depend on this flag, so command states are
                    // refreshed whenever it changes.
                    CommandHelper.RefreshCommandStates();
                }
            }
        }

        /// <summary>
        /// Toggle between front and back view
        /// </summary>
        private bool _isFrontView = true;

        public bool IsFrontView
        {
            get => _isFrontView;
            set
            {
                // Clearing the selection goes through SelectedInput, so both the keyword and its
                // display text are notified.
                if (SetProperty(ref _isFrontView, value))
                {
                    // Clear the selection on view switch — the previously
                    // selected element may not exist in the new view.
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
                    // The Save command is enabled only while this is true, so each change
                    // refreshes the command states.
                    CommandHelper.RefreshCommandStates();
                }
            }
        }

        // Device info
        public string DeviceName => _device.DeviceInfo?.Name ?? "DRADARIO Porsche 992 GT3R Evo";
        /// <summary>
        /// Becomes true after a successful load. NotifyAllPropertiesChanged raises it at the end of
        /// each load.
        /// </summary>
        public bool HasConfiguration => _currentConfiguration != null;
        public bool IsBusy => IsLoadingConfiguration || IsSavingConfiguration;

        /// <summary>
        /// This is looked up again on every read from the device's vendor and product ids. Each
        /// image path property below makes its own call.
        /// </summary>
        private DeviceArtworkSet Artwork => DeviceArtwork.For(_device.VendorId, _device.ProductId);
        /// <summary>Front image path for the device artwork.</summary>
        public string FrontImagePath => Artwork.FrontImagePath;
        /// <summary>Back image path (with clutches).</summary>
        public string BackImagePath => Artwork.BackImagePath;
        /// <summary>Back image path without clutches.</summary>
        public string BackNoClutchImagePath => Artwork.BackNoClutchImagePath;
        public bool HasFrontImage => !string.IsNullOrEmpty(FrontImagePath);
        public bool HasBackImage => !string.IsNullOrEmpty(BackImagePath);
        public bool HasBackNoClutchImage => !string.IsNullOrEmpty(BackNoClutchImagePath);
        /// <summary>Back-image selection: with clutches → clutch image, without clutches → no-clutch image.</summary>
        public bool ShowBackImageWithClutch => HasBackImage && ClutchesEnabled;
        /// <summary>
        /// At most one of the two back-image flags is true at a time, since they test opposite
        /// values of ClutchesEnabled. Both are false when the matching image path is empty.
        /// </summary>
        public bool ShowBackImageWithoutClutch => HasBackNoClutchImage && !ClutchesEnabled;
        

        // Commands
        public ICommand LoadConfigurationCommand { get; }
        public ICommand SaveConfigurationCommand { get; }
        public ICommand SetSelectionCommand { get; }

        /// <summary>
        /// Out-of-range indexes and unchanged modes return early. Example: index 1 set to Encoder
        /// notifies Encoder5IsSwitchMode and Encoder5IsEncoderMode, then pushes.
        /// </summary>
        private void SetGraySwitchMode(int switchIndex, GraySwitchMode mode)
        {
            if (switchIndex < 0 || switchIndex >= _graySwitchModes.Length) return;
            if (_graySwitchModes[switchIndex] == mode) return;
            _graySwitchModes[switchIndex] = mode;
            // The array is updated even while suppressed. Only the notifications and the push are
            // skipped.
            if (_suppressNotifications) return;
            // This scans every UI encoder so that any encoder mapped to this entry is notified.
            // With the present table each entry has exactly one encoder.
            for (int i = 0; i < GraySwitchForEncoder.Length; i++)
            {
                if (GraySwitchForEncoder[i] == switchIndex)
                {
                    OnPropertyChanged($"Encoder{i}IsSwitchMode");
                    OnPropertyChanged($"Encoder{i}IsEncoderMode");
                }
            }
            UpdateConfiguration();
        }

        private GraySwitchMode GetGraySwitchMode(int switchIndex)
        {
            if (switchIndex >= 0 && switchIndex < _graySwitchModes.Length)
                return _graySwitchModes[switchIndex];
            // An index outside 0 to 3 reads as Switch.
            return GraySwitchMode.Switch;
        }

        /// <summary>
        /// This is a linear search of a five-entry table: slots 0, 1, 3, 4 and 5 accept a magic
        /// flag; slots 2 and 6 to 9 do not.
        /// </summary>
        private static bool IsEncoderEligible(int index) => Array.IndexOf(EncoderMagicEligible, index) >= 0;

        /// <summary>
        /// Any value other than Buttons selects the encoder array.
        /// </summary>
        private MagicFlag[] FlagArrayFor(Pool pool) => pool == Pool.Buttons ? _buttonMagicFlags : _encoderMagicFlags;

        /// <summary>
        /// Sets one slot to a group and keeps a single tracked holder per group. Example in the
        /// button pool: group 1 is held by slot 3 and the user arms slot 5 for group 1. Slot 3 is
        /// evicted to Off, slot 5 becomes Group1, _buttonG1Index becomes 5, and names for slots 5
        /// and 3 are raised before one push.
        /// </summary>
        private void ApplyArming(Pool pool, int index, MagicFlag group)
        {
            // Off or any unknown value is rejected, so this method never sets a slot to Off.
            // ClearIfInGroup does that.
            if (group != MagicFlag.Group1 && group != MagicFlag.Group2) return;
            var flags = FlagArrayFor(pool);
            if (index < 0 || index >= flags.Length) return;
            if (pool == Pool.Encoders)
            {
                // With these two checks an encoder can only ever be armed for group 1, on one of
                // the five eligible slots.
                if (group != MagicFlag.Group1) return;            // encoders only take group 1
                if (!IsEncoderEligible(index)) return;            // slot not eligible for magic
            }
            // Holder indexes are captured before any change, so the eviction below uses the holder
            // as it was before this call.
            int fromG1 = (pool == Pool.Buttons) ? _buttonG1Index : _encoderG1Index;
            int fromG2 = (pool == Pool.Buttons) ? _buttonG2Index : _encoderG2Index;

            // Skip if already a member of this group (safety belt against UI redundancy)
            if (group == MagicFlag.Group1 && fromG1 == index) return;
            // Re-arming the tracked holder is a no-op with no notification and no push.
            if (group == MagicFlag.Group2 && fromG2 == index) return;

            // If the same slot is currently held by the other group, clear that group.
            // (Redundant given UI mutual-exclusion, but defends against programmatic calls.)
            int clearedOtherIdx = -1;
            // Example: slot 5 holds group 2 and is armed for group 1. The group-2 holder index is
            // reset to -1, and slot 5's flag is overwritten with Group1 further down, so no slot
            // holds group 2 afterwards.
            if (group == MagicFlag.Group1 && fromG2 == index)
            {
                clearedOtherIdx = index;
                if (pool == Pool.Buttons) _buttonG2Index = -1; else _encoderG2Index = -1;
            }
            else if (group == MagicFlag.Group2 && fromG1 == index)
            {
                clearedOtherIdx = index;
                if (pool == Pool.Buttons) _buttonG1Index = -1; else _encoderG1Index = -1;
            }

            // If this group is already held by a different slot, evict that holder.
            int evictedIdx = -1;
            int existingInGroup = (group == MagicFlag.Group1) ? fromG1 : fromG2;
            // The holder is compared by tracked index only. A slot that carries the same flag but
            // is not the tracked holder is left as it is.
            if (existingInGroup != -1 && existingInGroup != index)
            {
                evictedIdx = existingInGroup;
                // The evicted slot is turned Off, not moved to the other group.
                flags[evictedIdx] = MagicFlag.Off;        // clear its flag
            }

            // Now set this slot at the requested group and update the index pointers.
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

            // During a bulk load the flag and index changes stand, but no notification or push
            // happens.
            if (_suppressNotifications) return;
            // Tell the UI about this index (all bool props for it) + any evicted/cleared index.
            RaiseItemChanged(pool, index);
            // Raising for the evicted and the cleared slot lets their checkboxes and enum bindings
            // update along with the newly armed one.
            if (evictedIdx != -1) RaiseItemChanged(pool, evictedIdx);
            if (clearedOtherIdx != -1) RaiseItemChanged(pool, clearedOtherIdx);
            UpdateConfiguration();
        }

        /// <summary>
        /// This is the counterpart of ApplyArming for unchecking. It acts only when the slot holds
        /// exactly the given group, then turns it Off and resets that group's holder index to -1.
        /// </summary>
        private void ClearIfInGroup(Pool pool, int index, MagicFlag group)
        {
            var flags = FlagArrayFor(pool);
            if (index < 0 || index >= flags.Length) return;
            if (flags[index] != group) return;   // already not that group — no-op
            flags[index] = MagicFlag.Off;
            // The holder index is reset without checking that it pointed at this slot.
            if (group == MagicFlag.Group1)
            {
                if (pool == Pool.Buttons) _buttonG1Index = -1; else _encoderG1Index = -1;
            }
            else
            {
                if (pool == Pool.Buttons) _buttonG2Index = -1; else _encoderG2Index = -1;
            }
            // The push runs only when something was actually cleared, because the early return
            // above skips no-op calls.
            if (_suppressNotifications) return;
            RaiseItemChanged(pool, index);
            UpdateConfiguration();
        }

        /// <summary>Notify all bool props for a single item index (all group variants for it).</summary>
        private void RaiseItemChanged(Pool pool, int index)
        {
            if (pool == Pool.Buttons)
            {
                // The 0-based slot becomes the 1-based name, so slot 0 raises Button1IsMagic1,
                // Button1IsMagic2, Button1IsMagicMode and Button1MagicFlag.
                OnPropertyChanged($"Button{index + 1}IsMagic1");
                OnPropertyChanged($"Button{index + 1}IsMagic2");
                OnPropertyChanged($"Button{index + 1}IsMagicMode");
                OnPropertyChanged($"Button{index + 1}MagicFlag");
                // Slots 1 and 8 also back the Funky push buttons (FunkyLH / FunkyRH);
                // keep those bindings in sync.
                if (index == 1)
                {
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
                // Notify every UI rotary index that maps to this encoder slot.
                for (int i = 0; i < EncoderSlotForUiRotary.Length; i++)
                {
                    // Example: slot 3 matches UI encoders 3 and 7, so both sets of Encoder3 and
                    // Encoder7 names are raised. A slot that no entry maps to raises nothing here.
                    if (EncoderSlotForUiRotary[i] == index)
                    {
                        OnPropertyChanged($"Encoder{i}IsMagic1");
                        OnPropertyChanged($"Encoder{i}IsMagic2");
                        OnPropertyChanged($"Encoder{i}IsMagicMode");
                        OnPropertyChanged($"Encoder{i}MagicFlag");
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the FIFO tracking indices (_buttonG1Index/_buttonG2Index/_encoderG1Index/
        /// _encoderG2Index) from the flag arrays. Used after a device load or any other path
        /// that sets flags without going through ApplyArming. For encoders, only the first
        /// eligible group-1 flag is kept; all others are cleared.
        /// </summary>
        private void RebuildFifoSlotsFromFlags()
        {
            // Encoder pool: keep only the first eligible group-1 flag; clear the rest to OFF.
            bool encMagicAlreadySeen = false;
            // This pass may only turn flags Off. Example: [Group1, Group2, Off, Group1, ...] keeps
            // slot 0, turns slot 1 Off (group 2) and slot 3 Off (a second group 1).
            for (int i = 0; i < _encoderMagicFlags.Length; i++)
            {
                if (_encoderMagicFlags[i] == MagicFlag.Off) continue;
                // A flag survives only if its slot is eligible, it is Group1, and no earlier slot
                // has already been kept.
                if (!IsEncoderEligible(i) || _encoderMagicFlags[i] != MagicFlag.Group1 || encMagicAlreadySeen)
                    _encoderMagicFlags[i] = MagicFlag.Off;
                else
                    encMagicAlreadySeen = true;
            }

            // Button flags are not altered here. If the device reports several slots in one group,
            // the lowest one becomes the tracked holder and the others keep their flags.
            _buttonG1Index = _buttonG2Index = -1;
            for (int i = 0; i < _buttonMagicFlags.Length; i++)
            {
                if (_buttonMagicFlags[i] == MagicFlag.Group1 && _buttonG1Index == -1) _buttonG1Index = i;
                else if (_buttonMagicFlags[i] == MagicFlag.Group2 && _buttonG2Index == -1) _buttonG2Index = i;
            }
            // This runs after the cleanup above, so the encoder group-1 index lands on the single
            // surviving slot or stays -1.
            _encoderG1Index = _encoderG2Index = -1;
            for (int i = 0; i < _encoderMagicFlags.Length; i++)
            {
                if (_encoderMagicFlags[i] == MagicFlag.Group1 && _encoderG1Index == -1) _encoderG1Index = i;
                else if (_encoderMagicFlags[i] == MagicFlag.Group2 && _encoderG2Index == -1) _encoderG2Index = i;
            }
        }

        /// <summary>
        /// Toggle clutches mode. When enabled, set clutches to button mode and their default activation values (50%)
        /// When disabled, set clutches to default analog mode
        /// </summary>
        private void SetClutchesEnabled(bool enabled)
        {
            // The field is set directly, not through SetProperty, so every call re-raises and
            // re-applies defaults even when the value is unchanged.
            _clutchesEnabled = enabled;
            OnPropertyChanged(nameof(ClutchesEnabled));
            OnPropertyChanged(nameof(ShowBackImageWithClutch));
            OnPropertyChanged(nameof(ShowBackImageWithoutClutch));
            // Settings is null-checked here and told separately, so code outside this view model
            // that follows the clutch option also updates.
            Settings?.NotifyPorscheClutchesEnabledChanged();

            // Enabling resets both modes to Button. The activation values keep their current
            // numbers, which start at 50 until a load or an edit changes them.
            if (enabled)
            {
                // Enabled (on) = Clutches - set defaults: button mode, 50% activation
                _leftClutchMode = ClutchMode.Button;
                _rightClutchMode = ClutchMode.Button;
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
                // LeftClutchButtonActivationValue and RightClutchButtonActivationValue already have default values
            }
            else
            {
                // Disabled (off) - set default analog mode
                _leftClutchMode = ClutchMode.Analog;
                _rightClutchMode = ClutchMode.Analog;
                // Disabling also resets master to left-hand, so the master radio pair is re-raised
                // in this branch only.
                _masterClutch = false; // Clear master clutch when disabling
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
            }
            OnPropertyChanged(nameof(LeftClutchModeText));
            OnPropertyChanged(nameof(RightClutchModeText));
            OnPropertyChanged(nameof(LeftClutchCanBeAnalog));
            OnPropertyChanged(nameof(RightClutchCanBeAnalog));
            // One push covers the modes, master and enable flag together.
            UpdateConfiguration();
        }

        /// <summary>
        /// When one clutch is set to Smart, the other must not be Analog.
        /// If it is Analog, auto-set the other to Button.
        /// </summary>
        private void EnforceClutchModeRules(ClutchMode leftMode, ClutchMode rightMode, bool isLeftChanged)
        {
            // Only the clutch that did not change is adjusted, so the user's choice always stands.
            // Both CanBeAnalog flags depend on the other side, so the opposite one is re-raised
            // every time.
            if (isLeftChanged)
            {
                // When Smart is being clicked, auto-set right clutch to Button if Analog
                if (leftMode == ClutchMode.Smart && rightMode == ClutchMode.Analog)
                {
                    // The field is written directly, bypassing RightClutchMode's setter. That
                    // avoids a nested rule check and a second push; the caller's
                    // UpdateConfiguration covers both changes.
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
                // When Smart is being clicked on Right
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
        /// Turns a 0-based slot into its 1-based property name, for example 21 becomes
        /// Button22IsMagicMode.
        /// </summary>
        private string GetButtonPropertyName(int buttonIndex)
        {
            // buttonIndex is 0-based, property names are 1-based
            return $"Button{buttonIndex + 1}IsMagicMode";
        }

        /// <summary>
        /// This is the single write-back path: it copies every mirrored field into
        /// _currentConfiguration, hands it to Settings, marks changes pending and queues a live
        /// push. It returns without effect before the first load or while a load is applying data.
        /// </summary>
        private void UpdateConfiguration()
        {
            if (!_configurationLoaded) return; // don't push to wheel until first load completes
            if (_currentConfiguration != null && !IsLoadingConfiguration)
            {
                // Update configuration object with current UI values.
                for (int i = 0; i < _graySwitchModes.Length; i++)
                {
                    // This loop is bounded only by the local array, so the configuration's
                    // gray/switch array must hold at least four entries.
                    _currentConfiguration.Rotaries.GraySwitchModes[i] = _graySwitchModes[i];
                }

                // Copy the button flags 1:1, guarded against undersized arrays.
                for (int i = 0; i < _buttonMagicFlags.Length && i < _currentConfiguration.Buttons.Length; i++)
                {
                    // The button and encoder loops stop at the shorter of the two arrays. Extra
                    // entries on either side are left untouched.
                    _currentConfiguration.Buttons[i].MagicFlag = _buttonMagicFlags[i];
                }

                // Copy encoder flags 1:1
                for (int i = 0; i < _encoderMagicFlags.Length && i < _currentConfiguration.Encoders.Length; i++)
                {
                    _currentConfiguration.Encoders[i].MagicFlag = _encoderMagicFlags[i];
                }

                // Update rotary configuration
                _currentConfiguration.Rotaries.TopLHRotaryMode = _topLHRotaryMode;
                _currentConfiguration.Rotaries.TopRHRotaryMode = _topRHRotaryMode;
                _currentConfiguration.Rotaries.MDLRotaryMode = _mdlRotaryMode;
                _currentConfiguration.Rotaries.MasterMultiSwitch = _masterMultiSwitch;
                _currentConfiguration.Rotaries.MdlSuppressButtons = _mdlSuppressButtons;
                _currentConfiguration.Rotaries.MdlAsEncoder = _mdlAsEncoder;
                
                // Update clutch configuration
                _currentConfiguration.Clutches.ClutchesEnabled = _clutchesEnabled;
                _currentConfiguration.Clutches.LeftClutchMode = _leftClutchMode;
                _currentConfiguration.Clutches.RightClutchMode = _rightClutchMode;
                _currentConfiguration.Clutches.LeftClutchButtonActivationValue = _leftClutchButtonActivationValue;
                _currentConfiguration.Clutches.RightClutchButtonActivationValue = _rightClutchButtonActivationValue;
                _currentConfiguration.Clutches.MasterClutch = _masterClutch;
                _currentConfiguration.Clutches.BitingPoint = _bitingPoint;
                
                // Settings receives the same object reference that the device push sends.
                Settings.PorscheCurrentConfiguration = _currentConfiguration;

                // Marked pending even though the live push applies the change. Only a persistent
                // save clears it. The push waits for the semaphore, so if another operation holds
                // it, this change goes out once that operation ends.
                HasUnsavedChanges = true;
                
                // Auto-save when changes occur (without EEPROM save)
                _ = AutoSaveConfigurationAsync();
            }
        }

        /// <summary>
        /// Manual reload from the device. Failures keep the current configuration and UI, and
        /// pending changes are cleared only when usable data arrived. Unlike initialisation, it
        /// sends no tab enter or exit commands.
        /// </summary>
        public async Task LoadConfigurationFromDeviceAsync()
        {
            if (!await SafeWaitAsync()) return;
            try
            {
                // Checked after taking the semaphore, so a request queued behind another operation
                // still bails out if a flag is set.
                if (IsLoadingConfiguration || IsSavingConfiguration)
                    return;

                IsLoadingConfiguration = true;

                DRADARIOPorscheConfiguration config = await _device.GetConfigurationAsync();
                
                // A result counts as usable only when it is non-null with at least one button. The
                // pending-changes flag is cleared only in that case.
                if (config != null && config.Buttons != null && config.Buttons.Length > 0)
                {
                    _currentConfiguration = config;
                    LoadConfigurationToUI(_currentConfiguration);
                    HasUnsavedChanges = false;
                }
                // Silently ignore failures - user can retry with Load button
            }
            catch (Exception ex)
            {
                // Silently ignore errors - user can retry with Load button
                System.Diagnostics.Debug.WriteLine($"[DRADARIO Porsche Buttons] Error loading configuration: {ex.Message}");
            }
            finally
            {
                // The flag is reset before the semaphore is released, so the next queued operation
                // sees it as false.
                IsLoadingConfiguration = false;
                SafeRelease();
            }
        }

        public async Task SaveConfigurationToDeviceAsync()
        {
            // The persistent save. It waits for the semaphore, as the live push does.
            await SaveConfigurationAsync(true);
        }

        private async Task AutoSaveConfigurationAsync()
        {
            // A live push only. It is queued behind any operation that holds the semaphore.
            await SaveConfigurationAsync(false, true);
        }

        /// <summary>
        /// Shared body for the persistent save (saveToEEPROM true) and the live push. With
        /// waitForSemaphore false it tries the semaphore once without waiting and skips the send if
        /// the semaphore is busy. Both callers here pass true.
        /// </summary>
        private async Task SaveConfigurationAsync(bool saveToEEPROM, bool waitForSemaphore = true)
        {
            bool acquired = false;
            try
            {
                // Waiting means every edit's push eventually runs in order behind the operation in
                // progress, rather than being dropped.
                if (waitForSemaphore)
                {
                    acquired = await SafeWaitAsync();
                    if (!acquired) return;
                }
                else
                {
                    acquired = await SafeWaitAsyncImmediate();
                    if (!acquired) return; // Already in progress, skip
                }

                // Early returns here still pass through the finally block, which releases the
                // semaphore if it was taken.
                if (_currentConfiguration == null || IsSavingConfiguration)
                    return;

                // Don't send configuration until we've loaded it from the wheel first
                if (!_configurationLoaded)
                    return; // Silently skip

                if (saveToEEPROM)
                {
                    // Only the persistent save shows as saving and touches pending changes. A live
                    // push leaves both flags as UpdateConfiguration set them.
                    IsSavingConfiguration = true;
                    // Cleared before the write, so an edit made while it runs sets it again.
                    HasUnsavedChanges = false;
                }

                // Tell the device whether the configuration should persist (EEPROM)
                // or just live-update the wheel.
                bool saved = await _device.SetConfigurationAsync(_currentConfiguration, saveToEEPROM);
                
                // A refused or failed send marks the changes pending again.
                if (saveToEEPROM && !saved)
                {
                    // A false result from the device restores the pending flag, so Save becomes
                    // available again.
                    HasUnsavedChanges = true;
                }
            }
            catch (Exception ex)
            {
                // Log error but don't show to user for auto-save
                System.Diagnostics.Debug.WriteLine($"[DRADARIO Porsche Buttons] Error {(saveToEEPROM ? "saving" : "auto-saving")} configuration: {ex.Message}");
                // Only a failed persistent save reverts the flag. A failed live push is only
                // written to the debug output.
                if (saveToEEPROM) HasUnsavedChanges = true;
            }
            finally
            {
                // The saving flag is reset before the release, so the command states refresh while
                // the semaphore is still held.
                if (saveToEEPROM)
                {
                    IsSavingConfiguration = false;
                }
                if (acquired)
                {
                    SafeRelease();
                }
            }
        }
        
        /// <summary>
        /// Copies a device configuration into the view-model fields and then raises every bound
        /// name once. Callers set IsLoadingConfiguration first, so the field writes here do not
        /// trigger UpdateConfiguration pushes.
        /// </summary>
        private void LoadConfigurationToUI(DRADARIOPorscheConfiguration config)
        {
            // Set before the copy, so the first edit after any successful load is allowed to push
            // even if this method throws later.
            _configurationLoaded = true; // Mark as loaded so UpdateConfiguration() can sync back
            // The suppression is wrapped in try/finally so an exception during the copy cannot
            // leave notifications off for good.
            _suppressNotifications = true; // prevent per-bit redundant updates

            try
            {
                // Flags are copied verbatim from the configuration.
                for (int i = 0; i < config.Buttons.Length && i < _buttonMagicFlags.Length; i++)
                {
                    // Entries are copied up to the shorter length. Slots beyond the device's list
                    // keep their previous flags.
                    _buttonMagicFlags[i] = config.Buttons[i].MagicFlag;
                }

                for (int i = 0; i < config.Encoders.Length && i < _encoderMagicFlags.Length; i++)
                {
                    _encoderMagicFlags[i] = config.Encoders[i].MagicFlag;
                }

                // This has to run after both flag arrays are filled, otherwise ApplyArming would
                // evict based on stale holder indexes.
                RebuildFifoSlotsFromFlags();

                // Gray/switch mode overlay; missing entries default to Switch.
                var gsm = config.Rotaries.GraySwitchModes;
                // Example: a device array of length 2 sets entries 0 and 1 from the device and
                // entries 2 and 3 to Switch. A null array sets all four to Switch.
                for (int i = 0; i < _graySwitchModes.Length; i++)
                    _graySwitchModes[i] = (gsm != null && i < gsm.Length) ? gsm[i] : GraySwitchMode.Switch;

                // SetProperty with an explicit name updates the field and, when the value differs,
                // raises the public name without running the property's setter. No
                // UpdateConfiguration is triggered here.
                SetProperty(ref _topLHRotaryMode, config.Rotaries.TopLHRotaryMode, nameof(TopLHRotaryMode));
                SetProperty(ref _topRHRotaryMode, config.Rotaries.TopRHRotaryMode, nameof(TopRHRotaryMode));
                SetProperty(ref _mdlRotaryMode, config.Rotaries.MDLRotaryMode, nameof(MDLRotaryMode));
                SetProperty(ref _masterMultiSwitch, config.Rotaries.MasterMultiSwitch, nameof(MasterMultiSwitch));

                // These are plain field writes. RaiseMdlModeChanged is not called here;
                // NotifyAllPropertiesChanged raises the MDL names afterwards.
                _mdlSuppressButtons = config.Rotaries.MdlSuppressButtons;
                _mdlAsEncoder      = config.Rotaries.MdlAsEncoder;

                // Going through SetProperty and not ClutchesEnabled's setter keeps
                // SetClutchesEnabled from overwriting the loaded clutch modes with its defaults.
                SetProperty(ref _clutchesEnabled, config.Clutches.ClutchesEnabled, nameof(ClutchesEnabled));
                SetProperty(ref _leftClutchMode, config.Clutches.LeftClutchMode, nameof(LeftClutchMode));
                SetProperty(ref _rightClutchMode, config.Clutches.RightClutchMode, nameof(RightClutchMode));
                SetProperty(ref _leftClutchButtonActivationValue, config.Clutches.LeftClutchButtonActivationValue, nameof(LeftClutchButtonActivationValue));
                SetProperty(ref _rightClutchButtonActivationValue, config.Clutches.RightClutchButtonActivationValue, nameof(RightClutchButtonActivationValue));
                SetProperty(ref _masterClutch, config.Clutches.MasterClutch, nameof(MasterClutch));
                SetProperty(ref _bitingPoint, config.Clutches.BitingPoint, nameof(BitingPoint));
            }
            finally
            {
                _suppressNotifications = false;
            }

            // Called after suppression ends, so the view refreshes once with the final values.
            NotifyAllPropertiesChanged();
        }

        /// <summary>
        /// Raises every name the view binds to that a load can change, including the runtime-built
        /// button and encoder names. It also notifies Settings about the clutch option.
        /// </summary>
        private void NotifyAllPropertiesChanged()
        {
            // Notify button properties
            for (int i = 1; i <= 22; i++)
            {
                // Covers Button1 to Button22, matching the 22 button slots.
                OnPropertyChanged($"Button{i}IsMagic1");
                OnPropertyChanged($"Button{i}IsMagic2");
                OnPropertyChanged($"Button{i}IsMagicMode");
                OnPropertyChanged($"Button{i}MagicFlag");
            }

            // Notify the per-switch gray-switch properties for all switch slots
            for (int i = 0; i < GraySwitchForEncoder.Length; i++)
            {
                // Only UI encoders with a gray/switch entry (4 to 7) have mode properties to
                // raise.
                if (GraySwitchForEncoder[i] >= 0)
                {
                    OnPropertyChanged($"Encoder{i}IsSwitchMode");
                    OnPropertyChanged($"Encoder{i}IsEncoderMode");
                }
            }

            OnPropertyChanged(nameof(TopLHRotaryMode));
            OnPropertyChanged(nameof(TopRHRotaryMode));
            OnPropertyChanged(nameof(MDLRotaryMode));
            OnPropertyChanged(nameof(MasterMultiSwitch));

            OnPropertyChanged(nameof(MdlIsSwitch));
            OnPropertyChanged(nameof(MdlIsEncoder));
            OnPropertyChanged(nameof(MdlIsNoInput));

            OnPropertyChanged(nameof(FunkyLHIdMagic));
            OnPropertyChanged(nameof(FunkyRHIdMagic));

            // All ten UI encoder names are raised, whatever slot each one reads.
            for (int i = 0; i < 10; i++)
            {
                OnPropertyChanged($"Encoder{i}IsMagic1");
                OnPropertyChanged($"Encoder{i}IsMagic2");
                OnPropertyChanged($"Encoder{i}IsMagicMode");
                OnPropertyChanged($"Encoder{i}MagicFlag");
            }

            // Notify front-view Funky push properties
            OnPropertyChanged(nameof(FunkyLHPushIsMagic1));
            OnPropertyChanged(nameof(FunkyLHPushIsMagic2));
            OnPropertyChanged(nameof(FunkyLHPushIsMagicMode));
            OnPropertyChanged(nameof(FunkyLHPushMagicFlag));
            OnPropertyChanged(nameof(FunkyRHPushIsMagic1));
            OnPropertyChanged(nameof(FunkyRHPushIsMagic2));
            OnPropertyChanged(nameof(FunkyRHPushIsMagicMode));
            OnPropertyChanged(nameof(FunkyRHPushMagicFlag));

            OnPropertyChanged(nameof(ClutchesEnabled));
            // Settings is also told here, since a load writes _clutchesEnabled without going
            // through SetClutchesEnabled.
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
            // Raised last, after a load has assigned the configuration.
            OnPropertyChanged(nameof(HasConfiguration));
        }

        /// <summary>
        /// Handler for SetSelectionCommand. Only a string parameter changes the selection; null or
        /// any other type is ignored.
        /// </summary>
        private void ExecuteSetSelection(object parameter)
        {
            if (parameter is string input)
            {
                SelectedInput = input;
            }
        }

        /// <summary>
        /// Marks the object disposed, tries to take the wheel out of button-config mode, then tears
        /// down the semaphore. Each step catches its own exceptions, so one failing step does not
        /// stop the others.
        /// </summary>
        public override void Dispose()
        {
            if (!_disposed)
            {
                // Set first, so any SafeWaitAsync that starts after this point returns false right
                // away.
                _disposed = true;
                // Best-effort exit-button-config on dispose so the wheel leaves tab mode.
                try
                {
                    // This blocks the caller for at most 500 ms. Wait with a timeout does not
                    // cancel the task, so the exit command may still be running when Dispose moves
                    // on.
                    Task.Run(async () => {
                        try { await _device.SendTabExitButtonConfigAsync(); }
                        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[DRADARIO Porsche Buttons] Error sending tab exit command: {ex.Message}"); }
                    }).Wait(TimeSpan.FromMilliseconds(500));
                }
                catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[DRADARIO Porsche Buttons] Error calling SendTabExitButtonConfigAsync(sync) on dispose: {ex.Message}"); }
                try
                {
                    // Tries for up to 500 ms to take the semaphore and, if it gets it, gives it
                    // back at once. The semaphore is disposed next either way.
                    if (_operationSemaphore != null && _operationSemaphore.Wait(TimeSpan.FromMilliseconds(500)))
                    {
                        _operationSemaphore.Release();
                    }
                }
                catch (ObjectDisposedException) { /* Already disposed, ignore */ }
                catch (System.Exception ex) { System.Diagnostics.Debug.WriteLine($"[DRADARIO Porsche Buttons] Error acquiring semaphore during dispose: {ex.Message}"); }
                try
                {
                    // After this, waits by other callers throw ObjectDisposedException, which
                    // SafeWaitAsync and SafeWaitAsyncImmediate turn into false.
                    _operationSemaphore?.Dispose();
                }
                catch (ObjectDisposedException) { /* Already disposed, ignore */ }
            }
        }

        /// <summary>
        /// Waits without a time limit. The result is true only if the semaphore was taken and the
        /// object is still not disposed after the wait.
        /// </summary>
        private async Task<bool> SafeWaitAsync()
        {
            if (_disposed) return false;
            try
            {
                await _operationSemaphore.WaitAsync();
                // The dispose flag is checked again because Dispose may run while this call is
                // queued.
                return !_disposed;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        /// <summary>
        /// Non-blocking variant: a zero timeout makes WaitAsync complete at once, with true only if
        /// the semaphore was free.
        /// </summary>
        private async Task<bool> SafeWaitAsyncImmediate()
        {
            if (_disposed) return false;
            try
            {
                return await _operationSemaphore.WaitAsync(0);
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        /// <summary>
        /// Release helper paired with both wait methods.
        /// </summary>
        private void SafeRelease()
        {
            // After disposal this releases nothing, including for operations that were still
            // running when _disposed was set.
            if (_disposed) return;
            try
            {
                // With a maximum count of 1, a second release throws SemaphoreFullException. That
                // exception is caught and ignored below.
                _operationSemaphore.Release();
            }
            catch (ObjectDisposedException)
            {
                // Object was disposed, ignore
            }
            catch (SemaphoreFullException)
            {
                // Semaphore was already released, ignore
            }
        }
    }
}
