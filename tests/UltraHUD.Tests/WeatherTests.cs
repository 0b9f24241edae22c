/*
 * Runs OpenMeteoServer at a free loopback port on a one-place list held in a temp file, and points
 * WeatherService's forecast and geocoding settings at it. It then checks a place name, raw
 * coordinates and an unknown place. The constructor keeps the old URLs, and Dispose restores them,
 * stops the server and deletes the file. The Session collection keeps the changed settings from
 * reaching other tests.
 */
using System.Net;
using System.Net.Sockets;
using BrineNex;
using OpenMeteo;
using UltraHUD.Properties;
using Xunit;

namespace UltraHUD.Tests;

/// <summary>
/// WeatherService against the Open-Meteo stand-in, which the settings point at.
/// </summary>
[Collection(SessionCollection.Name)]
public sealed class WeatherTests : IDisposable
{
    private readonly string _forecastUrl = Settings.Default.WeatherForecastUrl;
    private readonly string _geocodingUrl = Settings.Default.WeatherGeocodingUrl;
    private readonly string _placesFile = Path.GetTempFileName();
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _server;

    public WeatherTests()
    {
        File.WriteAllText(_placesFile, """
            [ { "name": "Berlin", "country_code": "DE", "latitude": 52.52, "longitude": 13.41,
                "current": { "temperature_2m": 21, "relative_humidity_2m": 60, "weather_code": 2,
                             "wind_speed_10m": 12, "is_day": 1 } } ]
            """);
        // Binding port 0 lets the system choose a free port. The listener is stopped at once so
        // the server can bind that port itself.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server = OpenMeteoServer.RunAsync(_placesFile, port, _stop.Token);
        Settings.Default.WeatherForecastUrl = $"http://localhost:{port}/v1/forecast";
        Settings.Default.WeatherGeocodingUrl = $"http://localhost:{port}/v1/search";
    }

    [Fact]
    public async Task PlaceNameGivesOneLineOfCurrentWeather()
    {
        // The lookup ignores case, and weather code 2 is shown as Partly cloudy.
        WeatherSnapshot snapshot = await FetchAsync("berlin");
        Assert.Equal("Berlin, DE", snapshot.DisplayName);
        Assert.Equal("21 °C | Partly cloudy | 60% | 12 km/h", snapshot.ValueText);
        Assert.True(snapshot.IsDay);
    }

    [Fact]
    public async Task CoordinatesNeedNoSearch()
    {
        // Coordinates are trimmed and used as the display name with no geocoding search.
        WeatherSnapshot snapshot = await FetchAsync(" 52.52, 13.41 ");
        Assert.Equal("52.52, 13.41", snapshot.DisplayName);
        Assert.Equal("21 °C | Partly cloudy | 60% | 12 km/h", snapshot.ValueText);
    }

    [Fact]
    public async Task UnknownPlaceIsUnavailable()
    {
        WeatherSnapshot snapshot = await FetchAsync("Atlantis");
        Assert.Equal("Weather unavailable", snapshot.ValueText);
        Assert.Equal("Location not found.", snapshot.ErrorMessage);
    }

    private static async Task<WeatherSnapshot> FetchAsync(string query)
    {
        using var weather = new WeatherService();
        var updated = new TaskCompletionSource();
        // TrySetResult is used because Updated may fire more than once; only the first call
        // completes the wait.
        weather.Updated += () => updated.TrySetResult();
        weather.EnsureRefresh(query);
        // Throws a timeout after ten seconds if no update arrives.
        await updated.Task.WaitAsync(TimeSpan.FromSeconds(10));
        return weather.GetSnapshot(query)!;
    }

    public void Dispose()
    {
        Settings.Default.WeatherForecastUrl = _forecastUrl;
        Settings.Default.WeatherGeocodingUrl = _geocodingUrl;
        _stop.Cancel();
        // Waits up to five seconds for the server to finish before the file it reads is deleted.
        _server.Wait(TimeSpan.FromSeconds(5));
        File.Delete(_placesFile);
    }
}
