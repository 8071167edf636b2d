/*
 * Fetches a remote JSON document and compares the newest firmware listed there with the installed
 * version. CheckVersionAsync looks up the device's entry first by its name with spaces replaced by
 * underscores, then by the exact name, and reads its version and release_date fields.
 * CompareVersions parses the text after the last '_v' in both strings. Every failure, whether
 * network, timeout or parse, becomes a result with Success false and a message rather than an
 * exception.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace DRADARIO.Plugin.V133.Services
{
    public class FirmwareVersionChecker
    {
        private const string VERSION_URL = "https://updates.example/app-version";
        /// <summary>
        /// One client is shared by all checks and has a 5 second timeout. When the timeout elapses
        /// the request is cancelled, which the TaskCanceledException branch reports as a timeout.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient 
        { 
            Timeout = TimeSpan.FromSeconds(5)
        };

        public class VersionCheckResult
        {
            public bool Success { get; set; }
            public bool IsUpToDate { get; set; }
            public string? CurrentVersion { get; set; }
            public string? LatestVersion { get; set; }
            public string? ReleaseDate { get; set; }
            public string? ErrorMessage { get; set; }
        }

        /// <summary>
        /// Success is true only when an entry with a non-empty version was found. IsUpToDate is
        /// meaningful only in that case.
        /// </summary>
        public static async Task<VersionCheckResult> CheckVersionAsync(
            string deviceName, string currentVersion)
        {
            var result = new VersionCheckResult
            {
                Success          = false,
                CurrentVersion   = currentVersion
            };

            if (string.IsNullOrEmpty(deviceName) || string.IsNullOrEmpty(currentVersion))
            {
                result.ErrorMessage = "Device information not available";
                return result;
            }

            try
            {
                string response   = await _httpClient.GetStringAsync(Environment.GetEnvironmentVariable("DRADARIO_VERSION_URL") ?? VERSION_URL);
                var    json       = JObject.Parse(response);
                var    normalizedDeviceName = deviceName.Replace(" ", "_");

                // The underscore form is tried first, so a device named 'Wheel Name' is looked up
                // as 'Wheel_Name' before 'Wheel Name'.
                JToken? deviceInfo = json[normalizedDeviceName];
                if (deviceInfo == null)
                {
                    deviceInfo = json[deviceName];
                }

                if (deviceInfo == null)
                {
                    result.ErrorMessage = $"No version info found for {deviceName}";
                    return result;
                }

                string? latestVersion = deviceInfo["version"]?.ToString();
                string? releaseDate   = deviceInfo["release_date"]?.ToString();

                if (string.IsNullOrEmpty(latestVersion))
                {
                    result.ErrorMessage = "Invalid version data";
                    return result;
                }

                result.Success       = true;
                result.LatestVersion = latestVersion;
                result.ReleaseDate   = releaseDate;
                // True when the installed version is the same or newer. If either string has no
                // parseable version, the device is reported as not up to date.
                result.IsUpToDate    = CompareVersions(currentVersion, latestVersion);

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
                var currentVer = ExtractVersion(current);
                var latestVer  = ExtractVersion(latest);
                
                if (currentVer == null || latestVer == null) return false;
                
                // System.Version compares component by component, so 1.10 counts as newer than
                // 1.9.
                return currentVer >= latestVer;
            }
            catch
            {
                return false;
            }
        }

        private static Version? ExtractVersion(string versionString)
        {
            try
            {
                // Uses the last '_v', so 'fw_v1_v2.3' yields '2.3'. A string without '_v' gives
                // null, and so does a tail like '5', because Version needs at least two parts and
                // the parse failure is caught.
                int vIndex = versionString.LastIndexOf("_v");
                if (vIndex == -1) return null;
                
                string versionPart = versionString.Substring(vIndex + 2);
                return new Version(versionPart);
            }
            catch
            {
                return null;
            }
        }
    }
}
