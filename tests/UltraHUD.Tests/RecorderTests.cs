/*
 * Checks the tracker's recorder: one CSV per recording under Documents/UltraHUD, with rows chosen
 * by the log mode. A recording ends either through StopRecorder or when its duration has passed at
 * the next Update. Each test points HOME at a new temporary folder, which .NET uses to find
 * Documents, and Dispose restores the old value. The Session collection keeps these environment
 * changes from overlapping other tests.
 */
using UltraHUD;
using Xunit;

namespace UltraHUD.Tests;

/// <summary>
/// The recorder writes under the user's Documents, which .NET finds through HOME here.
/// </summary>
[Collection(SessionCollection.Name)]
public sealed class RecorderTests : IDisposable
{
    /// <summary>
    /// Field initialisers run before the constructor, so this captures HOME before it is
    /// overwritten. It may be null, and writing null back in Dispose removes the variable.
    /// </summary>
    private readonly string? _home = Environment.GetEnvironmentVariable("HOME");
    private readonly string _folder = Directory.CreateTempSubdirectory("ultrahud-home-").FullName;

    public RecorderTests() => Environment.SetEnvironmentVariable("HOME", _folder);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", _home);
        Directory.Delete(_folder, true);
    }

    [Theory]
    [InlineData(LogOutputMode.Frame, true, false)]
    [InlineData(LogOutputMode.Hardware, false, true)]
    [InlineData(LogOutputMode.Both, true, true)]
    public void EachModeWritesItsRowsUntilStoppedEarly(LogOutputMode mode, bool frameRows, bool sensorRows)
    {
        Directory.CreateDirectory(Path.Combine(_folder, "Documents"));
        using var tracker = new UltraHUDTracker(100);

        // A second start while one is running returns false, and the end time lies about five
        // minutes ahead.
        Assert.True(tracker.StartRecorder(TimeSpan.FromMinutes(5), mode));
        Assert.False(tracker.StartRecorder(TimeSpan.FromMinutes(5), mode));
        Assert.True(tracker.RecorderEndsAt > DateTime.Now.AddMinutes(4));
        PresentMonCsv.Sample(tracker, new[] { PresentMonCsv.OlderHeader, PresentMonCsv.Older("game.exe", 10, 2, 6) });
        // The second sample arrives after the stop, so Frame and Both modes expect exactly one
        // frame row.
        tracker.StopRecorder();
        PresentMonCsv.Sample(tracker, new[] { PresentMonCsv.Older("game.exe", 10, 2, 6) });

        Assert.False(tracker.IsRecorderActive);
        Assert.Null(tracker.RecorderEndsAt);
        // Single also asserts that the whole recording wrote just one file.
        var lines = File.ReadAllLines(Directory.GetFiles(Path.Combine(_folder, "Documents", "UltraHUD")).Single());
        Assert.Equal(frameRows, lines[0].Contains("FrameTimeMs"));
        Assert.Equal(sensorRows, lines[0].Contains("CpuLoad"));
        Assert.Equal(frameRows ? 1 : 0, lines.Count(line => line.StartsWith("frame,")));
        Assert.Equal(sensorRows, lines.Any(line => line.StartsWith("sensor,")));
        // Every row, frame or sensor, has as many comma-separated fields as the header.
        Assert.All(lines, line => Assert.Equal(lines[0].Split(',').Length, line.Split(',').Length));
    }

    [Fact]
    public void ARecordingEndsAtItsTimeAndDoesNotBeginWithoutAFile()
    {
        using var tracker = new UltraHUDTracker(100);
        // Documents does not exist yet, so starting fails instead of creating it.
        Assert.False(tracker.StartRecorder(TimeSpan.FromMinutes(1), LogOutputMode.Both));

        Directory.CreateDirectory(Path.Combine(_folder, "Documents"));
        Assert.True(tracker.StartRecorder(TimeSpan.FromMilliseconds(20), LogOutputMode.Frame));
        // Sleeping past the 20 ms duration means the next Update finds the end time passed and
        // stops the recording.
        Thread.Sleep(50);
        tracker.Update();
        Assert.False(tracker.IsRecorderActive);
    }

    [Fact]
    public void ModeNamesAreReadInAnyCaseAndAnythingElseIsBoth()
    {
        Assert.Equal(LogOutputMode.Frame, UltraHUDTracker.ParseLogOutputMode("frame"));
        Assert.Equal(LogOutputMode.Hardware, UltraHUDTracker.ParseLogOutputMode(" HARDWARE "));
        // A number is not read as an enum value: "7" falls back to Both like any unknown name.
        Assert.Equal(LogOutputMode.Both, UltraHUDTracker.ParseLogOutputMode("7"));
        Assert.Equal(LogOutputMode.Both, UltraHUDTracker.ParseLogOutputMode("video"));
    }
}
