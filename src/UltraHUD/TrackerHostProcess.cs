using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace UltraHUD;

public sealed partial class TrackerHostProcess : IDisposable
{
    public const int Port = 38771;
    /// <summary>
    /// The Local\ prefix scopes the named mutex to the current Windows session, so one host can run
    /// per logged-on session.
    /// </summary>
    private const string HostMutexName = @"Local\UltraHUDTrackerHost";

    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// RunAsync awaits this to keep the host alive, and the parent monitor completes it.
    /// RunContinuationsAsynchronously stops the awaiting RunAsync code from running inline on the
    /// monitor's thread when TrySetResult is called.
    /// </summary>
    private readonly TaskCompletionSource<bool> _shutdownTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private UltraHUDTracker? _tracker;
    /// <summary>
    /// Replaced as a whole object on each tracker update and never mutated afterwards, so a reader
    /// sees either the previous or the next snapshot, never a half-built one.
    /// </summary>
    private TrackerStateDto _latestState = new();
    private long _stateVersion;
    private Mutex? _singleInstanceMutex;
    /// <summary>
    /// Records whether this instance created the mutex, so Dispose releases it only when it was
    /// acquired here.
    /// </summary>
    private bool _ownsMutex;
    private readonly int? _parentProcessId;

    public TrackerHostProcess(int? parentProcessId = null)
    {
        _listener = new TcpListener(IPAddress.Loopback, Port);
        _parentProcessId = parentProcessId;
    }

    public static bool IsTrackerHostMode(string[] args)
    {
        if (args == null) return false;
        foreach (var arg in args)
        {
            // The flag may appear at any position and in any letter case.
            if (string.Equals(arg, "--tracker-host", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    public static int? GetParentProcessId(string[] args)
    {
        if (args == null) return null;
        // The loop stops one short of the end so args[i + 1] always exists. For example,
        // ["--parent-pid", "1234"] returns 1234, while a trailing "--parent-pid" with no value, or
        // a value of 0 or -5, returns null. The first valid pair wins.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], "--parent-pid", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(args[i + 1], out int pid)
                && pid > 0)
            {
                return pid;
            }
        }
        return null;
    }

    public async Task RunAsync()
    {
        // When another process already holds the name, createdNew is false and this thread does
        // not gain ownership.
        _singleInstanceMutex = new Mutex(true, HostMutexName, out var createdNew);
        _ownsMutex = createdNew;
        if (!createdNew)
        {
            // Another tracker host is already serving on this machine; stay idle so
            // duplicate launches don't fight over the loopback port.
            return;
        }

        try
        {
            _listener.Start();
        }
        catch (SocketException)
        {
            // The port may already be taken by something else. In that case the host exits quietly
            // instead of crashing.
            return;
        }

        // Use the viewer's persisted session if one already exists.
        AccountService.RestoreSessionFromLocalCache(validateWithBackend: false);

        // The session is restored before the tracker is constructed.
        _tracker = new UltraHUDTracker(Properties.Settings.Default.TrackerUpdateIntervalMs);
        _tracker.Updated += Tracker_Updated;
        // A snapshot exists before the accept loop starts, so the earliest clients already get
        // populated state.
        _latestState = BuildStateSnapshot();

        _ = Task.Run(() => AcceptLoopAsync(_cts.Token));
        _ = Task.Run(() => MonitorParentProcessAsync(_cts.Token));
        // Returns only when the shutdown source is completed. Without a parent id, this stays
        // pending until something else completes it.
        await _shutdownTcs.Task.ConfigureAwait(false);
    }

    public void Dispose()
    {
        // Each step is isolated so a failure in one step does not skip the later cleanup.
        // Cancelling first lets the loops stop, and stopping the listener makes a pending accept
        // throw.
        try { _cts.Cancel(); } catch { }
        try { _listener.Stop(); } catch { }
        try
        {
            // The handler is unsubscribed before the tracker is disposed, so no late Updated event
            // rebuilds a snapshot from a disposed tracker.
            if (_tracker != null)
                _tracker.Updated -= Tracker_Updated;
        }
        catch { }

        try { _tracker?.Dispose(); } catch { }
        try
        {
            if (_ownsMutex)
                _singleInstanceMutex?.ReleaseMutex();
        }
        catch { }
        try { _singleInstanceMutex?.Dispose(); } catch { }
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
                var acceptedClient = client;
                // Each connection runs on its own task, so a slow client does not block further
                // accepts.
                _ = Task.Run(() => HandleClientAsync(acceptedClient, cancellationToken), cancellationToken);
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
                try { client?.Dispose(); } catch { }
            }
        }
    }

