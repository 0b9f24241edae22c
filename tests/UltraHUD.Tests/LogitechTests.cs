/*
 * Runs GHubServer on a device list written to a temp file. It checks that UltraHUDTracker shows
 * each battery as the logi.mouse or logi.headset sensor, and that the mouse falls back to "--"
 * with no value once the server stops. UntilAsync polls the tracker and calls Update between waits
 * so readings are refreshed while the test waits.
 */
using GHub;
using UltraHUD;
using Xunit;

namespace UltraHUD.Tests;

/// <summary>
/// The tracker's Logitech sensors against the G Hub stand-in on ws://localhost:9010.
/// </summary>
[Collection(SessionCollection.Name)]
public class LogitechTests
{
    [Fact]
    public async Task GHubBatteriesBecomeTheMouseAndHeadsetSensorsUntilGHubGoes()
    {
        string devices = Path.GetTempFileName();
        File.WriteAllText(devices, """
            [ { "id": "m1", "extendedDisplayName": "PRO Wireless Gaming Mouse", "state": "ACTIVE", "percentage": 71, "charging": true },
              { "id": "h1", "extendedDisplayName": "G733 Wireless Gaming Headset", "state": "ACTIVE", "percentage": 40, "charging": false } ]
            """);
        using var stop = new CancellationTokenSource();
        var server = GHubServer.RunAsync(devices, stop.Token);
        try
        {
            using var tracker = new UltraHUDTracker(100);
            // Both sensors show "--" until filled, so this waits until each has a reading from G
            // Hub.
            await UntilAsync(tracker, () => tracker.Api["logi.headset"]!.ValueText != "--" && tracker.Api["logi.mouse"]!.ValueText != "--");
            Assert.Equal("PRO Wireless Gaming Mouse 71 % (charging)", tracker.Api["logi.mouse"]!.ValueText);
            Assert.Equal(71, tracker.Api["logi.mouse"]!.Value);
            Assert.Equal("G733 Wireless Gaming Headset 40 %", tracker.Api["logi.headset"]!.ValueText);

            // Cancelling ends GHubServer, and awaiting it makes sure the server is gone before the
            // test waits for the mouse to clear.
            stop.Cancel();
            await server;
            await UntilAsync(tracker, () => tracker.Api["logi.mouse"]!.ValueText == "--");
            Assert.Null(tracker.Api["logi.mouse"]!.Value);
        }
        finally
        {
            // This second Cancel makes a failed assertion still stop the server. Cancelling an
            // already cancelled source does nothing.
            stop.Cancel();
            File.Delete(devices);
        }
    }

    private static async Task UntilAsync(UltraHUDTracker tracker, Func<bool> done)
    {
        // At most 100 rounds of 100 ms, about ten seconds, before the final assertion reports the
        // condition unmet.
        for (int i = 0; i < 100 && !done(); i++)
        {
            await Task.Delay(100);
            tracker.Update();
        }
        Assert.True(done());
    }
}
