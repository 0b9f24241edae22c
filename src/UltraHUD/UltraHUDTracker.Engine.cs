using System.Globalization;
using System.IO;
using LibreHardwareMonitor.Hardware;

namespace UltraHUD;

/// <summary>
/// The sensor and frame engine that the tracker host runs: a timer samples the hardware and the
/// PresentMon frames into Api and the graph histories. Its parts: this file (options, sampling,
/// GPU choice, graphs), UltraHUDTracker.Hardware.cs (hardware, network, Logitech),
/// UltraHUDTracker.Frames.cs (frames, the game, spikes), UltraHUDTracker.Recorder.cs (the log),
/// UltraHUDTracker.Render.cs (drawing the graphs) and PresentMonFrameReader.cs.
/// </summary>
public sealed partial class UltraHUDTracker
{
    private const int GraphCapacity = 120;

    private readonly object _sync = new();
    private readonly System.Threading.Timer _sampleTimer;
    private readonly System.Threading.Timer _sensorSnapshotTimer;
    private readonly ManualResetEventSlim _pendingSpikeScreenshotReady = new();
    private readonly PresentMonFrameReader _frameReader = new();
    private readonly Computer _computer = new() { IsCpuEnabled = true, IsGpuEnabled = true, IsMotherboardEnabled = true };
    private readonly Dictionary<string, DiskCounterSet> _diskCounters = new();
    private readonly Dictionary<string, System.Diagnostics.PerformanceCounter> _gpuEngineCounters = new();
    private readonly Dictionary<string, GraphHistory> _graphs = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ft"] = new("ms", "max"),
        ["fps"] = new("FPS", "avg"),
        ["cpu"] = new("%", "avg"),
        ["gpu"] = new("%", "avg"),
        ["ram"] = new("%", "avg"),
        ["vram"] = new("%", "avg"),
        ["cpuclk"] = new("MHz", "avg"),
        ["gpuclk"] = new("MHz", "avg"),
        ["ramclk"] = new("MT/s", "avg"),
        ["vramclk"] = new("MHz", "avg")
    };
    private readonly List<TrackerGpuDto> _gpus;
    private bool _includeGeneratedFrames;
    private int _intervalMs;
    private bool _isRunning;
    private int _tickInProgress;
    private string _primaryGpuId;
    private string _primaryGpuName;
    private DateTime _lastPresentMonAttemptUtc = DateTime.MinValue;
    private int _lastGraphSamplesAdded;
    private DateTime? _lastGraphSampleUtc;

    public UltraHUDTracker(int intervalMs)
    {
        var settings = Properties.Settings.Default;
        _intervalMs = Math.Clamp(intervalMs, 50, 1000);
        _includeGeneratedFrames = settings.IncludeGeneratedFrames;
        ConfigureSpikeDetection(settings.SpikeDetectionEnabled, settings.SpikeThresholdMs, settings.SpikeRelativeThresholdPercent);
        ConfigureProcessLists(settings.CustomGameProcesses, settings.CustomSystemProcesses, settings.CustomIgnoredProcesses);
        ParsePrimaryGpuSetting(settings.PrimaryGpuId, out _primaryGpuId, out _primaryGpuName);

        _computer.Open();
        _gpus = _computer.Hardware
            .Where(IsGpu)
            .Select(hardware => new TrackerGpuDto
            {
                Id = hardware.Identifier.ToString(),
                Name = hardware.Name,
                IsIntegrated = hardware.HardwareType == HardwareType.GpuIntel
            })
            .ToList();

        _sampleTimer = new System.Threading.Timer(_ => Tick());
        _sensorSnapshotTimer = new System.Threading.Timer(_ => WriteSensorRow());
        StartLogitech();
    }

    public SensorState Api { get; } = new();
    public event Action? Updated;
    public bool IsRunning => _isRunning;
    public bool IsPresentMonRunning => _frameReader.IsRunning;
    public int CurrentIntervalMs => _intervalMs;
    public string CurrentProcessName => _currentGame;
    public IReadOnlyList<TrackerGpuDto> Gpus => _gpus;
    public string PrimaryGpuId => _primaryGpuId;
    public string PrimaryGpuName => _primaryGpuName;
    public string ActiveGpuId => ActiveGpu()?.Identifier.ToString() ?? "";

    public string DiagnosticsText
    {
        get
        {
            var d = GetDiagnosticsSnapshot();
            return $"Host tick {d.LastPresentTickUtc:HH:mm:ss.fff} / batch {d.LastPresentBatchCount} ({d.LastPresentBatchUtc:HH:mm:ss.fff}) / q={d.PendingPresentQueueCount} / graph +{d.LastDisplayGraphSamplesAdded} / frame {d.LastFrameSeenUtc:HH:mm:ss.fff}";
        }
    }

    /// <summary>
    /// The reader the PresentMon output goes through.
    /// </summary>
    internal PresentMonFrameReader FrameReader => _frameReader;

    public void Start()
    {
        _isRunning = true;
        _sampleTimer.Change(0, _intervalMs);
    }

    public void Stop()
    {
        _isRunning = false;
        _sampleTimer.Change(Timeout.Infinite, Timeout.Infinite);
    }

    public void SetInterval(int intervalMs)
    {
        _intervalMs = Math.Clamp(intervalMs, 50, 1000);
        if (_isRunning)
            _sampleTimer.Change(_intervalMs, _intervalMs);
    }

    /// <summary>
    /// One sample: the hardware, the frames that arrived since the last one, and a point on every
    /// graph; then Updated.
    /// </summary>
    public void Update()
    {
        lock (_sync)
        {
            var nowUtc = DateTime.UtcNow;
            try { _computer.Accept(new UpdateVisitor()); } catch { }

            var hardware = ReadHardware();
            var (ramPct, vramPct) = WriteHardwareSensors(hardware);
            WriteNetworkSensors(nowUtc);
            Api.Upsert("sys.time", "Time", null, "", DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture));
            WritePlanSensor();
            WriteLogitechSensors();

            var (ftSample, fpsSample, spikeKind, spikePeak) = ProcessFrames(nowUtc);

            AddSample("ft", ftSample, nowUtc, spikeKind, spikePeak);
            AddSample("fps", fpsSample, nowUtc);
            AddSample("cpu", hardware.CpuLoad, nowUtc);
            AddSample("gpu", hardware.GpuLoad, nowUtc);
            AddSample("ram", ramPct ?? 0, nowUtc);
            AddSample("vram", vramPct ?? 0, nowUtc);
            AddSample("cpuclk", hardware.CpuClk, nowUtc);
            AddSample("gpuclk", hardware.GpuClk, nowUtc);
            AddSample("ramclk", _ramMtPerSecond.Value ?? 0, nowUtc);
            AddSample("vramclk", _vramClockMhz ?? 0, nowUtc);
            _lastGraphSamplesAdded = _graphs.Count;
            _lastGraphSampleUtc = nowUtc;
            WriteSpikeSensors();
        }

        Updated?.Invoke();
    }

    public void ConfigureGeneratedFrameHandling(bool includeGeneratedFrames)
    {
        lock (_sync)
        {
            if (_includeGeneratedFrames == includeGeneratedFrames)
                return;
            // Frame times measured with and without generated frames don't mix.
            _includeGeneratedFrames = includeGeneratedFrames;
            ResetFrameStatistics();
        }
    }

    public void ConfigureSpikeDetection(bool isEnabled, double minimumSpikeMs, double relativeThresholdPercent)
    {
        lock (_sync)
        {
            _spikeDetectionEnabled = isEnabled;
            _minimumSpikeMs = minimumSpikeMs;
            _relativeSpikeThresholdPercent = relativeThresholdPercent;
        }
    }

    /// <summary>
    /// Starts PresentMon (PresentMon.exe beside this program) unless it runs already; a failed
    /// start is tried again only after PresentMonEnsureCooldown.
    /// </summary>
    public bool EnsurePresentMonRunning()
    {
        lock (_frameReader)
        {
            if (_frameReader.IsRunning)
                return true;

            var nowUtc = DateTime.UtcNow;
            if (nowUtc - _lastPresentMonAttemptUtc < PresentMonEnsureCooldown)
                return false;

            _lastPresentMonAttemptUtc = nowUtc;
            return _frameReader.Start(Path.Combine(AppContext.BaseDirectory, "PresentMon.exe"));
        }
    }

    public void SetSensorTracked(string key, bool isTracked) => Api.SetTracked(key, isTracked);

    public void RefreshState() => Update();

    /// <summary>
    /// The host's Session is set by the overlay's sync; the plan sensor follows it at once.
    /// </summary>
    public void SyncSessionFromCurrentState() => WritePlanSensor();

    public void SetPrimaryGpu(string gpuId) => SetPrimaryGpu(gpuId, "");

    /// <summary>
    /// Chooses the GPU that the gpu.* sensors follow; an empty id means automatic.
    /// </summary>
    public void SetPrimaryGpu(string gpuId, string gpuName)
    {
        lock (_sync)
        {
            _primaryGpuId = (gpuId ?? "").Trim();
            _primaryGpuName = _primaryGpuId.Length == 0
                ? ""
                : !string.IsNullOrWhiteSpace(gpuName)
                    ? gpuName.Trim()
                    : _gpus.FirstOrDefault(gpu => string.Equals(gpu.Id, _primaryGpuId, StringComparison.OrdinalIgnoreCase))?.Name ?? "";
        }
    }

    /// <summary>
    /// The range a graph is drawn in: from zero, or from the lowest sample, to the highest sample,
    /// and at least one unit wide.
    /// </summary>
    internal static (double Min, double Max) GraphRange(double[] data, bool startAtZero)
    {
        double min = startAtZero || data.Length == 0 ? 0 : data.Min();
        double max = data.Length == 0 ? 0 : data.Max();
        return (min, max > min ? max : min + 1);
    }

    public MetricGraphSnapshot GetGraphSnapshot(string graphType, bool startAtZero = true)
    {
        lock (_sync)
        {
            if (!_graphs.TryGetValue((graphType ?? "").Trim(), out var graph))
                return new MetricGraphSnapshot();

            var samples = graph.Samples.ToArray();
            var data = samples.Select(sample => sample.Value).ToArray();
            var (min, max) = GraphRange(data, startAtZero);

            return new MetricGraphSnapshot
            {
                Data = data,
                Min = min,
                Max = max,
                Unit = graph.Unit,
                // How far the time since the newest sample has gone towards the next one, so a
                // drawing can scroll smoothly between samples.
                ScrollFraction = graph.Cursor == 0 ? 0 : Math.Clamp((DateTime.UtcNow - graph.LastSampleUtc).TotalMilliseconds / _intervalMs, 0, 1),
                LastSampleUtc = graph.LastSampleUtc,
                SampleIntervalMs = _intervalMs,
                SampleCursor = graph.Cursor,
                HighlightedIndices = Enumerable.Range(0, samples.Length).Where(i => samples[i].Spike != VisibleSpikeKind.None).ToArray(),
                AggregationHint = graph.AggregationHint
            };
        }
    }

    public TrackerDiagnosticsDto GetDiagnosticsSnapshot()
    {
        lock (_sync)
        {
            return new TrackerDiagnosticsDto
            {
                LastPresentTickUtc = _lastPresentTickUtc,
                LastPresentBatchUtc = _lastPresentBatchUtc,
                LastPresentBatchCount = _lastPresentBatchCount,
                LastPresentEnqueueUtc = _frameReader.LastEnqueueUtc,
                PendingPresentQueueCount = _frameReader.PendingCount,
                LastDisplayGraphSampleUtc = _lastGraphSampleUtc,
                LastDisplayGraphSamplesAdded = _lastGraphSamplesAdded,
                LastFrameSeenUtc = _lastFrameSeenUtc == DateTime.MinValue ? null : _lastFrameSeenUtc
            };
        }
    }

    /// <summary>
    /// Reads Settings.PrimaryGpuId: the GPU's id, a line break and its name. A setting without the
    /// name is an id alone.
    /// </summary>
    public static void ParsePrimaryGpuSetting(string setting, out string gpuId, out string gpuName)
    {
        var parts = (setting ?? "").Split('\n', 2);
        gpuId = parts[0].Trim();
        gpuName = gpuId.Length > 0 && parts.Length > 1 ? parts[1].Trim() : "";
    }

    public static string FormatPrimaryGpuSetting(string gpuId, string gpuName)
    {
        gpuId = (gpuId ?? "").Trim();
        return gpuId.Length == 0 ? "" : gpuId + "\n" + (gpuName ?? "").Trim();
    }

    public static void WritePrimaryGpuPreference(string gpuId, string gpuName)
    {
        Properties.Settings.Default.PrimaryGpuId = FormatPrimaryGpuSetting(gpuId, gpuName);
        Properties.Settings.Default.Save();
    }

    public static LogOutputMode ParseLogOutputMode(string text) =>
        Enum.TryParse<LogOutputMode>((text ?? "").Trim(), ignoreCase: true, out var mode) && Enum.IsDefined(mode)
            ? mode
            : LogOutputMode.Both;

    private void Tick()
    {
        // A tick that finds the previous one still running is skipped.
        if (Interlocked.Exchange(ref _tickInProgress, 1) == 1)
            return;
        try
        {
            EnsurePresentMonRunning();
            Update();
        }
        finally
        {
            Interlocked.Exchange(ref _tickInProgress, 0);
        }
    }

    private static bool IsGpu(IHardware hardware) =>
        hardware.HardwareType is HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel;

    /// <summary>
    /// The chosen GPU, found by its id or else by its name (ids can change when the hardware
    /// does); automatic, or a chosen GPU that is gone, takes the first dedicated GPU, else the
    /// first GPU.
    /// </summary>
    private IHardware? ActiveGpu()
    {
        var gpus = _computer.Hardware.Where(IsGpu).ToList();
        return gpus.FirstOrDefault(gpu => _primaryGpuId.Length > 0 && string.Equals(gpu.Identifier.ToString(), _primaryGpuId, StringComparison.OrdinalIgnoreCase))
            ?? gpus.FirstOrDefault(gpu => _primaryGpuName.Length > 0 && string.Equals(gpu.Name, _primaryGpuName, StringComparison.OrdinalIgnoreCase))
            ?? gpus.FirstOrDefault(gpu => gpu.HardwareType != HardwareType.GpuIntel)
            ?? gpus.FirstOrDefault();
    }

    private void AddSample(string key, double value, DateTime nowUtc, VisibleSpikeKind spike = VisibleSpikeKind.None, double peak = 0)
    {
        var graph = _graphs[key];
        if (graph.Samples.Count == GraphCapacity)
            graph.Samples.Dequeue();
        graph.Samples.Enqueue((double.IsFinite(value) ? value : 0, spike, peak));
        graph.Cursor++;
        graph.LastSampleUtc = nowUtc;
    }

    /// <summary>
    /// A sensor with its value shown in the given format and unit; a missing value leaves the
    /// sensor without one.
    /// </summary>
    private void WriteSensor(string key, string label, double? value, string unit, string format = "0")
    {
        if (value is { } known && !double.IsFinite(known))
            value = null;
        string text = value is null ? "" : $"{value.Value.ToString(format, CultureInfo.InvariantCulture)} {unit}".Trim();
        Api.Upsert(key, label, value, unit, text);
    }

    private void WritePlanSensor()
    {
        var plan = LicenseHelper.GetLicenseText(Session.License, Session.LicenseValidUntil).ToUpper();
        Api.Upsert("ultrahud", "License", LicenseHelper.GetEffectiveLicense(Session.License, Session.LicenseValidUntil), "PLAN", plan);
    }

    /// <summary>
    /// One graph key's newest samples, oldest first. An ft sample also keeps the kind and frame
    /// time of the worst spike among its frames.
    /// </summary>
    private sealed class GraphHistory
    {
        public GraphHistory(string unit, string aggregationHint)
        {
            Unit = unit;
            AggregationHint = aggregationHint;
        }

        public string Unit { get; }
        // How a drawing that merges samples keeps them: "max" keeps the spikes of the frame times.
        public string AggregationHint { get; }
        public Queue<(double Value, VisibleSpikeKind Spike, double Peak)> Samples { get; } = new();
        public long Cursor { get; set; }
        public DateTime LastSampleUtc { get; set; }
    }
}
