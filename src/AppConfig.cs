using System;
using System.IO;
using Newtonsoft.Json;

namespace ValraVio
{
    /// <summary>
    /// The program's saved settings: telemetry state and the SST Web Monitor config.
    /// </summary>
    public class AppConfig
    {
        public string TelemetryInstanceId { get; set; } = "";
        public bool TelemetryInstallSent { get; set; }
        public DateTime? LastTelemetryHeartbeat { get; set; }
        public WebMonitorConfig WebMonitor { get; set; } = new WebMonitorConfig();
    }

    /// <summary>
    /// Reads and writes AppConfig as JSON; a missing file gives the defaults.
    /// </summary>
    public static class AppConfigService
    {
        public static AppConfig Load(string path)
        {
            if (!File.Exists(path))
            {
                return new AppConfig();
            }

            return JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(path)) ?? new AppConfig();
        }

        public static void Save(string path, AppConfig config)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, JsonConvert.SerializeObject(config, Formatting.Indented));
        }
    }
}
