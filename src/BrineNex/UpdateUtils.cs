/*
 * Hardware helpers: a LibreHardwareMonitor visitor that refreshes every hardware node, and a Win32
 * query for physical RAM use.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using LibreHardwareMonitor.Hardware;

namespace BrineNex;

internal sealed class UpdateVisitor : IVisitor
{
    public void VisitComputer(IComputer computer)
    {
        computer.Traverse(this);
    }

    public void VisitHardware(IHardware hardware)
    {
        // Each node is updated before its sub-hardware is visited, so one traversal refreshes the
        // whole tree; sensors and parameters need no work here.
        hardware.Update();
        foreach (IHardware subHardware in hardware.SubHardware)
            subHardware.Accept(this);
    }

    public void VisitSensor(ISensor sensor)
    {
    }

    public void VisitParameter(IParameter parameter)
    {
    }
}

internal static class WinMem
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

    public static (double UsedGB, double TotalGB, int PercentUsed) GetPhysicalRam()
    {
        var memStatus = new MEMORYSTATUSEX();
        // GlobalMemoryStatusEx requires dwLength to hold the struct size before the call.
        memStatus.dwLength = (uint)Marshal.SizeOf(memStatus);

        // On failure all three values are zero.
        if (!GlobalMemoryStatusEx(ref memStatus))
            return (0, 0, 0);

        // Bytes to GiB, e.g. 17179869184 total bytes gives 16.0; used is total minus available,
        // and the percent is the system's dwMemoryLoad.
        double totalGB = (double)memStatus.ullTotalPhys / (1024 * 1024 * 1024);
        double availGB = (double)memStatus.ullAvailPhys / (1024 * 1024 * 1024);
        double usedGB = totalGB - availGB;

        return (usedGB, totalGB, (int)memStatus.dwMemoryLoad);
    }
}
