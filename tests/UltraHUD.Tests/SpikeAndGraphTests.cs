/*
 * Feeds newer-format PresentMon lines into UltraHUDTracker and checks spike detection and the
 * graph snapshots. Each Sample call is one update and so one graph point. The header is prepended
 * only to the first batch, because the reader keeps the column layout across reads.
 */
using UltraHUD;
using Xunit;

namespace UltraHUD.Tests;

public class SpikeAndGraphTests
{
    /// <summary>
    /// Each frame is busy for busyMs and waits for frameMs minus busyMs; GPU busy time is also set
    /// to busyMs.
    /// </summary>
    private static IEnumerable<string> Frames(int count, double frameMs, double busyMs) =>
        Enumerable.Range(0, count).Select(_ => PresentMonCsv.Newer("game.exe", frameMs, busyMs, frameMs - busyMs, busyMs));

    [Fact]
    public void ASpikePassesBothThresholdsAndIsClassedByTheGamesBusyTime()
    {
        using var tracker = new UltraHUDTracker(100);
        // The arguments are read as enabled, a 20 ms floor and 150 % of the recent frame time. A
        // frame counts as a spike only when it passes both.
        tracker.ConfigureSpikeDetection(true, 20, 150);

        // 40 ms passes the 20 ms minimum but not 150 % of 30 ms; 18 ms passes 150 % of 10 ms but
        // not the minimum.
        PresentMonCsv.Sample(tracker, Frames(60, 30, 20).Concat(Frames(1, 40, 38)).Prepend(PresentMonCsv.NewerHeader));
        PresentMonCsv.Sample(tracker, Frames(100, 10, 8).Concat(Frames(1, 18, 16)));
        Assert.Equal(0, tracker.Api["present.gamespikes"]!.Value);
        Assert.Equal("—", tracker.Api["present.gamespikes"]!.ValueText);

        // The game was busy for most of the 40 ms: a game spike.
        PresentMonCsv.Sample(tracker, Frames(1, 40, 38));
        // The game waited for most of the 90 ms: a system spike.
        PresentMonCsv.Sample(tracker, Frames(1, 90, 5));
        // With detection off, the 200 ms frame in the fifth sample, index 4, is neither counted
        // nor highlighted.
        tracker.ConfigureSpikeDetection(false, 20, 150);
        PresentMonCsv.Sample(tracker, Frames(1, 200, 190));

        // Counts and the last spike's time are kept per class. 40 ms with 38 ms busy is a game
        // spike; 90 ms with 5 ms busy is a system spike.
        Assert.Equal(1, tracker.Api["present.gamespikes"]!.Value);
        Assert.Equal("40.0 ms", tracker.Api["present.gamespikes"]!.ValueText);
        Assert.Equal(1, tracker.Api["present.sysspikes"]!.Value);
        Assert.Equal("90.0 ms", tracker.Api["present.sysspikes"]!.ValueText);
        // Samples 0 and 1 held no spike, so only the third and fourth samples are highlighted.
        Assert.Equal(new[] { 2, 3 }, tracker.GetGraphSnapshot("ft").HighlightedIndices);
    }

    [Fact]
    public void GraphSnapshotsStartAtZeroOrTheLowestSampleAndAnUnknownKeyIsEmpty()
    {
        using var tracker = new UltraHUDTracker(100);
        PresentMonCsv.Sample(tracker, Frames(10, 10, 5).Prepend(PresentMonCsv.NewerHeader));
        PresentMonCsv.Sample(tracker, Frames(10, 12, 5));

        var fromZero = tracker.GetGraphSnapshot(" FT ", startAtZero: true);
        // One point per sample: 10 ms from the first batch and 12 ms from the second. The padded,
        // upper-case key still matches ft.
        Assert.Equal(new[] { 10.0, 12.0 }, fromZero.Data);
        Assert.Equal((0.0, 12.0), (fromZero.Min, fromZero.Max));
        Assert.Equal(("ms", 2L, 100), (fromZero.Unit, fromZero.SampleCursor, fromZero.SampleIntervalMs));
        Assert.Empty(fromZero.HighlightedIndices);
        // Without startAtZero, the minimum is the lowest sample, 10 ms.
        Assert.Equal(10, tracker.GetGraphSnapshot("ft", startAtZero: false).Min);
        Assert.Equal(2, tracker.GetGraphSnapshot("cpuclk").Data.Length);

        Assert.Empty(tracker.GetGraphSnapshot("nope").Data);
    }
}
