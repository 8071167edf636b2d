/*
 * Checks a device's firmware version against a JSON manifest fetched over HTTP. CheckVersionAsync
 * downloads the manifest, finds the entry for the device name, reads its version and release date,
 * and passes both version strings to CompareVersions, which turns each one into a Version through
 * ExtractVersion. Every outcome, network errors included, comes back as a VersionCheckResult.
 * Success false always carries an ErrorMessage, and no exception reaches the caller.
 */
using System;
using System.Windows.Controls;
using System.Net.Http;
using System.Threading.Tasks;
using DRADARIO.Plugin.V1.HID.Interfaces;
using Newtonsoft.Json.Linq;

namespace DRADARIO.Plugin.V1.Services
{
    public class FirmwareVersionChecker
    {
        private const string VERSION_URL = "https://firmware-info.example/app-version";
        /// <summary>
        /// A single client is shared by all calls. Its 5-second timeout surfaces as
        /// TaskCanceledException, which is reported as "Connection timeout".
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

        public class VersionCheckResult
        {
            public bool Success { get; set; }
            public bool IsUpToDate { get; set; }
            public string CurrentVersion { get; set; }
            public string LatestVersion { get; set; }
            public string ReleaseDate { get; set; }
            public string ErrorMessage { get; set; }
        }

        public static async Task<VersionCheckResult> CheckVersionAsync(string deviceName, string currentVersion)
        {
            // CurrentVersion is filled in before any check, so failed results also return it.
            var result = new VersionCheckResult
            {
                Success = false,
                CurrentVersion = currentVersion
            };

            if (string.IsNullOrEmpty(deviceName) || string.IsNullOrEmpty(currentVersion))
            {
                result.ErrorMessage = "Device information not available";
                return result;
            }

            try
            {
                // When the DRADARIO_VERSION_URL environment variable is set, it replaces the
                // built-in address; it is read again on each call.
                string jsonString = await _httpClient.GetStringAsync(Environment.GetEnvironmentVariable("DRADARIO_VERSION_URL") ?? VERSION_URL);
                // Content that is not a JSON object throws here and ends in the general catch.
                JObject data = JObject.Parse(jsonString);
                
                // Try with underscores first
                string key = deviceName.Replace(" ", "_");
                // The underscore form is tried first: "DRADARIO Porsche 911 Cup" becomes
                // "DRADARIO_Porsche_911_Cup". The raw name is used as a fallback.
                JToken deviceInfo = data[key];
                if (deviceInfo == null)
                {
                    // Try with spaces
                    deviceInfo = data[deviceName];
                }
                
                if (deviceInfo == null)
                {
                    result.ErrorMessage = $"No version info found for {deviceName}";
                    return result;
                }

                // An entry that is not a JSON object throws on these lookups and ends in the
                // general catch. A missing "version" gives null, which leads to the "Invalid
                // version data" result.
                string latestVersion = deviceInfo["version"]?.ToString();
                string releaseDate = deviceInfo["release_date"]?.ToString();

                if (string.IsNullOrEmpty(latestVersion))
                {
                    result.ErrorMessage = "Invalid version data";
                    return result;
                }

                result.Success = true;
                result.LatestVersion = latestVersion;
                result.ReleaseDate = releaseDate;
                // IsUpToDate is false whenever either string cannot be parsed, so an unreadable
                // local version is reported as outdated rather than as a failure.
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

        private static bool CompareVersions(string current, string latest)
        {
            try
            {
                // Extract version from string like "DRADARIO_PORSCHE_911_CUP_v155"
                var currentVer = ExtractVersion(current);
                var latestVer = ExtractVersion(latest);

                if (currentVer == null || latestVer == null)
                    return false;

                // Equal or newer local firmware counts as up to date. For example, _v155 against
                // _v150 compares 155.0 >= 150.0 and gives true.
                return currentVer >= latestVer;
            }
            catch
            {
                return false;
            }
        }
        
        private static Version ExtractVersion(string versionString)
        {
            try
            {
                // Find the last occurrence of "_v" followed by digits
                int vIndex = versionString.LastIndexOf("_v");
                if (vIndex == -1)
                    return null;
                    
                // Everything after the last "_v" is taken, so "X_v1_v155" yields "155". "X_v155b"
                // fails both parses, and the catch returns null.
                string versionPart = versionString.Substring(vIndex + 2);
                // A bare number becomes major.0, so "155" gives 155.0. Dotted text such as "1.2.3"
                // goes to Version's own parser, which needs two to four numeric parts.
                if (int.TryParse(versionPart, out int number))
                    return new Version(number, 0);
                return new Version(versionPart);
            }
            catch
            {
                return null;
            }
        }
    }
}
