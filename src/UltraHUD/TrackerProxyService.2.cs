using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using UltraHUD.Services.SensorsShared;
using UltraHUDTracker;

namespace UltraHUD
{
    public sealed class TrackerProxyService : ITrackerService, IDisposable
    {
        private static readonly Uri BaseUri = new("http://127.0.0.1:38771/");
        private static readonly object HostStartSync = new();
        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
        /// <summary>
        /// Every request goes to the local host with a 2-second timeout. This bounds the
        /// synchronous health checks and commands that block the caller.
        /// </summary>
        private readonly HttpClient _httpClient = new() { BaseAddress = BaseUri, Timeout = TimeSpan.FromSeconds(2) };
        private readonly Timer _pollTimer;
        private readonly Dictionary<string, MetricGraphSnapshot> _graphs = new(StringComparer.OrdinalIgnoreCase);
        private static bool _hostStartInProgress;
        private static DateTime _lastHostStartAttemptUtc = DateTime.MinValue;
        private int _pollInFlight;
        private bool _disposed;
        private bool _hostKnownUnavailable;
        private string _lastSyncedSessionSignature = "";
        private DateTime _lastPollStartedUtc = DateTime.MinValue;
        private DateTime _lastPollCompletedUtc = DateTime.MinValue;
        private DateTime _lastStateAppliedUtc = DateTime.MinValue;
        private TrackerDiagnosticsDto _lastHostDiagnostics = new();
        private static readonly TimeSpan HostStartCooldown = TimeSpan.FromSeconds(4);

        public TrackerProxyService()
        {
            Api = new SensorState();
            // The first tick fires at once. The period comes from GetEffectivePollIntervalMs,
            // which always gives 50 ms.
            _pollTimer = new Timer(_ => _ = PollAsync(), null, TimeSpan.Zero, TimeSpan.FromMilliseconds(GetEffectivePollIntervalMs(Properties.Settings.Default.TrackerUpdateIntervalMs)));
            // In the constructor, start or confirm the host, push the current session, and pull
            // the first state synchronously, so the properties are filled before the first timer
            // poll applies.
            EnsureHostAvailable();
            SyncSessionFromCurrentState();
            TryRefreshStateSync();
        }

        public SensorState Api { get; }
        public event Action? Updated;
        public string DiagnosticsText => BuildDiagnosticsText();

        public bool IsRunning { get; private set; }
        public bool IsPresentMonRunning { get; private set; }
        public bool IsRecorderActive { get; private set; }
        public DateTime? RecorderEndsAt { get; private set; }
        /// <summary>
        /// This keeps the saved value within 50 to 1000 ms until the host reports its own interval.
        /// </summary>
        public int CurrentIntervalMs { get; private set; } = Math.Clamp(Properties.Settings.Default.TrackerUpdateIntervalMs, 50, 1000);
        public string CurrentProcessName { get; private set; } = "";

        public void Start() => SendCommand("api/command/start", new { }, true);
        public void Stop() => SendCommand("api/command/stop", new { }, true);
        /// <summary>
        /// Changing the interval restarts the host, which then runs with the new saved setting. The
        /// running state is captured first so tracking can resume after the restart.
        /// </summary>
        public void SetInterval(int intervalMs)
        {
            int clamped = Math.Clamp(intervalMs, 50, 1000);
            bool shouldResumeRunning = IsRunning;
            CurrentIntervalMs = clamped;
            UpdatePollTimerInterval(clamped);
            Properties.Settings.Default.TrackerUpdateIntervalMs = clamped;
            Properties.Settings.Default.Save();

            try
            {
                ShutdownHostIfAvailable();
            }
            catch { }

            // This flag is set even if the shutdown call failed, so the next poll tries
            // EnsureHostAvailable again.
            _hostKnownUnavailable = true;
            if (!EnsureHostAvailable())
                return;

            // The restarted host has no session yet, so the sync is forced even when the signature
            // has not changed.
            SyncSessionIfNeeded(force: true);
            if (shouldResumeRunning) SendCommand("api/command/start", new { }, true);
            else TryRefreshStateSync();
        }
        public void ConfigureGeneratedFrameHandling(bool includeGeneratedFrames) =>
            SendCommand("api/command/configure-generated-frames", new { IncludeGeneratedFrames = includeGeneratedFrames });
        public void ConfigureSpikeDetection(bool isEnabled, double minimumSpikeMs, double relativeThresholdPercent) =>
            SendCommand("api/command/configure-spike-detection", new
            {
                IsEnabled = isEnabled,
                MinimumSpikeMs = minimumSpikeMs,
                RelativeThresholdPercent = relativeThresholdPercent
            });
        public void StopRecorder() => SendCommand("api/command/stop-recorder", new { }, true);
        public void SetSensorTracked(string key, bool isTracked) =>
            SendCommand("api/command/set-sensor-tracked", new { Key = key, IsTracked = isTracked });

