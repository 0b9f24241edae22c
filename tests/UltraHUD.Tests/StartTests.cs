/*
 * Checks how TrackerHostProcess reads its command line. --tracker-host selects host mode, and
 * --parent-pid yields the following number, or null when that number is 0 or missing.
 */
using UltraHUD;
using Xunit;

namespace UltraHUD.Tests;

public class StartTests
{
    [Fact]
    public void TrackerHostArgumentsPickTheHostModeAndTheParent()
    {
        string[] args = { "--tracker-host", "--parent-pid", "4242" };

        Assert.True(TrackerHostProcess.IsTrackerHostMode(args));
        Assert.Equal(4242, TrackerHostProcess.GetParentProcessId(args));
    }

    [Fact]
    public void WithoutTheHostFlagTheOverlayStartsAndABadParentIsIgnored()
    {
        Assert.False(TrackerHostProcess.IsTrackerHostMode(Array.Empty<string>()));
        Assert.Null(TrackerHostProcess.GetParentProcessId(new[] { "--tracker-host", "--parent-pid", "0" }));
        Assert.Null(TrackerHostProcess.GetParentProcessId(new[] { "--tracker-host", "--parent-pid" }));
    }
}
