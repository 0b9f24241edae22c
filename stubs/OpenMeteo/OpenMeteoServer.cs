// Stand-in for Open-Meteo's geocoding search and current forecast, as WeatherService calls them.
// It serves http://localhost:{port}/ (default 8089):
//   GET /v1/search?name=N&count=C     { results: [ { name, latitude, longitude, country_code } ] },
//                                     the places whose name starts with N (any case), at most C
//   GET /v1/forecast?latitude=..&longitude=..&current=f1,f2,..
//                                     { latitude, longitude, current: { f1, f2, .. } }, the fields
//                                     asked for from the place nearest the coordinates
// Other paths get 404. The places come from a JSON file, read again on every request; its values
// are in the units WeatherService asks for (°C, km/h):
//   [ { "name": "Berlin", "country_code": "DE", "latitude": 52.52, "longitude": 13.41,
//       "current": { "temperature_2m": 21, "relative_humidity_2m": 60, "weather_code": 2,
//                    "wind_speed_10m": 12, "is_day": 1 } } ]
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace OpenMeteo;

public static class OpenMeteoServer
{
    public const int DefaultPort = 8089;

    public static async Task Main(string[] args)
    {
        int port = args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : DefaultPort;
        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
        Console.WriteLine($"Open-Meteo stand-in on http://localhost:{port}/ serving {args[0]}; Ctrl+C ends it.");
        await RunAsync(args[0], port, cts.Token);
    }

    /// <summary>Listens as soon as it is called and serves until <paramref name="ct"/> is cancelled.</summary>
    public static async Task RunAsync(string placesFile, int port, CancellationToken ct)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        using var stop = ct.Register(listener.Stop);
        try
        {
            while (true)
                await RespondAsync(await listener.GetContextAsync(), placesFile);
        }
        catch when (ct.IsCancellationRequested)
        {
        }
    }

    private static async Task RespondAsync(HttpListenerContext context, string placesFile)
    {
        HttpListenerResponse response = context.Response;
        string body = "{}";
        try
        {
            JsonNode? answer = Answer(context.Request, placesFile);
            response.StatusCode = answer == null ? 404 : 200;
            body = answer?.ToJsonString() ?? body;
        }
        catch (Exception ex)
        {
            // A bad places file or request.
            Console.Error.WriteLine("Open-Meteo stand-in: " + ex.Message);
            response.StatusCode = 500;
        }

        response.ContentType = "application/json";
        try
        {
            await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
            response.Close();
        }
        catch (Exception ex) when (ex is HttpListenerException or IOException)
        {
            // The client went away.
        }
    }

    private static JsonNode? Answer(HttpListenerRequest request, string placesFile)
    {
        JsonArray places = JsonNode.Parse(File.ReadAllText(placesFile))!.AsArray();
        var query = request.QueryString;

        if (request.Url?.AbsolutePath == "/v1/search")
        {
            string name = query["name"] ?? "";
            int count = int.TryParse(query["count"], out int c) ? c : 10;
            var results = new JsonArray();
            foreach (JsonNode? place in places)
            {
                if (results.Count >= count || !((string?)place?["name"] ?? "").StartsWith(name, StringComparison.OrdinalIgnoreCase))
                    continue;
                results.Add(new JsonObject
                {
                    ["name"] = place!["name"]?.DeepClone(),
                    ["latitude"] = place["latitude"]?.DeepClone(),
                    ["longitude"] = place["longitude"]?.DeepClone(),
                    ["country_code"] = place["country_code"]?.DeepClone()
                });
            }
            return new JsonObject { ["results"] = results };
        }

        if (request.Url?.AbsolutePath == "/v1/forecast" && places.Count > 0)
        {
            double latitude = double.Parse(query["latitude"]!, CultureInfo.InvariantCulture);
            double longitude = double.Parse(query["longitude"]!, CultureInfo.InvariantCulture);
            JsonNode nearest = places.MinBy(p =>
                Math.Pow((double)p!["latitude"]! - latitude, 2) + Math.Pow((double)p["longitude"]! - longitude, 2))!;

            var current = new JsonObject();
            foreach (string field in (query["current"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                if (nearest["current"]?[field] is JsonNode value)
                    current[field] = value.DeepClone();
            }
            return new JsonObject
            {
                ["latitude"] = latitude,
                ["longitude"] = longitude,
                ["current"] = current
            };
        }

        return null;
    }
}
