/*
 * Sends commands to a separate tracker host process over HTTP and keeps local recorder and
 * interval state in step with it. Commands go through SendCommandAndRead, which calls
 * EnsureHostAvailable to check the host or launch it, posts JSON, reads the reply and can then
 * pull fresh state with TryRefreshStateSync. Failed requests are swallowed and set
 * _hostKnownUnavailable instead of throwing. HostStartSync guards the launch flags so callers
 * arriving during a launch wait for it rather than starting another host.
 */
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

namespace UltraHUD
{
    public sealed partial class TrackerProxyService : ITrackerService, IDisposable
    {
        /// <summary>
        /// The two-second timeout bounds how long each of the synchronous calls below can block its
        /// caller, and the base address lets paths stay relative, such as "api/state".
        /// </summary>
        private readonly HttpClient _httpClient = new() { BaseAddress = BaseUri, Timeout = TimeSpan.FromSeconds(2) };

        public bool IsRecorderActive { get; private set; }
        public DateTime? RecorderEndsAt { get; private set; }
        /// <summary>
        /// Clamping on load means an out-of-range saved value, such as 5000, starts as 1000.
        /// </summary>
        public int CurrentIntervalMs { get; private set; } = Math.Clamp(Properties.Settings.Default.TrackerUpdateIntervalMs, 50, 1000);

        public void SetInterval(int intervalMs)
        {
            int clamped = Math.Clamp(intervalMs, 50, 1000);
            // The running state is captured before the host is shut down, so it can be restored
            // afterwards with a start command.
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

            _hostKnownUnavailable = true;
            if (!EnsureHostAvailable())
                return;

            // The session is forced onto the host before the start command or state refresh runs.
            SyncSessionIfNeeded(force: true);
            if (shouldResumeRunning) SendCommand("api/command/start", new { }, true);
            else TryRefreshStateSync();
        }
        public void StopRecorder() => SendCommand("api/command/stop-recorder", new { }, true);

        public bool StartRecorder(TimeSpan duration, LogOutputMode mode)
        {
            TrackerBooleanResponseDto? response = SendCommandAndRead<TrackerBooleanResponseDto>(
                "api/command/start-recorder",
                new { DurationMinutes = Math.Max(0.1, duration.TotalMinutes), OutputMode = mode.ToString() },
                true);
            // A null response from any failure counts as not started.
            return response?.Value == true;
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            // The flag is set first so the command and availability paths bail out. The timer is
            // stopped before the client is disposed, and the shutdown request still has a live
            // client.
            _disposed = true;
            _pollTimer.Dispose();
            try { ShutdownHostIfAvailable(); } catch { }
            _httpClient.Dispose();
        }

        private void UpdatePollTimerInterval(int intervalMs)
        {
            TimeSpan interval = TimeSpan.FromMilliseconds(GetEffectivePollIntervalMs(intervalMs));
            // The same value is used as due time and period, so the next tick comes one full
            // interval after the change.
            _pollTimer.Change(interval, interval);
        }

        private T? SendCommandAndRead<T>(string path, object payload, bool refreshState = false)
        {
            try
            {
                if (_disposed || App.IsShuttingDown)
                    return default;

                if (!EnsureHostAvailable())
                    return default;

                // The session is synced before every command, not only on launch.
                SyncSessionIfNeeded();

                using HttpResponseMessage response = _httpClient.PostAsJsonAsync(path, payload).GetAwaiter().GetResult();
                // A non-success status throws here, so the body is read only for 2xx replies.
                response.EnsureSuccessStatusCode();

                T? result = response.Content.ReadFromJsonAsync<T>(JsonOptions).GetAwaiter().GetResult();
                if (refreshState)
                    TryRefreshStateSync();

                return result;
            }
            catch
            {
                // Timeouts, HTTP errors and JSON errors all end here, returning default and
                // marking the host unavailable.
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
            lock (HostStartSync)
            {
                // A second health check inside the lock catches a host that became ready while
                // this caller waited for the lock.
                if (IsHostHealthy())
                    return true;

                DateTime now = DateTime.UtcNow;
                // Another caller is launching, so this one waits up to three seconds instead of
                // starting a second process.
                if (_hostStartInProgress)
                    return WaitForHostReady(TimeSpan.FromSeconds(3));

                // Within the cooldown of the last attempt no new process is started; the caller
                // only waits up to two seconds.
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
                    // A new host counts its state versions from 1 again.
                    _appliedStateVersion = 0;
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
                lock (HostStartSync)
                {
                    // Clearing the flag lets a later caller retry once the cooldown has passed.
                    _hostStartInProgress = false;
                }
                return false;
            }

            // The launcher waits up to five seconds outside the lock, so other callers can enter
            // and reach the in-progress branch.
            bool ready = WaitForHostReady(TimeSpan.FromSeconds(5));
            lock (HostStartSync)
            {
                _hostStartInProgress = false;
            }
            return ready;
        }

        private void ShutdownHostIfAvailable()
        {
            if (!IsHostHealthy())
                return;

            using HttpRequestMessage request = new(HttpMethod.Post, "api/command/shutdown")
            {
                Content = JsonContent.Create(new { })
            };
            using HttpResponseMessage response = _httpClient.Send(request);
            // Only an OK reply marks the host unavailable; other statuses leave the flag
            // unchanged.
            if (response.StatusCode == HttpStatusCode.OK)
                _hostKnownUnavailable = true;
        }

        private void TryRefreshStateSync()
        {
            try
            {
                if (_disposed || App.IsShuttingDown)
                    return;

                if (!IsHostHealthy())
                    return;

                TrackerStateDto? state = _httpClient.GetFromJsonAsync<TrackerStateDto>("api/state", JsonOptions).GetAwaiter().GetResult();
                if (state is null)
                    return;

                ApplyState(state);
                // A successful state read is the point that clears the unavailable flag.
                _hostKnownUnavailable = false;
            }
            catch
            {
                _hostKnownUnavailable = true;
            }
        }
    }

    public sealed partial class TrackerStateDto
    {
        /// <summary>
        /// These fields are filled from the "api/state" reply using JsonOptions.
        /// </summary>
        public bool IsRecorderActive { get; set; }
        public DateTime? RecorderEndsAt { get; set; }
    }
}
