// Stand-in for the SST Web Monitor web API (api.php?action=...) and for the telemetry servers, which
// are not here. It keeps what it receives in memory and prints every request as one line.
// Run: mono WebMonitorServer.exe PORT API_TOKEN ADMIN_TOKEN
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WebMonitorServer
{
    public sealed class WebMonitorServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string apiToken;
        private readonly string adminToken;
        private int nextCommandId = 1;

        public WebMonitorServer(int port, string apiToken, string adminToken)
        {
            this.apiToken = apiToken;
            this.adminToken = adminToken;
            listener.Prefixes.Add("http://+:" + port + "/");
        }

        /// <summary>Per device id: the device info of its last push (the push without its logs) and all its logs.</summary>
        public Dictionary<string, JObject> DeviceInfo { get; } = new Dictionary<string, JObject>();
        public Dictionary<string, List<JObject>> Logs { get; } = new Dictionary<string, List<JObject>>();
        public int PushCount { get; private set; }
        public List<JObject> Commands { get; } = new List<JObject>();
        /// <summary>Each telemetry post with the URL it was sent to.</summary>
        public List<(string Url, JObject Event)> TelemetryEvents { get; } = new List<(string Url, JObject Event)>();

        public static void Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: WebMonitorServer.exe PORT API_TOKEN ADMIN_TOKEN");
                Environment.Exit(2);
            }

            new WebMonitorServer(int.Parse(args[0]), args[1], args[2]).Start();
            Console.WriteLine("listening on port " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                int status;
                JObject answer;
                lock (this)
                {
                    status = Handle(context.Request, body, out answer);
                }

                Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url} -> {status} {body}");
                byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private int Handle(HttpListenerRequest request, string body, out JObject answer)
        {
            JObject input;
            try
            {
                input = JObject.Parse(body);
            }
            catch (JsonException)
            {
                answer = Error("request body is not a JSON object");
                return 400;
            }

            if (request.Url.AbsolutePath.EndsWith("telemetry.php", StringComparison.OrdinalIgnoreCase))
            {
                TelemetryEvents.Add((request.Url.Host + request.Url.AbsolutePath, input));
                answer = new JObject { ["recorded"] = input["event"] };
                return 200;
            }

            string action = request.QueryString["action"];
            string expectedToken = action == "queue-command" ? adminToken : apiToken;
            if (input.Value<string>("token") != expectedToken)
            {
                answer = Error("invalid token");
                return 401;
            }

            string deviceId = input.Value<string>("device_id") ?? "";
            switch (action)
            {
                case "push-log":
                    PushCount++;
                    JArray logs = input["logs"] as JArray ?? new JArray();
                    input.Remove("logs");
                    input.Remove("token");
                    DeviceInfo[deviceId] = input;
                    if (!Logs.ContainsKey(deviceId))
                    {
                        Logs[deviceId] = new List<JObject>();
                    }
                    Logs[deviceId].AddRange(logs.OfType<JObject>());
                    answer = new JObject { ["ok"] = true, ["stored"] = logs.Count };
                    return 200;

                case "get-commands":
                    List<JObject> pending = Commands.Where(command => (string)command["device_id"] == deviceId && (string)command["status"] == "pending").ToList();
                    pending.ForEach(command => command["status"] = "sent");
                    answer = new JObject
                    {
                        ["ok"] = true,
                        ["commands"] = new JArray(pending.Select(command => new JObject
                        {
                            ["id"] = command["id"],
                            ["command_type"] = command["command_type"],
                            ["command"] = command["command"],
                            ["format"] = command["format"],
                            ["add_asterisk"] = command["add_asterisk"],
                            ["add_cr"] = command["add_cr"],
                            ["add_lf"] = command["add_lf"],
                            ["payload"] = command["payload"]
                        }))
                    };
                    return 200;

                case "ack-command":
                    JObject acknowledged = Commands.FirstOrDefault(command => (int)command["id"] == input.Value<int?>("command_id"));
                    if (acknowledged == null)
                    {
                        answer = Error("unknown command id");
                        return 404;
                    }
                    acknowledged["status"] = input.Value<string>("status");
                    acknowledged["response_message"] = input.Value<string>("response_message");
                    answer = new JObject { ["ok"] = true };
                    return 200;

                case "queue-command":
                    if (deviceId.Length == 0)
                    {
                        answer = Error("device_id is missing");
                        return 400;
                    }
                    JToken payload = input["payload"];
                    JObject queued = new JObject
                    {
                        ["id"] = nextCommandId++,
                        ["device_id"] = deviceId,
                        ["command_type"] = input.Value<string>("command_type") ?? "send",
                        ["command"] = input.Value<string>("command") ?? "",
                        ["format"] = input.Value<string>("format") ?? "text",
                        ["add_asterisk"] = input.Value<bool?>("add_asterisk") == true ? 1 : 0,
                        ["add_cr"] = input.Value<bool?>("add_cr") == true ? 1 : 0,
                        ["add_lf"] = input.Value<bool?>("add_lf") == true ? 1 : 0,
                        ["payload"] = payload == null || payload.Type == JTokenType.String ? (string)payload ?? "" : payload.ToString(Formatting.None),
                        ["status"] = "pending"
                    };
                    Commands.Add(queued);
                    answer = new JObject { ["ok"] = true, ["id"] = queued["id"] };
                    return 200;

                default:
                    answer = Error("unknown action: " + action);
                    return 400;
            }
        }

        private static JObject Error(string message)
        {
            return new JObject { ["ok"] = false, ["error"] = message };
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
