/*
 * Runs a full update from a local folder share. A 1.1.0 package and a releases.win.json listing it
 * with hashes and size go into the fallback source folder under the current directory. Velopack is
 * pointed at a temp root where 1.0.0 appears installed, with a stub updater. The test expects the
 * update to be found through the fallback source. During the download it expects two update
 * telemetry events. It also expects the package copied into packages and the stub called with
 * apply --package.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Velopack;
using Velopack.Locators;
using Xunit;

namespace ValraVio.Tests
{
    public class UpdateServiceTests
    {
        /// <summary>Velopack's test locator without the Windows shell's app user model id.</summary>
        private sealed class InstalledLocator : TestVelopackLocator
        {
            /// <summary>
            /// The "win" channel is what makes the release file read here releases.win.json.
            /// </summary>
            public InstalledLocator(string root, string updateExe)
                : base("ValraVio", "1.0.0", Path.Combine(root, "packages"), Path.Combine(root, "current"), root, updateExe, "win", null, null, null)
            {
            }

            public override string AppUserModelId => null;
        }

        [Fact]
        public async Task ShareUpdateIsFoundDownloadedReportedAndApplied()
        {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string share = Path.Combine(Environment.CurrentDirectory, UpdateService.DefaultFallbackUpdateSource);
            string updateLog = Path.Combine(root, "update.log");
            Directory.CreateDirectory(Path.Combine(root, "packages"));
            Directory.CreateDirectory(share);
            try
            {
                // Deterministic bytes, byte i being i*7 mod 256 (i = 37 gives 3). They need not
                // form a real package, since the listing carries their size and hashes and
                // applying is left to the stub updater.
                byte[] package = Enumerable.Range(0, 4096).Select(i => (byte)(i * 7)).ToArray();
                File.WriteAllBytes(Path.Combine(share, "ValraVio-1.1.0-full.nupkg"), package);
                // BitConverter gives upper-case hex with dashes, which are removed to get a plain
                // hex digest.
                string sha1 = BitConverter.ToString(SHA1.Create().ComputeHash(package)).Replace("-", "");
                string sha256 = BitConverter.ToString(SHA256.Create().ComputeHash(package)).Replace("-", "");
                File.WriteAllText(Path.Combine(share, "releases.win.json"),
                    "{\"Assets\":[{\"PackageId\":\"ValraVio\",\"Version\":\"1.1.0\",\"Type\":\"Full\",\"FileName\":\"ValraVio-1.1.0-full.nupkg\",\"SHA1\":\"" + sha1 + "\",\"SHA256\":\"" + sha256 + "\",\"Size\":" + package.Length + "}]}");
                // Climbs five levels from the test output folder to the stub updater at the
                // repository root.
                string updateExe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/velopack-update"));
                Environment.SetEnvironmentVariable("VELOPACK_UPDATE_LOG", updateLog);
                // The locator is set before Run, so the UpdateService created below sees the fake
                // installed 1.0.0.
                VelopackApp.Build().SetLocator(new InstalledLocator(root, updateExe)).Run();

                UpdateService updateService = new UpdateService();
                UpdateCheckResult check = await updateService.CheckForUpdatesAsync();
                Assert.Equal(UpdateCheckStatus.UpdateAvailable, check.Status);
                Assert.Equal("1.1.0", check.AvailableVersion);
                // The check is expected to reach the release through the fallback source.
                Assert.Equal(UpdateService.DefaultFallbackUpdateSource, check.UsedSource);

                UpdateCheckResult applied;
                using (TestServer server = new TestServer())
                {
                    Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + server.Port);
                    TelemetryService telemetry = new TelemetryService(Path.Combine(root, "config.json"), new AppConfig());
                    applied = await updateService.DownloadUpdatesAndRestartAsync(null, telemetry.TrackUpdateAsync);
                    // Two events for one update, matching TelemetryServiceTests, where each event
                    // is posted to two endpoints.
                    Assert.Equal(new[] { "update", "update" }, server.Server.TelemetryEvents.Select(item => (string)item.Event["event"]));
                }
                // After applying, the status is still UpdateAvailable; Message is shown if it is
                // not.
                Assert.True(applied.Status == UpdateCheckStatus.UpdateAvailable, applied.Message);
                Assert.True(File.Exists(Path.Combine(root, "packages", "ValraVio-1.1.0-full.nupkg")));
                // The updater runs on its own, so the test polls for the log it writes.
                TestServer.WaitUntil(() => File.Exists(updateLog));
                Assert.StartsWith("apply --package", File.ReadAllText(updateLog));
            }
            finally
            {
                Environment.SetEnvironmentVariable("VELOPACK_UPDATE_LOG", null);
                Environment.SetEnvironmentVariable("http_proxy", null);
                // The share lives in the current directory, not under root, so it is removed
                // separately.
                Directory.Delete(share, true);
                Directory.Delete(root, true);
            }
        }
    }
}
