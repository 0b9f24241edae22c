/*
 * Lists the frame-timing values and the CPU and GPU hardware readings that can be compared.
 */
namespace UltraHUD
{
    internal enum CompareMetric
    {
        Frametime,
        Fps,
        GpuTime,
        CpuTime,
        CpuLoad,
        CpuTemp,
        CpuClock,
        GpuLoad,
        GpuTemp,
        GpuClock
    }
}
