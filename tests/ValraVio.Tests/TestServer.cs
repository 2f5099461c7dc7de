using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValraVio.Tests
{
    /// <summary>
    /// The Web Monitor and telemetry stand-in, started in-process on a free loopback port.
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        public const string ApiToken = "sst_api_test";
        public const string AdminToken = "sst_admin_test";

        public TestServer()
        {
            // Port 0 lets the system pick a free port, which is read back and released for the
            // HttpListener to bind.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Server = new WebMonitorServer.WebMonitorServer(Port, ApiToken, AdminToken);
            Server.Start();
        }

        public int Port { get; }
        public WebMonitorServer.WebMonitorServer Server { get; }
        public string ApiUrl => "http://127.0.0.1:" + Port + "/sst_web_monitor/api.php";

        public WebMonitorConfig Config(string apiToken = ApiToken)
        {
            // The long flush interval leaves the pushes to explicit FlushNowAsync calls in the
            // tests.
            return new WebMonitorConfig { Enabled = true, ApiUrl = ApiUrl, ApiToken = apiToken, AdminToken = AdminToken, DeviceId = "dev-1", DeviceName = "Bench", FlushIntervalMs = 60000 };
        }

        /// <summary>Queues a command as the web admin page does and answers the server's reply.</summary>
        public string QueueCommand(string json)
        {
            using (HttpClient client = new HttpClient())
            {
                // Blocks on the reply, for example {"ok":true,"id":1} for the first command
                // queued.
                HttpResponseMessage response = client.PostAsync(ApiUrl + "?action=queue-command", new StringContent(json, Encoding.UTF8, "application/json")).Result;
                return response.Content.ReadAsStringAsync().Result;
            }
        }

        /// <summary>
        /// Checks the condition before sleeping, so a condition that already holds returns at once;
        /// otherwise it polls every 50 ms until the assertion fails at the deadline.
        /// </summary>
        public static void WaitUntil(Func<bool> condition, int timeoutMs = 20000)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out waiting");
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }
}
