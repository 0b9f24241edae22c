using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace UltraHUD;

public class LogitechBatteryService
{
    private ClientWebSocket? _ws;

    // Name cache, cleared on every (re)connect and refilled from the device list
    private readonly Dictionary<string, string> _deviceNames = new();

    public event Action<string, string, int, bool>?   OnBatteryUpdate;
    public event Action?                               OnDisconnected;
    public event Action<HashSet<string>>?             OnDevicePresenceChanged;

    public async Task StartAsync()
    {
        // Never exits. A failed connect, a close frame or a receive error all end up in the
        // disconnect notice and a 3-second wait before the next attempt.
        while (true)
        {
            try
            {
                // Dispose errors from the previous socket are swallowed so they cannot stop the
                // reconnect.
                try
                {
                    _ws?.Dispose();
                }
                catch
                {
                }
                _ws = new ClientWebSocket();

                _deviceNames.Clear();

                _ws.Options.SetRequestHeader("Origin", "file://");
                _ws.Options.AddSubProtocol("json");

                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                await _ws.ConnectAsync(new Uri("ws://localhost:9010"), cts.Token);

                await SendAsync(new
                {
                    msgId = "",
                    verb  = "SUBSCRIBE",
                    path  = "/devices/state/changed"
                });

                await SendAsync(new
                {
                    msgId = "",
                    verb  = "SUBSCRIBE",
                    path  = "/battery/state/changed"
                });

                // Load devices — fires battery GETs only for ACTIVE ones
                await LoadDevicesAsync();

                // Not awaited, so polling runs alongside the receive loop. It stops on its own
                // once the socket leaves the Open state.
                _ = PollBatteryLoop();
                await ReceiveLoop();
            }
            catch (Exception)
            {
            }

            OnDisconnected?.Invoke();
            await Task.Delay(3000);
        }
    }

    private async Task LoadDevicesAsync()
    {
        await SendAsync(new
        {
            msgId = "",
            verb  = "GET",
            path  = "/devices/list"
        });
    }

    private async Task SendAsync(object obj)
    {
        if (_ws == null || _ws.State != WebSocketState.Open)
            return;

        string json = JsonSerializer.Serialize(obj);
        byte[] bytes = Encoding.UTF8.GetBytes(json);

        await _ws.SendAsync(
            bytes,
            WebSocketMessageType.Text,
            true,
            CancellationToken.None);
    }

    private async Task ReceiveLoop()
    {
        if (_ws == null)
            return;

        byte[] buffer = new byte[8192];

        while (_ws.State == WebSocketState.Open)
        {
            using var ms = new MemoryStream();

            WebSocketReceiveResult result;

            // Reads frames until EndOfMessage, because a message larger than the 8192-byte buffer
            // comes in several parts.
            do
            {
                result = await _ws.ReceiveAsync(buffer, CancellationToken.None);

                // A close frame ends the session, and StartAsync then raises OnDisconnected.
                if (result.MessageType == WebSocketMessageType.Close)
                    return;

                ms.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);

            string json = Encoding.UTF8.GetString(ms.ToArray());

            HandleMessage(json);
        }
    }

    private void HandleMessage(string json)
    {
        // A malformed message, or one without path or payload, is dropped without ending the
        // receive loop.
        try
        {
            using var doc = JsonDocument.Parse(json);

            var root = doc.RootElement;

            if (!root.TryGetProperty("path", out var pathEl))
                return;

            string path = pathEl.GetString() ?? "";

            if (!root.TryGetProperty("payload", out var payload))
                return;

            if (path == "/devices/list")
            {
                ParseDevices(payload);
            }
            else if (path == "/devices/state/changed")
            {
                _ = LoadDevicesAsync();
            }
            else if (
                path == "/battery/state/changed"
                || path.Contains("/battery/")
            )
            {
                ParseBattery(payload);
            }
        }
        catch (Exception)
        {
        }
    }

    private void ParseDevices(JsonElement payload)
    {
        if (!payload.TryGetProperty("deviceInfos", out var infos)
            || infos.ValueKind != JsonValueKind.Array)
            return;

        var presentActive = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var item in infos.EnumerateArray())
        {
            // A bad entry is skipped and the rest of the list is still processed.
            try
            {
                var id = item.GetProperty("id").GetString() ?? "";
                var display =
                    item.GetProperty("extendedDisplayName").GetString()
                    ?? id;

                if (string.IsNullOrWhiteSpace(id))
                    continue;

                bool isActive =
                    (item.TryGetProperty("state", out var st)
                        ? st.GetString() ?? ""
                        : "")
                    .Equals("ACTIVE", StringComparison.OrdinalIgnoreCase);

                _deviceNames[id] = display;

                if (isActive)
                {
                    presentActive.Add(id);
                    // One battery GET is sent per ACTIVE device each time the list arrives, so the
                    // list request also refreshes every battery reading.
                    _ = SendAsync(new
                    {
                        msgId = "",
                        verb  = "GET",
                        path  = $"/battery/{id}/state"
                    });
                }
            }
            catch
            {
            }
        }

        // Always fire, even if no devices are connected (empty set = no device).
        OnDevicePresenceChanged?.Invoke(presentActive);
    }

    private void ParseBattery(JsonElement payload)
    {
        // An update missing deviceId, percentage or charging is dropped.
        try
        {
            string id =
                payload.GetProperty("deviceId").GetString()
                ?? "unknown";

            int percentage =
                payload.GetProperty("percentage").GetInt32();

            bool charging =
                payload.GetProperty("charging").GetBoolean();

            // Resolve display name — use cache, fall back to the raw device ID
            string name =
                _deviceNames.TryGetValue(id, out var cached)
                    ? cached
                    : id;

            OnBatteryUpdate?.Invoke(id, name, percentage, charging);
        }
        catch
        {
        }
    }

    private async Task PollBatteryLoop()
    {
        while (
            _ws != null
            && _ws.State == WebSocketState.Open
        )
        {
            try
            {
                await LoadDevicesAsync();
            }
            catch
            {
            }

            await Task.Delay(10000);
        }
    }
}
