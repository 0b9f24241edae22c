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
    public sealed class TrackerHostProcess : IDisposable
    {
        public const int Port = 38771;
        private const string HostMutexName = "Local\\UltraHUDTrackerHost";

        private readonly TcpListener _listener;
        private readonly CancellationTokenSource _cts = new();
        private readonly TaskCompletionSource<bool> _shutdownTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly int? _parentProcessId;

        private UltraHUDTracker? _tracker;
        private Mutex? _singleInstanceMutex;
        private bool _ownsMutex;
        private TrackerStateDto _latestState = new();

        public TrackerHostProcess(int? parentProcessId = null)
        {
            _listener = new TcpListener(IPAddress.Loopback, Port);
            _parentProcessId = parentProcessId;
        }

        public static bool IsTrackerHostMode(string[] args)
        {
            if (args is null)
                return false;

            foreach (string arg in args)
            {
                if (string.Equals(arg, "--tracker-host", StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        public static int? GetParentProcessId(string[] args)
        {
            if (args is null)
                return null;

            for (int i = 0; i < args.Length - 1; i++)
            {
                if (!string.Equals(args[i], "--parent-pid", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (int.TryParse(args[i + 1], out int parentPid) && parentPid > 0)
                    return parentPid;
            }

            return null;
        }

        public async Task RunAsync()
        {
            _singleInstanceMutex = new Mutex(initiallyOwned: true, HostMutexName, out bool createdNew);
            _ownsMutex = createdNew;

            if (!createdNew)
                return;

            try
            {
                _listener.Start();
            }
            catch (SocketException)
            {
                return;
            }

            AccountService.RestoreSessionFromLocalCache(validateBackendSession: false);

            _tracker = new UltraHUDTracker(Properties.Settings.Default.TrackerUpdateIntervalMs);
            _tracker.Updated += Tracker_Updated;
            _latestState = BuildStateSnapshot();

            _ = Task.Run(() => AcceptLoopAsync(_cts.Token));
            _ = Task.Run(() => MonitorParentProcessAsync(_cts.Token));
            await _shutdownTcs.Task.ConfigureAwait(false);
        }

        public void Dispose()
        {
            try
            {
                _cts.Cancel();
            }
            catch
            {
            }

            try
            {
                _listener.Stop();
            }
            catch
            {
            }

            try
            {
                if (_tracker is not null)
                    _tracker.Updated -= Tracker_Updated;
            }
            catch
            {
            }

            try
            {
                _tracker?.Dispose();
            }
            catch
            {
            }

            try
            {
                if (_ownsMutex)
                    _singleInstanceMutex?.ReleaseMutex();
            }
            catch
            {
            }

            try
            {
                _singleInstanceMutex?.Dispose();
            }
            catch
            {
            }

            _cts.Dispose();
        }

        private async Task AcceptLoopAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                TcpClient? client = null;

                try
                {
                    client = await _listener.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false);
                    _ = Task.Run(() => HandleClientAsync(client, cancellationToken), cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch
                {
                    try
                    {
                        client?.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
        }

        private async Task MonitorParentProcessAsync(CancellationToken cancellationToken)
        {
            if (_parentProcessId is not int parentPid)
                return;

            Process parentProcess;

            try
            {
                parentProcess = Process.GetProcessById(parentPid);
            }
            catch
            {
                _shutdownTcs.TrySetResult(true);
                return;
            }

            using (parentProcess)
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        if (parentProcess.HasExited)
                        {
                            _shutdownTcs.TrySetResult(true);
                            break;
                        }
                    }
                    catch
                    {
                        _shutdownTcs.TrySetResult(true);
                        break;
                    }

                    try
                    {
                        await Task.Delay(1000, cancellationToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }
        }

        private async Task HandleClientAsync(TcpClient client, CancellationToken cancellationToken)
        {
            using (client)
            {
                try
                {
                    using var stream = client.GetStream();
                    using var reader = new StreamReader(stream, Encoding.ASCII, detectEncodingFromByteOrderMarks: false, bufferSize: 4096, leaveOpen: true);

                    string? requestLine = await reader.ReadLineAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
                    if (string.IsNullOrWhiteSpace(requestLine))
                        return;

                    string[] requestParts = requestLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (requestParts.Length < 2)
                    {
                        await WriteJsonAsync(stream, "400 Bad Request", new { ok = false }, cancellationToken).ConfigureAwait(false);
                        return;
                    }

                    string method = requestParts[0];
                    string path = requestParts[1].Split('?', 2)[0];
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                    while (true)
                    {
                        string? headerLine = await reader.ReadLineAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
                        if (string.IsNullOrEmpty(headerLine))
                            break;

                        int separatorIndex = headerLine.IndexOf(':');
                        if (separatorIndex <= 0)
                            continue;

                        string headerName = headerLine[..separatorIndex].Trim();
                        string headerValue = headerLine[(separatorIndex + 1)..].Trim();
                        headers[headerName] = headerValue;
                    }

                    string body = string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase)
                        ? await ReadBodyAsync(reader, headers, cancellationToken).ConfigureAwait(false)
                        : string.Empty;

                    if (_tracker is null)
                    {
                        await WriteJsonAsync(stream, "503 Service Unavailable", new { ok = false }, cancellationToken).ConfigureAwait(false);
                        return;
                    }

                    await RouteAsync(stream, method, path, body, cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                }
                finally
                {
                    try
                    {
                        client.Close();
                    }
                    catch
                    {
                    }
                }
            }
        }

        private async Task RouteAsync(NetworkStream stream, string method, string path, string body, CancellationToken cancellationToken)
        {
            if (string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase) && string.Equals(path, "/health", StringComparison.OrdinalIgnoreCase))
            {
                await WriteJsonAsync(stream, "200 OK", new { ok = true }, cancellationToken).ConfigureAwait(false);
                return;
            }

            if (string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase) && string.Equals(path, "/api/state", StringComparison.OrdinalIgnoreCase))
            {
                await WriteJsonAsync(stream, "200 OK", _latestState, cancellationToken).ConfigureAwait(false);
                return;
            }

            if (!string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase))
            {
                await WriteJsonAsync(stream, "405 Method Not Allowed", new { ok = false }, cancellationToken).ConfigureAwait(false);
                return;
            }

            switch (path)
            {
                case "/api/command/start":
                    await Application.Current.Dispatcher.InvokeAsync(() => _tracker!.Start());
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
                    int intervalMs = ParseInt(body, "intervalMs", Properties.Settings.Default.TrackerUpdateIntervalMs);
                    intervalMs = Math.Clamp(intervalMs, 50, 1000);
                    Properties.Settings.Default.TrackerUpdateIntervalMs = intervalMs;
                    Properties.Settings.Default.Save();
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        bool wasRunning = _tracker!.IsRunning;
                        if (wasRunning)
                            _tracker.Stop();

                        _tracker!.SetInterval(intervalMs);

                        if (wasRunning)
                            _tracker.Start();

                        _tracker.Update();
                    });
                    _latestState = await Application.Current.Dispatcher.InvokeAsync(BuildStateSnapshot);
                    await WriteJsonAsync(stream, "200 OK", new { ok = true }, cancellationToken).ConfigureAwait(false);
                    return;

                case "/api/command/configure-generated-frames":
                    bool includeGeneratedFrames = ParseBool(body, "includeGeneratedFrames", false);
                    await Application.Current.Dispatcher.InvokeAsync(() => _tracker!.ConfigureGeneratedFrameHandling(includeGeneratedFrames));
                    _latestState = await Application.Current.Dispatcher.InvokeAsync(BuildStateSnapshot);
                    await WriteJsonAsync(stream, "200 OK", new { ok = true }, cancellationToken).ConfigureAwait(false);
                    return;

                case "/api/command/configure-spike-detection":
                    bool isEnabled = ParseBool(body, "isEnabled", true);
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
                    await WriteJsonAsync(stream, "200 OK", new TrackerBooleanResponseDto { Value = ensured }, cancellationToken).ConfigureAwait(false);
                    return;

                case "/api/command/start-recorder":
                    double durationMinutes = ParseDouble(body, "durationMinutes", 1);
                    string modeText = ParseString(body, "mode") ?? "Both";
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

                case "/api/command/set-sensor-tracked":
                    string key = ParseString(body, "key") ?? string.Empty;
                    bool isTracked = ParseBool(body, "isTracked", true);
                    await Application.Current.Dispatcher.InvokeAsync(() => _tracker!.SetSensorTracked(key, isTracked));
                    _latestState = await Application.Current.Dispatcher.InvokeAsync(BuildStateSnapshot);
                    await WriteJsonAsync(stream, "200 OK", new { ok = true }, cancellationToken).ConfigureAwait(false);
                    return;

                case "/api/command/sync-session":
                    var session = Deserialize<TrackerSessionSyncDto>(body);
                    if (session is not null)
                    {
                        await Application.Current.Dispatcher.InvokeAsync(() => ApplySessionSync(session));
                        await Application.Current.Dispatcher.InvokeAsync(() => _tracker!.Update());
                        _latestState = await Application.Current.Dispatcher.InvokeAsync(BuildStateSnapshot);
                    }
                    await WriteJsonAsync(stream, "200 OK", new { ok = true }, cancellationToken).ConfigureAwait(false);
                    return;

                case "/api/command/shutdown":
                    await WriteJsonAsync(stream, "200 OK", new { ok = true }, cancellationToken).ConfigureAwait(false);
                    _shutdownTcs.TrySetResult(true);
                    return;

                default:
                    await WriteJsonAsync(stream, "404 Not Found", new { ok = false }, cancellationToken).ConfigureAwait(false);
                    return;
            }
        }

        private TrackerStateDto BuildStateSnapshot()
        {
            var state = new TrackerStateDto
            {
                IsRunning = _tracker!.IsRunning,
                IsPresentMonRunning = _tracker.IsPresentMonRunning,
                IsRecorderActive = _tracker.IsRecorderActive,
                CurrentIntervalMs = _tracker.CurrentIntervalMs,
                CurrentProcessName = _tracker.CurrentProcessName,
                RecorderEndsAt = _tracker.RecorderEndsAt,
                Diagnostics = _tracker.GetDiagnosticsSnapshot()
            };

            foreach (SensorItem sensor in _tracker.Api.SnapshotItems())
            {
                state.Sensors.Add(new TrackerSensorDto
                {
                    Key = sensor.Key,
                    Label = sensor.Label,
                    Value = sensor.Value,
                    Unit = sensor.Unit,
                    ValueText = sensor.ValueText,
                    IsTracked = sensor.IsTracked
                });
            }

            string[] graphKeys = ["ft", "fps", "cpu", "gpu", "ram", "vram", "cpuclk", "gpuclk", "ramclk", "vramclk"];
            foreach (string key in graphKeys)
            {
                var graph = _tracker.GetGraphSnapshot(key, true);
                state.Graphs[key] = new TrackerGraphSnapshotDto
                {
                    Data = graph.Data,
                    Min = graph.Min,
                    Max = graph.Max,
                    Unit = graph.Unit,
                    ScrollFraction = graph.ScrollFraction,
                    HighlightedIndices = graph.HighlightedIndices,
                    AggregationHint = graph.AggregationHint
                };
            }

            return state;
        }

        private void Tracker_Updated()
        {
            _latestState = BuildStateSnapshot();
        }

        private static T? Deserialize<T>(string json)
        {
            try
            {
                return JsonSerializer.Deserialize<T>(json);
            }
            catch
            {
                return default;
            }
        }

        private static string? ParseString(string json, string propertyName)
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(json);
                return document.RootElement.TryGetProperty(propertyName, out JsonElement value)
                    ? value.GetString()
                    : null;
            }
            catch
            {
                return null;
            }
        }

        private static int ParseInt(string json, string propertyName, int fallback)
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(json);
                return document.RootElement.TryGetProperty(propertyName, out JsonElement value)
                    ? value.GetInt32()
                    : fallback;
            }
            catch
            {
                return fallback;
            }
        }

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

        private static bool ParseBool(string json, string propertyName, bool fallback)
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(json);
                return document.RootElement.TryGetProperty(propertyName, out JsonElement value)
                    ? value.GetBoolean()
                    : fallback;
            }
            catch
            {
                return fallback;
            }
        }

        private static async Task<string> ReadBodyAsync(StreamReader reader, IReadOnlyDictionary<string, string> headers, CancellationToken cancellationToken)
        {
            if (!headers.TryGetValue("Content-Length", out string? lengthHeader)
                || !int.TryParse(lengthHeader, out int contentLength)
                || contentLength <= 0)
            {
                return string.Empty;
            }

            char[] buffer = new char[contentLength];
            int totalRead = 0;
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
            byte[] body = JsonSerializer.SerializeToUtf8Bytes(payload);
            string headers =
                $"HTTP/1.1 {status}\r\n" +
                "Content-Type: application/json; charset=utf-8\r\n" +
                $"Content-Length: {body.Length}\r\n" +
                "Connection: close\r\n\r\n";
            byte[] headerBytes = Encoding.ASCII.GetBytes(headers);

            await stream.WriteAsync(headerBytes, cancellationToken).ConfigureAwait(false);
            await stream.WriteAsync(body, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        private static void ApplySessionSync(TrackerSessionSyncDto session)
        {
            Session.Token = session.Token;
            Session.License = session.License;
            Session.UserId = session.UserId;
            Session.Email = session.Email;
            Session.LicenseValidUntil = session.LicenseValidUntil;
            Session.MobileToken = session.MobileToken;
            Session.MobileUrl = session.MobileUrl;
            Session.MobilePin = session.MobilePin;
        }
    }
}
