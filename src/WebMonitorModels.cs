/*
 * Plain data shapes for the web monitor: user-editable settings, one buffered log line, a snapshot
 * of the device's connection state and a command received from the server. WebMonitorService
 * clones the settings, queues log items, copies device snapshots into its payloads and raises the
 * commands it parses.
 */
namespace ValraVio
{
    public class WebMonitorConfig
    {
        public bool Enabled { get; set; }
        public string ApiUrl { get; set; } = "http://nas.example/sst_web_monitor/api.php";
        public string ApiToken { get; set; } = "";
        public string AdminToken { get; set; } = "";
        public string DeviceId { get; set; } = "";
        public string DeviceName { get; set; } = "";
        public bool SendRx { get; set; } = true;
        public bool SendTx { get; set; } = true;
        public bool SendSystem { get; set; } = false;
        /// <summary>
        /// WebMonitorService clamps these three values: the flush interval to at least 250 ms, the
        /// heartbeat to at least 5 s and the buffer to at least 10 items.
        /// </summary>
        public int FlushIntervalMs { get; set; } = 1000;
        public int HeartbeatIntervalSeconds { get; set; } = 20;
        public int MaxBufferItems { get; set; } = 1000;
    }

    internal class WebMonitorQueueItem
    {
        /// <summary>
        /// Kept as preformatted local time with milliseconds and sent unchanged.
        /// </summary>
        public string Timestamp { get; set; }
        public string Direction { get; set; }
        public string Level { get; set; }
        public string Format { get; set; }
        public string Data { get; set; }
    }

    internal class WebMonitorDeviceInfo
    {
        public string Hostname { get; set; }
        public string AppVersion { get; set; }
        public string ConnectionType { get; set; }
        public string Port { get; set; }
        public int? Baudrate { get; set; }
        public string[] AvailableComPorts { get; set; }
        public int[] AvailableBaudrates { get; set; }

        /// <summary>
        /// Copies the arrays and turns null ones into empty arrays, so the copy shares no array
        /// storage with the source.
        /// </summary>
        public WebMonitorDeviceInfo Clone()
        {
            return new WebMonitorDeviceInfo
            {
                Hostname = Hostname,
                AppVersion = AppVersion,
                ConnectionType = ConnectionType,
                Port = Port,
                Baudrate = Baudrate,
                AvailableComPorts = AvailableComPorts == null ? new string[0] : (string[])AvailableComPorts.Clone(),
                AvailableBaudrates = AvailableBaudrates == null ? new int[0] : (int[])AvailableBaudrates.Clone()
            };
        }
    }

    internal class WebMonitorCommand
    {
        /// <summary>
        /// Set to 0 when the server sends no id; AcknowledgeCommandAsync ignores ids of zero or
        /// less.
        /// </summary>
        public int Id { get; set; }
        public string CommandType { get; set; }
        public string Command { get; set; }
        public string Format { get; set; }
        public bool AddAsterisk { get; set; }
        public bool AddCR { get; set; }
        public bool AddLF { get; set; }
        public string Action { get; set; }
        public string ConnectionType { get; set; }
        public string Port { get; set; }
        public int? Baudrate { get; set; }
        public string IpAddress { get; set; }
        public int? TcpPort { get; set; }
    }
}
