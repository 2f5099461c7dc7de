/*
 * Buffers RX, TX and system log lines and pushes them, with a device status snapshot, to a web API
 * on a timer, then polls that API for remote commands and raises them as events. Configure must be
 * called first, because it installs a copy of the settings and starts or retimes the timer that
 * drives FlushAsync. Enqueue and the flush share the queue under syncRoot, and an interlocked flag
 * keeps flushes from overlapping. A flush drains the whole queue, posts it or an idle heartbeat,
 * and then polls for commands at most every two seconds. Failures reach SendFailed at a limited
 * rate, and AcknowledgeCommandAsync reports command results back.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ValraVio
{
    internal sealed class WebMonitorService : IDisposable
    {
        /// <summary>
        /// Guards the queue only; config and the timestamp fields are read and written without it.
        /// </summary>
        private readonly object syncRoot = new object();
        private readonly List<WebMonitorQueueItem> queue = new List<WebMonitorQueueItem>();
        private readonly HttpClient httpClient = new HttpClient();
        /// <summary>
        /// Configure replaces this object as a whole, and readers copy the reference into a local
        /// first, so one enqueue or flush works from one settings object.
        /// </summary>
        private WebMonitorConfig config = new WebMonitorConfig();
        private Func<WebMonitorDeviceInfo> deviceInfoProvider;
        private Timer flushTimer;
        /// <summary>
        /// Holds 0 or 1 and is set with Interlocked.Exchange, so a tick that arrives during a slow
        /// flush returns at once instead of starting a second flush.
        /// </summary>
        private int isFlushing = 0;
        /// <summary>
        /// These timestamps start at MinValue, so the first error notification, heartbeat and
        /// command poll are all due at once.
        /// </summary>
        private DateTime lastErrorNotificationUtc = DateTime.MinValue;
        private DateTime lastHeartbeatUtc = DateTime.MinValue;
        private DateTime lastCommandPollUtc = DateTime.MinValue;

        /// <summary>
        /// SendFailed carries a failed flush's exception message at most once per 30 seconds.
        /// CommandReceived is raised on a thread-pool thread for each polled command, not on the
        /// caller's thread.
        /// </summary>
        public event EventHandler<string> SendFailed;
        public event EventHandler<WebMonitorCommand> CommandReceived;

        /// <summary>
        /// The settings are cloned, so later edits to the caller's object have no effect until
        /// Configure is called again. The interval is clamped to at least 250 ms, so a configured
        /// 100 becomes 250. The timer runs even while disabled, since FlushAsync returns early
        /// then, and a second call only retimes it.
        /// </summary>
        public void Configure(WebMonitorConfig newConfig, Func<WebMonitorDeviceInfo> newDeviceInfoProvider)
        {
            config = CloneConfig(newConfig ?? new WebMonitorConfig());
            deviceInfoProvider = newDeviceInfoProvider;

            int intervalMs = Math.Max(250, config.FlushIntervalMs);
            if (flushTimer == null)
            {
                flushTimer = new Timer(FlushTimerCallback, null, intervalMs, intervalMs);
            }
            else
            {
                flushTimer.Change(intervalMs, intervalMs);
            }
        }

        /// <summary>
        /// Drops the item while disabled, when data is blank, or when the Send flag for that
        /// direction is off. Directions are compared case-insensitively, and any direction other
        /// than RX, TX and SYS is always accepted.
        /// </summary>
        public void Enqueue(string direction, string level, string format, string data)
        {
            WebMonitorConfig currentConfig = config;
            if (currentConfig == null || !currentConfig.Enabled || string.IsNullOrWhiteSpace(data))
            {
                return;
            }

            if (string.Equals(direction, "RX", StringComparison.OrdinalIgnoreCase) && !currentConfig.SendRx)
            {
                return;
            }

            if (string.Equals(direction, "TX", StringComparison.OrdinalIgnoreCase) && !currentConfig.SendTx)
            {
                return;
            }

            if (string.Equals(direction, "SYS", StringComparison.OrdinalIgnoreCase) && !currentConfig.SendSystem)
            {
                return;
            }

            lock (syncRoot)
            {
                // A blank level becomes "info" and a blank format becomes "text"; the timestamp
                // records enqueue time, not send time.
                queue.Add(new WebMonitorQueueItem
                {
                    Timestamp = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fff"),
                    Direction = direction,
                    Level = string.IsNullOrWhiteSpace(level) ? "info" : level,
                    Format = string.IsNullOrWhiteSpace(format) ? "text" : format,
                    Data = data
                });

                // The trim runs on every add, so the queue never exceeds the limit between
                // flushes.
                TrimQueueLocked(currentConfig.MaxBufferItems);
            }
        }

        /// <summary>
        /// Forces a flush, which is skipped just like a timer tick when another flush is running.
        /// </summary>
        public Task FlushNowAsync()
        {
            return FlushAsync();
        }

        /// <summary>
        /// Posts one SYS test entry with the given settings on a separate client and throws with
        /// the server's error when the call fails. It ignores Enabled, leaves the queue and timer
        /// alone, and omits the port and baudrate lists.
        /// </summary>
        public static async Task TestConnectionAsync(WebMonitorConfig testConfig, WebMonitorDeviceInfo deviceInfo)
        {
            using (HttpClient client = new HttpClient())
            {
                string url = BuildActionUrl(testConfig.ApiUrl, "push-log");
                object payload = new
                {
                    token = testConfig.ApiToken,
                    device_id = testConfig.DeviceId,
                    device_name = testConfig.DeviceName,
                    hostname = deviceInfo.Hostname,
                    app_version = deviceInfo.AppVersion,
                    connection_type = deviceInfo.ConnectionType,
                    port = deviceInfo.Port,
                    baudrate = deviceInfo.Baudrate,
                    logs = new[]
                    {
                        new
                        {
                            timestamp = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fff"),
                            direction = "SYS",
                            level = "info",
                            format = "text",
                            data = "SST Web Monitor test"
                        }
                    }
                };

                using (StringContent content = CreateJsonContent(payload))
                using (HttpResponseMessage response = await client.PostAsync(url, content).ConfigureAwait(false))
                {
                    string responseText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    EnsureSuccessResponse(response, responseText);
                }
            }
        }

        private void FlushTimerCallback(object state)
        {
            // The task is discarded; once FlushAsync passes its early checks, its exceptions are
            // caught and go to NotifyFailure.
            _ = FlushAsync();
        }

        private async Task FlushAsync()
        {
            WebMonitorConfig currentConfig = config;
            if (currentConfig == null || !currentConfig.Enabled || string.IsNullOrWhiteSpace(currentConfig.ApiUrl))
            {
                return;
            }

            // Exchange returns the previous value, so 1 means another flush holds the flag; this
            // call then returns without clearing it.
            if (Interlocked.Exchange(ref isFlushing, 1) == 1)
            {
                return;
            }

            try
            {
                List<WebMonitorQueueItem> payloadItems;
                // The snapshot is taken and the queue cleared under the lock, so items enqueued
                // during the HTTP call wait for the next flush. If the post below throws, the
                // drained items are reported through NotifyFailure and not put back.
                lock (syncRoot)
                {
                    payloadItems = queue.ToList();
                    queue.Clear();
                }

                // Device info is read once per flush; without a provider an empty snapshot is
                // used, which never counts as due for a heartbeat.
                WebMonitorDeviceInfo deviceInfo = deviceInfoProvider != null ? deviceInfoProvider() : new WebMonitorDeviceInfo();
                // With nothing queued and no heartbeat due, only the command poll runs. When a
                // heartbeat is due, an empty logs array is still posted so the server receives the
                // device status.
                if (payloadItems.Count == 0 && !ShouldSendHeartbeat(currentConfig, deviceInfo))
                {
                    await PollCommandsAsync(currentConfig).ConfigureAwait(false);
                    return;
                }

                string url = BuildActionUrl(currentConfig.ApiUrl, "push-log");
                object payload = new
                {
                    token = currentConfig.ApiToken,
                    device_id = currentConfig.DeviceId,
                    device_name = currentConfig.DeviceName,
                    hostname = deviceInfo.Hostname,
                    app_version = deviceInfo.AppVersion,
                    connection_type = deviceInfo.ConnectionType,
                    port = deviceInfo.Port,
                    baudrate = deviceInfo.Baudrate,
                    available_com_ports = deviceInfo.AvailableComPorts ?? new string[0],
                    available_baudrates = deviceInfo.AvailableBaudrates ?? new int[0],
                    logs = payloadItems.Select(item => new
                    {
                        timestamp = item.Timestamp,
                        direction = item.Direction,
                        level = item.Level,
                        format = item.Format,
                        data = item.Data
                    }).ToArray()
                };

                using (StringContent content = CreateJsonContent(payload))
                using (HttpResponseMessage response = await httpClient.PostAsync(url, content).ConfigureAwait(false))
                {
                    string responseText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    EnsureSuccessResponse(response, responseText);
                }

                // A successful log post also counts as a heartbeat, so steady traffic postpones
                // the idle heartbeat.
                lastHeartbeatUtc = DateTime.UtcNow;
                await PollCommandsAsync(currentConfig).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Covers both the push and the command poll, so command errors are reported the
                // same way.
                NotifyFailure(ex.Message);
            }
            finally
            {
                // Cleared in finally, so an exception can't leave every later flush blocked.
                Interlocked.Exchange(ref isFlushing, 0);
            }
        }

        private static StringContent CreateJsonContent(object payload)
        {
            return new StringContent(JsonConvert.SerializeObject(payload), System.Text.Encoding.UTF8, "application/json");
        }

        /// <summary>
        /// A 401 status throws a fixed message about the API token, and other non-2xx codes use the
        /// JSON error field or the status code and reason. A 2xx response still fails when the body
        /// isn't a JSON object or its ok field isn't true. For example, {"ok":false,"error":"x"}
        /// throws with "x".
        /// </summary>
        private static void EnsureSuccessResponse(HttpResponseMessage response, string responseText)
        {
            JObject json = null;
            if (!string.IsNullOrWhiteSpace(responseText))
            {
                try
                {
                    // An unparsable body is tolerated here so that the status-code message can
                    // still be built.
                    json = JObject.Parse(responseText);
                }
                catch (JsonException)
                {
                    json = null;
                }
            }

            if (!response.IsSuccessStatusCode)
            {
                string error = json != null ? json.Value<string>("error") : null;
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    throw new InvalidOperationException("API token nesouhlasí s tokenem ve webovém config.php. Zkopíruj aktuální config.php z nastavení SST Web Monitoru na web, nebo nastav stejný API token ve webové administraci.");
                }

                throw new InvalidOperationException(string.IsNullOrWhiteSpace(error)
                    ? $"Stavový kód odpovědi neoznačuje úspěch: {(int)response.StatusCode} ({response.ReasonPhrase})."
                    : error);
            }

            if (json == null)
            {
                throw new InvalidOperationException("Web Monitor API vrátilo neplatnou odpověď.");
            }

            bool ok = json.Value<bool?>("ok") == true;
            if (!ok)
            {
                throw new InvalidOperationException(json.Value<string>("error") ?? "Web Monitor API returned an error.");
            }
        }

        /// <summary>
        /// A URL that already contains action= is returned as trimmed. Otherwise the action is
        /// appended with ? or &amp;, so api.php becomes api.php?action=push-log and api.php?x=1
        /// becomes api.php?x=1&amp;action=push-log.
        /// </summary>
        private static string BuildActionUrl(string apiUrl, string action)
        {
            string normalizedUrl = (apiUrl ?? "").Trim();
            if (normalizedUrl.IndexOf("action=", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return normalizedUrl;
            }

            return normalizedUrl + (normalizedUrl.Contains("?") ? "&" : "?") + "action=" + action;
        }

        private async Task PollCommandsAsync(WebMonitorConfig currentConfig)
        {
            // The timestamp is updated before the settings check, so a poll skipped for missing
            // settings still starts a new two-second window.
            if ((DateTime.UtcNow - lastCommandPollUtc).TotalSeconds < 2)
            {
                return;
            }

            lastCommandPollUtc = DateTime.UtcNow;

            if (currentConfig == null
                || !currentConfig.Enabled
                || string.IsNullOrWhiteSpace(currentConfig.ApiUrl)
                || string.IsNullOrWhiteSpace(currentConfig.ApiToken)
                || string.IsNullOrWhiteSpace(currentConfig.DeviceId))
            {
                return;
            }

            string url = BuildActionUrl(currentConfig.ApiUrl, "get-commands");
            object payload = new
            {
                token = currentConfig.ApiToken,
                device_id = currentConfig.DeviceId
            };

            using (StringContent content = CreateJsonContent(payload))
            using (HttpResponseMessage response = await httpClient.PostAsync(url, content).ConfigureAwait(false))
            {
                string responseText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                EnsureSuccessResponse(response, responseText);

                JObject json = JObject.Parse(responseText);
                bool ok = json.Value<bool?>("ok") == true;
                if (!ok)
                {
                    throw new InvalidOperationException(json.Value<string>("error") ?? "Web Monitor command API returned an error.");
                }

                // A missing commands array counts as empty. Each entry's payload field is a JSON
                // string that is parsed separately. Integer flags become true when nonzero, and
                // missing fields get defaults such as command type "send" and format "text".
                JArray commands = json.Value<JArray>("commands") ?? new JArray();
                foreach (JToken item in commands)
                {
                    JObject commandPayload = ParseCommandPayload(item.Value<string>("payload"));
                    // Handlers run inside the flush before the flag is cleared, so a slow handler
                    // delays every later flush.
                    CommandReceived?.Invoke(this, new WebMonitorCommand
                    {
                        Id = item.Value<int?>("id") ?? 0,
                        CommandType = item.Value<string>("command_type") ?? "send",
                        Command = item.Value<string>("command") ?? "",
                        Format = item.Value<string>("format") ?? "text",
                        AddAsterisk = (item.Value<int?>("add_asterisk") ?? 0) != 0,
                        AddCR = (item.Value<int?>("add_cr") ?? 0) != 0,
                        AddLF = (item.Value<int?>("add_lf") ?? 0) != 0,
                        Action = commandPayload.Value<string>("action") ?? "",
                        ConnectionType = commandPayload.Value<string>("connection_type") ?? "",
                        Port = commandPayload.Value<string>("port") ?? "",
                        Baudrate = commandPayload.Value<int?>("baudrate"),
                        IpAddress = commandPayload.Value<string>("ip_address") ?? "",
                        TcpPort = commandPayload.Value<int?>("tcp_port")
                    });
                }
            }
        }

        /// <summary>
        /// Blank or malformed text yields an empty object, so the command is still raised with
        /// empty connection fields and the poll goes on.
        /// </summary>
        private static JObject ParseCommandPayload(string payload)
        {
            if (string.IsNullOrWhiteSpace(payload))
            {
                return new JObject();
            }

            try
            {
                return JObject.Parse(payload);
            }
            catch
            {
                return new JObject();
            }
        }

        /// <summary>
        /// Does nothing while disabled, without a URL or token, or for ids of zero or less. Unlike
        /// a flush, it lets errors from the request propagate to the caller.
        /// </summary>
        public async Task AcknowledgeCommandAsync(int commandId, bool success, string responseMessage)
        {
            WebMonitorConfig currentConfig = config;
            if (currentConfig == null || !currentConfig.Enabled || string.IsNullOrWhiteSpace(currentConfig.ApiUrl) || string.IsNullOrWhiteSpace(currentConfig.ApiToken) || commandId <= 0)
            {
                return;
            }

            string url = BuildActionUrl(currentConfig.ApiUrl, "ack-command");
            object payload = new
            {
                token = currentConfig.ApiToken,
                command_id = commandId,
                status = success ? "done" : "failed",
                response_message = responseMessage ?? ""
            };

            using (StringContent content = CreateJsonContent(payload))
            using (HttpResponseMessage response = await httpClient.PostAsync(url, content).ConfigureAwait(false))
            {
                string responseText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                EnsureSuccessResponse(response, responseText);
            }
        }

        /// <summary>
        /// At most one event per 30 seconds; messages that arrive inside that window are dropped,
        /// not queued.
        /// </summary>
        private void NotifyFailure(string message)
        {
            DateTime nowUtc = DateTime.UtcNow;
            if ((nowUtc - lastErrorNotificationUtc).TotalSeconds < 30)
            {
                return;
            }

            lastErrorNotificationUtc = nowUtc;
            SendFailed?.Invoke(this, message);
        }

        /// <summary>
        /// Removes the oldest items from the front, with a limit of at least 10. For example,
        /// MaxBufferItems 1000 with 1003 queued items removes the first 3. The caller must hold
        /// syncRoot.
        /// </summary>
        private void TrimQueueLocked(int maxItems)
        {
            int safeLimit = Math.Max(10, maxItems);
            int overflow = queue.Count - safeLimit;
            if (overflow > 0)
            {
                queue.RemoveRange(0, overflow);
            }
        }

        /// <summary>
        /// A heartbeat is due only when the device reports a connection type and the interval has
        /// passed since the last successful post. The interval is at least 5 s, so a configured 2
        /// becomes 5.
        /// </summary>
        private bool ShouldSendHeartbeat(WebMonitorConfig currentConfig, WebMonitorDeviceInfo deviceInfo)
        {
            if (deviceInfo == null)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(deviceInfo.ConnectionType))
            {
                return false;
            }

            int intervalSeconds = Math.Max(5, currentConfig.HeartbeatIntervalSeconds);
            return (DateTime.UtcNow - lastHeartbeatUtc).TotalSeconds >= intervalSeconds;
        }

        /// <summary>
        /// A field-by-field copy, so a property added to WebMonitorConfig must be added here too or
        /// Configure resets it to its default.
        /// </summary>
        private static WebMonitorConfig CloneConfig(WebMonitorConfig source)
        {
            return new WebMonitorConfig
            {
                Enabled = source.Enabled,
                ApiUrl = source.ApiUrl,
                ApiToken = source.ApiToken,
                AdminToken = source.AdminToken,
                DeviceId = source.DeviceId,
                DeviceName = source.DeviceName,
                SendRx = source.SendRx,
                SendTx = source.SendTx,
                SendSystem = source.SendSystem,
                FlushIntervalMs = source.FlushIntervalMs,
                HeartbeatIntervalSeconds = source.HeartbeatIntervalSeconds,
                MaxBufferItems = source.MaxBufferItems
            };
        }

        /// <summary>
        /// Stops the timer and disposes the shared client; a flush already in progress is not
        /// awaited.
        /// </summary>
        public void Dispose()
        {
            flushTimer?.Dispose();
            httpClient.Dispose();
        }
    }
}
