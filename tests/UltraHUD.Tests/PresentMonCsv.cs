using System.Globalization;

namespace UltraHUD.Tests;

/// <summary>
/// PresentMon output as the tests write it, in the column names of an older (1.x) or a newer
/// (2.x) PresentMon.
/// </summary>
internal static class PresentMonCsv
{
    public const string OlderHeader =
        "Application,ProcessID,SwapChainAddress,Runtime,SyncInterval,PresentFlags,AllowsTearing,PresentMode,Dropped,TimeInSeconds,msInPresentAPI,msBetweenPresents,msUntilRenderComplete,msUntilDisplayed,msBetweenDisplayChange,msGPUActive";

    public const string NewerHeader =
        "Application,ProcessID,SwapChainAddress,PresentRuntime,SyncInterval,PresentFlags,AllowsTearing,PresentMode,FrameType,CPUStartTime,MsBetweenSimulationStart,MsBetweenPresents,MsBetweenDisplayChange,MsInPresentAPI,MsRenderPresentLatency,MsUntilDisplayed,MsPCLatency,MsCPUBusy,MsCPUWait,MsGPULatency,MsGPUTime,MsGPUBusy,MsGPUWait";

    public static string Older(string app, double frameMs, double renderMs, double gpuMs) =>
        Invariant($"{app},1234,0x1,DXGI,0,0,1,Hardware: Independent Flip,0,1.5,0.1,{frameMs},{renderMs},20,16.6,{gpuMs}");

    public static string Newer(string app, double frameMs, double cpuBusyMs, double cpuWaitMs, double gpuBusyMs, string frameType = "Application") =>
        Invariant($"{app},4321,0x1,DXGI,0,0,1,Hardware: Independent Flip,{frameType},1.5,NA,{frameMs},16.6,0.1,1.0,20,NA,{cpuBusyMs},{cpuWaitMs},0.5,{gpuBusyMs},{gpuBusyMs},0");

    /// <summary>
    /// Feeds the lines through the tracker's PresentMon reader, then takes one sample.
    /// </summary>
    public static void Sample(UltraHUDTracker tracker, IEnumerable<string> lines)
    {
        tracker.FrameReader.Read(new StringReader(string.Join("\n", lines)));
        tracker.Update();
    }

    private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}
