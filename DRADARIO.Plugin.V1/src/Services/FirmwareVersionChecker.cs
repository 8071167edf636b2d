/*
 * Fetches a JSON document of latest firmware versions, finds the entry for a device by name, and
 * decides whether the version the device reported is current. CheckVersionAsync checks its inputs,
 * makes the HTTP call and does the lookup, then passes both strings to CompareVersions.
 * CompareVersions parses each string through ExtractVersion into a System.Version. Every failure
 * is folded into the result with Success false and a short message, so callers never receive an
 * exception.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace DRADARIO.Plugin.V1.Services
{
    /// <summary>
    /// Service to check firmware versions against online server
    /// </summary>
    public class FirmwareVersionChecker
    {
        private const string VERSION_URL = "https://updates.example/app-version";
        /// <summary>
        /// One static client with a 5-second timeout serves every check; a slower server surfaces
        /// as TaskCanceledException and the "Connection timeout" message.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(5)
        };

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
        /// Check if current firmware version is up to date
        /// </summary>
        /// <param name="deviceName">Device name (e.g., "DRADARIO Porsche 911 Cup")</param>
        /// <param name="currentVersion">Current firmware version from device</param>
        /// <returns>Version check result</returns>
        public static async Task<VersionCheckResult> CheckVersionAsync(string deviceName, string currentVersion)
        {
            // CurrentVersion is echoed back even on failure; Success stays false unless a latest
            // version is found.
            var result = new VersionCheckResult
            {
                Success = false,
                CurrentVersion = currentVersion
            };

            // Validate inputs
            if (string.IsNullOrEmpty(deviceName) || string.IsNullOrEmpty(currentVersion))
            {
                result.ErrorMessage = "Device information not available";
                return result;
            }

            try
            {
                // Fetch version data from server
                var response = await _httpClient.GetStringAsync(VERSION_URL);
                // A JSON body that is not an object, such as an array, makes Parse throw and ends
                // in "Error checking version".
                var json = JObject.Parse(response);

                // Convert device name to JSON key format (spaces to underscores)
                var normalizedDeviceName = deviceName.Replace(" ", "_");
                // For a device name "Wheel A 1", the key tried first is "Wheel_A_1"; a missing key
                // gives null from the indexer rather than an exception.
                var deviceInfo = json[normalizedDeviceName];

                if (deviceInfo == null)
                {
                    // Try original name as fallback
                    deviceInfo = json[deviceName];
                }

                if (deviceInfo == null)
                {
                    result.ErrorMessage = $"No version info found for {deviceName}";
                    return result;
                }

                // Extract version info
                var latestVersion = deviceInfo["version"]?.ToString();
                var releaseDate = deviceInfo["release_date"]?.ToString();

                // An entry without a usable version string counts as a failure, while a missing
                // release_date is allowed and left null.
                if (string.IsNullOrEmpty(latestVersion))
                {
                    result.ErrorMessage = "Invalid version data";
                    return result;
                }

                // Success means the lookup worked, not that the device is current; IsUpToDate
                // carries the comparison and is false whenever either version cannot be parsed.
                result.Success = true;
                result.LatestVersion = latestVersion;
                result.ReleaseDate = releaseDate;

                // Compare extracted version numbers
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
                result.ErrorMessage = "Error checking version";
                return result;
            }
        }

        /// <summary>
        /// Compare version strings
        /// Extracts version number after "_v" and compares
        /// </summary>
        private static bool CompareVersions(string current, string latest)
        {
            // Extract version numbers (e.g., "211-app-update_v1.1.0.0" -> [1,1,0,0])
            try
            {
                var currentParts = ExtractVersion(current);
                var latestParts = ExtractVersion(latest);

                if (currentParts == null || latestParts == null)
                    return false;

                // Compare version numbers
                return currentParts >= latestParts;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Extract version number from firmware string
        /// </summary>
        private static Version ExtractVersion(string versionString)
        {
            try
            {
                // Find "_v" and extract everything after it
                var vIndex = versionString.LastIndexOf("_v");
                // LastIndexOf picks the final "_v", so "a_v2_v1.0" yields "1.0"; a string with no
                // "_v" returns null.
                if (vIndex == -1) return null;

                var versionPart = versionString.Substring(vIndex + 2);
                // A plain integer such as "155" becomes 155.0, which Version cannot parse alone.
                if (int.TryParse(versionPart, out int number)) return new Version(number, 0);
                return new Version(versionPart);
            }
            catch
            {
                return null;
            }
        }
    }
}
