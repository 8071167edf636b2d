/*
 * Drives the wheel's button-configuration screen. It reads a device configuration into private
 * fields, exposes them as bindable properties, and pushes every user change back into that
 * configuration object and on to the device's RAM. Each button and encoder may sit in one of two
 * magic groups, and each group holds at most one item per pool, so arming a new item evicts the
 * previous holder. Nearly every setter ends in UpdateConfiguration, which copies all fields into
 * _currentConfiguration, marks unsaved changes and starts a RAM-only save; the Save command later
 * persists to EEPROM. Device operations are serialized by a one-slot semaphore that Dispose drains
 * before disposing it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using DRADARIO.Plugin.V133.Common.Utilities;
using DRADARIO.Plugin.V133.HID;
using DRADARIO.Plugin.V133.HID.Types;
using DRADARIO.Plugin.V133.ViewModels;

namespace DRADARIO.Plugin.V133.ViewModels
{
    /// <summary>
    /// State flows one way per direction: LoadConfigurationToUI copies a device configuration into
    /// the fields and raises a bulk refresh, and UpdateConfiguration copies the fields back into
    /// the same configuration object. Setters never talk to the device directly; they rely on
    /// UpdateConfiguration to start the RAM save.
    /// </summary>
    public class DRADARIOPorsche911CupButtonsViewModel : ViewModelBase, INotifyPropertyChanged
    {
        /// <summary>
        /// Checked for null in the constructor and never reassigned. It is used for tab enter and
        /// exit signals, configuration reads and writes, the connection state check, the display
        /// name and the vendor and product ids that select the artwork.
        /// </summary>
        private readonly DRADARIOPorsche911CupDevice _device;
        public DRADARIOPluginSettings Settings { get; }
        /// <summary>
        /// Initial and maximum count are both 1, so at most one initialization, load or save holds
        /// it at a time. Manual operations and automatic RAM saves both wait for it.
        /// </summary>
        private readonly SemaphoreSlim _operationSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Set as the first step of Dispose; SafeWaitAsync, SafeWaitAsyncImmediate and SafeRelease
        /// all check it so that no work starts or releases after disposal begins.
        /// </summary>
        private bool _disposed = false;
        /// <summary>
        /// Stays null until a load returns a configuration with a non-empty Buttons array. While it
        /// is null, UpdateConfiguration does nothing, saves return early and the FunkyLH/RH id
        /// properties read false and drop writes. The object is edited in place and the same
        /// instance is handed to Settings and to SetConfigurationAsync.
        /// </summary>
        private DRADARIOPorscheConfiguration _currentConfiguration;
        /// <summary>
        /// Holds the key of the highlighted input, such as "Button7" or "LeftClutch"; an empty
        /// string means nothing is selected, and changing IsFrontView resets it to empty.
        /// </summary>
        private string _selectedInput = "";

        // =====================================================================
        // Magic Flag Entries
        // =====================================================================
        private MagicFlag[] _buttonMagicFlags = new MagicFlag[20];
        /// <summary>
        /// Buttons have 20 slots exposed as Button1 to Button20 (slot i is Button{i+1}), while
        /// encoders have 10 slots exposed as Encoder0 to Encoder9 (slot i is Encoder{i}).
        /// NotifyAllPropertiesChanged loops over the fixed counts 20 and 10, so these sizes and
        /// those loops must change together.
        /// </summary>
        private MagicFlag[] _encoderMagicFlags = new MagicFlag[10];

        // ---- FIFO queue state ------------------------------------------------
        // -1 means "no button currently armed in this group" for that pool.
        // The slot stores the *index* of the button currently armed in each
        // group; the value is mirrored to _buttonMagicFlags / _encoderMagicFlags
        // immediately, so the slot here is just a "which index is in which
        // group" bookkeeping field.
        private int _buttonG1Index = -1;
        private int _buttonG2Index = -1;
        private int _encoderG1Index = -1;
        private int _encoderG2Index = -1;

        // ---- General Flag Entries ----------------------------------------
        private bool _topLHRotaryMode;
        private bool _topRHRotaryMode;
        private bool _mdlRotaryMode;
        private bool _masterMultiSwitch;
        private bool _clutchesEnabled;

        // ---- MDL mode bits. When both are false, the MDL behaves as a switch.
        //      They are persisted in the device configuration and surfaced
        //      through the MdlIs* radio properties.
        private bool _mdlSuppressButtons;
        private bool _mdlAsEncoder;

        // ---- CLUTCH selections to work with the OEMClutch menu item ------
        private ClutchMode _leftClutchMode = ClutchMode.Analog;
        /// <summary>
        /// These clutch values are only defaults shown before a load; LoadConfigurationToUI
        /// overwrites all of them with the device's values.
        /// </summary>
        private ClutchMode _rightClutchMode = ClutchMode.Analog;
        private int _leftClutchButtonActivationValue = 50;
        private int _rightClutchButtonActivationValue = 50;
        private bool _masterClutch;
        private int _bitingPoint = 50;

        /// <summary>
        /// While true, UpdateConfiguration skips its copy and auto-save, so field writes made
        /// during a load are not echoed back to the device; it also disables both commands through
        /// their canExecute checks.
        /// </summary>
        private bool _isLoadingConfiguration = false;
        private bool _isSavingConfiguration = false;
        private bool _isFrontView = true;
        /// <summary>
        /// Set to true by every UpdateConfiguration pass and cleared by a successful EEPROM save, a
        /// successful manual load and the end of tab initialization; it is the condition that
        /// enables the Save command.
        /// </summary>
        private bool _hasUnsavedChanges = false;

        // ---- Suppress per-item change handling while the VM is applying
        //      a device-returned config via LoadConfigurationToUI. Without
        //      this, each setter would trigger an extra round of writes.
        private bool _suppressNotifications;

        /// <summary>
        /// Throws ArgumentNullException for a null device; settings is stored as given without a
        /// null check.
        /// </summary>
        public DRADARIOPorsche911CupButtonsViewModel(DRADARIOPorsche911CupDevice device, DRADARIOPluginSettings settings)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device));
            Settings = settings;

            // The Load command may run only when neither a load nor a save is in progress; the
            // async lambda is not awaited by the command itself, so errors are handled inside
            // LoadConfigurationFromDeviceAsync.
            LoadConfigurationCommand = new RelayCommand(
                async _ => await LoadConfigurationFromDeviceAsync(),
                _ => !IsLoadingConfiguration && !IsSavingConfiguration);

            // Saving additionally needs HasUnsavedChanges, so the button stays disabled until some
            // setter has run UpdateConfiguration on a loaded configuration.
            SaveConfigurationCommand = new RelayCommand(
                async _ => await SaveConfigurationToDeviceAsync(),
                _ => HasUnsavedChanges && !IsLoadingConfiguration && !IsSavingConfiguration);

            SetSelectionCommand = new RelayCommand(
                ExecuteSetSelection);

            // Started without await, so the constructor returns while fields still hold defaults;
            // the screen fills in later when LoadConfigurationToUI raises its bulk notifications.
            // Every exception inside the method is caught, so the unobserved task does not fault.
            InitializeTabAsync();
        }

        /// <summary>
        /// Runs once per view model under the semaphore: unlock the device with a tab-exit signal,
        /// give it time, read the configuration (with one retry), show it, then send the tab-enter
        /// signal. If both reads fail, _currentConfiguration stays null and the screen keeps its
        /// defaults.
        /// </summary>
        private async Task InitializeTabAsync()
        {
            // Returns without doing anything if the view model was already disposed or gets
            // disposed while waiting.
            if (!await SafeWaitAsync()) return;
            try
            {
                // Raised before any field is touched so that UpdateConfiguration stays inert for
                // the whole load sequence.
                IsLoadingConfiguration = true;

                Debug.WriteLine("[ButtonsViewModel] Initializing tab...");

                // First unlock any tab lock - but device may not be fully ready
                try
                {
                    // A failure here is logged and the sequence continues, so a device that
                    // rejects the exit signal still gets a configuration read attempt.
                    await _device.SendTabExitButtonConfigAsync();
                    Debug.WriteLine("[ButtonsViewModel] Device unlocked");
                    await Task.Delay(200); // Allow device to fully unlock
                }
                catch (Exception unlockEx)
                {
                    Debug.WriteLine($"[ButtonsViewModel] Unlock failed: {unlockEx.Message}");
                }

                // Ensure device is fully ready before loading configuration
                if (_device.CurrentState != DeviceState.Connected)
                {
                    Debug.WriteLine($"[ButtonsViewModel] Device not ready (state: {_device.CurrentState}), waiting...");
                    // A single fixed pause; the state is not checked again afterwards and the read
                    // below is attempted whatever the state is.
                    await Task.Delay(500);
                }

                // Now load configuration
                var loadedConfig = await _device.GetConfigurationAsync();
                // A configuration counts as valid when its Buttons array exists and is non-empty;
                // Encoders, Rotaries and Clutches are not checked here but are dereferenced later
                // by LoadConfigurationToUI and UpdateConfiguration.
                if (loadedConfig?.Buttons != null && loadedConfig.Buttons.Length > 0)
                {
                    _currentConfiguration = loadedConfig;
                    LoadConfigurationToUI(_currentConfiguration);
                    // The tab-enter signal goes out only after the configuration has been applied
                    // to the fields, and not at all when the read fails.
                    await _device.SendTabEnterButtonConfigAsync();
                    Debug.WriteLine("[ButtonsViewModel] Tab initialized successfully");
                }
                else
                {
                    Debug.WriteLine("[ButtonsViewModel] Failed to load configuration - invalid or null data");

                    // Try once more after a brief delay
                    await Task.Delay(300);
                    // One retry after a 300 ms pause; a second failure is left silent and the
                    // method falls through to the finally block.
                    loadedConfig = await _device.GetConfigurationAsync();
                    if (loadedConfig?.Buttons != null && loadedConfig.Buttons.Length > 0)
                    {
                        _currentConfiguration = loadedConfig;
                        LoadConfigurationToUI(_currentConfiguration);
                        await _device.SendTabEnterButtonConfigAsync();
                        Debug.WriteLine("[ButtonsViewModel] Configuration loaded on retry");
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[ButtonsViewModel] Error during initialization: {ex.Message}");
            }
            finally
            {
                // Runs on success, failure and exception alike: the load flag is dropped, the
                // unsaved flag is cleared even when nothing was loaded, and the semaphore is
                // released.
                IsLoadingConfiguration = false;
                HasUnsavedChanges = false;
                SafeRelease();
            }
        }

        // =====================================================================
        // SelectedInput helpers
        // =====================================================================
        public string SelectedInput
        {
            get => _selectedInput;
            set
            {
                // Both SelectedInput and the derived SelectedInputText are raised, because the
                // display text depends solely on this field.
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
                // Maps selection keys to display labels, for example "LeftClutch" becomes "Left
                // Paddle Mode". An empty string, null or any unlisted key falls to the default "No
                // Input Selected".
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

        // =====================================================================
        // BUTTON FIFO PROPERTIES - generated as explicit blocks for XAML binding
        // =====================================================================

        // ---- Button 1 ----
        public bool Button1IsMagic1 { get => _buttonMagicFlags[0] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 0, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 0, MagicFlag.Group1); } }
        /// <summary>
        /// Every IsMagic pair follows this pattern: writing true arms the item through ApplyArming,
        /// writing false goes to ClearIfInGroup, which acts only if the item is in that same group.
        /// So writing false to Button1IsMagic2 while button 1 is in Group1 changes nothing.
        /// </summary>
        public bool Button1IsMagic2 { get => _buttonMagicFlags[0] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 0, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 0, MagicFlag.Group2); } }
        /// <summary>
        /// True when the item is in either group; it has no setter and is refreshed by
        /// RaiseItemChanged and NotifyAllPropertiesChanged.
        /// </summary>
        public bool Button1IsMagicMode => _buttonMagicFlags[0] != MagicFlag.Off;

        // ---- Button 2 ----
        public bool Button2IsMagic1 { get => _buttonMagicFlags[1] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 1, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 1, MagicFlag.Group1); } }
        public bool Button2IsMagic2 { get => _buttonMagicFlags[1] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 1, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 1, MagicFlag.Group2); } }
        public bool Button2IsMagicMode => _buttonMagicFlags[1] != MagicFlag.Off;

        // ---- Button 3 ----
        public bool Button3IsMagic1 { get => _buttonMagicFlags[2] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 2, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 2, MagicFlag.Group1); } }
        public bool Button3IsMagic2 { get => _buttonMagicFlags[2] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 2, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 2, MagicFlag.Group2); } }
        public bool Button3IsMagicMode => _buttonMagicFlags[2] != MagicFlag.Off;

        // ---- Button 4 ----
        public bool Button4IsMagic1 { get => _buttonMagicFlags[3] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 3, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 3, MagicFlag.Group1); } }
        public bool Button4IsMagic2 { get => _buttonMagicFlags[3] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 3, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 3, MagicFlag.Group2); } }
        public bool Button4IsMagicMode => _buttonMagicFlags[3] != MagicFlag.Off;

        // ---- Button 5 ----
        public bool Button5IsMagic1 { get => _buttonMagicFlags[4] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 4, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 4, MagicFlag.Group1); } }
        public bool Button5IsMagic2 { get => _buttonMagicFlags[4] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 4, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 4, MagicFlag.Group2); } }
        public bool Button5IsMagicMode => _buttonMagicFlags[4] != MagicFlag.Off;

        // ---- Button 6 ----
        public bool Button6IsMagic1 { get => _buttonMagicFlags[5] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 5, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 5, MagicFlag.Group1); } }
        public bool Button6IsMagic2 { get => _buttonMagicFlags[5] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 5, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 5, MagicFlag.Group2); } }
        public bool Button6IsMagicMode => _buttonMagicFlags[5] != MagicFlag.Off;

        // ---- Button 7 ----
        public bool Button7IsMagic1 { get => _buttonMagicFlags[6] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 6, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 6, MagicFlag.Group1); } }
        public bool Button7IsMagic2 { get => _buttonMagicFlags[6] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 6, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 6, MagicFlag.Group2); } }
        public bool Button7IsMagicMode => _buttonMagicFlags[6] != MagicFlag.Off;

        // ---- Button 8 ----
        public bool Button8IsMagic1 { get => _buttonMagicFlags[7] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 7, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 7, MagicFlag.Group1); } }
        public bool Button8IsMagic2 { get => _buttonMagicFlags[7] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 7, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 7, MagicFlag.Group2); } }
        public bool Button8IsMagicMode => _buttonMagicFlags[7] != MagicFlag.Off;

        // ---- Button 9 ----
        public bool Button9IsMagic1 { get => _buttonMagicFlags[8] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 8, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 8, MagicFlag.Group1); } }
        public bool Button9IsMagic2 { get => _buttonMagicFlags[8] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 8, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 8, MagicFlag.Group2); } }
        public bool Button9IsMagicMode => _buttonMagicFlags[8] != MagicFlag.Off;

        // ---- Button 10 ----
        public bool Button10IsMagic1 { get => _buttonMagicFlags[9] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 9, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 9, MagicFlag.Group1); } }
        public bool Button10IsMagic2 { get => _buttonMagicFlags[9] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 9, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 9, MagicFlag.Group2); } }
        public bool Button10IsMagicMode => _buttonMagicFlags[9] != MagicFlag.Off;

        // ---- Button 11 ----
        public bool Button11IsMagic1 { get => _buttonMagicFlags[10] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 10, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 10, MagicFlag.Group1); } }
        public bool Button11IsMagic2 { get => _buttonMagicFlags[10] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 10, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 10, MagicFlag.Group2); } }
        public bool Button11IsMagicMode => _buttonMagicFlags[10] != MagicFlag.Off;

        // ---- Button 12 ----
        public bool Button12IsMagic1 { get => _buttonMagicFlags[11] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 11, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 11, MagicFlag.Group1); } }
        public bool Button12IsMagic2 { get => _buttonMagicFlags[11] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 11, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 11, MagicFlag.Group2); } }
        public bool Button12IsMagicMode => _buttonMagicFlags[11] != MagicFlag.Off;

        // ---- Button 13 ----
        public bool Button13IsMagic1 { get => _buttonMagicFlags[12] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 12, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 12, MagicFlag.Group1); } }
        public bool Button13IsMagic2 { get => _buttonMagicFlags[12] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 12, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 12, MagicFlag.Group2); } }
        public bool Button13IsMagicMode => _buttonMagicFlags[12] != MagicFlag.Off;

        // ---- Button 14 ----
        public bool Button14IsMagic1 { get => _buttonMagicFlags[13] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 13, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 13, MagicFlag.Group1); } }
        public bool Button14IsMagic2 { get => _buttonMagicFlags[13] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 13, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 13, MagicFlag.Group2); } }
        public bool Button14IsMagicMode => _buttonMagicFlags[13] != MagicFlag.Off;

        // ---- Button 15 ----
        public bool Button15IsMagic1 { get => _buttonMagicFlags[14] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 14, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 14, MagicFlag.Group1); } }
        public bool Button15IsMagic2 { get => _buttonMagicFlags[14] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 14, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 14, MagicFlag.Group2); } }
        public bool Button15IsMagicMode => _buttonMagicFlags[14] != MagicFlag.Off;

        // ---- Button 16 ----
        public bool Button16IsMagic1 { get => _buttonMagicFlags[15] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 15, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 15, MagicFlag.Group1); } }
        public bool Button16IsMagic2 { get => _buttonMagicFlags[15] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 15, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 15, MagicFlag.Group2); } }
        public bool Button16IsMagicMode => _buttonMagicFlags[15] != MagicFlag.Off;

        // ---- Button 17 ----
        public bool Button17IsMagic1 { get => _buttonMagicFlags[16] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 16, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 16, MagicFlag.Group1); } }
        public bool Button17IsMagic2 { get => _buttonMagicFlags[16] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 16, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 16, MagicFlag.Group2); } }
        public bool Button17IsMagicMode => _buttonMagicFlags[16] != MagicFlag.Off;

        // ---- Button 18 ----
        public bool Button18IsMagic1 { get => _buttonMagicFlags[17] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 17, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 17, MagicFlag.Group1); } }
        public bool Button18IsMagic2 { get => _buttonMagicFlags[17] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 17, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 17, MagicFlag.Group2); } }
        public bool Button18IsMagicMode => _buttonMagicFlags[17] != MagicFlag.Off;

        // ---- Button 19 ----
        public bool Button19IsMagic1 { get => _buttonMagicFlags[18] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 18, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 18, MagicFlag.Group1); } }
        public bool Button19IsMagic2 { get => _buttonMagicFlags[18] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 18, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 18, MagicFlag.Group2); } }
        public bool Button19IsMagicMode => _buttonMagicFlags[18] != MagicFlag.Off;

        // ---- Button 20 ----
        public bool Button20IsMagic1 { get => _buttonMagicFlags[19] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 19, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 19, MagicFlag.Group1); } }
        public bool Button20IsMagic2 { get => _buttonMagicFlags[19] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 19, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 19, MagicFlag.Group2); } }
        public bool Button20IsMagicMode => _buttonMagicFlags[19] != MagicFlag.Off;

        // ---- MagicFlag properties for buttons (XAML binding) ----
        public MagicFlag Button1MagicFlag => _buttonMagicFlags[0];
        /// <summary>
        /// Read-only views of the raw flag values; they raise no change events of their own and are
        /// refreshed together with the IsMagic properties.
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

        // =====================================================================
        // ROTARY MODE PROPERTIES
        // =====================================================================
        // MDL radio. The underlying state is encoded as 2 bits in the device
        // config (MdlSuppressButtons, MdlAsEncoder). Three mutually exclusive
        // options:
        //   MdlIsSwitch    = both false          -> MDL behaves as a switch
        //   MdlIsEncoder   = MdlAsEncoder only   -> MDL behaves as an encoder
        //   MdlIsNoInput   = MdlSuppressButtons  -> MDL produces no input
        // Picking any radio sets the matching device bits.
        // =====================================================================
        public bool MdlIsSwitch
        {
            // The two MDL bits map to three radio states, and MdlSuppressButtons takes priority:
            // whenever it is true, only MdlIsNoInput reads true, whatever MdlAsEncoder holds.
            get => !_mdlSuppressButtons && !_mdlAsEncoder;
            set
            {
                // Writes of false, as a radio group sends when another option is picked, are
                // ignored, as is re-selecting the current option, so UpdateConfiguration runs only
                // on a real mode change.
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
            // Example: suppress false and asEncoder true reads as encoder; selecting switch
            // afterwards clears both bits.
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
            // The setter below sets only the suppress bit and leaves MdlAsEncoder unchanged. For
            // example, going from encoder to no-input gives suppress true, asEncoder true, which
            // reads as no-input; picking encoder again later clears suppress and leaves asEncoder
            // true.
            get => _mdlSuppressButtons;
            set
            {
                if (value && !MdlIsNoInput)
                {
                    _mdlSuppressButtons = true;
                    RaiseMdlModeChanged();
                    UpdateConfiguration();
                }
            }
        }

        /// <summary>
        /// All three radio properties are raised together because any single change flips two of
        /// them at once.
        /// </summary>
        private void RaiseMdlModeChanged()
        {
            OnPropertyChanged(nameof(MdlIsSwitch));
            OnPropertyChanged(nameof(MdlIsEncoder));
            OnPropertyChanged(nameof(MdlIsNoInput));
        }

        /// <summary>
        /// Unlike the other flags this value has no backing field; it is read and written directly
        /// on _currentConfiguration.Rotaries. UpdateConfiguration does not copy it, so the value
        /// set here is what the next save sends.
        /// </summary>
        public bool FunkyLHIdMagic
        {
            get => _currentConfiguration?.Rotaries?.FunkyLHIdMagic ?? false;
            set
            {
                if (_currentConfiguration?.Rotaries == null) return;
                if (_currentConfiguration.Rotaries.FunkyLHIdMagic == value) return;
                _currentConfiguration.Rotaries.FunkyLHIdMagic = value;
                OnPropertyChanged();
                UpdateConfiguration();
            }
        }

        /// <summary>
        /// Same pattern as FunkyLHIdMagic: reads false and ignores writes until a configuration
        /// with Rotaries has been loaded.
        /// </summary>
        public bool FunkyRHIdMagic
        {
            get => _currentConfiguration?.Rotaries?.FunkyRHIdMagic ?? false;
            set
            {
                if (_currentConfiguration?.Rotaries == null) return;
                if (_currentConfiguration.Rotaries.FunkyRHIdMagic == value) return;
                _currentConfiguration.Rotaries.FunkyRHIdMagic = value;
                OnPropertyChanged();
                UpdateConfiguration();
            }
        }

        // Constant placeholder value for bindings that need a magic-flag text.
        public string DummyMagicFlag => "0";

        public bool TopLHRotaryMode
        {
            get => _topLHRotaryMode;
            set
            {
                // UpdateConfiguration runs only when SetProperty returns true, so re-binding the
                // same value does not trigger another copy and RAM save.
                if (SetProperty(ref _topLHRotaryMode, value))
                    UpdateConfiguration();
            }
        }

        public bool TopRHRotaryMode
        {
            get => _topRHRotaryMode;
            set
            {
                if (SetProperty(ref _topRHRotaryMode, value))
                    UpdateConfiguration();
            }
        }
        
        public bool MDLRotaryMode
        {
            get => _mdlRotaryMode;
            set
            {
                if (SetProperty(ref _mdlRotaryMode, value))
                    UpdateConfiguration();
            }
        }
        
        public bool MasterMultiSwitch
        {
            get => _masterMultiSwitch;
            set
            {
                // Stored with the rotary flags and copied into Rotaries.MasterMultiSwitch by
                // UpdateConfiguration.
                if (SetProperty(ref _masterMultiSwitch, value))
                    UpdateConfiguration();
            }
        }

        // =====================================================================
        // ENCODER FIFO PROPERTIES - generated as explicit blocks for XAML binding
        // =====================================================================

        public bool Encoder0IsMagic1 { get => _encoderMagicFlags[0] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Encoders, 0, MagicFlag.Group1); else ClearIfInGroup(Pool.Encoders, 0, MagicFlag.Group1); } }
        /// <summary>
        /// Encoder properties follow the button pattern, but their names start at 0, so Encoder0 is
        /// slot 0, while Button1 is slot 0.
        /// </summary>
        public bool Encoder0IsMagic2 { get => _encoderMagicFlags[0] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Encoders, 0, MagicFlag.Group2); else ClearIfInGroup(Pool.Encoders, 0, MagicFlag.Group2); } }
        public bool Encoder0IsMagicMode => _encoderMagicFlags[0] != MagicFlag.Off;

        public bool Encoder1IsMagic1 { get => _encoderMagicFlags[1] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Encoders, 1, MagicFlag.Group1); else ClearIfInGroup(Pool.Encoders, 1, MagicFlag.Group1); } }
        public bool Encoder1IsMagic2 { get => _encoderMagicFlags[1] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Encoders, 1, MagicFlag.Group2); else ClearIfInGroup(Pool.Encoders, 1, MagicFlag.Group2); } }
        public bool Encoder1IsMagicMode => _encoderMagicFlags[1] != MagicFlag.Off;

        public bool Encoder2IsMagic1 { get => _encoderMagicFlags[2] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Encoders, 2, MagicFlag.Group1); else ClearIfInGroup(Pool.Encoders, 2, MagicFlag.Group1); } }
        public bool Encoder2IsMagic2 { get => _encoderMagicFlags[2] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Encoders, 2, MagicFlag.Group2); else ClearIfInGroup(Pool.Encoders, 2, MagicFlag.Group2); } }
        public bool Encoder2IsMagicMode => _encoderMagicFlags[2] != MagicFlag.Off;

        public bool Encoder3IsMagic1 { get => _encoderMagicFlags[3] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Encoders, 3, MagicFlag.Group1); else ClearIfInGroup(Pool.Encoders, 3, MagicFlag.Group1); } }
        public bool Encoder3IsMagic2 { get => _encoderMagicFlags[3] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Encoders, 3, MagicFlag.Group2); else ClearIfInGroup(Pool.Encoders, 3, MagicFlag.Group2); } }
        public bool Encoder3IsMagicMode => _encoderMagicFlags[3] != MagicFlag.Off;

        public bool Encoder4IsMagic1 { get => _encoderMagicFlags[4] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Encoders, 4, MagicFlag.Group1); else ClearIfInGroup(Pool.Encoders, 4, MagicFlag.Group1); } }
        public bool Encoder4IsMagic2 { get => _encoderMagicFlags[4] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Encoders, 4, MagicFlag.Group2); else ClearIfInGroup(Pool.Encoders, 4, MagicFlag.Group2); } }
        public bool Encoder4IsMagicMode => _encoderMagicFlags[4] != MagicFlag.Off;

        public bool Encoder5IsMagic1 { get => _encoderMagicFlags[5] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Encoders, 5, MagicFlag.Group1); else ClearIfInGroup(Pool.Encoders, 5, MagicFlag.Group1); } }
        public bool Encoder5IsMagic2 { get => _encoderMagicFlags[5] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Encoders, 5, MagicFlag.Group2); else ClearIfInGroup(Pool.Encoders, 5, MagicFlag.Group2); } }
        public bool Encoder5IsMagicMode => _encoderMagicFlags[5] != MagicFlag.Off;

        public bool Encoder6IsMagic1 { get => _encoderMagicFlags[6] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Encoders, 6, MagicFlag.Group1); else ClearIfInGroup(Pool.Encoders, 6, MagicFlag.Group1); } }
        public bool Encoder6IsMagic2 { get => _encoderMagicFlags[6] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Encoders, 6, MagicFlag.Group2); else ClearIfInGroup(Pool.Encoders, 6, MagicFlag.Group2); } }
        public bool Encoder6IsMagicMode => _encoderMagicFlags[6] != MagicFlag.Off;

        public bool Encoder7IsMagic1 { get => _encoderMagicFlags[7] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Encoders, 7, MagicFlag.Group1); else ClearIfInGroup(Pool.Encoders, 7, MagicFlag.Group1); } }
        public bool Encoder7IsMagic2 { get => _encoderMagicFlags[7] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Encoders, 7, MagicFlag.Group2); else ClearIfInGroup(Pool.Encoders, 7, MagicFlag.Group2); } }
        public bool Encoder7IsMagicMode => _encoderMagicFlags[7] != MagicFlag.Off;

        public bool Encoder8IsMagic1 { get => _encoderMagicFlags[8] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Encoders, 8, MagicFlag.Group1); else ClearIfInGroup(Pool.Encoders, 8, MagicFlag.Group1); } }
        public bool Encoder8IsMagic2 { get => _encoderMagicFlags[8] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Encoders, 8, MagicFlag.Group2); else ClearIfInGroup(Pool.Encoders, 8, MagicFlag.Group2); } }
        public bool Encoder8IsMagicMode => _encoderMagicFlags[8] != MagicFlag.Off;

        public bool Encoder9IsMagic1 { get => _encoderMagicFlags[9] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Encoders, 9, MagicFlag.Group1); else ClearIfInGroup(Pool.Encoders, 9, MagicFlag.Group1); } }
        public bool Encoder9IsMagic2 { get => _encoderMagicFlags[9] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Encoders, 9, MagicFlag.Group2); else ClearIfInGroup(Pool.Encoders, 9, MagicFlag.Group2); } }
        public bool Encoder9IsMagicMode => _encoderMagicFlags[9] != MagicFlag.Off;

        // ---- FunkyLH Push FIFO properties ----
        public bool FunkyLHPushIsMagic1 { get => _buttonMagicFlags[1] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 1, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 1, MagicFlag.Group1); } }
        /// <summary>
        /// The FunkyLH push properties are aliases for button slot 1, the same element as Button2;
        /// arming one arms the other, and RaiseItemChanged raises both name sets for that slot.
        /// </summary>
        public bool FunkyLHPushIsMagic2 { get => _buttonMagicFlags[1] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 1, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 1, MagicFlag.Group2); } }
        public bool FunkyLHPushIsMagicMode => _buttonMagicFlags[1] != MagicFlag.Off;

        // ---- FunkyRH Push FIFO properties ----
        public bool FunkyRHPushIsMagic1 { get => _buttonMagicFlags[8] == MagicFlag.Group1; set { if (value) ApplyArming(Pool.Buttons, 8, MagicFlag.Group1); else ClearIfInGroup(Pool.Buttons, 8, MagicFlag.Group1); } }
        /// <summary>
        /// Likewise the FunkyRH push properties alias button slot 8, the element behind Button9.
        /// </summary>
        public bool FunkyRHPushIsMagic2 { get => _buttonMagicFlags[8] == MagicFlag.Group2; set { if (value) ApplyArming(Pool.Buttons, 8, MagicFlag.Group2); else ClearIfInGroup(Pool.Buttons, 8, MagicFlag.Group2); } }
        public bool FunkyRHPushIsMagicMode => _buttonMagicFlags[8] != MagicFlag.Off;

        // ---- MagicFlag properties for encoders (XAML binding) ----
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
        /// These return the same array elements as Button2MagicFlag and Button9MagicFlag.
        /// </summary>
        public MagicFlag FunkyLHPushMagicFlag => _buttonMagicFlags[1];
        public MagicFlag FunkyRHPushMagicFlag => _buttonMagicFlags[8];

        // =====================================================================
        // CLUTCH PROPERTIES
        // =====================================================================
        public bool ClutchesEnabled
        {
            get => _clutchesEnabled;
            // Every write, even of the unchanged value, goes through SetClutchesEnabled, which
            // always notifies and always runs UpdateConfiguration.
            set => SetClutchesEnabled(value);
        }

        // Left clutch mode properties
        public ClutchMode LeftClutchMode
        {
            get => _leftClutchMode;
            set
            {
                // The order matters: dependent radios and text are raised first, then
                // EnforceClutchModeRules may change the right clutch, and only then
                // UpdateConfiguration copies both modes, so a forced partner change is included in
                // the same save.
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

        public ClutchMode RightClutchMode
        {
            get => _rightClutchMode;
            set
            {
                // Mirror of the left setter with isLeftChanged false, so here the rule may move
                // the left clutch.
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

        // Cross-clutch validation properties
        public bool LeftClutchCanBeAnalog => _rightClutchMode != ClutchMode.Smart;
        /// <summary>
        /// Each side may be Analog only while the other side is not Smart; EnforceClutchModeRules
        /// raises these after each mode change so the UI can disable the Analog option.
        /// </summary>
        public bool RightClutchCanBeAnalog => _leftClutchMode != ClutchMode.Smart;

        // Clutch mode text properties for UI display
        public string LeftClutchModeText
        {
            get
            {
                // A single letter for each mode; any value outside the three named modes is shown
                // as "A".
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

        // Left clutch mode radio button properties
        public bool LeftClutchIsAnalog
        {
            get => _leftClutchMode == ClutchMode.Analog;
            // Radio setters ignore false and forward true to LeftClutchMode, so all validation and
            // rule logic stays in that one setter.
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
        /// True for Button and Smart, the two modes that use the activation value and other
        /// advanced settings.
        /// </summary>
        public bool LeftClutchShowAdvanced => _leftClutchMode != ClutchMode.Analog;

        // Right clutch mode radio button properties  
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

        // Button activation values
        public int LeftClutchButtonActivationValue
        {
            get => _leftClutchButtonActivationValue;
            set
            {
                // The value is stored and sent as given; no range check is applied here.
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

        // Master clutch properties
        public bool MasterClutch
        {
            get => _masterClutch;
            set
            {
                // False means the left paddle is the master and true the right one, as
                // MasterClutchIsLH and MasterClutchIsRH expose; both are raised because they are
                // derived from this single bool.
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
            // Writing false is ignored, so only the radio being selected changes the value.
            set { if (value) MasterClutch = false; }
        }

        public bool MasterClutchIsRH
        {
            get => _masterClutch;
            set { if (value) MasterClutch = true; }
        }

        // Biting point properties
        public int BitingPoint
        {
            get => _bitingPoint;
            set
            {
                // Stored and forwarded to Clutches.BitingPoint without clamping.
                if (SetProperty(ref _bitingPoint, value))
                {
                    UpdateConfiguration();
                }
            }
        }

        // =====================================================================
        // GENERAL UI PROPERTIES
        // =====================================================================
        public bool IsLoadingConfiguration
        {
            get => _isLoadingConfiguration;
            // A private setter: only the load and initialization paths change this flag.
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
                    // Re-evaluates the Load and Save command canExecute checks, which both read
                    // this flag.
                    OnPropertyChanged(nameof(IsBusy));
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
                    // Flipping between front and back views clears the selection, since the
                    // highlighted input may not exist on the other side.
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
                    // The Save command's availability depends on this flag, so command states are
                    // refreshed whenever it flips.
                    CommandHelper.RefreshCommandStates();
                }
            }
        }

        /// <summary>
        /// Falls back to a fixed name when DeviceInfo or its Name is null.
        /// </summary>
        public string DeviceName => _device.DeviceInfo?.Name ?? "DRADARIO Mission Sim";
        /// <summary>
        /// No change event is raised when a load sets the configuration apart from the final one in
        /// NotifyAllPropertiesChanged.
        /// </summary>
        public bool HasConfiguration => _currentConfiguration != null;
        public bool IsBusy => IsLoadingConfiguration || IsSavingConfiguration;

        // Artwork is looked up from the vendor and product ids of the device
        // that raised this VM.
        private DeviceArtworkSet Artwork =>
            DeviceArtwork.For(_device.VendorId, _device.ProductId);

        /// <summary>
        /// Each access calls DeviceArtwork.For again with the device's current vendor and product
        /// ids.
        /// </summary>
        public string FrontImagePath => Artwork.FrontImagePath;
        public string BackImagePath => Artwork.BackImagePath;
        public string BackNoClutchImagePath => Artwork.BackNoClutchImagePath;

        /// <summary>
        /// A null or empty path counts as no image.
        /// </summary>
        public bool HasFrontImage => !string.IsNullOrEmpty(FrontImagePath);
        public bool HasBackImage => !string.IsNullOrEmpty(BackImagePath);
        public bool HasBackNoClutchImage => !string.IsNullOrEmpty(BackNoClutchImagePath);

        /// <summary>
        /// Depending on ClutchesEnabled at most one back image is shown; SetClutchesEnabled raises
        /// both properties when the flag changes.
        /// </summary>
        public bool ShowBackImageWithClutch => HasBackImage && ClutchesEnabled;
        public bool ShowBackImageWithoutClutch => HasBackNoClutchImage && !ClutchesEnabled;

        public ICommand LoadConfigurationCommand { get; }
        public ICommand SaveConfigurationCommand { get; }
        public ICommand SetSelectionCommand { get; }

        // =====================================================================
        // FIFO QUEUE LOGIC
        // =====================================================================

        private enum Pool { Buttons, Encoders }

        /// <summary>
        /// Returns the live field array, so writes through the result change view-model state
        /// directly.
        /// </summary>
        private MagicFlag[] FlagArrayFor(Pool pool) =>
            pool == Pool.Buttons ? _buttonMagicFlags : _encoderMagicFlags;

        /// <summary>
        /// Arms an item in a group while keeping one holder per group per pool. Example with
        /// buttons in Group1 at slot 3 and Group2 at slot 5, arming slot 5 into Group1: slot 5
        /// leaves Group2 (G2 becomes -1), slot 3 is switched Off, slot 5 becomes Group1 and G1
        /// becomes 5. Button4 ends Off, Button6 in Group1 and Group2 empty.
        /// </summary>
        private void ApplyArming(Pool pool, int index, MagicFlag group)
        {
            // Only Group1 and Group2 can be armed; any other value is ignored, and turning an item
            // off goes through ClearIfInGroup.
            if (group != MagicFlag.Group1 && group != MagicFlag.Group2) return;

            MagicFlag[] flags = FlagArrayFor(pool);
            // Out-of-range indices are ignored, so the pool size caps what can be armed.
            if (index < 0 || index >= flags.Length) return;

            // Snapshots both slots before any change, so the later checks see the state as it was
            // at entry.
            int g1Slot = pool == Pool.Buttons ? _buttonG1Index : _encoderG1Index;
            int g2Slot = pool == Pool.Buttons ? _buttonG2Index : _encoderG2Index;

            // Short-circuit the two no-op cases: re-arming an item that is
            // already in the requested group changes nothing.
            if (group == MagicFlag.Group1 && g1Slot == index) return;
            // Re-arming the current holder returns before any notification or device write.
            if (group == MagicFlag.Group2 && g2Slot == index) return;

            int evictedIdx = -1;           // previous occupant of the target group
            int clearedOtherIdx = -1;      // index moved out of the other group

            // An item moving between groups is released from its old group; its flag entry is not
            // cleared here because the write below overwrites it.
            if (group == MagicFlag.Group1 && g2Slot == index)
            {
                clearedOtherIdx = index;
                if (pool == Pool.Buttons) _buttonG2Index = -1;
                else _encoderG2Index = -1;
            }
            else if (group == MagicFlag.Group2 && g1Slot == index)
            {
                clearedOtherIdx = index;
                if (pool == Pool.Buttons) _buttonG1Index = -1;
                else _encoderG1Index = -1;
            }

            int prevInGroupSlot = (group == MagicFlag.Group1) ? g1Slot : g2Slot;
            // The previous holder of the target group is switched Off, which enforces the
            // one-per-group rule.
            if (prevInGroupSlot != -1 && prevInGroupSlot != index)
            {
                evictedIdx = prevInGroupSlot;
                flags[evictedIdx] = MagicFlag.Off;
            }

            // The flag is written before the slot update, so flags and slots agree by the time
            // notifications run.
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

            // When suppressed, the slot and flag state is still updated, but no change events are
            // raised and nothing is written to the device.
            if (_suppressNotifications) return;
            // Raises the armed item, then the evicted holder. When the item came from the other
            // group, that recorded index is this same item, so its names are raised a second time.
            RaiseItemChanged(pool, index);
            if (evictedIdx != -1) RaiseItemChanged(pool, evictedIdx);
            if (clearedOtherIdx != -1) RaiseItemChanged(pool, clearedOtherIdx);
            UpdateConfiguration();
        }

        /// <summary>
        /// Turns an item Off only if it is in the named group, and frees that group's slot so the
        /// next arming evicts nobody.
        /// </summary>
        private void ClearIfInGroup(Pool pool, int index, MagicFlag group)
        {
            MagicFlag[] flags = FlagArrayFor(pool);
            if (index < 0 || index >= flags.Length) return;
            // Protects against a false write meant for the other group; for example, clearing
            // Group1 on an item in Group2 leaves it in Group2.
            if (flags[index] != group) return;

            flags[index] = MagicFlag.Off;
            if (group == MagicFlag.Group1)
            {
                if (pool == Pool.Buttons) _buttonG1Index = -1; else _encoderG1Index = -1;
            }
            else
            {
                if (pool == Pool.Buttons) _buttonG2Index = -1; else _encoderG2Index = -1;
            }

            if (_suppressNotifications) return;
            RaiseItemChanged(pool, index);
            UpdateConfiguration();
        }

        // Raise the change notifications for one item: two IsMagic<N> flags,
        // the IsMagicMode convenience gate and the MagicFlag value.
        private void RaiseItemChanged(Pool pool, int index)
        {
            // Property names are built at run time and must match the declared names exactly:
            // buttons use index + 1 (slot 0 is Button1), while encoders use the raw index (slot 0
            // is Encoder0).
            if (pool == Pool.Buttons)
            {
                OnPropertyChanged($"Button{index + 1}IsMagic1");
                OnPropertyChanged($"Button{index + 1}IsMagic2");
                OnPropertyChanged($"Button{index + 1}IsMagicMode");
                OnPropertyChanged($"Button{index + 1}MagicFlag");

                // Delegates share properties with their parent button (per XAML
                // bindings): raise extra property-changed events whenever the
                // underlying button state shifts.
                if (index == 1)
                {
                    // Slot 1 is shared with the FunkyLH push properties, so their bindings are
                    // refreshed along with Button2.
                    OnPropertyChanged("FunkyLHPushIsMagic1");
                    OnPropertyChanged("FunkyLHPushIsMagic2");
                    OnPropertyChanged("FunkyLHPushIsMagicMode");
                    OnPropertyChanged("FunkyLHPushMagicFlag");
                }
                else if (index == 8)
                {
                    // Slot 8 is shared with the FunkyRH push properties, so they refresh along
                    // with Button9.
                    OnPropertyChanged("FunkyRHPushIsMagic1");
                    OnPropertyChanged("FunkyRHPushIsMagic2");
                    OnPropertyChanged("FunkyRHPushIsMagicMode");
                    OnPropertyChanged("FunkyRHPushMagicFlag");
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

        // Used after bulk load: rebuild slots from the magic-flag arrays so a
        // device-side configuration is consistent with the in-UI queue state.
        private void RebuildFifoSlotsFromFlags()
        {
            // Each slot takes the first item found in that group, scanning from index 0. For
            // example, button flags with Group1 at slots 2 and 7 give a G1 slot of 2; the entry at
            // slot 7 is left as it is.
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

        // =====================================================================
        // CLUTCH CONFIGURATION METHODS
        // =====================================================================
        private void SetClutchesEnabled(bool enabled)
        {
            // No equality check: the field is assigned, notifications are raised and
            // UpdateConfiguration runs on every call.
            _clutchesEnabled = enabled;
            OnPropertyChanged(nameof(ClutchesEnabled));
            OnPropertyChanged(nameof(ShowBackImageWithClutch));
            OnPropertyChanged(nameof(ShowBackImageWithoutClutch));
            // Settings is told separately, through a null-conditional call, so other screens can
            // react to the clutch switch.
            Settings?.NotifyPorscheClutchesEnabledChanged();

            // Disabling returns both paddles to Analog and the master clutch to the left paddle;
            // activation values and the biting point keep their values.
            if (!enabled)
            {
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

            // Runs for both enabling and disabling, so the reset modes reach the configuration and
            // the device RAM at once.
            UpdateConfiguration();
        }

        // Automatically enforce the rule: a Smart clutch moves an Analog partner to Button.
        private void EnforceClutchModeRules(ClutchMode leftMode, ClutchMode rightMode, bool isLeftChanged)
        {
            // Only the side that did not change is adjusted. Example: left set to Smart while
            // right is Analog gives right Button; left set to Smart while right is Button leaves
            // right alone.
            if (isLeftChanged)
            {
                if (leftMode == ClutchMode.Smart && rightMode == ClutchMode.Analog)
                {
                    // The field is written directly, not through RightClutchMode, so the rule does
                    // not run again and no second UpdateConfiguration happens; the caller's
                    // UpdateConfiguration picks up the new value.
                    _rightClutchMode = ClutchMode.Button;
                    OnPropertyChanged(nameof(RightClutchMode));
                    OnPropertyChanged(nameof(RightClutchIsAnalog));
                    OnPropertyChanged(nameof(RightClutchIsButton));
                    OnPropertyChanged(nameof(RightClutchIsSmart));
                    OnPropertyChanged(nameof(RightClutchShowAdvanced));
                    OnPropertyChanged(nameof(RightClutchModeText));
                }
                // The partner's CanBeAnalog is raised whether or not a change was forced, since it
                // depends on the mode that just changed.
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

        // =====================================================================
        // CONFIGURATION METHODS
        // =====================================================================
        private void UpdateConfiguration()
        {
            // Works only once a configuration exists and no load is in progress. Buttons,
            // Encoders, Rotaries and Clutches are dereferenced without null checks, so a loaded
            // configuration is expected to carry all four.
            if (_currentConfiguration != null && !IsLoadingConfiguration)
            {
                // Update button magic flags by index.
                for (int i = 0; i < _buttonMagicFlags.Length && i < _currentConfiguration.Buttons.Length; i++)
                {
                    // Each loop stops at the shorter of the two lengths, so a device array of
                    // another size neither overflows nor leaves stale view-model entries copied
                    // out.
                    _currentConfiguration.Buttons[i].MagicFlag = _buttonMagicFlags[i];
                }

                // Update encoder magic flags by index.
                for (int i = 0; i < _encoderMagicFlags.Length && i < _currentConfiguration.Encoders.Length; i++)
                {
                    _currentConfiguration.Encoders[i].MagicFlag = _encoderMagicFlags[i];
                }

                // Update general flag settings
                _currentConfiguration.Rotaries.TopLHRotaryMode = _topLHRotaryMode;
                // The MDL bits are copied from fields, while FunkyLHIdMagic and FunkyRHIdMagic
                // already live in this object and are not touched.
                _currentConfiguration.Rotaries.TopRHRotaryMode = _topRHRotaryMode;
                _currentConfiguration.Rotaries.MDLRotaryMode = _mdlRotaryMode;
                _currentConfiguration.Rotaries.MasterMultiSwitch = _masterMultiSwitch;
                _currentConfiguration.Rotaries.MdlSuppressButtons = _mdlSuppressButtons;
                _currentConfiguration.Rotaries.MdlAsEncoder = _mdlAsEncoder;

                // Update clutch settings
                _currentConfiguration.Clutches.ClutchesEnabled = _clutchesEnabled;
                // Clutch modes are copied after EnforceClutchModeRules has run in the calling
                // setter, so a forced partner change goes out together with the change that caused
                // it.
                _currentConfiguration.Clutches.LeftClutchMode = _leftClutchMode;
                _currentConfiguration.Clutches.RightClutchMode = _rightClutchMode;
                _currentConfiguration.Clutches.LeftClutchButtonActivationValue = _leftClutchButtonActivationValue;
                _currentConfiguration.Clutches.RightClutchButtonActivationValue = _rightClutchButtonActivationValue;
                _currentConfiguration.Clutches.MasterClutch = _masterClutch;
                _currentConfiguration.Clutches.BitingPoint = _bitingPoint;

                // Notify settings
                Settings.PorscheCurrentConfiguration = _currentConfiguration;

                // Set unsaved changes flag and trigger auto-save
                HasUnsavedChanges = true;

                // Trigger auto-save to device RAM
                AutoSaveConfigurationAsync();
            }
        }

        /// <summary>
        /// Public entry point behind the Load command. On invalid data or an exception the previous
        /// configuration and screen values are kept, and HasUnsavedChanges is left unchanged.
        /// </summary>
        public async Task LoadConfigurationFromDeviceAsync()
        {
            if (!await SafeWaitAsync()) return;
            try
            {
                // The busy check is repeated after the semaphore is taken; the return still goes
                // through the finally block, which releases it.
                if (IsLoadingConfiguration || IsSavingConfiguration) return;

                IsLoadingConfiguration = true;
                Debug.WriteLine("[ButtonsViewModel] Loading configuration...");

                DRADARIOPorscheConfiguration loadedConfig = await _device.GetConfigurationAsync();

                // Same validity rule as initialization: a non-null, non-empty Buttons array.
                if (loadedConfig?.Buttons != null && loadedConfig.Buttons.Length > 0)
                {
                    _currentConfiguration = loadedConfig;
                    LoadConfigurationToUI(_currentConfiguration);
                    // A freshly loaded configuration matches the device, so the unsaved flag is
                    // cleared only on success.
                    HasUnsavedChanges = false;
                    Debug.WriteLine("[ButtonsViewModel] Configuration loaded successfully");
                }
                else
                {
                    Debug.WriteLine("[ButtonsViewModel] Failed to load configuration or invalid data");
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[ButtonsViewModel] Error loading configuration: {ex.Message}");
            }
            finally
            {
                IsLoadingConfiguration = false;
                SafeRelease();
            }
        }

        /// <summary>
        /// The manual save waits for the semaphore, so it runs after any initialization, load or
        /// auto-save in progress.
        /// </summary>
        public async Task SaveConfigurationToDeviceAsync()
        {
            // Manual user-triggered save - forces EEPROM persistence
            await SaveConfigurationAsync(saveToEEPROM: true);
        }

        /// <summary>
        /// Automatic save triggered by property changes - saves to device RAM only (no EEPROM).
        /// Waits for the semaphore, so the last edit always reaches the device.
        /// </summary>
        private async Task AutoSaveConfigurationAsync()
        {
            // Fire-and-forget: queues behind the operation that holds the semaphore
            await SaveConfigurationAsync(saveToEEPROM: false, waitForSemaphore: true);
        }

        /// <summary>
        /// Unified save method handling both device RAM updates and EEPROM persistence.
        /// With waitForSemaphore=false the semaphore is tried once and the save is skipped when it is taken.
        /// </summary>
        private async Task SaveConfigurationAsync(bool saveToEEPROM, bool waitForSemaphore = true)
        {
            // Tracks whether this call took the semaphore, so the finally block releases only a
            // count it actually took.
            bool acquired = false;
            try
            {
                if (waitForSemaphore)
                {
                    // Waits without timeout; false means the view model was disposed before or
                    // during the wait.
                    acquired = await SafeWaitAsync();
                    if (!acquired) return;
                }
                else
                {
                    // Try to acquire without waiting - if semaphore is busy, skip this cycle
                    acquired = await SafeWaitAsyncImmediate();
                    // A zero-timeout attempt: if another operation holds the semaphore this RAM
                    // save is skipped, and the edited values stay in _currentConfiguration for the
                    // next save to send.
                    if (!acquired) return;
                }

                // Returning here still runs the finally block, so the semaphore taken above is
                // released.
                if (_currentConfiguration == null || IsSavingConfiguration) return;

                // Set saving flag for manual operations only (UI feedback)
                if (saveToEEPROM)
                {
                    // Only EEPROM saves set the saving flag, so frequent RAM auto-saves do not
                    // flicker the commands or the busy state.
                    IsSavingConfiguration = true;
                    // Cleared before the write, so an edit made while it runs sets it again.
                    HasUnsavedChanges = false;
                }

                string target = saveToEEPROM ? "EEPROM" : "device RAM";
                Debug.WriteLine($"[ButtonsViewModel] Saving configuration to {target}...");

                // The live configuration object is passed, the same one that setters keep editing.
                bool saved = await _device.SetConfigurationAsync(_currentConfiguration, saveToEEPROM);

                if (saveToEEPROM && !saved)
                {
                    // Only a persisted save keeps the unsaved flag cleared; a refused write sets
                    // it again so the Save command stays available.
                    HasUnsavedChanges = true;
                }

                Debug.WriteLine($"[ButtonsViewModel] Configuration saved successfully to {target}");
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so neither the command nor the unawaited
                // auto-save task ends in an unobserved fault.
                Debug.WriteLine($"[ButtonsViewModel] Error saving configuration: {ex.Message}");
                if (saveToEEPROM) HasUnsavedChanges = true;
            }
            finally
            {
                if (saveToEEPROM)
                {
                    IsSavingConfiguration = false;
                }
                if (acquired) SafeRelease();
            }
        }

        /// <summary>
        /// Copies a device configuration into the fields without going through the public setters,
        /// so no UpdateConfiguration, clutch rule or device write is triggered. The configuration
        /// must carry non-null Buttons, Encoders, Rotaries and Clutches, or this throws.
        /// </summary>
        private void LoadConfigurationToUI(DRADARIOPorscheConfiguration config)
        {
            _suppressNotifications = true;
            try
            {
                // Load button magic flags by index.
                for (int i = 0; i < config.Buttons.Length && i < _buttonMagicFlags.Length; i++)
                {
                    // Copies up to the shorter length; view-model slots beyond the device's array
                    // keep their previous flags.
                    _buttonMagicFlags[i] = config.Buttons[i].MagicFlag;
                }

                // Load encoder magic flags by index.
                for (int i = 0; i < config.Encoders.Length && i < _encoderMagicFlags.Length; i++)
                {
                    _encoderMagicFlags[i] = config.Encoders[i].MagicFlag;
                }

                // Rebuild FIFO slots from the freshly loaded magic-flag arrays.
                RebuildFifoSlotsFromFlags();

                // Load general flag settings
                SetProperty(ref _topLHRotaryMode, config.Rotaries.TopLHRotaryMode, nameof(TopLHRotaryMode));
                SetProperty(ref _topRHRotaryMode, config.Rotaries.TopRHRotaryMode, nameof(TopRHRotaryMode));
                SetProperty(ref _mdlRotaryMode, config.Rotaries.MDLRotaryMode, nameof(MDLRotaryMode));
                SetProperty(ref _masterMultiSwitch, config.Rotaries.MasterMultiSwitch, nameof(MasterMultiSwitch));
                // The MDL bits are assigned without SetProperty; the MdlIs radio properties that
                // depend on them are refreshed by NotifyAllPropertiesChanged.
                _mdlSuppressButtons = config.Rotaries.MdlSuppressButtons;
                _mdlAsEncoder = config.Rotaries.MdlAsEncoder;

                // Load clutch settings
                SetProperty(ref _clutchesEnabled, config.Clutches.ClutchesEnabled, nameof(ClutchesEnabled));
                // Modes are taken exactly as the device reports them; EnforceClutchModeRules is
                // not applied, so a Smart and Analog pair from the device is shown unchanged.
                SetProperty(ref _leftClutchMode, config.Clutches.LeftClutchMode, nameof(LeftClutchMode));
                SetProperty(ref _rightClutchMode, config.Clutches.RightClutchMode, nameof(RightClutchMode));
                SetProperty(ref _leftClutchButtonActivationValue, config.Clutches.LeftClutchButtonActivationValue, nameof(LeftClutchButtonActivationValue));
                SetProperty(ref _rightClutchButtonActivationValue, config.Clutches.RightClutchButtonActivationValue, nameof(RightClutchButtonActivationValue));
                SetProperty(ref _masterClutch, config.Clutches.MasterClutch, nameof(MasterClutch));
                SetProperty(ref _bitingPoint, config.Clutches.BitingPoint, nameof(BitingPoint));
            }
            finally
            {
                // Resetting in finally keeps the flag from staying set if a configuration member
                // throws halfway through the copy.
                _suppressNotifications = false;
            }

            // Single bulk refresh of all dependent UI bindings
            NotifyAllPropertiesChanged();
        }

        /// <summary>
        /// Notifies WPF of all dependent properties after a bulk configuration load.
        /// </summary>
        private void NotifyAllPropertiesChanged()
        {
            // Button magic-group indicator lamps.
            for (int i = 0; i < 20; i++)
            {
                // The fixed count 20 matches the button array and the Button1 to Button20 property
                // names.
                OnPropertyChanged($"Button{i + 1}IsMagic1");
                OnPropertyChanged($"Button{i + 1}IsMagic2");
                OnPropertyChanged($"Button{i + 1}IsMagicMode");
                OnPropertyChanged($"Button{i + 1}MagicFlag");
            }

            // Rotary indicator lamps.
            OnPropertyChanged(nameof(TopLHRotaryMode));
            OnPropertyChanged(nameof(TopRHRotaryMode));
            OnPropertyChanged(nameof(MDLRotaryMode));
            OnPropertyChanged(nameof(MasterMultiSwitch));
            // The three MDL radios are raised here because the load wrote their bits without
            // notifications.
            OnPropertyChanged(nameof(MdlIsSwitch));
            OnPropertyChanged(nameof(MdlIsEncoder));
            OnPropertyChanged(nameof(MdlIsNoInput));
            // The id-magic properties read straight from the new configuration object, so they
            // must be refreshed after it is replaced.
            OnPropertyChanged(nameof(FunkyLHIdMagic));
            OnPropertyChanged(nameof(FunkyRHIdMagic));

            // Encoder magic-group indicator lamps.
            for (int i = 0; i < 10; i++)
            {
                // The fixed count 10 matches the encoder array and the Encoder0 to Encoder9 names.
                OnPropertyChanged($"Encoder{i}IsMagic1");
                OnPropertyChanged($"Encoder{i}IsMagic2");
                OnPropertyChanged($"Encoder{i}IsMagicMode");
                OnPropertyChanged($"Encoder{i}MagicFlag");
            }

            // FunkyLH/RH push indicator lamps (delegate to button state).
            OnPropertyChanged(nameof(FunkyLHPushIsMagic1));
            OnPropertyChanged(nameof(FunkyLHPushIsMagic2));
            OnPropertyChanged(nameof(FunkyLHPushIsMagicMode));
            OnPropertyChanged(nameof(FunkyLHPushMagicFlag));
            OnPropertyChanged(nameof(FunkyRHPushIsMagic1));
            OnPropertyChanged(nameof(FunkyRHPushIsMagic2));
            OnPropertyChanged(nameof(FunkyRHPushIsMagicMode));
            OnPropertyChanged(nameof(FunkyRHPushMagicFlag));

            // Clutch properties (all at once)
            OnPropertyChanged(nameof(ClutchesEnabled));
            OnPropertyChanged(nameof(ShowBackImageWithClutch));
            OnPropertyChanged(nameof(ShowBackImageWithoutClutch));
            // Settings is told here as well, since the load bypassed SetClutchesEnabled.
            Settings?.NotifyPorscheClutchesEnabledChanged();
            OnPropertyChanged(nameof(LeftClutchMode));
            OnPropertyChanged(nameof(RightClutchMode));
            OnPropertyChanged(nameof(LeftClutchIsAnalog));
            OnPropertyChanged(nameof(LeftClutchIsButton));
            OnPropertyChanged(nameof(LeftClutchIsSmart));
            OnPropertyChanged(nameof(LeftClutchShowAdvanced));
            // The CanBeAnalog values depend on both modes, so both are raised after a load.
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

            // Configuration state
            OnPropertyChanged(nameof(HasConfiguration));
        }

        /// <summary>
        /// Bound to SetSelectionCommand; non-string parameters, null included, are ignored and
        /// leave the selection as it was.
        /// </summary>
        private void ExecuteSetSelection(object parameter)
        {
            if (parameter is string input)
            {
                SelectedInput = input;
            }
        }

        /// <summary>
        /// Marks the view model disposed, sends the tab-exit signal, waits briefly for any running
        /// operation to finish and then disposes the semaphore; repeated calls do nothing.
        /// </summary>
        public override void Dispose()
        {
            if (!_disposed)
            {
                // Set first, so SafeWaitAsync and SafeWaitAsyncImmediate refuse new work and
                // SafeRelease stops releasing from here on.
                _disposed = true;

                try
                {
                    // Runs the exit signal on the thread pool and blocks the caller for at most
                    // 500 ms; a slower device call keeps running in the background, and its errors
                    // are logged inside the task.
                    Task.Run(async () =>
                    {
                        try
                        {
                            await _device.SendTabExitButtonConfigAsync();
                            Debug.WriteLine("[ButtonsViewModel] Tab exited successfully");
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine($"[ButtonsViewModel] Error during tab exit: {ex.Message}");
                        }
                    }).Wait(TimeSpan.FromMilliseconds(500));
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"[ButtonsViewModel] Error during dispose: {ex.Message}");
                }

                try
                {
                    // Draining step: if an operation holds the semaphore, wait up to 500 ms for
                    // it, then give the count straight back. On timeout disposal continues anyway,
                    // and that operation's SafeRelease later returns early because _disposed is
                    // set.
                    if (_operationSemaphore != null && _operationSemaphore.Wait(TimeSpan.FromMilliseconds(500)))
                    {
                        _operationSemaphore.Release();
                    }
                }
                catch (ObjectDisposedException)
                {
                    // Already disposed, ignore
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"[ButtonsViewModel] Wait-before-dispose error: {ex.Message}");
                }

                try
                {
                    // After this, semaphore calls throw ObjectDisposedException, which the Safe
                    // helpers catch.
                    _operationSemaphore?.Dispose();
                }
                catch (ObjectDisposedException)
                {
                    // Already disposed, ignore
                }
            }
        }

        /// <summary>
        /// Waits without timeout for the operation slot; false means the caller must not run,
        /// either because disposal had begun or because the semaphore was disposed under it.
        /// </summary>
        private async Task<bool> SafeWaitAsync()
        {
            if (_disposed) return false;

            try
            {
                await _operationSemaphore.WaitAsync();
                // Rechecked after the wait because Dispose may have run while this call was
                // queued.
                return !_disposed;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        /// <summary>
        /// Try-once variant for automatic saves: true only when the slot was free at this moment.
        /// </summary>
        private async Task<bool> SafeWaitAsyncImmediate()
        {
            if (_disposed) return false;

            try
            {
                // A zero timeout makes WaitAsync complete at once, with false when the count is 0.
                return await _operationSemaphore.WaitAsync(0);
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        /// <summary>
        /// Releases the slot unless disposal has begun; with a maximum count of 1, a release with
        /// no matching wait raises SemaphoreFullException, which is ignored along with
        /// ObjectDisposedException.
        /// </summary>
        private void SafeRelease()
        {
            if (_disposed) return;

            try
            {
                _operationSemaphore.Release();
            }
            catch (ObjectDisposedException)
            {
                // Already disposed, ignore
            }
            catch (SemaphoreFullException)
            {
                // Already released, ignore
            }
        }
    }
}
