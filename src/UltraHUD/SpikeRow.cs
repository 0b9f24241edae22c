/*
 * Stores one recorded frame-spike sample: timing and FPS figures, CPU and GPU load, temperature
 * and clock readings, plus memory and disk values kept as preformatted strings.
 */
using System;
using System.Runtime.CompilerServices;

namespace UltraHUD
{
    /// <summary>Stuttering / frame-spike history entry.</summary>
    public sealed class SpikeRow
    {
        public string Time { get; set; } = "";
        public TimeSpan TimeValue { get; set; }
        public TimeSpan HardwareTime { get; set; }
        public int Fps { get; set; }
        public double Frametime { get; set; }
        public double GpuTime { get; set; }
        public double CpuTime { get; set; }
        public double RenderWait { get; set; }
        public double CpuLoad { get; set; }
        public double CpuTemp { get; set; }
        public double CpuClk { get; set; }
        public string RamUsed { get; set; } = "";
        public string VramUsed { get; set; } = "";
        public double GpuLoad { get; set; }
        public double GpuTemp { get; set; }
        public double GpuClk { get; set; }
        public string DiskC { get; set; } = "";
        public string DiskD { get; set; } = "";
        public bool IsPeak { get; set; }

        public SpikeRow Clone()
        {
            // MemberwiseClone is a shallow copy, which is enough here because every member is a
            // value type or an immutable string, so the copy shares nothing mutable.
            return (SpikeRow)MemberwiseClone();
        }
    }
}
