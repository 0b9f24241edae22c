using BrineNex;

namespace UltraHUD;

/// <summary>
/// The services that App creates at the overlay's start and the windows share.
/// </summary>
public static class AppServices
{
    public static ITrackerService Tracker { get; set; } = null!;
    public static WeatherService Weather { get; set; } = null!;
}
