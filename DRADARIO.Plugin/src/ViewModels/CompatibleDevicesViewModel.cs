using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Input;

using DRADARIO.Plugin.HID;

using Log = SimHub.Logging.Current;

namespace DRADARIO.Plugin.ViewModels
{
    /// <summary>
    /// View model for the wheel list page. Only Devices is filled from outside; the three section
    /// collections are rebuilt from it. A non-null SelectedDevice switches the page from the list
    /// to that wheel's inner settings panel.
    /// </summary>
    public class CompatibleDevicesViewModel : INotifyPropertyChanged
    {
        // Backing fields for the master–detail selection model. Setting one
        // flips IsDeviceListVisible/IsInnerPluginVisible in lockstep so the
        // XAML can bind to a single source of truth instead of juggling a
        // separate boolean per panel.
        private DeviceListItemViewModel _selectedDevice;
        private Control _innerControl;
        /// <summary>
        /// Null when the parameterless constructor is used. Selecting a row then still switches to
        /// the detail state, but InnerControl stays null.
        /// </summary>
        private readonly Func<string, Control> _innerControlFactory;

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public bool HasConnected => ConnectedDevices.Count > 0;
        public bool HasRecent    => RecentDevices.Count > 0;
        public bool HasCatalog   => CatalogDevices.Count > 0;

        // "Recently Used" header: when nothing's connected, that section pulls
        // double duty as the user's saved collection, so the header reads as
        // "YOUR COLLECTION" instead of "RECENTLY USED" — same bucket either
        // way, just framed for the browsing case.
        public string RecentSectionLabel => HasConnected ? "RECENTLY USED" : "YOUR COLLECTION";

        // Footer count: all three buckets combined. Singular when there's
        // exactly one device, e.g. "1 WHEEL" / "3 WHEELS".
        public string TotalCountDisplay
        {
            get
            {
                // Counted from the three sections, not from Devices. A row whose Section matches
                // none of the three enum cases is not counted.
                int total = ConnectedDevices.Count + RecentDevices.Count + CatalogDevices.Count;
                return total == 1 ? "1 WHEEL" : $"{total} WHEELS";
            }
        }

        public DeviceListItemViewModel SelectedDevice
        {
            get => _selectedDevice;
            set
            {
                // Because this is a reference check, selecting the row that is already selected
                // raises nothing and does not ask the factory for a new control.
                if (!ReferenceEquals(_selectedDevice, value))
                {
                    _selectedDevice = value;
                    OnPropertyChanged(nameof(SelectedDevice));
                    // These have no backing fields and are computed from _selectedDevice, so they
                    // must be raised on every selection change.
                    OnPropertyChanged(nameof(IsDeviceListVisible));
                    OnPropertyChanged(nameof(IsInnerPluginVisible));

                    // Asking the factory for a control every time we navigate keeps us from
                    // caching a TabItem-tree control that some other panel might still want.
                    InnerControl = _selectedDevice != null && _innerControlFactory != null
                        ? _innerControlFactory(_selectedDevice.InnerAssemblyName)
                        : null;
                }
            }
        }

        /// <summary>
        /// These two are always opposites.
        /// </summary>
        public bool IsDeviceListVisible => _selectedDevice == null;
        public bool IsInnerPluginVisible => _selectedDevice != null;

        public Control InnerControl
        {
            get => _innerControl;
            private set
            {
                if (!ReferenceEquals(_innerControl, value))
                {
                    _innerControl = value;
                    OnPropertyChanged(nameof(InnerControl));
                }
            }
        }

        /// <summary>
        /// Edit this collection, not the section ones. Every change here clears and refills the
        /// three sections, so direct edits to them are overwritten.
        /// </summary>
        public ObservableCollection<DeviceListItemViewModel> Devices { get; } =
            new ObservableCollection<DeviceListItemViewModel>();

        // Three buckets, all derived from Devices. They're separate
        // ObservableCollections (rather than Devices being filtered on the fly) so
        // the XAML can bind to each section independently.
        public ObservableCollection<DeviceListItemViewModel> ConnectedDevices { get; } =
            new ObservableCollection<DeviceListItemViewModel>();
        public ObservableCollection<DeviceListItemViewModel> RecentDevices { get; } =
            new ObservableCollection<DeviceListItemViewModel>();
        public ObservableCollection<DeviceListItemViewModel> CatalogDevices { get; } =
            new ObservableCollection<DeviceListItemViewModel>();

