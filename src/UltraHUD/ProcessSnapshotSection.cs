/*
 * Holds a labelled snapshot of ranked per-process usage rows whose figures are already formatted
 * as display text. Clone gives a copy with a new entry list and new entry objects, so changing the
 * copy's list or rows leaves the source section unchanged.
 */
using System.Collections.Generic;
using System.Linq;

namespace UltraHUD
{
    public sealed class ProcessSnapshotSection
    {
        public string Stage { get; set; } = "";
        public string Time { get; set; } = "";
        public List<ProcessSnapshotEntryViewModel> Entries { get; set; } = new();

        public ProcessSnapshotSection Clone()
        {
            return new ProcessSnapshotSection
            {
                Stage = Stage,
                Time = Time,
                Entries = Entries.Select(entry => entry.Clone()).ToList()
            };
        }
    }

    public sealed class ProcessSnapshotEntryViewModel
    {
        public int Rank { get; set; }
        public string Name { get; set; } = "";
        public string CpuText { get; set; } = "n/a";
        public string GpuText { get; set; } = "0,0 %";
        public string MemoryText { get; set; } = "";

        /// <summary>
        /// Every member is an int or a string, so this field-by-field copy shares no mutable state
        /// with the source entry.
        /// </summary>
        public ProcessSnapshotEntryViewModel Clone()
        {
            return new ProcessSnapshotEntryViewModel
            {
                Rank = Rank,
                Name = Name,
                CpuText = CpuText,
                GpuText = GpuText,
                MemoryText = MemoryText
            };
        }
    }
}