        public bool EnsurePresentMonRunning()
        {
            TrackerBooleanResponseDto? response = SendCommandAndRead<TrackerBooleanResponseDto>("api/command/ensure-presentmon", new { }, true);
            return response?.Value == true;
        }

        public bool StartRecorder(TimeSpan duration, LogOutputMode mode)
        {
            // The duration is raised to at least 0.1 minutes, so a zero or negative TimeSpan still
            // sends 0.1.
            TrackerBooleanResponseDto? response = SendCommandAndRead<TrackerBooleanResponseDto>(
                "api/command/start-recorder",
                new { DurationMinutes = Math.Max(0.1, duration.TotalMinutes), OutputMode = mode.ToString() },
                true);
            return response?.Value == true;
        }

        public MetricGraphSnapshot GetGraphSnapshot(string graphType, bool startAtZero = true)
        {
            // A null or padded graph type is trimmed, and lookup ignores case. An unknown type
            // gives an empty snapshot, not null.
            return _graphs.TryGetValue((graphType ?? "").Trim(), out MetricGraphSnapshot? snapshot)
                ? snapshot
                : new MetricGraphSnapshot();
        }

        public void RenderFtGraph(Canvas canvas, Brush? accentBrush = null, Brush? labelBrush = null,
            FontFamily? labelFontFamily = null, double labelFontSize = 16, bool startAtZero = true,
            string graphStyle = "line", double lineThickness = 1.5, Brush? peakBrush = null,
            double peakThickness = 0, Brush? lineBrush = null)
        {
            DataGraphs.RenderGraphSnapshot(canvas, GetGraphSnapshot("ft", startAtZero),
                Color.FromArgb(140, 0, 255, 180), accentBrush, labelBrush, labelFontFamily, labelFontSize,
                graphStyle, lineThickness, peakBrush, peakThickness, lineBrush);
        }

        public void RenderFpsGraph(Canvas canvas, Brush? accentBrush = null, Brush? labelBrush = null,
            FontFamily? labelFontFamily = null, double labelFontSize = 16, bool startAtZero = true,
            string graphStyle = "line", double lineThickness = 1.5, Brush? peakBrush = null,
            double peakThickness = 0, Brush? lineBrush = null)
        {
            DataGraphs.RenderGraphSnapshot(canvas, GetGraphSnapshot("fps", startAtZero),
                Color.FromArgb(140, 255, 180, 0), accentBrush, labelBrush, labelFontFamily, labelFontSize,
                graphStyle, lineThickness, peakBrush, peakThickness, lineBrush);
        }

        public void SyncSessionFromCurrentState()
        {
            SyncSessionIfNeeded(force: true);
        }

        public void Dispose()
        {
            // Dispose is idempotent. The timer stops before the host shutdown, so no poll starts
            // against a closing host. The client is disposed last because the shutdown call uses
            // it.
            if (_disposed)
                return;

            _disposed = true;
            _pollTimer.Dispose();
            try { ShutdownHostIfAvailable(); } catch { }
            _httpClient.Dispose();
        }

