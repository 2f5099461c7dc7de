/*
 * Checks that Load on a path that does not exist yet gives the defaults. It also checks that Save
 * creates the missing folders and that Load then returns every value written. Each run works in a
 * fresh GUID-named temp folder, which is removed in finally.
 */
using System;
using System.IO;
using Xunit;

namespace ValraVio.Tests
{
    public class AppConfigServiceTests
    {
        [Fact]
        public void SaveThenLoadKeepsValuesAndMissingFileGivesDefaults()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // Two folder levels under a folder that does not exist yet, so Save has to create
            // them.
            string path = Path.Combine(folder, "ValraVio", "config.json");
            try
            {
                AppConfig defaults = AppConfigService.Load(path);
                Assert.False(defaults.TelemetryInstallSent);
                Assert.Null(defaults.LastTelemetryHeartbeat);
                Assert.False(defaults.WebMonitor.Enabled);
                Assert.Equal(new WebMonitorConfig().ApiUrl, defaults.WebMonitor.ApiUrl);

                // DateTime equality compares ticks only, so this holds as long as the JSON text
                // gives back the same wall-clock time.
                DateTime heartbeat = new DateTime(2026, 12, 1, 8, 30, 0);
                AppConfigService.Save(path, new AppConfig
                {
                    TelemetryInstanceId = "instance-1",
                    TelemetryInstallSent = true,
                    LastTelemetryHeartbeat = heartbeat,
                    WebMonitor = new WebMonitorConfig { Enabled = true, ApiToken = "sst_api_x", DeviceId = "dev-1", SendSystem = true, MaxBufferItems = 50 }
                });

                AppConfig loaded = AppConfigService.Load(path);
                Assert.Equal("instance-1", loaded.TelemetryInstanceId);
                Assert.True(loaded.TelemetryInstallSent);
                Assert.Equal(heartbeat, loaded.LastTelemetryHeartbeat);
                Assert.True(loaded.WebMonitor.Enabled);
                Assert.Equal("sst_api_x", loaded.WebMonitor.ApiToken);
                Assert.Equal("dev-1", loaded.WebMonitor.DeviceId);
                Assert.True(loaded.WebMonitor.SendSystem);
                Assert.Equal(50, loaded.WebMonitor.MaxBufferItems);
            }
            finally
            {
                // The folder may be missing if the test failed before Save created it.
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
        }
    }
}
