/*
 * Reports install, launch, daily heartbeat, crash and update events as JSON POSTs to two endpoint
 * groups, and keeps a random instance id plus install and heartbeat markers in the shared
 * AppConfig. The public Track methods either start work on the thread pool or return a task. Each
 * event builds one payload, and SendEventAsync offers it to every group, trying plain HTTP before
 * HTTPS within a group. Changes to the config are made under configLock and saved at once through
 * AppConfigService.Save, so an install event that no group accepted is sent again on a later
 * startup. Send failures become false results instead of exceptions.
 */
using System;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ValraVio
{
    public class TelemetryService
    {
        /// <summary>
        /// Fixed identity values that CreatePayload copies into every payload.
        /// </summary>
        private const string ApiKey = "YOUR_TELEMETRY_API_KEY";
        private const string AppId = "sst";
        private const string AppName = "ValraVio";
        /// <summary>
        /// Each group is one destination. SendEventAsync posts to every group, and within a group
        /// the HTTPS address is tried only when the HTTP one fails, so one event can be accepted up
        /// to once per group.
        /// </summary>
        private static readonly TelemetryEndpointGroup[] EndpointGroups = new TelemetryEndpointGroup[]
        {
            new TelemetryEndpointGroup(
                "http://nas.example/soft/api/telemetry.php",
                "https://nas.example/soft/api/telemetry.php"
            ),
            new TelemetryEndpointGroup(
                "http://soft.example/api/telemetry.php",
                "https://soft.example/api/telemetry.php"
            )
        };
        /// <summary>
        /// Used both as HttpClient.Timeout and as a cancellation deadline, so each address gives up
        /// after about four seconds. With two groups of two addresses, one event can take roughly
        /// 16 seconds in the worst case.
        /// </summary>
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(4);

        /// <summary>
        /// The config object is shared with the caller and changed here; configLock serialises the
        /// changes and saves that this instance makes.
        /// </summary>
        private readonly string configFilePath;
        private readonly AppConfig config;
        private readonly object configLock = new object();

        public TelemetryService(string configFilePath, AppConfig config)
        {
            this.configFilePath = configFilePath;
            this.config = config;
        }

        /// <summary>
        /// Returns at once; the startup sequence runs on the thread pool and the caller never
        /// observes its outcome.
        /// </summary>
        public void TrackStartup()
        {
            Task.Run(() => TrackStartupAsync());
        }

        /// <summary>
        /// Fire-and-forget, so the caller can't learn whether the crash event was delivered.
        /// </summary>
        public void TrackCrash()
        {
            Task.Run(() => SendEventAsync("crash"));
        }

        /// <summary>
        /// Unlike the other Track methods, this returns the send task so the caller can await
        /// delivery; true means at least one group accepted the event.
        /// </summary>
        public Task<bool> TrackUpdateAsync()
        {
            return SendEventAsync("update");
        }

        private async Task TrackStartupAsync()
        {
            try
            {
                // The id must exist before any payload is built, because CreatePayload copies it
                // into InstanceId.
                EnsureInstanceId();

                // Install is sent only while the flag is false, and the flag is set only after a
                // successful send, so a failed install report is attempted again on the next
                // startup.
                if (!config.TelemetryInstallSent && await SendEventAsync("install"))
                {
                    lock (configLock)
                    {
                        config.TelemetryInstallSent = true;
                        SaveConfigState();
                    }
                }

                // Launch is reported on every startup, and its result is ignored.
                await SendEventAsync("launch");

                // The timestamp advances only on success. For example, a last heartbeat 25 hours
                // ago passes the 24-hour check and is sent; if that send fails, the old timestamp
                // stays and the next startup tries again.
                if (ShouldSendHeartbeat() && await SendEventAsync("heartbeat"))
                {
                    lock (configLock)
                    {
                        config.LastTelemetryHeartbeat = DateTime.Now;
                        SaveConfigState();
                    }
                }
            }
            catch
            {
                // Telemetry must never affect the application.
            }
        }

        /// <summary>
        /// The unlocked test skips the lock in the usual case, and the recheck inside the lock
        /// stops two concurrent callers from each generating and saving a different id.
        /// </summary>
        private void EnsureInstanceId()
        {
            if (!string.IsNullOrWhiteSpace(config.TelemetryInstanceId))
            {
                return;
            }

            lock (configLock)
            {
                if (string.IsNullOrWhiteSpace(config.TelemetryInstanceId))
                {
                    config.TelemetryInstanceId = Guid.NewGuid().ToString();
                    SaveConfigState();
                }
            }
        }

        /// <summary>
        /// True when no heartbeat was ever recorded or the last one is at least 24 hours old,
        /// measured in local time like the value stored by TrackStartupAsync.
        /// </summary>
        private bool ShouldSendHeartbeat()
        {
            return !config.LastTelemetryHeartbeat.HasValue ||
                DateTime.Now - config.LastTelemetryHeartbeat.Value >= TimeSpan.FromHours(24);
        }

        /// <summary>
        /// Writes the whole config to configFilePath; every caller in this class holds configLock.
        /// </summary>
        private void SaveConfigState()
        {
            AppConfigService.Save(configFilePath, config);
        }

        /// <summary>
        /// Every group is tried even after one succeeds, so the event goes to all reachable groups;
        /// |= keeps the result true once any group reports success.
        /// </summary>
        private async Task<bool> SendEventAsync(string eventName)
        {
            var payload = CreatePayload(eventName);
            var sent = false;

            foreach (var endpointGroup in EndpointGroups)
            {
                sent |= await SendToEndpointGroupAsync(endpointGroup, payload);
            }

            return sent;
        }

        /// <summary>
        /// Returns false only when both the HTTP and the HTTPS address of the group fail.
        /// </summary>
        private static async Task<bool> SendToEndpointGroupAsync(TelemetryEndpointGroup endpointGroup, TelemetryPayload payload)
        {
            if (await TrySendToEndpointAsync(endpointGroup.HttpEndpoint, payload))
            {
                return true;
            }

            return await TrySendToEndpointAsync(endpointGroup.HttpsEndpoint, payload);
        }

        /// <summary>
        /// A new HttpClient is created and disposed for each attempt. A non-2xx status, a timeout,
        /// a cancellation or any exception all yield false.
        /// </summary>
        private static async Task<bool> TrySendToEndpointAsync(string endpoint, TelemetryPayload payload)
        {
            try
            {
                using (var cancellationTokenSource = new CancellationTokenSource(RequestTimeout))
                using (var httpClient = new HttpClient())
                {
                    httpClient.Timeout = RequestTimeout;

                    var json = JsonConvert.SerializeObject(payload);
                    using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                    {
                        var response = await httpClient.PostAsync(endpoint, content, cancellationTokenSource.Token);
                        return response.IsSuccessStatusCode;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// AppBuild is always empty and Os is fixed, while Version and Architecture are computed
        /// again for each payload.
        /// </summary>
        private TelemetryPayload CreatePayload(string eventName)
        {
            return new TelemetryPayload
            {
                ApiKey = ApiKey,
                AppId = AppId,
                AppName = AppName,
                Version = GetApplicationVersion(),
                AppBuild = "",
                InstanceId = config.TelemetryInstanceId,
                Os = "Windows",
                OsVersion = Environment.OSVersion.VersionString,
                Architecture = GetArchitecture(),
                Event = eventName
            };
        }

        /// <summary>
        /// Prefers the informational version with its build-metadata suffix removed. For example,
        /// in "1.4.2+abc" the '+' is at index 5, so "1.4.2" is returned; a '+' at index 0 keeps the
        /// whole string. Otherwise it falls back to the assembly version, or to an empty string.
        /// </summary>
        private static string GetApplicationVersion()
        {
            var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var informationalVersion = assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            if (informationalVersion != null && !string.IsNullOrWhiteSpace(informationalVersion.InformationalVersion))
            {
                var version = informationalVersion.InformationalVersion;
                var buildMetadataSeparatorIndex = version.IndexOf('+');
                return buildMetadataSeparatorIndex > 0
                    ? version.Substring(0, buildMetadataSeparatorIndex)
                    : version;
            }

            return assembly.GetName().Version != null
                ? assembly.GetName().Version.ToString()
                : "";
        }

        /// <summary>
        /// Lower-cases the architecture the runtime reports, so X64 becomes "x64". If that call
        /// throws, only "x64" or "x86" can be reported.
        /// </summary>
        private static string GetArchitecture()
        {
            try
            {
                return RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
            }
            catch
            {
                return Environment.Is64BitOperatingSystem ? "x64" : "x86";
            }
        }

        /// <summary>
        /// JsonProperty names fix the camelCase field names on the wire, whatever the C# property
        /// names are.
        /// </summary>
        private sealed class TelemetryPayload
        {
            [JsonProperty("apiKey")]
            public string ApiKey { get; set; }

            [JsonProperty("appId")]
            public string AppId { get; set; }

            [JsonProperty("appName")]
            public string AppName { get; set; }

            [JsonProperty("version")]
            public string Version { get; set; }

            [JsonProperty("appBuild")]
            public string AppBuild { get; set; }

            [JsonProperty("instanceId")]
            public string InstanceId { get; set; }

            [JsonProperty("os")]
            public string Os { get; set; }

            [JsonProperty("osVersion")]
            public string OsVersion { get; set; }

            [JsonProperty("architecture")]
            public string Architecture { get; set; }

            [JsonProperty("event")]
            public string Event { get; set; }
        }

        /// <summary>
        /// Fixed after construction, since both setters are private.
        /// </summary>
        private sealed class TelemetryEndpointGroup
        {
            public TelemetryEndpointGroup(string httpEndpoint, string httpsEndpoint)
            {
                HttpEndpoint = httpEndpoint;
                HttpsEndpoint = httpsEndpoint;
            }

            public string HttpEndpoint { get; private set; }

            public string HttpsEndpoint { get; private set; }
        }
    }
}