    private async Task MonitorParentProcessAsync(CancellationToken cancellationToken)
    {
        if (!_parentProcessId.HasValue)
            return;

        Process parentProcess;
        try
        {
            // If the parent process is already gone when the host starts, GetProcessById throws
            // and the host shuts down at once.
            parentProcess = Process.GetProcessById(_parentProcessId.Value);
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
                    // The parent is polled once per second. If HasExited itself throws, for
                    // example because of access rights, that is treated the same as the parent
                    // exiting.
                    if (parentProcess.HasExited)
                    {
                        _shutdownTcs.TrySetResult(true);
                        return;
                    }
                }
                catch
                {
                    _shutdownTcs.TrySetResult(true);
                    return;
                }

                try
                {
                    await Task.Delay(1000, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // On cancellation the method returns without completing shutdown, because
                    // Dispose is already tearing the host down.
                    return;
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
                // leaveOpen lets the stream's own using block close it. The same reader is later
                // passed to ReadBodyAsync because it may already hold body bytes buffered past the
                // headers.
                using var reader = new StreamReader(stream, Encoding.ASCII, false, 4096, leaveOpen: true);

                var requestLine = await reader.ReadLineAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(requestLine))
                    return;

                var requestParts = requestLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (requestParts.Length < 2)
                {
                    await WriteJsonAsync(stream, "400 Bad Request", new { ok = false }, cancellationToken).ConfigureAwait(false);
                    return;
                }

                var method = requestParts[0];
                var target = requestParts[1];
                // For the request line "GET /state?since=5 HTTP/1.1", path is "/state" and query
                // is "since=5". A target with no '?' gives an empty query.
                var path = target.Split('?', 2)[0];
                var query = target.Length > path.Length ? target[(path.Length + 1)..] : "";

                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                while (true)
                {
                    var headerLine = await reader.ReadLineAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
                    // A blank line ends the headers. A null result at end of stream also stops the
                    // loop.
                    if (string.IsNullOrEmpty(headerLine))
                        break;

                    var separator = headerLine.IndexOf(':');
                    if (separator > 0)
                        headers[headerLine[..separator].Trim()] = headerLine[(separator + 1)..].Trim();
                }

                // The Host and Origin checks run before any body is read, so rejected requests do
                // no further work.
                if (!IsLocalRequest(headers))
                {
                    await WriteJsonAsync(stream, "403 Forbidden", new { ok = false }, cancellationToken).ConfigureAwait(false);
                    return;
                }

                string body = string.Empty;
                if (string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase))
                    body = await ReadBodyAsync(reader, headers, cancellationToken).ConfigureAwait(false);

                if (_tracker == null)
                {
                    await WriteJsonAsync(stream, "503 Service Unavailable", new { ok = false }, cancellationToken).ConfigureAwait(false);
                    return;
                }

                await RouteAsync(stream, method, path, query, body, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
            }
            finally
            {
                try { client.Close(); } catch { }
            }
        }
    }

    private TrackerStateDto BuildStateSnapshot()
    {
        var state = new TrackerStateDto
        {
            StateVersion = ++_stateVersion,
            IsRunning = _tracker!.IsRunning,
            IsPresentMonRunning = _tracker.IsPresentMonRunning,
            IsRecorderActive = _tracker.IsRecorderActive,
            CurrentIntervalMs = _tracker.CurrentIntervalMs,
            CurrentProcessName = _tracker.CurrentProcessName,
            RecorderEndsAt = _tracker.RecorderEndsAt,
            Gpus = _tracker.Gpus.ToList(),
            PrimaryGpuId = _tracker.PrimaryGpuId,
            PrimaryGpuName = _tracker.PrimaryGpuName,
            ActiveGpuId = _tracker.ActiveGpuId,
            Diagnostics = _tracker.GetDiagnosticsSnapshot()
        };

        foreach (var item in _tracker.Api.SnapshotItems())
        {
            state.Sensors.Add(new TrackerSensorDto
            {
                Key = item.Key,
                Label = item.Label,
                Value = item.Value,
                Unit = item.Unit,
                ValueText = item.ValueText,
                IsTracked = item.IsTracked
            });
        }

        // Graphs are built for these ten fixed keys. A key outside this list never appears in the
        // snapshot.
        foreach (var key in new[] { "ft", "fps", "cpu", "gpu", "ram", "vram", "cpuclk", "gpuclk", "ramclk", "vramclk" })
        {
            var graph = _tracker.GetGraphSnapshot(key, true);
            state.Graphs[key] = new TrackerGraphSnapshotDto
            {
                Data = graph.Data,
                Min = graph.Min,
                Max = graph.Max,
                Unit = graph.Unit,
                ScrollFraction = graph.ScrollFraction,
                LastSampleUtc = graph.LastSampleUtc,
                SampleIntervalMs = graph.SampleIntervalMs,
                SampleCursor = graph.SampleCursor,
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

    private static void ApplySessionSync(TrackerSessionSyncDto session)
    {
        // Every field is overwritten, including with null values, so the sync replaces the whole
        // session rather than merging into it.
        Session.Token = session.Token;
        Session.License = session.License;
        Session.UserId = session.UserId;
        Session.Email = session.Email;
        Session.LicenseValidUntil = session.LicenseValidUntil;
        Session.MobileToken = session.MobileToken;
        Session.MobileUrl = session.MobileUrl;
        Session.MobilePin = session.MobilePin;
    }

    private static bool IsLocalRequest(IReadOnlyDictionary<string, string> headers)
    {
        if (headers.TryGetValue("Host", out var host)
            && !(Uri.TryCreate("http://" + host, UriKind.Absolute, out var hostUri) && hostUri.IsLoopback))
            return false;

        // An Origin that is not an absolute URI, such as the literal "null", fails TryCreate and
        // is refused.
        if (headers.TryGetValue("Origin", out var origin)
            && !(Uri.TryCreate(origin, UriKind.Absolute, out var originUri) && originUri.IsLoopback))
            return false;

        return true;
    }

    private static T? Deserialize<T>(string json) where T : class
    {
        try
        {
            // Web options match property names case-insensitively and use camelCase. Malformed
            // JSON yields null instead of an exception.
            return JsonSerializer.Deserialize<T>(json, JsonSerializerOptions.Web);
        }
        catch
        {
            return null;
        }
    }

    private static string? ParseString(string json, string propertyName)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            if (!document.RootElement.TryGetProperty(propertyName, out var property))
                return null;
            // A JSON null returns null. A number or other non-string value makes GetString throw,
            // and the catch turns that into null.
            return property.GetString();
        }
        catch
        {
            return null;
        }
    }

    private static int? ParseQueryInt(string query, string propertyName)
    {
        if (string.IsNullOrWhiteSpace(query))
            return null;

        var parts = query.Split('&', StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts)
        {
            var kv = part.Split('=', 2);
            if (kv.Length != 2)
                continue;

            if (!string.Equals(Uri.UnescapeDataString(kv[0]), propertyName, StringComparison.OrdinalIgnoreCase))
                continue;

            // If a matching key has a non-numeric value, the search goes on to later pairs. For
            // example, "b=x&b=7" with name "b" returns 7.
            if (int.TryParse(Uri.UnescapeDataString(kv[1]), out var value))
                return value;
        }

        return null;
    }

    private static int ParseInt(string json, string propertyName, int fallback)
    {
        try
        {
            // An empty or whitespace body is parsed as "{}" so it falls through to the fallback.
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (!string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Both 12 and "12" give 12. A value of 3.5 fails TryGetInt32 and the search
                // continues. A root that is not an object makes EnumerateObject throw, which also
                // yields the fallback.
                if (property.Value.ValueKind == JsonValueKind.Number && property.Value.TryGetInt32(out var numberValue))
                    return numberValue;

                if (property.Value.ValueKind == JsonValueKind.String && int.TryParse(property.Value.GetString(), out var stringValue))
                    return stringValue;
            }
        }
        catch
        {
        }

        return fallback;
    }

    private static bool ParseBool(string json, string propertyName, bool fallback)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            // Unlike ParseInt, the name match here is case-sensitive, and a string such as "true"
            // makes GetBoolean throw, so the fallback is returned.
            if (!document.RootElement.TryGetProperty(propertyName, out var property))
                return fallback;
            return property.GetBoolean();
        }
        catch
        {
            return fallback;
        }
    }
}
