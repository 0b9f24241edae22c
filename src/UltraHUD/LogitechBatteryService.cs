using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace UltraHUD;

public partial class LogitechBatteryService
{
    private ClientWebSocket? _ws;

    // Name cache, cleared on every (re)connect and refilled from the device list
    private readonly Dictionary<string, string> _deviceNames = new();

    public event Action<string, string, int, bool>?   OnBatteryUpdate;
    public event Action?                               OnDisconnected;
    public event Action<HashSet<string>>?             OnDevicePresenceChanged;

    private async Task LoadDevicesAsync()
    {
        await SendAsync(new
        {
            msgId = "",
            verb  = "GET",
            path  = "/devices/list"
        });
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

            System.Diagnostics.Debug.WriteLine($"Battery update: {name} ({id}) = {percentage}%");
            OnBatteryUpdate?.Invoke(id, name, percentage, charging);
        }
        catch
        {
        }
    }

    private async Task PollBatteryLoop()
    {
        // The loop keeps to the socket it was started on and ends once a reconnect replaces it.
        var ws = _ws;
        while (
            ws != null
            && ws == _ws
            && ws.State == WebSocketState.Open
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
