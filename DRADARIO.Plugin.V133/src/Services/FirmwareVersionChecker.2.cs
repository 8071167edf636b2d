using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DRADARIO.Plugin.V133.Services
{
    /// <summary>
    /// Service for checking device firmware versions against the version server
    /// </summary>
    public class FirmwareVersionChecker
    {
        /// <summary>
        /// One static client is shared by all checks. Its 5 s timeout surfaces as
        /// TaskCanceledException, reported as "Connection timeout".
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(5)
        };

        private const string VERSION_URL = "https://wheel-updates.example/app-version";

        /// <summary>
        /// Result of version check
        /// </summary>
        public class VersionCheckResult
        {
            public bool Success { get; set; }
            public bool IsUpToDate { get; set; }
            public string CurrentVersion { get; set; }
            public string LatestVersion { get; set; }
            public string ReleaseDate { get; set; }
            public string ErrorMessage { get; set; }
        }

        /// <summary>
        /// Check device firmware version against the version server
        /// </summary>
        public static async Task<VersionCheckResult> CheckVersionAsync(string deviceName, string currentVersion)
        {
            var result = new VersionCheckResult
            {
                Success = false,
                CurrentVersion = currentVersion
            };

            // "Unknown" and "Error" pass this check; they only fail later, in ExtractVersion.
            if (string.IsNullOrEmpty(deviceName) || string.IsNullOrEmpty(currentVersion))
            {
                result.ErrorMessage = "Device information not available";
                return result;
            }

            try
            {
                // Fetch version data from the server
                string response = await _httpClient.GetStringAsync(VERSION_URL);
                var versionData = JObject.Parse(response);

                // Try to get device-specific version info
                // First try with underscore format (e.g., "Mission_Sim_Steering_Wheel")
                string deviceKey = deviceName.Replace(" ", "_");
                // The JObject indexer returns null for a missing key. The lookup tries
                // "Mission_Sim_Steering_Wheel" first, then the name with its spaces.
                var deviceInfo = versionData[deviceKey];

                // If not found, try the name as given
                if (deviceInfo == null)
                {
                    deviceInfo = versionData[deviceName];
                }

                if (deviceInfo == null)
                {
                    result.ErrorMessage = $"No version info found for {deviceName}";
                    return result;
                }

                // Extract version and release date
                string latestVersion = deviceInfo["version"]?.ToString();
                // The release date is optional and may stay null.
                string releaseDate = deviceInfo["release_date"]?.ToString();

                if (string.IsNullOrEmpty(latestVersion))
                {
                    result.ErrorMessage = "Invalid version data";
                    return result;
                }

                // Success means the server data was usable. IsUpToDate can still be false when
                // either version string fails to parse.
                result.Success = true;
                result.LatestVersion = latestVersion;
                result.ReleaseDate = releaseDate;

                // Compare versions (extract version numbers from firmware strings)
                result.IsUpToDate = CompareVersions(currentVersion, latestVersion);

                return result;
            }
            catch (HttpRequestException)
            {
                result.ErrorMessage = "Unable to connect to server";
                return result;
            }
            catch (TaskCanceledException)
            {
                result.ErrorMessage = "Connection timeout";
                return result;
            }
            catch (Exception)
            {
                result.ErrorMessage = $"Error checking version";
                return result;
            }
        }

        /// <summary>
        /// Compare version numbers from firmware strings
        /// Extracts version from the format "Mission_Sim_Steering_Wheel_v1.33"
        /// </summary>
        private static bool CompareVersions(string current, string latest)
        {
            try
            {
                var currentVer = ExtractVersion(current);
                var latestVer = ExtractVersion(latest);

                // If either side cannot be parsed, the wheel is reported as not up to date.
                if (currentVer == null || latestVer == null)
                    return false;

                // Up to date if current version >= latest version
                return currentVer >= latestVer;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Extract Version object from firmware strings
        /// Reads the version after the last "_v" (e.g. "Mission_Sim_Steering_Wheel_v1.33");
        /// returns null when there is none
        /// </summary>
        private static Version ExtractVersion(string versionString)
        {
            try
            {
                // Find the last occurrence of "_v" to handle "Mission_Sim_Steering_Wheel_v1.33"
                int lastIndex = versionString.LastIndexOf("_v");

                if (lastIndex == -1)
                {
                    return null;
                }

                // Extract version after "_v"
                string versionPart = versionString.Substring(lastIndex + 2);
                // Version compares each part as a number: "1.5" has Minor 5 and "1.33" has Minor
                // 33, so 1.5 < 1.33. A single part such as "1", or any trailing text, throws and
                // yields null.
                return new Version(versionPart);
            }
            catch
            {
                return null;
            }
        }
    }
}
