using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ValraVio.Tests
{
    public class WebMonitorServiceTests
    {
        /// <summary>
        /// An empty connection type gives no port or baud rate, as in Program; any other type gives
        /// COM3 at 9600.
        /// </summary>
        private static WebMonitorDeviceInfo Device(string connectionType)
        {
            return new WebMonitorDeviceInfo
            {
                Hostname = "bench-pc",
                AppVersion = "1.0.0.0",
                ConnectionType = connectionType,
                Port = connectionType == "" ? "" : "COM3",
                Baudrate = connectionType == "" ? (int?)null : 9600,
                AvailableComPorts = new[] { "COM3" },
                AvailableBaudrates = new[] { 9600, 115200 }
            };
        }

        [Fact]
        public async Task EnqueuedRxAndTxReachTheServerWithTheDeviceInfo()
        {
            using (TestServer server = new TestServer())
            using (WebMonitorService service = new WebMonitorService())
            {
                service.Configure(server.Config(), () => Device(""));
                // Only the first two entries are expected on the server: the SYS entry, with
                // SendSystem left unset here, and the whitespace-only RX are not.
                service.Enqueue("RX", "info", "text", "OK");
                service.Enqueue("TX", "", "hex", "41 54");
                service.Enqueue("SYS", "info", "text", "connected");
                service.Enqueue("RX", "info", "text", "   ");
                await service.FlushNowAsync();

                List<JObject> logs = server.Server.Logs["dev-1"];
                // Each entry is shown as direction:data:level:format; the TX entry's empty level
                // is expected to arrive as info.
                Assert.Equal(new[] { "RX:OK:info:text", "TX:41 54:info:hex" },
                    logs.Select(log => $"{log["direction"]}:{log["data"]}:{log["level"]}:{log["format"]}"));
                JObject device = server.Server.DeviceInfo["dev-1"];
                Assert.Equal("Bench", (string)device["device_name"]);
                Assert.Equal("bench-pc", (string)device["hostname"]);
                Assert.Equal(new[] { 9600, 115200 }, device["available_baudrates"].ToObject<int[]>());
            }
        }

        [Fact]
        public async Task BufferKeepsTheNewestEntriesAndNeverFewerThanTen()
        {
            using (TestServer server = new TestServer())
            using (WebMonitorService service = new WebMonitorService())
            {
                WebMonitorConfig config = server.Config();
                config.MaxBufferItems = 12;
                service.Configure(config, () => Device(""));
                for (int i = 0; i < 20; i++)
                {
                    service.Enqueue("RX", "info", "text", "line " + i);
                }
                await service.FlushNowAsync();
                Assert.Equal(Enumerable.Range(8, 12).Select(i => "line " + i), server.Server.Logs["dev-1"].Select(log => (string)log["data"]));

                // A limit of 0 is expected to act as 10, so 15 entries leave "next 5" through
                // "next 14".
                config.MaxBufferItems = 0;
                service.Configure(config, () => Device(""));
                for (int i = 0; i < 15; i++)
                {
                    service.Enqueue("RX", "info", "text", "next " + i);
                }
                await service.FlushNowAsync();
                Assert.Equal(Enumerable.Range(5, 10).Select(i => "next " + i), server.Server.Logs["dev-1"].Skip(12).Select(log => (string)log["data"]));
            }
        }

        [Fact]
        public async Task HeartbeatIsAnEmptyPushOnlyWithAConnectionType()
        {
            using (TestServer server = new TestServer())
            {
                using (WebMonitorService idle = new WebMonitorService())
                {
                    idle.Configure(server.Config(), () => Device(""));
                    // No connection type and nothing queued, so no push is expected at all.
                    await idle.FlushNowAsync();
                    Assert.Equal(0, server.Server.PushCount);
                }

                using (WebMonitorService connected = new WebMonitorService())
                {
                    connected.Configure(server.Config(), () => Device("serial"));
                    await connected.FlushNowAsync();
                    Assert.Equal(1, server.Server.PushCount);
                    Assert.Empty(server.Server.Logs["dev-1"]);
                    Assert.Equal("serial", (string)server.Server.DeviceInfo["dev-1"]["connection_type"]);
                }
            }
        }

        [Fact]
        public async Task QueuedCommandArrivesWithItsPayloadAndIsAcknowledged()
        {
            using (TestServer server = new TestServer())
            using (WebMonitorService service = new WebMonitorService())
            {
                List<WebMonitorCommand> received = new List<WebMonitorCommand>();
                service.CommandReceived += (sender, command) => received.Add(command);
                service.Configure(server.Config(), () => Device(""));
                server.QueueCommand("{\"token\":\"" + TestServer.AdminToken + "\",\"device_id\":\"dev-1\",\"command_type\":\"connection\",\"command\":\"AT\",\"format\":\"text\",\"add_asterisk\":true,\"add_cr\":true,"
                    + "\"payload\":{\"action\":\"connect\",\"connection_type\":\"tcp\",\"port\":\"COM3\",\"baudrate\":9600,\"ip_address\":\"192.0.2.10\",\"tcp_port\":5000}}");
                // The command is expected to be delivered through CommandReceived before this
                // flush completes.
                await service.FlushNowAsync();

                WebMonitorCommand command = Assert.Single(received);
                Assert.True(command.Id > 0);
                Assert.Equal(new object[] { "connection", "AT", "text", true, true, false }, new object[] { command.CommandType, command.Command, command.Format, command.AddAsterisk, command.AddCR, command.AddLF });
                Assert.Equal(new object[] { "connect", "tcp", "COM3", 9600, "192.0.2.10", 5000 }, new object[] { command.Action, command.ConnectionType, command.Port, command.Baudrate, command.IpAddress, command.TcpPort });

                // True is stored as "done". Program's false is stored as "failed", as ProgramTests
                // checks.
                await service.AcknowledgeCommandAsync(command.Id, true, "Odesláno");
                JObject stored = Assert.Single(server.Server.Commands);
                Assert.Equal("done", (string)stored["status"]);
                Assert.Equal("Odesláno", (string)stored["response_message"]);
            }
        }

        [Fact]
        public async Task WrongTokenRaisesSendFailedOnceWithinThirtySeconds()
        {
            using (TestServer server = new TestServer())
            using (WebMonitorService service = new WebMonitorService())
            {
                List<string> failures = new List<string>();
                service.SendFailed += (sender, message) => failures.Add(message);
                service.Configure(server.Config("sst_api_wrong"), () => Device(""));
                service.Enqueue("RX", "info", "text", "first");
                await service.FlushNowAsync();
                service.Enqueue("RX", "info", "text", "second");
                await service.FlushNowAsync();

                Assert.StartsWith("API token nesouhlasí", Assert.Single(failures));
                Assert.False(server.Server.Logs.ContainsKey("dev-1"));
            }
        }

        [Fact]
        public async Task TestConnectionReportsSuccessAndTheServersErrors()
        {
            using (TestServer server = new TestServer())
            {
                // The static test pushes one log entry with the text "SST Web Monitor test" and
                // needs no service instance.
                await WebMonitorService.TestConnectionAsync(server.Config(), Device(""));
                Assert.Equal("SST Web Monitor test", (string)Assert.Single(server.Server.Logs["dev-1"])["data"]);

                Exception unauthorized = await Assert.ThrowsAsync<InvalidOperationException>(() => WebMonitorService.TestConnectionAsync(server.Config("sst_api_wrong"), Device("")));
                Assert.StartsWith("API token nesouhlasí", unauthorized.Message);

                // The telemetry endpoint answers 200 without "ok": true.
                WebMonitorConfig wrongEndpoint = server.Config();
                wrongEndpoint.ApiUrl = "http://127.0.0.1:" + server.Port + "/soft/api/telemetry.php";
                Exception notOk = await Assert.ThrowsAsync<InvalidOperationException>(() => WebMonitorService.TestConnectionAsync(wrongEndpoint, Device("")));
                Assert.Equal("Web Monitor API returned an error.", notOk.Message);
            }
        }
    }
}
