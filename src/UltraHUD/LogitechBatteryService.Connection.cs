/*
 * Keeps a WebSocket session open to a local G Hub endpoint on port 9010, and retries three seconds
 * after any failure or close. StartAsync connects, subscribes to device and battery change events,
 * calls LoadDevicesAsync, starts the poll, then stays in ReceiveLoop until the socket closes.
 * ReceiveLoop joins fragments into whole messages and passes each to HandleMessage, which routes
 * by the "path" field. ParseDevices records device names, requests battery state for each ACTIVE
 * device and reports the active ids. _ws and _deviceNames are shared by these methods and are
 * reset on each reconnect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace UltraHUD;

public partial class LogitechBatteryService
{
    public async Task StartAsync()
    {
        while (true)
        {
            try
            {
                System.Diagnostics.Debug.WriteLine("Trying to connect to Logitech G Hub...");
                // Errors from disposing the previous socket are swallowed so a broken old socket
                // cannot stop the retry.
                try { _ws?.Dispose(); }
                catch { }
                _ws = new ClientWebSocket();
                // Cleared so names from an earlier session do not linger; ParseDevices refills it.
                _deviceNames.Clear();
                _ws.Options.SetRequestHeader("Origin", "file://");
                _ws.Options.AddSubProtocol("json");

                // The token only bounds ConnectAsync; if nothing answers within three seconds the
                // attempt throws, is logged below, and the loop retries after the 3000 ms delay.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(3));
                await _ws.ConnectAsync(new Uri("ws://localhost:9010"), cts.Token);
                System.Diagnostics.Debug.WriteLine("Connected to G Hub!");

                await SendAsync(new { msgId = "", verb = "SUBSCRIBE", path = "/devices/state/changed" });
                await SendAsync(new { msgId = "", verb = "SUBSCRIBE", path = "/battery/state/changed" });
                await LoadDevicesAsync();
                // Not awaited, so the poll runs beside the receive loop. It stops by itself once
                // its socket leaves the Open state or a reconnect replaces it with a fresh one.
                _ = PollBatteryLoop();
                await ReceiveLoop();
            }
            catch (Exception ex) 
            { 
                System.Diagnostics.Debug.WriteLine("G Hub connection failed: " + ex.Message);
            }
            
            // Raised after every attempt, including ones that never connected.
            OnDisconnected?.Invoke();
            await Task.Delay(3000);
        }
    }

    private async Task SendAsync(object obj)
    {
        // Calls made while no socket is open are dropped, not queued.
        if (_ws == null || _ws.State != WebSocketState.Open)
            return;

        string json = JsonSerializer.Serialize(obj);
        byte[] bytes = Encoding.UTF8.GetBytes(json);
        // endOfMessage is true, so each object goes out as one complete text message.
        await _ws.SendAsync(
            new ArraySegment<byte>(bytes),
            WebSocketMessageType.Text,
            true,
            default
        );
    }

    private async Task ReceiveLoop()
    {
        if (_ws == null) return;
        // Messages longer than 8192 bytes take several reads appended to ms, e.g. 20000 bytes
        // arrive as 8192 + 8192 + 3616.
        byte[] buffer = new byte[8192];

        while (_ws.State == WebSocketState.Open)
        {
            using var ms = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), default);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    System.Diagnostics.Debug.WriteLine("G Hub websocket closed.");
                    // Returning ends the session, and StartAsync then raises OnDisconnected and
                    // reconnects.
                    return;
                }
                ms.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);

            HandleMessage(Encoding.UTF8.GetString(ms.ToArray()));
        }
    }

    private void HandleMessage(string json)
    {
        try
        {
            // Malformed JSON or a wrong value kind throws and is caught below, so one bad message
            // does not end the receive loop.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            if (!root.TryGetProperty("path", out var path))
                return;

            string eventPath = path.GetString() ?? "";

            if (!root.TryGetProperty("payload", out var payload))
                return;

            if (eventPath == "/devices/list")
            {
                ParseDevices(payload);
            }
            else if (eventPath == "/devices/state/changed")
            {
                // Not awaited, which keeps the receive loop reading while devices reload.
                _ = LoadDevicesAsync();
            }
            else if (eventPath == "/battery/state/changed" ||
                     eventPath.Contains("/battery/"))
            {
                // Any path containing "/battery/" matches, including the per-device
                // "/battery/{id}/state" requested in ParseDevices.
                ParseBattery(payload);
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine("LogitechBatteryService parse failed: " + ex.Message);
        }
    }

    private void ParseDevices(JsonElement payload)
    {
        if (!payload.TryGetProperty("deviceInfos", out var deviceInfos) ||
            deviceInfos.ValueKind != JsonValueKind.Array)
            return;

        var presentIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var device in deviceInfos.EnumerateArray())
        {
            try
            {
                string id = device.GetProperty("id").GetString() ?? "";
                // A missing "id" or name property throws, and the catch skips just that device.
                string name = device.GetProperty("extendedDisplayName").GetString() ?? id;
                if (string.IsNullOrWhiteSpace(id))
                    continue;
                string state = device.TryGetProperty("state", out var s) ? s.GetString() ?? "" : "";

                bool isActive = state.Equals("ACTIVE", StringComparison.OrdinalIgnoreCase);
                // Names are stored for inactive devices too; only ACTIVE ones join presentIds.
                _deviceNames[id] = name;
                System.Diagnostics.Debug.WriteLine($"Logitech device found: {name} ({id}) state={state}");
                if (isActive)
                {
                    presentIds.Add(id);
                    _ = SendAsync(new { msgId = "", verb = "GET", path = "/battery/" + id + "/state" });
                }
            }
            catch { }
        }

        // Fired even when the set is empty, so it always carries the full set of active ids from
        // this list.
        OnDevicePresenceChanged?.Invoke(presentIds);
    }
}
