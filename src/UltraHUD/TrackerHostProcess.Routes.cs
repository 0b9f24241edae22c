/*
 * Answers the host's HTTP requests and turns each POST command into calls on the tracker. GET
 * /health and GET /api/state reply at once, the latter with the cached _latestState snapshot and
 * without touching the dispatcher. Each command runs its tracker calls on the WPF dispatcher, then
 * rebuilds _latestState there, so a later GET /api/state shows the change. Command values come
 * from the JSON body, one property at a time, and a fallback is used when a property is missing or
 * unreadable. ReadBodyAsync reads a request body by its Content-Length, and WriteJsonAsync writes
 * every reply as JSON and closes the connection.
 */
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;

namespace UltraHUD
{
    public sealed partial class TrackerHostProcess : IDisposable
    {
        private async Task RouteAsync(NetworkStream stream, string method, string path, string query, string body, CancellationToken cancellationToken)
        {
            if (string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase) && string.Equals(path, "/health", StringComparison.OrdinalIgnoreCase))
            {
                await WriteJsonAsync(stream, "200 OK", new { ok = true }, cancellationToken).ConfigureAwait(false);
                return;
            }

            // The state is served from the last snapshot that a command built, so reading it never
            // waits on the UI thread.
            if (string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase) && string.Equals(path, "/api/state", StringComparison.OrdinalIgnoreCase))
            {
                await WriteJsonAsync(stream, "200 OK", _latestState, cancellationToken).ConfigureAwait(false);
                return;
            }