        private async Task PollAsync()
        {
            // Interlocked.Exchange sets the in-flight flag and returns its old value in one step.
            // If a timer tick arrives while a slow poll is still awaiting, it sees 1 and returns,
            // so polls never overlap and ApplyState calls never pile up.
            if (_disposed || Interlocked.Exchange(ref _pollInFlight, 1) == 1)
                return;

            try
            {
                if (_disposed || App.IsShuttingDown)
                    return;

                _lastPollStartedUtc = DateTime.UtcNow;
                // After any failure the next poll tries to bring the host back before asking for
                // state.
                if (_hostKnownUnavailable)
                    EnsureHostAvailable();

                SyncSessionIfNeeded();
                var state = await _httpClient.GetFromJsonAsync<TrackerStateDto>("api/state", JsonOptions);
                if (state is null)
                    return;
                _hostKnownUnavailable = false;
                _lastPollCompletedUtc = DateTime.UtcNow;

                // ApplyState touches SensorState and raises Updated for UI listeners, so it runs
                // on the dispatcher thread. Awaiting the operation holds the in-flight flag until
                // the state has been applied.
                await Application.Current.Dispatcher.BeginInvoke(new Action(() => ApplyState(state)));
            }
            catch
            {
                _hostKnownUnavailable = true;
            }
            finally
            {
                // The flag is cleared in finally, so a throw, an early return on null state, or a
                // shutdown return still allows the next tick to poll.
                Interlocked.Exchange(ref _pollInFlight, 0);
            }
        }

        private void ApplyState(TrackerStateDto state)
        {
            IsRunning = state.IsRunning;
            IsPresentMonRunning = state.IsPresentMonRunning;
            IsRecorderActive = state.IsRecorderActive;
            // A zero or negative interval from the host keeps the current value. The result is
            // always clamped to 50 to 1000.
            CurrentIntervalMs = Math.Clamp(state.CurrentIntervalMs > 0 ? state.CurrentIntervalMs : CurrentIntervalMs, 50, 1000);
            CurrentProcessName = state.CurrentProcessName ?? "";
            RecorderEndsAt = state.RecorderEndsAt;
            _lastHostDiagnostics = state.Diagnostics ?? new TrackerDiagnosticsDto();
            _lastStateAppliedUtc = DateTime.UtcNow;
            UpdatePollTimerInterval(CurrentIntervalMs);

            // Keys are registered before values are upserted, so sensors the host reports for the
            // first time exist first.
            Api.EnsureKeys(state.Sensors.ConvertAll(sensor => sensor.Key));
            foreach (var sensor in state.Sensors)
            {
                Api.SetTracked(sensor.Key, sensor.IsTracked);
                Api.Upsert(sensor.Key, sensor.Label, sensor.Value, sensor.Unit, sensor.ValueText);
            }

            // Graphs are replaced wholesale each time, so a graph type the host stops sending
            // disappears. Null arrays and strings from JSON become empty values, so renderers
            // never receive null.
            _graphs.Clear();
            foreach (var (graphType, snapshot) in state.Graphs)
            {
                _graphs[graphType] = new MetricGraphSnapshot
                {
                    Data = snapshot.Data ?? Array.Empty<double>(),
                    Min = snapshot.Min,
                    Max = snapshot.Max,
                    Unit = snapshot.Unit ?? "",
                    ScrollFraction = snapshot.ScrollFraction,
                    HighlightedIndices = snapshot.HighlightedIndices ?? Array.Empty<int>(),
                    AggregationHint = snapshot.AggregationHint ?? ""
                };
            }

            Updated?.Invoke();
        }

        private string BuildDiagnosticsText()
        {
            return $"Proxy poll {FormatAge(_lastPollStartedUtc)} / complete {FormatAge(_lastPollCompletedUtc)} / apply {FormatAge(_lastStateAppliedUtc)}\n" +
                   $"Host tick {FormatAge(_lastHostDiagnostics.LastPresentTickUtc)} / enqueue {FormatAge(_lastHostDiagnostics.LastPresentEnqueueUtc)} q={_lastHostDiagnostics.PendingPresentQueueCount} / batch {_lastHostDiagnostics.LastPresentBatchCount} ({FormatAge(_lastHostDiagnostics.LastPresentBatchUtc)}) / graph +{_lastHostDiagnostics.LastDisplayGraphSamplesAdded} ({FormatAge(_lastHostDiagnostics.LastDisplayGraphSampleUtc)}) / frame {FormatAge(_lastHostDiagnostics.LastFrameSeenUtc)}";
        }

        private static string FormatAge(DateTime utc)
        {
            // DateTime.MinValue means the event never happened. Negative ages from clock skew show
            // as 0 ms.
            if (utc == DateTime.MinValue)
                return "n/a";

            double ms = Math.Max(0, (DateTime.UtcNow - utc).TotalMilliseconds);
            return $"{ms:0} ms ago";
        }

