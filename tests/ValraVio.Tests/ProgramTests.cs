using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace ValraVio.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void StartChecksForUpdatesSendsTelemetryAndAnswersQueuedCommands()
        {
            string configHome = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            List<string> output = new List<string>();
            using (TestServer server = new TestServer())
            {
                WebMonitorConfig config = server.Config();
                // Short interval, replacing TestServer's 60000, so the program polls for the
                // queued command quickly.
                config.FlushIntervalMs = 250;
                AppConfigService.Save(Path.Combine(configHome, "ValraVio", "config.json"), new AppConfig { WebMonitor = config });
                // Queued before the program starts; the device id matches dev-1 in the saved
                // config.
                server.QueueCommand("{\"token\":\"" + TestServer.AdminToken + "\",\"device_id\":\"dev-1\",\"command\":\"AT\"}");

                ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ValraVio.exe") + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };
                start.EnvironmentVariables["XDG_CONFIG_HOME"] = configHome;
                start.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + server.Port;
                using (Process program = Process.Start(start))
                {
                    program.OutputDataReceived += (sender, e) => { lock (output) { output.Add(e.Data); } };
                    program.BeginOutputReadLine();
                    try
                    {
                        TestServer.WaitUntil(() => { lock (server.Server) { return (string)server.Server.Commands[0]["status"] == "failed"; } }, 60000);
                        Assert.Equal("Žádné spojení není otevřeno.", (string)server.Server.Commands[0]["response_message"]);
                        TestServer.WaitUntil(() => { lock (server.Server) { return server.Server.TelemetryEvents.Any(item => (string)item.Event["event"] == "launch"); } });
                        TestServer.WaitUntil(() => { lock (output) { return output.Count > 0; } });
                        Assert.StartsWith("Aktualizace: NotInstalled", output[0]);
                    }
                    finally
                    {
                        // Kill is needed because the program would otherwise stay blocked in the
                        // settings dialog.
                        program.Kill();
                        Directory.Delete(configHome, true);
                    }
                }
            }
        }
    }
}