            // Any method other than GET or POST, and a GET to any other path, gets 405 rather than
            // 404; for example, GET /api/command/start is answered 405.
            if (!string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase))
            {
                await WriteJsonAsync(stream, "405 Method Not Allowed", new { ok = false }, cancellationToken).ConfigureAwait(false);
                return;
            }

            // The GET checks ignore case, but this switch matches paths exactly, so a POST to
            // /API/command/start falls through to 404.
            switch (path)
            {
                case "/api/command/start":
                    await Application.Current.Dispatcher.InvokeAsync(() => _tracker!.Start());
                    // Update runs as its own dispatcher call after Start, so the snapshot on the
                    // next line is built after both have finished.
                    await Application.Current.Dispatcher.InvokeAsync(() => _tracker!.Update());
                    _latestState = await Application.Current.Dispatcher.InvokeAsync(BuildStateSnapshot);
                    await WriteJsonAsync(stream, "200 OK", new { ok = true }, cancellationToken).ConfigureAwait(false);
                    return;

                case "/api/command/stop":
                    await Application.Current.Dispatcher.InvokeAsync(() => _tracker!.Stop());
                    _latestState = await Application.Current.Dispatcher.InvokeAsync(BuildStateSnapshot);
                    await WriteJsonAsync(stream, "200 OK", new { ok = true }, cancellationToken).ConfigureAwait(false);
                    return;

                case "/api/command/set-interval":
                    // Settings are reloaded first, so the fallback below and the save use the
                    // persisted values; a failed reload is ignored and the values already in
                    // memory are kept.
                    try { Properties.Settings.Default.Reload(); } catch { }
                    // The query value is tried first, then the body, then the saved interval. The
                    // result is clamped to 50 through 1000 ms, so 20 becomes 50 and 5000 becomes
                    // 1000.
                    int intervalMs = ParseQueryInt(query, "intervalMs") ?? ParseInt(body, "intervalMs", Properties.Settings.Default.TrackerUpdateIntervalMs);
                    intervalMs = Math.Clamp(intervalMs, 50, 1000);
                    Properties.Settings.Default.TrackerUpdateIntervalMs = intervalMs;
                    Properties.Settings.Default.Save();
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // A running tracker is stopped around SetInterval and then restarted. A
                        // stopped tracker stays stopped but still gets one Update.
                        bool wasRunning = _tracker!.IsRunning;
                        if (wasRunning)
                            _tracker.Stop();

                        _tracker.SetInterval(intervalMs);

                        if (wasRunning)
                            _tracker.Start();

                        _tracker.Update();
                    });
                    _latestState = await Application.Current.Dispatcher.InvokeAsync(BuildStateSnapshot);
                    await WriteJsonAsync(stream, "200 OK", new { ok = true }, cancellationToken).ConfigureAwait(false);
                    return;

                case "/api/command/configure-generated-frames":
                    // A missing or unreadable flag turns generated frames off.
                    bool includeGeneratedFrames = ParseBool(body, "includeGeneratedFrames", false);
                    await Application.Current.Dispatcher.InvokeAsync(() => _tracker!.ConfigureGeneratedFrameHandling(includeGeneratedFrames));
                    _latestState = await Application.Current.Dispatcher.InvokeAsync(BuildStateSnapshot);
                    await WriteJsonAsync(stream, "200 OK", new { ok = true }, cancellationToken).ConfigureAwait(false);
                    return;

                case "/api/command/configure-spike-detection":
                    bool isEnabled = ParseBool(body, "isEnabled", true);
                    // A missing or unreadable threshold keeps the saved value, and only an
                    // explicit false for isEnabled turns detection off.
                    double minimumSpikeMs = ParseDouble(body, "minimumSpikeMs", Properties.Settings.Default.SpikeThresholdMs);
                    double relativeThresholdPercent = ParseDouble(body, "relativeThresholdPercent", Properties.Settings.Default.SpikeRelativeThresholdPercent);
                    await Application.Current.Dispatcher.InvokeAsync(() => _tracker!.ConfigureSpikeDetection(
                        isEnabled,
                        minimumSpikeMs,
                        relativeThresholdPercent));
                    _latestState = await Application.Current.Dispatcher.InvokeAsync(BuildStateSnapshot);
                    await WriteJsonAsync(stream, "200 OK", new { ok = true }, cancellationToken).ConfigureAwait(false);
                    return;

                case "/api/command/ensure-presentmon":
                    bool ensured = await Application.Current.Dispatcher.InvokeAsync(() => _tracker!.EnsurePresentMonRunning());
                    _latestState = await Application.Current.Dispatcher.InvokeAsync(BuildStateSnapshot);
                    // The reply carries a boolean Value, and the proxy's SendCommandAndRead reads
                    // it back as TrackerBooleanResponseDto.
                    await WriteJsonAsync(stream, "200 OK", new TrackerBooleanResponseDto { Value = ensured }, cancellationToken).ConfigureAwait(false);
                    return;

                case "/api/command/start-recorder":
                    // A missing duration means 1 minute, and a missing outputMode means "Both".
                    // The Math.Max below raises 0 or a negative duration to 0.1 minutes, which is
                    // 6 seconds.
                    double durationMinutes = ParseDouble(body, "durationMinutes", 1);
                    string modeText = ParseString(body, "outputMode") ?? "Both";
                    bool started = await Application.Current.Dispatcher.InvokeAsync(() =>
                        _tracker!.StartRecorder(
                            TimeSpan.FromMinutes(Math.Max(0.1, durationMinutes)),
                            UltraHUDTracker.ParseLogOutputMode(modeText)));
                    _latestState = await Application.Current.Dispatcher.InvokeAsync(BuildStateSnapshot);
                    await WriteJsonAsync(stream, "200 OK", new TrackerBooleanResponseDto { Value = started }, cancellationToken).ConfigureAwait(false);
                    return;

                case "/api/command/stop-recorder":
                    await Application.Current.Dispatcher.InvokeAsync(() => _tracker!.StopRecorder());
                    _latestState = await Application.Current.Dispatcher.InvokeAsync(BuildStateSnapshot);
                    await WriteJsonAsync(stream, "200 OK", new { ok = true }, cancellationToken).ConfigureAwait(false);
                    return;

                case "/api/command/set-primary-gpu":
                    // The check is a plain text search. A body that never mentions gpuId is
                    // answered ok, and nothing changes.
                    if (string.IsNullOrWhiteSpace(body) || body.IndexOf("gpuId", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        await WriteJsonAsync(stream, "200 OK", new { ok = true }, cancellationToken).ConfigureAwait(false);
                        break;
                    }
                    string gpuId = ParseString(body, "gpuId") ?? "";
                    string gpuName = ParseString(body, "gpuName") ?? "";
                    UltraHUDTracker.ParsePrimaryGpuSetting(gpuId, out string presentMonId, out string displayName);
                    // When gpuId contains a newline, the id that ParsePrimaryGpuSetting took out
                    // of it is used instead. An empty gpuName is likewise filled from the name it
                    // gave.
                    if (gpuId.Contains('\n'))
                        gpuId = presentMonId;
                    if (string.IsNullOrWhiteSpace(gpuName))
                        gpuName = displayName;
                    // Always update the running tracker — including when both
                    // gpuId and gpuName are empty (the "Auto" selection).
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        _tracker!.SetPrimaryGpu(gpuId, gpuName);
                        if (_tracker.IsRunning)
                            _tracker.Update();
                    });
                    // The setting is saved only after the live tracker has changed. A failed save
                    // is swallowed, so the reply is still ok and the change holds until the host
                    // stops.
                    try
                    {
                        Properties.Settings.Default.Reload();
                        Properties.Settings.Default.PrimaryGpuId =
                            UltraHUDTracker.FormatPrimaryGpuSetting(gpuId, gpuName);
                        Properties.Settings.Default.Save();
                    }
                    catch
                    {
                    }
                    _latestState = await Application.Current.Dispatcher.InvokeAsync(BuildStateSnapshot);
                    await WriteJsonAsync(stream, "200 OK", new { ok = true }, cancellationToken).ConfigureAwait(false);
                    break;

                case "/api/command/set-sensor-tracked":
                    string key = ParseString(body, "key") ?? string.Empty;
                    bool isTracked = ParseBool(body, "isTracked", true);
                    await Application.Current.Dispatcher.InvokeAsync(() => _tracker!.SetSensorTracked(key, isTracked));
                    _latestState = await Application.Current.Dispatcher.InvokeAsync(BuildStateSnapshot);
                    await WriteJsonAsync(stream, "200 OK", new { ok = true }, cancellationToken).ConfigureAwait(false);
                    return;

                case "/api/command/sync-session":
                    var session = Deserialize<TrackerSessionSyncDto>(body);
                    // When Deserialize gives null, nothing is applied and no snapshot is built,
                    // but the reply is still ok.
                    if (session is not null)
                    {
                        await Application.Current.Dispatcher.InvokeAsync(() => ApplySessionSync(session));
                        await Application.Current.Dispatcher.InvokeAsync(() => _tracker!.Update());
                        _latestState = await Application.Current.Dispatcher.InvokeAsync(BuildStateSnapshot);
                    }
                    await WriteJsonAsync(stream, "200 OK", new { ok = true }, cancellationToken).ConfigureAwait(false);
                    return;

                case "/api/command/shutdown":
                    // The reply is written before the shutdown signal is set. This lets the
                    // proxy's ShutdownHostIfAvailable see its 200 and mark the host as gone.
                    await WriteJsonAsync(stream, "200 OK", new { ok = true }, cancellationToken).ConfigureAwait(false);
                    _shutdownTcs.TrySetResult(true);
                    return;

                default:
                    await WriteJsonAsync(stream, "404 Not Found", new { ok = false }, cancellationToken).ConfigureAwait(false);
                    return;
            }
        }

        /// <summary>
        /// Returns the fallback for an empty or invalid body, a missing property, or a value that
        /// isn't a JSON number. For example, {"minimumSpikeMs":"5"} makes GetDouble throw, so the
        /// fallback is used.
        /// </summary>
        private static double ParseDouble(string json, string propertyName, double fallback)
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(json);
                return document.RootElement.TryGetProperty(propertyName, out JsonElement value)
                    ? value.GetDouble()
                    : fallback;
            }
            catch
            {
                return fallback;
            }
        }

        private static async Task<string> ReadBodyAsync(StreamReader reader, IReadOnlyDictionary<string, string> headers, CancellationToken cancellationToken)
        {
            // A missing, non-numeric, zero or negative Content-Length means there is no body, and
            // an empty string is returned.
            if (!headers.TryGetValue("Content-Length", out string? lengthHeader)
                || !int.TryParse(lengthHeader, out int contentLength)
                || contentLength <= 0)
            {
                return string.Empty;
            }

            char[] buffer = new char[contentLength];
            int totalRead = 0;
            // ReadAsync can return fewer characters than asked, so reading loops until the count
            // is reached. If the stream ends early, the text read so far is returned; with
            // Content-Length 10 and only 4 characters sent, 4 are returned.
            while (totalRead < contentLength)
            {
                int read = await reader.ReadAsync(buffer.AsMemory(totalRead, contentLength - totalRead), cancellationToken).ConfigureAwait(false);
                if (read <= 0)
                    break;

                totalRead += read;
            }

            return new string(buffer, 0, totalRead);
        }

        private static async Task WriteJsonAsync(NetworkStream stream, string status, object payload, CancellationToken cancellationToken)
        {
            // The body is serialized before the headers are built, because Content-Length must be
            // its byte count; {"ok":true} gives Content-Length: 11.
            byte[] body = JsonSerializer.SerializeToUtf8Bytes(payload);
            string headers =
                $"HTTP/1.1 {status}\r\n" +
                "Content-Type: application/json; charset=utf-8\r\n" +
                $"Content-Length: {body.Length}\r\n" +
                "Connection: close\r\n\r\n";
            byte[] headerBytes = Encoding.ASCII.GetBytes(headers);

            // The headers go first, then the body, then a flush so the whole reply is sent.
            // Connection: close tells the client that no second request follows on this
            // connection.
            await stream.WriteAsync(headerBytes, cancellationToken).ConfigureAwait(false);
            await stream.WriteAsync(body, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
