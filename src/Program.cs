/*
 * Starts the program. Velopack's startup hook runs first, then the settings are loaded from
 * config.json in the user's application-data folder, startup telemetry is tracked, and unhandled
 * UI-thread exceptions are reported as crashes. The Web Monitor service then runs and answers each
 * command as failed, since no connection is open. After that comes the update check, with an
 * optional download and restart. Last, the settings dialog opens; on OK its result is saved,
 * handed to the service and flushed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using ValraVio.Properties;
using Velopack;

namespace ValraVio
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            // Runs before anything else, so Velopack can handle its install and update hooks
            // before settings or UI are touched.
            VelopackApp.Build().Run();

            // Under Mono, ApplicationData follows XDG_CONFIG_HOME, which ProgramTests uses to
            // point this path at a temp folder.
            string configFilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ValraVio", "config.json");
            AppConfig config = AppConfigService.Load(configFilePath);

            // The service gets the path as well as the loaded config because, as
            // TelemetryServiceTests show, it writes its flags and heartbeat time back to this
            // file.
            TelemetryService telemetryService = new TelemetryService(configFilePath, config);
            telemetryService.TrackStartup();
            Application.ThreadException += (sender, e) =>
            {
                telemetryService.TrackCrash();
                MessageBox.Show(e.Exception.Message, "ValraVio", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };

            // This program holds no open connection, so connection type, port and baud rate stay empty.
            Func<WebMonitorDeviceInfo> deviceInfoProvider = () => new WebMonitorDeviceInfo
            {
                Hostname = Dns.GetHostName(),
                AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                ConnectionType = "",
                Port = "",
                AvailableComPorts = SerialPort.GetPortNames(),
                AvailableBaudrates = new[] { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 }
            };

            using (WebMonitorService webMonitorService = new WebMonitorService())
            {
                // Failures go to stderr, so stdout keeps only the update status line that
                // ProgramTests reads.
                webMonitorService.SendFailed += (sender, message) => Console.Error.WriteLine("SST Web Monitor: " + message);
                // Nothing awaits this async handler, so a failing acknowledgement must be caught
                // inside it.
                webMonitorService.CommandReceived += async (sender, command) =>
                {
                    try
                    {
                        // False marks the command failed; ProgramTests expects the stored status
                        // "failed" and exactly this message.
                        await webMonitorService.AcknowledgeCommandAsync(command.Id, false, "Žádné spojení není otevřeno.");
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("SST Web Monitor: " + ex.Message);
                    }
                };
                // Configured before the update check, so commands are polled and answered while
                // this thread blocks on the check and its dialog.
                webMonitorService.Configure(config.WebMonitor, deviceInfoProvider);

                UpdateService updateService = new UpdateService();
                UpdateCheckResult updateResult = updateService.CheckForUpdatesAsync().GetAwaiter().GetResult();
                if (updateResult.Status == UpdateCheckStatus.UpdateAvailable
                    && MessageBox.Show("Je k dispozici nová verze " + updateResult.AvailableVersion + ". Stáhnout ji a restartovat program?",
                        "ValraVio", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    // The result is replaced, so the status line below is printed only when no
                    // update is left pending.
                    updateResult = updateService.DownloadUpdatesAndRestartAsync(null, telemetryService.TrackUpdateAsync).GetAwaiter().GetResult();
                }
                if (updateResult.Status != UpdateCheckStatus.UpdateAvailable)
                {
                    // TrimEnd drops the trailing space left when Message is empty, giving for
                    // example "Aktualizace: NotInstalled, verze 1.0.0".
                    Console.WriteLine($"Aktualizace: {updateResult.Status}, verze {updateResult.CurrentVersion} {updateResult.Message}".TrimEnd());
                }

                Action openWebFolderAction = () =>
                {
                    string webFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web");
                    Directory.CreateDirectory(webFolder);
                    Process.Start(webFolder);
                };

                // The last argument looks up UI text in the resources and falls back to the key
                // itself when it is missing.
                using (WebMonitorSettingsForm form = new WebMonitorSettingsForm(config.WebMonitor, deviceInfoProvider, openWebFolderAction,
                    key => Resources.ResourceManager.GetString(key) ?? key))
                {
                    if (form.ShowDialog() == DialogResult.OK)
                    {
                        // Settings are saved before the service is reconfigured, then a flush
                        // sends them right away instead of waiting for the timer.
                        config.WebMonitor = form.ResultConfig;
                        AppConfigService.Save(configFilePath, config);
                        webMonitorService.Configure(config.WebMonitor, deviceInfoProvider);
                        webMonitorService.FlushNowAsync().GetAwaiter().GetResult();
                    }
                }
            }
        }
    }
}
