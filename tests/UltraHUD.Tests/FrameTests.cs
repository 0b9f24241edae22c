/*
 * Checks how UltraHUDTracker turns PresentMon CSV rows into frame readings and chooses the game
 * process. Each test builds rows with the PresentMonCsv helpers, feeds them through
 * PresentMonCsv.Sample, then reads the results from tracker.Api by key. GameProcessTests changes
 * the shared Settings.Default process lists and restores them in finally.
 */
using UltraHUD;
using UltraHUD.Properties;
using Xunit;

namespace UltraHUD.Tests;

public class FrameTests
{
    [Fact]
    public void OlderPresentMonColumnsGiveFpsLowsAndFrameTimesHeldThenCleared()
    {
        using var tracker = new UltraHUDTracker(100);
        var lines = new List<string> { PresentMonCsv.OlderHeader };
        // dwm.exe has the most rows here but is not chosen; launcher.exe has fewer rows than
        // game.exe.
        lines.AddRange(Enumerable.Range(0, 300).Select(_ => PresentMonCsv.Older("dwm.exe", 5, 1, 1)));
        lines.AddRange(Enumerable.Range(0, 200).Select(_ => PresentMonCsv.Older("game.exe", 10, 2, 6)));
        // 200 frames of 10 ms plus this 40 ms one make 201 frames in 2040 ms: about 98.5 fps on
        // average and a 10.15 ms frame time, shown as "10.1 ms".
        lines.Add(PresentMonCsv.Older("game.exe", 40, 2, 6));
        lines.AddRange(Enumerable.Range(0, 50).Select(_ => PresentMonCsv.Older("launcher.exe", 16, 1, 1)));

        PresentMonCsv.Sample(tracker, lines);

        Assert.Equal(lines.Count - 1, tracker.GetDiagnosticsSnapshot().LastPresentBatchCount);
        Assert.Equal("game.exe", tracker.CurrentProcessName);
        Assert.Equal("game.exe", tracker.Api["present.game"]!.ValueText);
        // The last second: 40 ms and 96 frames of 10 ms.
        Assert.Equal(97, tracker.Api["present.fps"]!.Value!.Value, 3);
        Assert.Equal(201 * 1000.0 / 2040, tracker.Api["present.avg"]!.Value!.Value, 3);
        // The slowest 1 % of 201 frames is two (40 and 10 ms), the slowest 0.1 % one.
        Assert.Equal(40, tracker.Api["present.low1"]!.Value!.Value, 3);
        // The 0.1 % low is the 40 ms frame alone, 1000 / 40 = 25 fps; the two frames of the 1 %
        // low average 25 ms, which is 40 fps.
        Assert.Equal(25, tracker.Api["present.low01"]!.Value!.Value, 3);
        Assert.Equal(2040 / 201.0, tracker.Api["present.ft"]!.Value!.Value, 3);
        // These asserts read the third Older argument as the wait and the fourth as the GPU time;
        // present.cpu gets no value from these rows.
        Assert.Equal(6, tracker.Api["present.gpu"]!.Value);
        Assert.Equal(2, tracker.Api["present.wait"]!.Value);
        Assert.Null(tracker.Api["present.cpu"]!.Value);
        Assert.Equal("10.1 ms", tracker.Api["present.ft"]!.ValueText);

        // An Update with no new rows keeps the readings and reports an empty batch.
        tracker.Update();
        Assert.Equal(97, tracker.Api["present.fps"]!.Value!.Value, 3);
        Assert.Equal(0, tracker.GetDiagnosticsSnapshot().LastPresentBatchCount);

        // After 1.3 s with no rows, the next Update clears the readings and the game name.
        Thread.Sleep(1300);
        tracker.Update();
        Assert.Null(tracker.Api["present.fps"]!.Value);
        Assert.Equal("", tracker.Api["present.game"]!.ValueText);
        Assert.Equal("", tracker.CurrentProcessName);
    }

    [Fact]
    public void GeneratedFramesCountOnlyWhenIncluded()
    {
        using var tracker = new UltraHUDTracker(100);
        var lines = new List<string> { PresentMonCsv.NewerHeader };
        for (int i = 0; i < 100; i++)
        {
            // Each pair is a generated 8 ms frame marked "AMD_AFMF" and then a game frame of 8 ms;
            // counting both gives 1000 / 8 = 125 fps.
            lines.Add(PresentMonCsv.Newer("game.exe", 8, 0, 0, 0, "AMD_AFMF"));
            lines.Add(PresentMonCsv.Newer("game.exe", 8, 5, 3, 7));
        }

        tracker.ConfigureGeneratedFrameHandling(true);
        PresentMonCsv.Sample(tracker, lines);
        Assert.Equal(125, tracker.Api["present.fps"]!.Value!.Value, 3);

        // Left out, a generated frame's time goes to the game's next frame.
        tracker.ConfigureGeneratedFrameHandling(false);
        // This batch leaves out the header row. With generated frames left out, each game frame
        // lasts 8 + 8 = 16 ms, so 1000 / 16 = 62.5 fps.
        PresentMonCsv.Sample(tracker, lines.Skip(1));
        Assert.Equal(62.5, tracker.Api["present.fps"]!.Value!.Value, 3);
        Assert.Equal(16, tracker.Api["present.ft"]!.Value);
        Assert.Equal(5, tracker.Api["present.cpu"]!.Value);
        Assert.Equal(3, tracker.Api["present.cpuwait"]!.Value);
        Assert.Equal(7, tracker.Api["present.gpu"]!.Value);
    }
}

/// <summary>
/// Tests in one xUnit collection never run in parallel, so the Settings.Default changes below don't
/// overlap the collection's other tests.
/// </summary>
[Collection(SessionCollection.Name)]
public class GameProcessTests
{
    [Fact]
    public void AListedGameWinsAndSystemAndIgnoredProcessesAreNeverTheGame()
    {
        try
        {
            // "Small.exe" still picks small.exe, so listed names match in any case, and "browser"
            // without ".exe" still excludes browser.exe.
            Settings.Default.CustomGameProcesses = "Small.exe";
            Settings.Default.CustomIgnoredProcesses = "browser; player.exe";
            using var tracker = new UltraHUDTracker(100);
            var lines = new List<string> { PresentMonCsv.OlderHeader };
            lines.AddRange(Enumerable.Range(0, 100).Select(_ => PresentMonCsv.Older("browser.exe", 5, 1, 1)));
            lines.AddRange(Enumerable.Range(0, 90).Select(_ => PresentMonCsv.Older("player.exe", 5, 1, 1)));
            lines.AddRange(Enumerable.Range(0, 80).Select(_ => PresentMonCsv.Older("dwm.exe", 5, 1, 1)));
            lines.AddRange(Enumerable.Range(0, 70).Select(_ => PresentMonCsv.Older("busy.exe", 5, 1, 1)));

            PresentMonCsv.Sample(tracker, lines);
            // With browser.exe and player.exe ignored and dwm.exe passed over, busy.exe wins with
            // 70 rows.
            Assert.Equal("busy.exe", tracker.CurrentProcessName);

            lines.Add(PresentMonCsv.Older("small.exe", 30, 1, 1));
            PresentMonCsv.Sample(tracker, lines.Skip(1));
            // One row of the listed game outweighs the 70 rows of busy.exe.
            Assert.Equal("small.exe", tracker.CurrentProcessName);
            Assert.Equal(30, tracker.Api["present.ft"]!.Value);
        }
        finally
        {
            // Resets both lists to empty so that later tests start from them.
            Settings.Default.CustomGameProcesses = "";
            Settings.Default.CustomIgnoredProcesses = "";
        }
    }
}