        private static string FormatAge(DateTime? utc)
        {
            if (utc == null)
                return "n/a";

            double ms = Math.Max(0, (DateTime.UtcNow - utc.Value).TotalMilliseconds);
            return $"{ms:0} ms ago";
        }

        private void UpdatePollTimerInterval(int intervalMs)
        {
            int effective = GetEffectivePollIntervalMs(intervalMs);
            TimeSpan interval = TimeSpan.FromMilliseconds(effective);
            _pollTimer.Change(interval, interval);
        }

        private static int GetEffectivePollIntervalMs(int intervalMs)
        {
            int clamped = Math.Clamp(intervalMs, 50, 1000);
            // The clamp keeps the input within 50 to 1000 ms, and the Min then caps it at 50, so
            // the result is always 50. For example, a setting of 500 gives 50, and a setting of 20
            // clamps to 50 and stays 50. Polling runs at that fixed rate whatever tracker interval
            // is chosen.
            return Math.Min(50, clamped);
        }

        /// <summary>
        /// Any failure, including a non-2xx status, is swallowed and marks the host unavailable, so
        /// callers never see an exception. The command is not sent at all if the host cannot be
        /// started.
        /// </summary>
        private void SendCommand(string path, object payload, bool refreshState = false)
        {
            try
            {
                if (_disposed || App.IsShuttingDown)
                    return;

                if (!EnsureHostAvailable())
                    return;

                SyncSessionIfNeeded();

                using HttpResponseMessage response = _httpClient.PostAsJsonAsync(path, payload).GetAwaiter().GetResult();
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
        /// On any failure this returns default, so callers that test for Value == true treat
        /// failure as false.
        /// </summary>
        private T? SendCommandAndRead<T>(string path, object payload, bool refreshState = false)
        {
            try
            {
                if (_disposed || App.IsShuttingDown)
                    return default;

                if (!EnsureHostAvailable())
                    return default;

                SyncSessionIfNeeded();

                using HttpResponseMessage response = _httpClient.PostAsJsonAsync(path, payload).GetAwaiter().GetResult();
                response.EnsureSuccessStatusCode();

                // The body is read before the optional state refresh, because the refresh makes
                // more HTTP calls on the same client.
                T? result = response.Content.ReadFromJsonAsync<T>(JsonOptions).GetAwaiter().GetResult();
                if (refreshState)
                    TryRefreshStateSync();

                return result;
            }
            catch
            {
                _hostKnownUnavailable = true;
                return default;
            }
        }

        private bool EnsureHostAvailable()
        {
            if (_disposed || App.IsShuttingDown)
                return false;

            if (IsHostHealthy())
                return true;

            string? exePath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(exePath))
                return false;

            bool shouldStartHost = false;
            // The lock and flags are static, so every instance in the process shares one start
            // gate. The health check is repeated inside the lock because another caller may have
            // started the host while this one waited.
            lock (HostStartSync)
            {
                if (IsHostHealthy())
                    return true;

                DateTime now = DateTime.UtcNow;
                // Another caller is already launching the host. This caller waits up to 3 seconds
                // for it to answer instead of starting a second process.
                if (_hostStartInProgress)
                    return WaitForHostReady(TimeSpan.FromSeconds(3));

                // A start was attempted less than 4 seconds ago, so this caller only waits 2
                // seconds for that attempt. This keeps a host that fails to start from being
                // relaunched on every poll.
                if (now - _lastHostStartAttemptUtc < HostStartCooldown)
                    return WaitForHostReady(TimeSpan.FromSeconds(2));

                _hostStartInProgress = true;
                _lastHostStartAttemptUtc = now;
                shouldStartHost = true;
            }

            try
            {
                if (shouldStartHost)
                {
                    // The host is this same executable, started with a flag and the parent's PID.
                    // The process is launched outside the lock because waiting for readiness can
                    // take seconds.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = exePath,
                        Arguments = $"--tracker-host --parent-pid {Environment.ProcessId}",
                        UseShellExecute = true,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    });
                }
            }
            catch
            {
                // A failed launch must clear the in-progress flag. Otherwise later callers would
                // wait forever on a start that never happened.
                lock (HostStartSync)
                {
                    _hostStartInProgress = false;
                }
                return false;
            }

            // This waits up to 5 seconds for /health to succeed. The in-progress flag is cleared
            // afterwards whether or not the host became ready.
            bool ready = WaitForHostReady(TimeSpan.FromSeconds(5));
            lock (HostStartSync)
            {
                _hostStartInProgress = false;
            }
            return ready;
        }

