/*
 * Checks that a tracker update fills every sensor key the program reads, raises Updated once per
 * call and feeds CPU load into the cpu graph. It also checks that the chosen primary GPU is saved
 * in Settings and read back by a new tracker. The GPU test writes shared settings, so it sits in
 * the Session collection and clears the setting in finally.
 */
using UltraHUD;
using UltraHUD.Properties;
using Xunit;

namespace UltraHUD.Tests;

public class SensorTests
{
    /// <summary>
    /// Each key here must be in the Api snapshot after an update. Extra keys pass, since only this
    /// list minus the snapshot is checked.
    /// </summary>
    private static readonly string[] KeysTheProgramReads =
    {
        "cpu.load", "gpu.load", "ram.pct", "vram.pct", "present.gamespikes", "present.sysspikes", "cpu.clk", "gpu.clk",
        "cpu.temp", "gpu.temp", "cpu.power", "gpu.power", "cpu.fan", "gpu.fan", "present.fps", "present.avg",
        "present.low1", "present.low01", "present.ft", "present.gpu", "present.cpu", "present.cpuwait", "present.wait",
        "present.game", "ultrahud", "logi.headset", "logi.mouse", "net.down", "net.up", "sys.time"
    };

    [Fact]
    public void AnUpdateWritesEverySensorWithTheCpuLoadFromTheComputer()
    {
        using var tracker = new UltraHUDTracker(100);
        int updates = 0;
        tracker.Updated += () => updates++;

        tracker.Update();
        // Spaces the two updates by 100 ms, the same interval passed to the tracker.
        Thread.Sleep(100);
        tracker.Update();

        Assert.Equal(2, updates);
        Assert.Empty(KeysTheProgramReads.Except(tracker.Api.SnapshotItems().Select(item => item.Key)));
        Assert.InRange(tracker.Api["cpu.load"]!.Value!.Value, 0, 100);
        // The graph's last point holds the same load, compared to three decimal places.
        Assert.Equal(tracker.Api["cpu.load"]!.Value!.Value, tracker.GetGraphSnapshot("cpu").Data[^1], 3);
        // No kernel32 here: RAM has no reading, and no exception.
        Assert.Null(tracker.Api["ram.pct"]!.Value);
    }
}

[Collection(SessionCollection.Name)]
public class PrimaryGpuSettingTests
{
    [Fact]
    public void TheChosenGpuIsSavedAndReadBackWithItsName()
    {
        try
        {
            // Id and name are stored together in the single PrimaryGpuId setting, which a new
            // tracker splits back into both.
            UltraHUDTracker.WritePrimaryGpuPreference("/gpu-nvidia/0", "GeForce RTX");
            using (var tracker = new UltraHUDTracker(100))
                Assert.Equal(("/gpu-nvidia/0", "GeForce RTX"), (tracker.PrimaryGpuId, tracker.PrimaryGpuName));

            // The host's set-primary-gpu route may get a saved setting as the id.
            UltraHUDTracker.ParsePrimaryGpuSetting(Settings.Default.PrimaryGpuId, out var id, out var name);
            Assert.Equal(("/gpu-nvidia/0", "GeForce RTX"), (id, name));
            // A bare id with nothing stored after it parses to an empty name.
            UltraHUDTracker.ParsePrimaryGpuSetting("/gpu-amd/1", out id, out name);
            Assert.Equal(("/gpu-amd/1", ""), (id, name));

            // An empty id clears the choice and drops the name passed with it. The new tracker
            // then has no active GPU either.
            UltraHUDTracker.WritePrimaryGpuPreference("", "GeForce RTX");
            using (var tracker = new UltraHUDTracker(100))
                Assert.Equal(("", "", ""), (tracker.PrimaryGpuId, tracker.PrimaryGpuName, tracker.ActiveGpuId));
        }
        finally
        {
            Settings.Default.PrimaryGpuId = "";
        }
    }
}