        public ICommand BackCommand { get; }
        public ICommand SelectDeviceCommand { get; }

        /// <summary>
        /// Launches a URL in the user's default browser. Wired to each inner
        /// plugin's per-product <c>WebUrl</c>; parameter is the URL as a
        /// <c>string</c>.
        /// </summary>
        public ICommand OpenWebUrlCommand { get; }

        public CompatibleDevicesViewModel() : this(innerControlFactory: null) { }

        public CompatibleDevicesViewModel(Func<string, Control> innerControlFactory)
        {
            _innerControlFactory = innerControlFactory;

            // Clearing the selection also sets InnerControl to null through the SelectedDevice
            // setter.
            BackCommand = new RelayCommand(_ => { SelectedDevice = null; }, null);
            SelectDeviceCommand = new RelayCommand(param =>
            {
                // Non-row parameters and rows with IsClickable false are ignored, and the current
                // selection stays.
                if (param is DeviceListItemViewModel vm && vm.IsClickable)
                    SelectedDevice = vm;
            }, _ => true);

            // The CanExecute lambda below disables the command for null, non-string or blank
            // parameters. The check inside still covers direct Execute calls.
            OpenWebUrlCommand = new RelayCommand(
                param =>
                {
                    var url = param as string;
                    Log.Info($"[DRADARIO] OpenWebUrlCommand fired. CommandParameter: '{url ?? "<null>"}'");
                    if (string.IsNullOrWhiteSpace(url))
                    {
                        Log.Warn("[DRADARIO] OpenWebUrlCommand: URL was null/empty, not launching.");
                        return;
                    }

                    try
                    {
                        var psi = new ProcessStartInfo
                        {
                            FileName = url,
                            UseShellExecute = true,  // hands the URL to the OS handler
                        };
                        // With UseShellExecute, Process.Start can return null when no new process
                        // is started, for example when the URL goes to an already running browser.
                        // That case is logged, not treated as a failure.
                        var p = Process.Start(psi);
                        Log.Info($"[DRADARIO] Launched browser for URL '{url}' (process: {(p != null ? "ok" : "null")})");
                    }
                    catch (Exception ex)
                    {
                        // Browser launch failures are usually transient (no default
                        // handler set). Log and move on — never crash the plugin.
                        Log.Warn($"[DRADARIO] Failed to open URL '{url}': {ex.GetType().Name}: {ex.Message}");
                    }
                },
                param => param is string s && !string.IsNullOrWhiteSpace(s));

            // Subscribed after the collections and commands exist. Devices is still empty here, so
            // every row added later passes through OnDevicesChanged and gets its row handler.
            Devices.CollectionChanged += OnDevicesChanged;
        }

        private void OnDevicesChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Subscribe to row-level changes so a row moving to another Section
            // triggers a regroup; regroup right away for the added/removed rows too.
            if (e.NewItems != null)
                foreach (DeviceListItemViewModel row in e.NewItems)
                    row.PropertyChanged += OnRowPropertyChanged;
            if (e.OldItems != null)
                foreach (DeviceListItemViewModel row in e.OldItems)
                    row.PropertyChanged -= OnRowPropertyChanged;
            Regroup();
        }

        private void OnRowPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Changes to other row properties, such as IsConnected, do not rebuild the sections.
            if (e.PropertyName == nameof(DeviceListItemViewModel.Section)) Regroup();
        }

        /// <summary>
        /// Full rebuild. Each section keeps the rows' relative order from Devices, and a row lands
        /// in at most one section. The derived properties are raised afterwards because they are
        /// computed and have no change notice of their own.
        /// </summary>
        private void Regroup()
        {
            ConnectedDevices.Clear();
            RecentDevices.Clear();
            CatalogDevices.Clear();
            foreach (var row in Devices)
            {
                switch (row.Section)
                {
                    case DeviceCatalogSection.Connected: ConnectedDevices.Add(row); break;
                    case DeviceCatalogSection.Recent:    RecentDevices.Add(row); break;
                    case DeviceCatalogSection.Catalog:   CatalogDevices.Add(row); break;
                }
            }
            OnPropertyChanged(nameof(HasConnected));
            OnPropertyChanged(nameof(HasRecent));
            OnPropertyChanged(nameof(HasCatalog));
            OnPropertyChanged(nameof(RecentSectionLabel));
            OnPropertyChanged(nameof(TotalCountDisplay));
        }
    }
}
