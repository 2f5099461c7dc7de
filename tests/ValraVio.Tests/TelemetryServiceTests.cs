using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace ValraVio.Tests
{
    public class TelemetryServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        private string ConfigPath => Path.Combine(folder, "config.json");

        private static string[] Events(TestServer server, string url)
        {
            lock (server.Server)
            {
                return server.Server.TelemetryEvents.Where(item => item.Url == url).Select(item => (string)item.Event["event"]).ToArray();
            }
        }

        [Fact]
        public void StartupSendsInstallLaunchAndHeartbeatOnceAndCrashOnDemand()
        {
            using (TestServer server = new TestServer())
            {
                // This variable is process-wide, so it relies on the test parallelization being
                // turned off in TestServer, and is reset in finally.
                Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + server.Port);
                try
                {
                    new TelemetryService(ConfigPath, AppConfigService.Load(ConfigPath)).TrackStartup();
                    // Polls the saved file for the heartbeat time rather than assuming the posts
                    // are finished when TrackStartup returns.
                    TestServer.WaitUntil(() => AppConfigService.Load(ConfigPath).LastTelemetryHeartbeat.HasValue);
                    AppConfig saved = AppConfigService.Load(ConfigPath);
                    Assert.True(saved.TelemetryInstallSent);
                    Assert.True(Guid.TryParse(saved.TelemetryInstanceId, out _));
                    Assert.All(server.Server.TelemetryEvents, item => Assert.Equal(saved.TelemetryInstanceId, (string)item.Event["instanceId"]));

                    // Built from the reloaded file, so the install flag and heartbeat time are
                    // already set; the expected sequence has no second install or heartbeat.
                    TelemetryService secondStart = new TelemetryService(ConfigPath, AppConfigService.Load(ConfigPath));
                    secondStart.TrackStartup();
                    // Only the soft.example count is awaited; the check that follows expects the
                    // same sequence on nas.example.
                    TestServer.WaitUntil(() => Events(server, "soft.example/api/telemetry.php").Count(name => name == "launch") == 2);
                    secondStart.TrackCrash();
                    TestServer.WaitUntil(() => Events(server, "soft.example/api/telemetry.php").Contains("crash"));

                    string[] expected = { "install", "launch", "heartbeat", "launch", "crash" };
                    Assert.Equal(expected, Events(server, "nas.example/soft/api/telemetry.php"));
                    Assert.Equal(expected, Events(server, "soft.example/api/telemetry.php"));
                    Assert.Equal(saved.TelemetryInstanceId, AppConfigService.Load(ConfigPath).TelemetryInstanceId);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("http_proxy", null);
                }
            }
        }

        [Fact]
        public async Task InstallFlagStaysFalseWhenNoServerAnswers()
        {
            // The server is disposed right away, so the port is free and connections to the proxy
            // fail.
            int closedPort;
            using (TestServer server = new TestServer())
            {
                closedPort = server.Port;
            }

            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + closedPort);
            try
            {
                AppConfig config = AppConfigService.Load(ConfigPath);
                TelemetryService telemetry = new TelemetryService(ConfigPath, config);
                telemetry.TrackStartup();
                // Waits until startup has written the config file, which happens even though no
                // post can succeed.
                TestServer.WaitUntil(() => File.Exists(ConfigPath));
                Assert.False(await telemetry.TrackUpdateAsync());
                // Checks the object passed in as well as the file, so neither copy claims an
                // install was sent.
                Assert.False(config.TelemetryInstallSent);
                Assert.False(AppConfigService.Load(ConfigPath).TelemetryInstallSent);
            }
            finally
            {
                Environment.SetEnvironmentVariable("http_proxy", null);
            }
        }

        public void Dispose()
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
