// Stand-in for Logitech G Hub's local websocket, as LogitechBatteryService calls it.
// It serves ws://localhost:9010 with the subprotocol "json". Each text message is a request
// { msgId, verb, path }; the answer echoes msgId, verb and path and, for a GET it knows, adds a
// payload:
//   GET /devices/list          payload { deviceInfos: [ { id, extendedDisplayName, state } ] }
//   GET /battery/{id}/state    payload { deviceId, percentage, charging }
// SUBSCRIBE and anything else get the echo alone (no payload). No events are pushed: the client
// polls the device list. The devices come from a JSON file, read again on every request:
//   [ { "id": "...", "extendedDisplayName": "...", "state": "ACTIVE", "percentage": 80, "charging": false } ]
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GHub;

public static class GHubServer
{
    // The address LogitechBatteryService connects to.
    public const string Prefix = "http://localhost:9010/";

    public static async Task Main(string[] args)
    {
        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
        Console.WriteLine($"G Hub stand-in on ws://localhost:9010 serving {args[0]}; Ctrl+C ends it.");
        await RunAsync(args[0], cts.Token);
    }

    /// <summary>Serves until <paramref name="ct"/> is cancelled.</summary>
    public static async Task RunAsync(string devicesFile, CancellationToken ct)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add(Prefix);
        listener.Start();
        using var stop = ct.Register(listener.Stop);

        while (!ct.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch when (ct.IsCancellationRequested)
            {
                return;
            }

            if (!context.Request.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                context.Response.Close();
                continue;
            }

            WebSocket socket = (await context.AcceptWebSocketAsync("json")).WebSocket;
            _ = ServeAsync(socket, devicesFile, ct);
        }
    }

    private static async Task ServeAsync(WebSocket socket, string devicesFile, CancellationToken ct)
    {
        using (socket)
        {
            var buffer = new byte[8192];
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    using var message = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(buffer, ct);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, ct);
                            return;
                        }
                        message.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);

                    string reply = Answer(Encoding.UTF8.GetString(message.ToArray()), devicesFile);
                    await socket.SendAsync(Encoding.UTF8.GetBytes(reply), WebSocketMessageType.Text, true, ct);
                }
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
            {
                // The client went away, or the stand-in is stopping.
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("G Hub stand-in: " + ex.Message);
            }
        }
    }

    private static string Answer(string json, string devicesFile)
    {
        JsonObject request = JsonNode.Parse(json)!.AsObject();
        string verb = (string?)request["verb"] ?? "";
        string path = (string?)request["path"] ?? "";
        var reply = new JsonObject
        {
            ["msgId"] = (string?)request["msgId"] ?? "",
            ["verb"] = verb,
            ["path"] = path
        };
        if (verb != "GET")
            return reply.ToJsonString();

        JsonArray devices = JsonNode.Parse(File.ReadAllText(devicesFile))!.AsArray();
        if (path == "/devices/list")
        {
            var infos = new JsonArray();
            foreach (JsonNode? device in devices)
            {
                infos.Add(new JsonObject
                {
                    ["id"] = device?["id"]?.DeepClone(),
                    ["extendedDisplayName"] = device?["extendedDisplayName"]?.DeepClone(),
                    ["state"] = device?["state"]?.DeepClone()
                });
            }
            reply["payload"] = new JsonObject { ["deviceInfos"] = infos };
        }
        else if (path.StartsWith("/battery/") && path.EndsWith("/state"))
        {
            string id = path["/battery/".Length..^"/state".Length];
            JsonNode? device = devices.FirstOrDefault(d => (string?)d?["id"] == id);
            if (device?["percentage"] != null)
            {
                reply["payload"] = new JsonObject
                {
                    ["deviceId"] = id,
                    ["percentage"] = device["percentage"]!.DeepClone(),
                    ["charging"] = device["charging"]?.DeepClone() ?? false
                };
            }
        }
        return reply.ToJsonString();
    }
}
