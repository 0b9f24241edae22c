/*
 * Runs the tracker through a separate local host process: commands go to it as JSON over HTTP on
 * the loopback address, and its state is mirrored back into this object. A thread-pool timer polls
 * api/state, marshals the result onto the WPF dispatcher, and copies it into SensorState, the
 * cached graph snapshots, the GPU fields and diagnostics, then raises Updated. SendCommand makes
 * sure the host is up and holds the current Session before it POSTs, and it can trigger an
 * immediate state refresh afterwards. HTTP failures are swallowed and set _hostKnownUnavailable,
 * which makes the next poll try to bring the host back. The DTO classes are the JSON shapes
 * exchanged with the host.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Color = System.Windows.Media.Color;

namespace UltraHUD;

public sealed partial class TrackerProxyService : ITrackerService, IDisposable
{
    /// <summary>
    /// With the trailing slash, relative paths such as "api/state" resolve beneath this address
    /// instead of replacing its last segment.
    /// </summary>
    private static readonly Uri BaseUri = new($"http://127.0.0.1:{TrackerHostProcess.Port}/");
    /// <summary>
    /// Static, so this lock, the last attempt time, the in-progress flag and the 4-second cooldown
    /// are shared by every proxy instance in the process.
    /// </summary>
    private static readonly object HostStartSync = new();
    /// <summary>
    /// Case-insensitive binding lets host property names such as "stateVersion" fill StateVersion
    /// whatever their casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };
    private static DateTime _lastHostStartAttemptUtc = DateTime.MinValue;
    private static bool _hostStartInProgress;
    private static readonly TimeSpan HostStartCooldown = TimeSpan.FromSeconds(4);

    /// <summary>
    /// Keys ignore case, so "FT" and "ft" reach the same snapshot. ApplyState rebuilds the whole
    /// map on each applied state.
    /// </summary>
    private readonly Dictionary<string, UltraHUDTracker.MetricGraphSnapshot> _graphs = new(StringComparer.OrdinalIgnoreCase);
    private readonly Timer _pollTimer;

    /// <summary>
    /// This is an int so that Interlocked.Exchange can use it as a 0/1 guard against overlapping
    /// polls.
    /// </summary>
    private int _pollInFlight;
    private bool _disposed;
    /// <summary>
    /// Set by any failed HTTP call. While it is set, each poll calls EnsureHostAvailable before
    /// asking for state.
    /// </summary>
    private bool _hostKnownUnavailable;
    /// <summary>
    /// Highest StateVersion applied so far, used by ApplyState to drop responses that arrive out of
    /// order.
    /// </summary>
    private long _appliedStateVersion;
    /// <summary>
    /// Signature of the last session the host accepted, compared so that unchanged sessions are not
    /// posted again.
    /// </summary>
    private string _lastSyncedSessionSignature = "";
    /// <summary>
    /// These three timestamps only feed DiagnosticsText, where DateTime.MinValue is shown as "n/a".
    /// </summary>
    private DateTime _lastPollStartedUtc = DateTime.MinValue;
    private DateTime _lastPollCompletedUtc = DateTime.MinValue;
    private DateTime _lastStateAppliedUtc = DateTime.MinValue;
    private List<TrackerGpuDto> _gpus = new();
    private string _primaryGpuId = "";
    private string _primaryGpuName = "";
    private string _activeGpuId = "";
    private TrackerDiagnosticsDto _lastHostDiagnostics = new();

    public string CurrentProcessName { get; private set; } = "";

    public TrackerProxyService()
    {
        Api = new SensorState();
        // The timer fires at once and then every 16 ms, since GetEffectivePollIntervalMs returns
        // 16 for any setting; ApplyState later passes the host's interval to
        // UpdatePollTimerInterval. The first tick can start before the calls below finish; a
        // failed poll only sets _hostKnownUnavailable for a later tick.
        _pollTimer = new Timer(_ => _ = PollAsync(), null, TimeSpan.Zero, TimeSpan.FromMilliseconds(GetEffectivePollIntervalMs(Properties.Settings.Default.TrackerUpdateIntervalMs)));
        EnsureHostAvailable();
        // The forced sync posts the session even when its signature matches, then the state is
        // fetched synchronously.
        SyncSessionFromCurrentState();
        TryRefreshStateSync();
    }

    public SensorState Api { get; }
    public event Action? Updated;
    public bool IsRunning { get; private set; }
    public bool IsPresentMonRunning { get; private set; }
    public string DiagnosticsText => BuildDiagnosticsText();
    public IReadOnlyList<TrackerGpuDto> Gpus => _gpus;
    public string PrimaryGpuId => _primaryGpuId;
    public string PrimaryGpuName => _primaryGpuName;
    public string ActiveGpuId => _activeGpuId;

    public void Start()
    {
        // Start, Stop, SetPrimaryGpu and EnsurePresentMonRunning ask for a state refresh right
        // after the POST. The configuration commands leave their effect to show up in the next
        // poll.
        SendCommand("api/command/start", new { }, refreshState: true);
    }

    public void Stop()
    {
        SendCommand("api/command/stop", new { }, refreshState: true);
    }

    public void ConfigureGeneratedFrameHandling(bool includeGeneratedFrames)
    {
        SendCommand("api/command/configure-generated-frames", new { includeGeneratedFrames }, refreshState: false);
    }

    public void ConfigureSpikeDetection(bool isEnabled, double minimumSpikeMs, double relativeThresholdPercent)
    {
        SendCommand(
            "api/command/configure-spike-detection",
            new
            {
                isEnabled,
                minimumSpikeMs,
                relativeThresholdPercent
            },
            refreshState: false);
    }

    public void SetSensorTracked(string key, bool isTracked)
    {
        SendCommand("api/command/set-sensor-tracked", new { key, isTracked }, refreshState: false);
    }

    public void RefreshState()
    {
        TryRefreshStateSync();
    }

    public void SetPrimaryGpu(string gpuId)
    {
        SetPrimaryGpu(gpuId, null);
    }

    public void SetPrimaryGpu(string gpuId, string? gpuName)
    {
        gpuId ??= "";
        // A blank id gives an empty name. Otherwise the caller's name is used, then the name of
        // the matching entry in the last polled GPU list, then "". Example: "gpu1" with a listed
        // Id "GPU1" takes that entry's name.
        var resolvedGpuName = string.IsNullOrWhiteSpace(gpuId)
            ? ""
            : gpuName ?? _gpus.FirstOrDefault(gpu => string.Equals(gpu.Id, gpuId, StringComparison.OrdinalIgnoreCase))?.Name ?? "";
        // Local fields and the saved preference change before the POST, so the choice stands even
        // when the host is unreachable. The next applied state overwrites these fields with the
        // host's values.
        _primaryGpuId = gpuId;
        _primaryGpuName = resolvedGpuName;
        UltraHUDTracker.WritePrimaryGpuPreference(gpuId, resolvedGpuName);
        SendCommand("api/command/set-primary-gpu", new { gpuId, gpuName = resolvedGpuName }, refreshState: true);
    }

    public bool EnsurePresentMonRunning()
    {
        // A missing response reads as false.
        return SendCommandAndRead<TrackerBooleanResponseDto>("api/command/ensure-presentmon", new { }, refreshState: true)?.Value ?? false;
    }

    public UltraHUDTracker.MetricGraphSnapshot GetGraphSnapshot(string graphType, bool startAtZero = true)
    {
        // A null type is treated as empty, and trimming lets " ft " match "ft".
        var normalized = (graphType ?? "").Trim();
        if (!_graphs.TryGetValue(normalized, out var snapshot))
            return new UltraHUDTracker.MetricGraphSnapshot();
        // Anchored or empty graphs return the cached instance unchanged.
        if (startAtZero || snapshot.Data.Length == 0)
            return snapshot;

        // The host sends its graphs anchored at zero; without the anchor the range starts at the
        // lowest sample, as in the engine's own snapshot.
        var (min, max) = UltraHUDTracker.GraphRange(snapshot.Data, startAtZero: false);
        // The with-expression yields a copy, so the cached snapshot keeps the host's zero-anchored
        // range.
        return snapshot with { Min = min, Max = max };
    }

    public void RenderFtGraph(Canvas canvas, Brush? accentBrush = null, Brush? labelBrush = null, FontFamily? labelFontFamily = null, double labelFontSize = 16, bool startAtZero = true, string graphStyle = "line", double lineThickness = 1.5, Brush? peakBrush = null, double peakThickness = 0, Brush? lineBrush = null)
    {
        // Both renderers read only the cached snapshot and make no HTTP call. They differ only in
        // the graph key and the colour passed.
        UltraHUDTracker.RenderGraphSnapshot(
            canvas,
            GetGraphSnapshot("ft", startAtZero),
            Color.FromArgb(140, 0, 255, 180),
            accentBrush,
            labelBrush,
            labelFontFamily,
            labelFontSize,
            graphStyle,
            lineThickness,
            peakBrush,
            peakThickness,
            lineBrush);
    }

    public void RenderFpsGraph(Canvas canvas, Brush? accentBrush = null, Brush? labelBrush = null, FontFamily? labelFontFamily = null, double labelFontSize = 16, bool startAtZero = true, string graphStyle = "line", double lineThickness = 1.5, Brush? peakBrush = null, double peakThickness = 0, Brush? lineBrush = null)
    {
        UltraHUDTracker.RenderGraphSnapshot(
            canvas,
            GetGraphSnapshot("fps", startAtZero),
            Color.FromArgb(140, 255, 180, 0),
            accentBrush,
            labelBrush,
            labelFontFamily,
            labelFontSize,
            graphStyle,
            lineThickness,
            peakBrush,
            peakThickness,
            lineBrush);
    }

    public void SyncSessionFromCurrentState()
    {
        SyncSessionIfNeeded(force: true);
    }

    private async Task PollAsync()
    {
        // Checked before taking the guard so a disposed proxy never touches it. It is checked
        // again inside because disposal or shutdown can happen in between.
        if (_disposed)
            return;

        // Exchange returns 1 while an earlier poll is still running. At a 16 ms period, slow
        // requests would otherwise pile up, so skipped ticks are dropped, not queued.
        if (Interlocked.Exchange(ref _pollInFlight, 1) == 1)
            return;

        try
        {
            if (_disposed || App.IsShuttingDown)
                return;

            _lastPollStartedUtc = DateTime.UtcNow;
            if (_hostKnownUnavailable)
                EnsureHostAvailable();

            // This runs on every poll. Even with an unchanged session it makes a blocking health
            // request first.
            SyncSessionIfNeeded();
            var state = await _httpClient.GetFromJsonAsync<TrackerStateDto>("api/state", JsonOptions);
            // A null body leaves the availability flag and the completion time untouched.
            if (state is null)
                return;

            _hostKnownUnavailable = false;
            _lastPollCompletedUtc = DateTime.UtcNow;
            // ApplyState writes SensorState and raises Updated, so it runs on the UI thread.
            // Awaiting it keeps _pollInFlight set until the state is applied, so polling has at
            // most one apply pending.
            await Application.Current.Dispatcher.BeginInvoke(() => ApplyState(state));
        }
        catch
        {
            // Catches everything, including JSON and dispatcher errors, so a bad response also
            // triggers host recovery on the next tick.
            _hostKnownUnavailable = true;
        }
        finally
        {
            // The guard is reset in finally so the next tick can run after a failure.
            Interlocked.Exchange(ref _pollInFlight, 0);
        }
    }

    private void ApplyState(TrackerStateDto state)
    {
        // A version of 0 or less counts as unversioned and is always applied. With 12 already
        // applied, 11 is dropped, while 12 or 13 is applied.
        if (state.StateVersion > 0 && state.StateVersion < _appliedStateVersion)
            return;

        if (state.StateVersion > 0)
            _appliedStateVersion = state.StateVersion;

        IsRunning = state.IsRunning;
        IsPresentMonRunning = state.IsPresentMonRunning;
        IsRecorderActive = state.IsRecorderActive;
        // A non-positive host value keeps the previous interval, and the result is held between 50
        // and 1000. For example, 20 becomes 50 and 5000 becomes 1000.
        CurrentIntervalMs = Math.Clamp(state.CurrentIntervalMs > 0 ? state.CurrentIntervalMs : CurrentIntervalMs, 50, 1000);
        CurrentProcessName = state.CurrentProcessName ?? "";
        RecorderEndsAt = state.RecorderEndsAt;
        // Null host values are replaced with empty ones, so readers of these fields see no nulls
        // after an apply.
        _gpus = state.Gpus ?? [];
        _primaryGpuId = state.PrimaryGpuId ?? "";
        _primaryGpuName = state.PrimaryGpuName ?? "";
        _activeGpuId = state.ActiveGpuId ?? "";
        _lastHostDiagnostics = state.Diagnostics ?? new TrackerDiagnosticsDto();
        _lastStateAppliedUtc = DateTime.UtcNow;
        UpdatePollTimerInterval(CurrentIntervalMs);

        Api.EnsureKeys(state.Sensors.ConvertAll(sensor => sensor.Key));
        foreach (var sensor in state.Sensors)
        {
            Api.SetTracked(sensor.Key, sensor.IsTracked);
            Api.Upsert(sensor.Key, sensor.Label, sensor.Value, sensor.Unit, sensor.ValueText);
        }

        // Clearing first drops graphs that are absent from this state instead of keeping stale
        // data.
        _graphs.Clear();
        foreach (var (key, dto) in state.Graphs)
        {
            // Null arrays and strings from the host become empty values.
            _graphs[key] = new UltraHUDTracker.MetricGraphSnapshot
            {
                Data = dto.Data ?? Array.Empty<double>(),
                Min = dto.Min,
                Max = dto.Max,
                Unit = dto.Unit ?? "",
                ScrollFraction = dto.ScrollFraction,
                LastSampleUtc = dto.LastSampleUtc,
                SampleIntervalMs = dto.SampleIntervalMs,
                SampleCursor = dto.SampleCursor,
                HighlightedIndices = dto.HighlightedIndices ?? Array.Empty<int>(),
                AggregationHint = dto.AggregationHint ?? ""
            };
        }

        // Raised only after the flags, sensors and graphs are all updated. From PollAsync this
        // happens on the UI thread.
        Updated?.Invoke();
    }

    /// <summary>
    /// The first line gives proxy-side ages for poll, completion and apply. The second gives the
    /// host's own pipeline timestamps and counts.
    /// </summary>
    private string BuildDiagnosticsText()
    {
        return
            $"Proxy poll {FormatAge(_lastPollStartedUtc)} / complete {FormatAge(_lastPollCompletedUtc)} / apply {FormatAge(_lastStateAppliedUtc)}\n" +
            $"Host tick {FormatAge(_lastHostDiagnostics.LastPresentTickUtc)} / enqueue {FormatAge(_lastHostDiagnostics.LastPresentEnqueueUtc)} q={_lastHostDiagnostics.PendingPresentQueueCount} / batch {_lastHostDiagnostics.LastPresentBatchCount} ({FormatAge(_lastHostDiagnostics.LastPresentBatchUtc)}) / graph +{_lastHostDiagnostics.LastDisplayGraphSamplesAdded} ({FormatAge(_lastHostDiagnostics.LastDisplayGraphSampleUtc)}) / frame {FormatAge(_lastHostDiagnostics.LastFrameSeenUtc)}";
    }

    private static string FormatAge(DateTime utc)
    {
        // DateTime.MinValue marks an event that has not happened yet.
        if (utc == DateTime.MinValue)
            return "n/a";

        // Negative ages from clock changes show as 0.
        var ageMs = Math.Max(0, (DateTime.UtcNow - utc).TotalMilliseconds);
        return $"{ageMs:0} ms ago";
    }

    /// <summary>
    /// Overload for the host's nullable timestamps, where null means the host has not recorded that
    /// event.
    /// </summary>
    private static string FormatAge(DateTime? utc)
    {
        if (utc is null)
            return "n/a";

        var ageMs = Math.Max(0, (DateTime.UtcNow - utc.Value).TotalMilliseconds);
        return $"{ageMs:0} ms ago";
    }

    /// <summary>
    /// Returns a fixed 16 ms whatever setting is passed in; the argument is discarded.
    /// </summary>
    private static int GetEffectivePollIntervalMs(int intervalMs)
    {
        _ = intervalMs;
        return 16;
    }

    /// <summary>
    /// Blocks the caller until the POST finishes. A failure or non-success status is swallowed and
    /// marks the host unavailable, so the caller never sees an error, and the refresh runs only
    /// after success.
    /// </summary>
    private void SendCommand(string path, object payload, bool refreshState = false)
    {
        try
        {
            if (_disposed || App.IsShuttingDown)
                return;

            // When the host cannot be made available, the command is dropped without notice.
            if (!EnsureHostAvailable())
                return;

            // The session is synced first so the host acts on the command with the current Session
            // values.
            SyncSessionIfNeeded();
            using var response = _httpClient.PostAsJsonAsync(path, payload).GetAwaiter().GetResult();
            response.EnsureSuccessStatusCode();
            if (refreshState)
                TryRefreshStateSync();
        }
        catch
        {
            _hostKnownUnavailable = true;
        }
    }

    /// <summary>
    /// Checks health every 120 ms until the deadline, then once more. A 1-second timeout gives
    /// roughly eight or nine checks in all.
    /// </summary>
    private bool WaitForHostReady(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow.Add(timeout);
        while (DateTime.UtcNow < deadline)
        {
            if (IsHostHealthy())
                return true;

            Thread.Sleep(120);
        }

        return IsHostHealthy();
    }

    /// <summary>
    /// A refused connection, timeout or exception returns false, and so does a non-success status.
    /// </summary>
    private bool IsHostHealthy()
    {
        try
        {
            using var response = _httpClient.GetAsync("health").GetAwaiter().GetResult();
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    private void SyncSessionIfNeeded(bool force = false)
    {
        if (_disposed || App.IsShuttingDown)
            return;

        // An unhealthy host returns here without posting and without marking itself unavailable.
        // The stored signature is unchanged, so the next call retries.
        if (!IsHostHealthy())
            return;

        var sessionDto = BuildCurrentSessionDto();
        var signature = BuildSessionSignature(sessionDto);
        if (!force && string.Equals(signature, _lastSyncedSessionSignature, StringComparison.Ordinal))
            return;

        try
        {
            using var response = _httpClient.PostAsJsonAsync("api/command/sync-session", sessionDto).GetAwaiter().GetResult();
            response.EnsureSuccessStatusCode();
            // The signature is recorded only after success, so a failed post is retried on the
            // next call.
            _lastSyncedSessionSignature = signature;
        }
        catch
        {
            _hostKnownUnavailable = true;
        }
    }

    /// <summary>
    /// Snapshot of the static Session values at the time of the call.
    /// </summary>
    private static TrackerSessionSyncDto BuildCurrentSessionDto()
    {
        return new TrackerSessionSyncDto
        {
            Token = Session.Token,
            License = Session.License,
            UserId = Session.UserId,
            Email = Session.Email,
            LicenseValidUntil = Session.LicenseValidUntil,
            MobileToken = Session.MobileToken,
            MobileUrl = Session.MobileUrl,
            MobilePin = Session.MobilePin
        };
    }

    /// <summary>
    /// Null strings join as empty, so null and "" give the same signature. The numbers are joined
    /// through ToString, and the field order is fixed.
    /// </summary>
    private static string BuildSessionSignature(TrackerSessionSyncDto session)
    {
        const string separator = "|";
        return string.Join(
            separator,
            session.Token ?? "",
            session.License.ToString(),
            session.UserId.ToString(),
            session.Email ?? "",
            session.LicenseValidUntil ?? "",
            session.MobileToken ?? "",
            session.MobileUrl ?? "",
            session.MobilePin ?? "");
    }
}

public sealed partial class TrackerStateDto
{
    public bool IsRunning { get; set; }
    /// <summary>
    /// Zero or negative means unversioned, and such a state is always applied.
    /// </summary>
    public long StateVersion { get; set; }
    public bool IsPresentMonRunning { get; set; }
    /// <summary>
    /// Zero or negative keeps the proxy's previous interval. Other values are clamped to the
    /// 50–1000 range.
    /// </summary>
    public int CurrentIntervalMs { get; set; }
    public string CurrentProcessName { get; set; } = "";
    public List<TrackerSensorDto> Sensors { get; set; } = [];
    public List<TrackerGpuDto> Gpus { get; set; } = [];
    public string PrimaryGpuId { get; set; } = "";
    public string PrimaryGpuName { get; set; } = "";
    public string ActiveGpuId { get; set; } = "";
    /// <summary>
    /// ApplyState copies each entry into the proxy's own case-insensitive graph cache.
    /// </summary>
    public Dictionary<string, TrackerGraphSnapshotDto> Graphs { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Null timestamps here show as "n/a" in DiagnosticsText.
    /// </summary>
    public TrackerDiagnosticsDto Diagnostics { get; set; } = new();
}

/// <summary>
/// One GPU in the host's list. SetPrimaryGpu matches its Id without regard to case to fill in a
/// missing name.
/// </summary>
public sealed class TrackerGpuDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsIntegrated { get; set; }
}

/// <summary>
/// One sensor row. Each apply copies its Key, Label, Value, Unit and ValueText into SensorState
/// through Upsert and sets its tracked flag.
/// </summary>
public sealed class TrackerSensorDto
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    public double? Value { get; set; }
    public string Unit { get; set; } = "";
    public string ValueText { get; set; } = "";
    public bool IsTracked { get; set; }
}

/// <summary>
/// Mirrors the MetricGraphSnapshot fields one to one. ApplyState replaces null arrays and strings
/// with empty values when copying.
/// </summary>
public sealed class TrackerGraphSnapshotDto
{
    public double[] Data { get; set; } = Array.Empty<double>();
    public double Min { get; set; }
    public double Max { get; set; }
    public string Unit { get; set; } = "";
    public double ScrollFraction { get; set; }
    public DateTime LastSampleUtc { get; set; }
    public int SampleIntervalMs { get; set; }
    public long SampleCursor { get; set; }
    public int[] HighlightedIndices { get; set; } = Array.Empty<int>();
    public string AggregationHint { get; set; } = "";
}

/// <summary>
/// Host-side pipeline timestamps and counts, rendered only in the second line of DiagnosticsText.
/// </summary>
public sealed class TrackerDiagnosticsDto
{
    public DateTime? LastPresentTickUtc { get; set; }
    public DateTime? LastPresentBatchUtc { get; set; }
    public int LastPresentBatchCount { get; set; }
    public DateTime? LastPresentEnqueueUtc { get; set; }
    public int PendingPresentQueueCount { get; set; }
    public DateTime? LastDisplayGraphSampleUtc { get; set; }
    public int LastDisplayGraphSamplesAdded { get; set; }
    public DateTime? LastFrameSeenUtc { get; set; }
}

/// <summary>
/// Body of the sync-session POST, filled from Session. Every field also goes into the signature
/// that decides whether a post is needed.
/// </summary>
public sealed class TrackerSessionSyncDto
{
    public string? Token { get; set; }
    public int License { get; set; }
    public int UserId { get; set; }
    public string? Email { get; set; }
    public string? LicenseValidUntil { get; set; }
    public string? MobileToken { get; set; }
    public string? MobileUrl { get; set; }
    public string? MobilePin { get; set; }
}

/// <summary>
/// Wrapper for boolean command results such as ensure-presentmon.
/// </summary>
public sealed class TrackerBooleanResponseDto
{
    public bool Value { get; set; }
}
