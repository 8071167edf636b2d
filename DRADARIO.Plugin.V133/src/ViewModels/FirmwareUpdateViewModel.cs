using System.Threading.Tasks;
using System.Windows.Input;
using DRADARIO.Plugin.V133.Services;

namespace DRADARIO.Plugin.V133.ViewModels
{
    /// <summary>
    /// Firmware page: compares the firmware version that MainWindowModel wrote into Settings with
    /// the latest one the update server lists for the device.
    /// </summary>
    public class FirmwareUpdateViewModel : ViewModelBase
    {
        private bool _isChecking;
        private bool _isUpToDate;
        private string _latestVersion;
        private string _releaseDate;
        private string _statusMessage;

        public FirmwareUpdateViewModel(DRADARIOPluginSettings settings)
        {
            Settings = settings;
            // The button stays usable: nothing re-queries a predicate after the check, and a second
            // check while one runs is harmless.
            CheckVersionCommand = new RelayCommand(async _ => await CheckVersionAsync());
            // The page checks when it opens; the command checks again.
            _ = CheckVersionAsync();
        }

        public DRADARIOPluginSettings Settings { get; }

        public ICommand CheckVersionCommand { get; }

        public bool IsChecking
        {
            get => _isChecking;
            private set => SetProperty(ref _isChecking, value);
        }

        public bool IsUpToDate
        {
            get => _isUpToDate;
            private set => SetProperty(ref _isUpToDate, value);
        }

        public string LatestVersion
        {
            get => _latestVersion;
            private set => SetProperty(ref _latestVersion, value);
        }

        public string ReleaseDate
        {
            get => _releaseDate;
            private set => SetProperty(ref _releaseDate, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            private set => SetProperty(ref _statusMessage, value);
        }

        /// <summary>
        /// The checker never throws; a failure comes back with its message.
        /// </summary>
        public async Task CheckVersionAsync()
        {
            IsChecking = true;
            var result = await FirmwareVersionChecker.CheckVersionAsync(Settings.DeviceName, Settings.FirmwareVersion);
            IsChecking = false;

            LatestVersion = result.LatestVersion;
            ReleaseDate = result.ReleaseDate;
            IsUpToDate = result.Success && result.IsUpToDate;
            if (!result.Success)
                StatusMessage = result.ErrorMessage;
            else
                StatusMessage = result.IsUpToDate ? "Firmware is up to date" : $"Firmware {result.LatestVersion} is available";
        }
    }
}
