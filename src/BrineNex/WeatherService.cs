/*
 * Keeps a per-query cache of current weather and refreshes it in the background. Callers pass a
 * place name or "lat, lon" text to EnsureRefresh, read a copy with GetSnapshot, and get the
 * Updated event after each fetch lands. A fetch resolves the query to coordinates, directly or
 * through the geocoding endpoint, reads the forecast endpoint's current block and stores a fresh
 * snapshot; any failure becomes an error snapshot rather than an exception. All cache access goes
 * through _sync.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace BrineNex;

public sealed class WeatherService : IDisposable
{
    private static readonly HttpClient Client = new()
    {
        Timeout = TimeSpan.FromSeconds(10)
    };

    /// <summary>
    /// Good data is kept 10 minutes; a snapshot carrying an error is retried after 2.
    /// </summary>
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan ErrorRetryInterval = TimeSpan.FromMinutes(2);

    private readonly object _sync = new();
    /// <summary>
    /// Keys are trimmed queries compared case-insensitively, so "Paris" and " paris " share one
    /// entry.
    /// </summary>
    private readonly Dictionary<string, WeatherSnapshot> _cache = new(StringComparer.OrdinalIgnoreCase);
    private bool _disposed;

    public event Action? Updated;

    public WeatherSnapshot? GetSnapshot(string query)
    {
        string normalizedQuery = NormalizeQuery(query);
        if (string.IsNullOrWhiteSpace(normalizedQuery))
            return null;

        lock (_sync)
        {
            // A copy is handed out so callers never touch the cached object; its members are
            // strings and values, so the shallow clone is independent.
            return _cache.TryGetValue(normalizedQuery, out WeatherSnapshot? snapshot)
                ? snapshot.Clone()
                : null;
        }
    }

    public void EnsureRefresh(string query)
    {
        string normalizedQuery = NormalizeQuery(query);
        if (string.IsNullOrWhiteSpace(normalizedQuery) || _disposed)
            return;

        bool shouldRefresh;
        lock (_sync)
        {
            // A first request seeds a placeholder whose LastUpdatedUtc is the default MinValue,
            // which forces the fetch below.
            if (!_cache.TryGetValue(normalizedQuery, out WeatherSnapshot? snapshot))
            {
                snapshot = new WeatherSnapshot
                {
                    Query = normalizedQuery,
                    DisplayName = normalizedQuery
                };
                _cache[normalizedQuery] = snapshot;
            }

            // Example: a good fetch 9 minutes old is kept, one 10 minutes old is refetched; after
            // an error the threshold is 2 minutes. A snapshot already loading is never fetched
            // twice.
            var age = DateTimeOffset.UtcNow - snapshot.LastUpdatedUtc;
            var maxAge = string.IsNullOrWhiteSpace(snapshot.ErrorMessage) ? RefreshInterval : ErrorRetryInterval;
            shouldRefresh = !snapshot.IsLoading &&
                            (snapshot.LastUpdatedUtc == DateTimeOffset.MinValue || age >= maxAge);

            // Set under the lock so concurrent callers skip; it clears when the fetched snapshot,
            // built with IsLoading false, replaces this one.
            if (shouldRefresh)
                snapshot.IsLoading = true;
        }

        if (!shouldRefresh)
            return;

        // The fetch runs off the caller's thread and is not awaited; FetchSnapshotAsync reports
        // errors inside the snapshot instead of throwing.
        _ = Task.Run(async () =>
        {
            WeatherSnapshot updatedSnapshot = await FetchSnapshotAsync(normalizedQuery).ConfigureAwait(false);
            Action? handler;

            lock (_sync)
            {
                _cache[normalizedQuery] = updatedSnapshot;
                // The handler is read under the lock but invoked after it, so subscribers run
                // without holding _sync.
                handler = Updated;
            }

            handler?.Invoke();
        });
    }

    public void Dispose()
    {
        _disposed = true;
    }

    private static async Task<WeatherSnapshot> FetchSnapshotAsync(string query)
    {
        // The timestamp is set up front so error snapshots age too and are retried on the shorter
        // interval.
        var snapshot = new WeatherSnapshot
        {
            Query = query,
            DisplayName = query,
            IsLoading = false,
            LastUpdatedUtc = DateTimeOffset.UtcNow
        };

        try
        {
            (double latitude, double longitude, string resolvedName) = await ResolveLocationAsync(query).ConfigureAwait(false);
            snapshot.DisplayName = resolvedName;

            // Invariant-culture formatting keeps a decimal point in the query string whatever the
            // current culture.
            string url =
                $"{UltraHUD.Properties.Settings.Default.WeatherForecastUrl}?latitude={latitude.ToString(CultureInfo.InvariantCulture)}&longitude={longitude.ToString(CultureInfo.InvariantCulture)}&current=temperature_2m,relative_humidity_2m,weather_code,wind_speed_10m,is_day&temperature_unit=celsius&wind_speed_unit=kmh&timezone=auto";

            using HttpResponseMessage response = await Client.GetAsync(url).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            await using Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using JsonDocument document = await JsonDocument.ParseAsync(stream).ConfigureAwait(false);

            // A missing current block throws into the catch; missing fields inside it read as 0.
            JsonElement current = document.RootElement.GetProperty("current");
            snapshot.TemperatureC = GetDouble(current, "temperature_2m");
            snapshot.HumidityPercent = GetDouble(current, "relative_humidity_2m");
            snapshot.WindSpeedKmh = GetDouble(current, "wind_speed_10m");
            int weatherCode = GetInt(current, "weather_code");
            snapshot.Condition = GetWeatherText(weatherCode);
            snapshot.IsDay = GetInt(current, "is_day") == 1;
            snapshot.ValueText = BuildValueText(snapshot);
        }
        catch (Exception ex)
        {
            // The message is kept for display, and its presence selects the shorter retry
            // interval.
            snapshot.ErrorMessage = ex.Message;
            snapshot.ValueText = "Weather unavailable";
        }

        return snapshot;
    }

    private static async Task<(double Latitude, double Longitude, string ResolvedName)> ResolveLocationAsync(string query)
    {
        // Text like "52.52, 13.4056" skips geocoding and is labelled with up to three decimals:
        // "52.52, 13.406".
        if (TryParseCoordinates(query, out double latitude, out double longitude))
        {
            string label = $"{latitude.ToString("0.###", CultureInfo.InvariantCulture)}, {longitude.ToString("0.###", CultureInfo.InvariantCulture)}";
            return (latitude, longitude, label);
        }

        // Only the first match is requested and used; an empty or absent results array throws.
        string geocodeUrl =
            $"{UltraHUD.Properties.Settings.Default.WeatherGeocodingUrl}?name={Uri.EscapeDataString(query)}&count=1&language=en&format=json";

        using HttpResponseMessage response = await Client.GetAsync(geocodeUrl).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        await using Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using JsonDocument document = await JsonDocument.ParseAsync(stream).ConfigureAwait(false);

        if (!document.RootElement.TryGetProperty("results", out JsonElement results) || results.GetArrayLength() == 0)
            throw new InvalidOperationException("Location not found.");

        JsonElement result = results[0];
        latitude = GetDouble(result, "latitude");
        longitude = GetDouble(result, "longitude");
        string name = result.TryGetProperty("name", out JsonElement nameElement)
            ? nameElement.GetString() ?? query
            : query;
        string country = result.TryGetProperty("country_code", out JsonElement countryElement)
            ? countryElement.GetString() ?? ""
            : "";
        // A country code, when present, is appended, e.g. "Lyon, FR".
        string resolvedName = string.IsNullOrWhiteSpace(country) ? name : $"{name}, {country}";

        return (latitude, longitude, resolvedName);
    }

    private static bool TryParseCoordinates(string value, out double latitude, out double longitude)
    {
        latitude = 0;
        longitude = 0;

        // Exactly two non-empty comma-separated parts must both parse as invariant numbers;
        // "Springfield, US" has two parts but fails and goes to geocoding.
        string[] parts = (value ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length != 2)
            return false;

        return double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out latitude) &&
               double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out longitude);
    }

    /// <summary>
    /// Absent properties read as 0; a present value of another JSON kind throws, which
    /// FetchSnapshotAsync turns into an error snapshot.
    /// </summary>
    private static double GetDouble(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out JsonElement property))
            return 0;

        return property.GetDouble();
    }

    private static int GetInt(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out JsonElement property))
            return 0;

        return property.GetInt32();
    }

    private static string NormalizeQuery(string? query)
    {
        return (query ?? string.Empty).Trim();
    }

    private static string BuildValueText(WeatherSnapshot snapshot)
    {
        // Example: 21.46, 63.4 and 12.6 give "21.5 °C | Partly cloudy | 63% | 13 km/h", formatted
        // in the current culture.
        string temp = $"{snapshot.TemperatureC:0.#} °C";
        string humidity = $"{snapshot.HumidityPercent:0}%";
        string wind = $"{snapshot.WindSpeedKmh:0} km/h";
        return $"{temp} | {snapshot.Condition} | {humidity} | {wind}";
    }

    /// <summary>
    /// Codes not listed map to "Unknown".
    /// </summary>
    private static string GetWeatherText(int weatherCode)
    {
        return weatherCode switch
        {
            0 => "Clear sky",
            1 => "Mostly clear",
            2 => "Partly cloudy",
            3 => "Overcast",
            45 or 48 => "Fog",
            51 or 53 or 55 => "Drizzle",
            56 or 57 => "Freezing drizzle",
            61 or 63 or 65 => "Rain",
            66 or 67 => "Freezing rain",
            71 or 73 or 75 or 77 => "Snow",
            80 or 81 or 82 => "Rain showers",
            85 or 86 => "Snow showers",
            95 => "Thunderstorm",
            96 or 99 => "Thunderstorm hail",
            _ => "Unknown"
        };
    }
}

public sealed class WeatherSnapshot
{
    public string Query { get; set; } = "";

    public string DisplayName { get; set; } = "";

    public string Condition { get; set; } = "";

    public double TemperatureC { get; set; }

    public double HumidityPercent { get; set; }

    public double WindSpeedKmh { get; set; }

    public bool IsDay { get; set; }

    public bool IsLoading { get; set; }

    public DateTimeOffset LastUpdatedUtc { get; set; }

    public string ValueText { get; set; } = "";

    public string ErrorMessage { get; set; } = "";

    public WeatherSnapshot Clone() => (WeatherSnapshot)MemberwiseClone();
}
