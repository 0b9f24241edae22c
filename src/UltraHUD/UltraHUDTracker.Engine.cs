using LibreHardwareMonitor.Hardware;

namespace UltraHUD;

public sealed partial class UltraHUDTracker
{
    private const string EngineIssue = "Sensor and frame engine (UltraHUDTracker) and the G Hub stand-in";

    private readonly System.Threading.Timer _sensorSnapshotTimer = new(_ => { });
    private readonly ManualResetEventSlim _pendingSpikeScreenshotReady = new();
    private readonly IDisposable _frameReader = new System.IO.MemoryStream();
    private readonly Computer _computer = new();
    private readonly Dictionary<string, DiskCounterSet> _diskCounters = new();
    private readonly Dictionary<string, System.Diagnostics.PerformanceCounter> _gpuEngineCounters = new();
    private bool _includeGeneratedFrames;

    public UltraHUDTracker(int intervalMs) => throw new NotImplementedException(EngineIssue);

    public SensorState Api => throw new NotImplementedException(EngineIssue);
    public event Action? Updated;
    public bool IsRunning => throw new NotImplementedException(EngineIssue);
    public bool IsPresentMonRunning => throw new NotImplementedException(EngineIssue);
    public bool IsRecorderActive => throw new NotImplementedException(EngineIssue);
    public DateTime? RecorderEndsAt => throw new NotImplementedException(EngineIssue);
    public int CurrentIntervalMs => throw new NotImplementedException(EngineIssue);
    public string CurrentProcessName => throw new NotImplementedException(EngineIssue);
    public string DiagnosticsText => throw new NotImplementedException(EngineIssue);
    public IReadOnlyList<TrackerGpuDto> Gpus => throw new NotImplementedException(EngineIssue);
    public string PrimaryGpuId => throw new NotImplementedException(EngineIssue);
    public string PrimaryGpuName => throw new NotImplementedException(EngineIssue);
    public string ActiveGpuId => throw new NotImplementedException(EngineIssue);

    public void Start() => throw new NotImplementedException(EngineIssue);
    public void Stop() => throw new NotImplementedException(EngineIssue);
    public void Update() { Updated?.Invoke(); throw new NotImplementedException(EngineIssue); }
    public void SetInterval(int intervalMs) => throw new NotImplementedException(EngineIssue);
    public void ConfigureGeneratedFrameHandling(bool includeGeneratedFrames) => throw new NotImplementedException(EngineIssue);
    public void ConfigureSpikeDetection(bool isEnabled, double minimumSpikeMs, double relativeThresholdPercent) => throw new NotImplementedException(EngineIssue);
    public bool EnsurePresentMonRunning() => throw new NotImplementedException(EngineIssue);
    public bool StartRecorder(TimeSpan duration, LogOutputMode mode) => throw new NotImplementedException(EngineIssue);
    public void StopRecorder() => throw new NotImplementedException(EngineIssue);
    public void SetSensorTracked(string key, bool isTracked) => throw new NotImplementedException(EngineIssue);
    public void RefreshState() => throw new NotImplementedException(EngineIssue);
    public void SetPrimaryGpu(string gpuId) => throw new NotImplementedException(EngineIssue);
    public void SetPrimaryGpu(string gpuId, string gpuName) => throw new NotImplementedException(EngineIssue);
    public MetricGraphSnapshot GetGraphSnapshot(string graphType, bool startAtZero = true) => throw new NotImplementedException(EngineIssue);
    public void SyncSessionFromCurrentState() => throw new NotImplementedException(EngineIssue);
    public TrackerDiagnosticsDto GetDiagnosticsSnapshot() => throw new NotImplementedException(EngineIssue);

    public static void ParsePrimaryGpuSetting(string setting, out string gpuId, out string gpuName) => throw new NotImplementedException(EngineIssue);
    public static string FormatPrimaryGpuSetting(string gpuId, string gpuName) => throw new NotImplementedException(EngineIssue);
    public static void WritePrimaryGpuPreference(string gpuId, string gpuName) => throw new NotImplementedException(EngineIssue);
    public static LogOutputMode ParseLogOutputMode(string text) => throw new NotImplementedException(EngineIssue);
}

/// <summary>
/// One presented frame as the PresentMon reader hands it to the tracker.
/// </summary>
public sealed class FrameData
{
    public bool IsGenerated { get; init; }
}