        private bool WaitForHostReady(TimeSpan timeout)
        {
            DateTime deadline = DateTime.UtcNow.Add(timeout);
            // Health is checked about every 120 ms until the deadline. One last check after the
            // loop catches a host that came up during the final sleep.
            while (DateTime.UtcNow < deadline)
            {
                if (IsHostHealthy())
                    return true;
                Thread.Sleep(120);
            }

            return IsHostHealthy();
        }

        private bool IsHostHealthy()
        {
            try
            {
                using HttpResponseMessage response = _httpClient.GetAsync("health").GetAwaiter().GetResult();
                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The shutdown call is skipped when /health fails. Only a 200 reply marks the host as
        /// gone. Other replies and exceptions leave the flag to the caller.
        /// </summary>
        private void ShutdownHostIfAvailable()
        {
            if (!IsHostHealthy())
                return;

            using HttpRequestMessage request = new(HttpMethod.Post, "api/command/shutdown")
            {
                Content = JsonContent.Create(new { })
            };
            using HttpResponseMessage response = _httpClient.Send(request);
            if (response.StatusCode == HttpStatusCode.OK)
                _hostKnownUnavailable = true;
        }

        private void TryRefreshStateSync()
        {
            try
            {
                if (_disposed || App.IsShuttingDown)
                    return;

                // The health check lets a host that is down end the refresh quietly, without
                // waiting for a failed state request.
                if (!IsHostHealthy())
                    return;

                TrackerStateDto? state = _httpClient.GetFromJsonAsync<TrackerStateDto>("api/state", JsonOptions).GetAwaiter().GetResult();
                if (state is null)
                    return;

                ApplyState(state);
                _hostKnownUnavailable = false;
            }
            catch
            {
                _hostKnownUnavailable = true;
            }
        }

        private void SyncSessionIfNeeded(bool force = false)
        {
            if (_disposed || App.IsShuttingDown)
                return;

            if (!IsHostHealthy())
                return;

            TrackerSessionSyncDto session = BuildCurrentSessionDto();
            string signature = BuildSessionSignature(session);
            // The signature joins every session field with "|". A sync is posted only when any
            // field differs from the last successful sync, or when force is set. The stored
            // signature is updated only after a 2xx response, so a failed sync is retried.
            if (!force && string.Equals(signature, _lastSyncedSessionSignature, StringComparison.Ordinal))
                return;

            try
            {
                using HttpResponseMessage response = _httpClient.PostAsJsonAsync("api/command/sync-session", session).GetAwaiter().GetResult();
                response.EnsureSuccessStatusCode();
                _lastSyncedSessionSignature = signature;
            }
            catch
            {
                _hostKnownUnavailable = true;
            }
        }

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

        private static string BuildSessionSignature(TrackerSessionSyncDto session)
        {
            return string.Join("|",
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

    public sealed class TrackerStateDto
    {
        public bool IsRunning { get; set; }
        public bool IsPresentMonRunning { get; set; }
        public bool IsRecorderActive { get; set; }
        public int CurrentIntervalMs { get; set; }
        public DateTime? RecorderEndsAt { get; set; }
        public string CurrentProcessName { get; set; } = "";
        public List<TrackerSensorDto> Sensors { get; set; } = new();
        public Dictionary<string, TrackerGraphSnapshotDto> Graphs { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public TrackerDiagnosticsDto Diagnostics { get; set; } = new();
    }

    public sealed class TrackerSensorDto
    {
        public string Key { get; set; } = "";
        public string Label { get; set; } = "";
        public double? Value { get; set; }
        public string Unit { get; set; } = "";
        public string ValueText { get; set; } = "";
        public bool IsTracked { get; set; }
    }

    public sealed class TrackerGraphSnapshotDto
    {
        public double[] Data { get; set; } = Array.Empty<double>();
        public double Min { get; set; }
        public double Max { get; set; }
        public string Unit { get; set; } = "";
        public double ScrollFraction { get; set; }
        public int[] HighlightedIndices { get; set; } = Array.Empty<int>();
        public string AggregationHint { get; set; } = "";
    }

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

    public sealed class TrackerBooleanResponseDto
    {
        public bool Value { get; set; }
    }
}
