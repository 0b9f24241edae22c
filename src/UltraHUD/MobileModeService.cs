/*
 * Runs a small HTTP/1.1 server on a raw TcpListener so that a phone on the local network can watch
 * live sensor readings from this PC. Start finds a free port and launches the accept loop, then
 * creates a fresh four-digit PIN, a bearer token and the URL to display. Stop clears all of these
 * and cancels the loop. Each connection gets one request and is then closed. GET / returns a
 * self-contained page whose script posts the PIN to /api/auth, keeps the returned token in session
 * storage, and polls /api/live every 700 ms with it. The PIN, token and failed-attempt count are
 * static state shared between the caller of Start/Stop and the connection tasks.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;

namespace UltraHUD;

public static class MobileModeService
{
    /// <summary>
    /// First port tried. FindAvailablePort walks upward from here, so with 12 attempts the server
    /// always ends up on a port from 38765 through 38776.
    /// </summary>
    private const int DefaultPort = 38765;
    private const int MaxPortAttempts = 12;
    /// <summary>
    /// Largest Content-Length, in characters, that ReadRequestBodyAsync will read. A missing or
    /// larger length yields an empty body, which then fails JSON parsing in TryAuthorize.
    /// </summary>
    private const int MaxRequestBodyLength = 1024;
    /// <summary>
    /// Number of wrong PINs accepted per server start before TryAuthorize refuses every submission,
    /// including the correct one.
    /// </summary>
    private const int MaxPinAttempts = 5;
    /// <summary>
    /// Serializes the check-and-increment of _failedPinAttempts, because connections are handled on
    /// parallel thread-pool tasks.
    /// </summary>
    private static readonly object PinAttemptLock = new();

    /// <summary>
    /// True only between a successful Start and the next Stop. Start returns immediately while it
    /// is set, so a second Start keeps the existing PIN and token.
    /// </summary>
    private static bool _isRunning;
    private static TcpListener? _listener;
    private static CancellationTokenSource? _serverCancellation;
    private static Task? _serverTask;
    /// <summary>
    /// Kept so that BuildMobileHtml can show a loopback URL with the right port when _localUrl is
    /// null.
    /// </summary>
    private static int _listeningPort;
    private static string? _localUrl;
    private static string? _activePin;
    /// <summary>
    /// A GUID in "N" format (32 hex digits without dashes). /api/auth hands it out, and /api/live
    /// requires it as a Bearer value.
    /// </summary>
    private static string? _authToken;
    /// <summary>
    /// Reset to 0 only by Start. Stop leaves it unchanged.
    /// </summary>
    private static int _failedPinAttempts;

    public static bool IsRunning => _isRunning;
    public static string? CurrentUrl => _localUrl;
    public static string? CurrentPin => _activePin;

    /// <summary>
    /// Raised with true after a successful Start, and with false at the end of every Stop that had
    /// state to tear down. Handlers run on the thread that called Start or Stop.
    /// </summary>
    public static event Action<bool>? RunningChanged;

    /// <summary>
    /// Returns true if the server is already running or starts now. On any failure it tears down
    /// partial state through Stop, shows a warning box with the exception message, and returns
    /// false.
    /// </summary>
    public static bool Start()
    {
        if (_isRunning) return true;

        try
        {
            // Throws InvalidOperationException when all 12 candidates fail to bind; that exception
            // lands in the catch below.
            var port = FindAvailablePort(DefaultPort, MaxPortAttempts);
            // IPAddress.Any binds every IPv4 interface, so devices on the LAN can connect, not
            // only this machine.
            _listener = new TcpListener(IPAddress.Any, port);
            _listener.Start();

            _listeningPort = port;
            _serverCancellation = new CancellationTokenSource();
            // The loop is running before the PIN and token exist. Until they are assigned below,
            // TryAuthorize and IsAuthorized return false, because both reject a null or whitespace
            // value.
            _serverTask = Task.Run(() => RunServerLoopAsync(_serverCancellation.Token));

            // A restart brings a new PIN, a new token and a full attempt budget. A token stored by
            // the page from an earlier run then gets a 401, and the page shows the PIN prompt
            // again.
            _failedPinAttempts = 0;
            _activePin = GeneratePin();
            _authToken = Guid.NewGuid().ToString("N");
            _localUrl = BuildMobileUrl(port);
            _isRunning = true;

            RunningChanged?.Invoke(true);
            return true;
        }
        catch (Exception ex)
        {
            // If the listener or cancellation source was created before the failure, Stop releases
            // it and also raises RunningChanged(false). If nothing was created, Stop's guard makes
            // this call a no-op.
            Stop();
            MessageBox.Show(
                "The local mobile server could not be started.\n\n" + ex.Message,
                "UltraHUD Mobile",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// Idempotent: returns at once when nothing is running or allocated. Otherwise it clears the
    /// URL, PIN and token first, so requests already in flight stop authorizing. It then cancels
    /// the loop and stops the listener, swallowing errors from either, disposes the token source,
    /// and raises RunningChanged(false).
    /// </summary>
    public static void Stop()
    {
        if (!_isRunning && _listener == null && _serverCancellation == null)
            return;

        _isRunning = false;
        _localUrl = null;
        _activePin = null;
        _authToken = null;

        // Cancelling makes the pending AcceptTcpClientAsync end with OperationCanceledException,
        // and stopping the listener also aborts it. Either way the accept loop exits.
        try { _serverCancellation?.Cancel(); } catch { }
        try { _listener?.Stop(); } catch { }

        _listener = null;
        _serverCancellation?.Dispose();
        _serverCancellation = null;
        _serverTask = null;
        _listeningPort = 0;
        RunningChanged?.Invoke(false);
    }

    /// <summary>
    /// Accept loop. Each connection is handed to its own pool task without awaiting it, so a slow
    /// client never delays the next accept. Cancellation or a disposed listener ends the loop. Any
    /// other accept error disposes the client, if one exists, and the loop keeps listening.
    /// </summary>
    private static async Task RunServerLoopAsync(CancellationToken cancellationToken)
    {
        // Start assigns _listener before it launches this task.
        if (_listener == null) return;

        while (!cancellationToken.IsCancellationRequested)
        {
            TcpClient? client = null;
            try
            {
                client = await _listener.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false);
                // Fire-and-forget: HandleClientAsync owns the client and closes it on every exit
                // path.
                _ = Task.Run(() => HandleClientAsync(client, cancellationToken), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch
            {
                // client is still null when the accept itself threw, so this only disposes a
                // connection that was already accepted.
                try { client?.Dispose(); } catch { }
            }
        }
    }

    /// <summary>
    /// Serves exactly one request per connection, parsing the request line and headers by hand;
    /// every response says Connection: close. Routes are POST /api/auth, and GET for /,
    /// /index.html, /api/live (bearer token required) and /favicon.ico. Other methods get 405 and
    /// other paths get 404. Any exception, including cancellation, is swallowed and the connection
    /// is closed.
    /// </summary>
    private static async Task HandleClientAsync(TcpClient client, CancellationToken cancellationToken)
    {
        // Disposes the client on every exit. The Close in the finally block does the same job a
        // second time.
        using var _ = client;

        try
        {
            using var stream = client.GetStream();
            // leaveOpen keeps the stream usable for WriteResponseAsync, which writes raw bytes.
            // The reader's 1024-byte buffer may already hold body bytes read past the headers, so
            // the body must be read through this same reader and not straight from the stream.
            using var reader = new StreamReader(stream, Encoding.ASCII, detectEncodingFromByteOrderMarks: false, bufferSize: 1024, leaveOpen: true);

            // WaitAsync lets Stop abandon a read from a silent client. ReadLineAsync returns null
            // at end of stream; null counts as whitespace, so the handler ends without sending a
            // response.
            var requestLine = await reader.ReadLineAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(requestLine))
                return;

            // For example, "GET /api/live?x=1 HTTP/1.1" splits into method, target and version.
            // The version is never used.
            var requestParts = requestLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (requestParts.Length < 2)
            {
                await WriteResponseAsync(stream, "400 Bad Request", "text/plain", Encoding.UTF8.GetBytes("Bad Request"), cancellationToken).ConfigureAwait(false);
                return;
            }

            var method = requestParts[0];
            var rawPath = requestParts[1];
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            while (true)
            {
                var headerLine = await reader.ReadLineAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
                // A blank line ends the headers, and so does null if the client closes the
                // connection early.
                if (string.IsNullOrEmpty(headerLine))
                    break;

                var separatorIndex = headerLine.IndexOf(':');
                // Lines with no colon, or with the colon at index 0, are skipped. A repeated
                // header keeps its last value, because the dictionary entry is overwritten.
                if (separatorIndex <= 0)
                    continue;

                var headerName = headerLine[..separatorIndex].Trim();
                var headerValue = headerLine[(separatorIndex + 1)..].Trim();
                // Header names are compared case-insensitively, so the lookups for "Authorization"
                // and "Content-Length" match any casing the client sends.
                headers[headerName] = headerValue;
            }

            // Drops the query string, so "/api/live?t=5" routes as "/api/live".
            var path = rawPath.Split('?', 2)[0];

            // Checked before the GET-only filter below, because this is the only POST route.
            if (string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase)
                && string.Equals(path, "/api/auth", StringComparison.OrdinalIgnoreCase))
            {
                var requestBody = await ReadRequestBodyAsync(reader, headers, cancellationToken).ConfigureAwait(false);
                // On success the reply carries the current token, or an empty string if Stop
                // cleared it in the meantime.
                if (TryAuthorize(requestBody))
                {
                    var okJson = JsonSerializer.SerializeToUtf8Bytes(new
                    {
                        token = _authToken ?? "",
                        ok = true
                    });

                    await WriteResponseAsync(stream, "200 OK", "application/json", okJson, cancellationToken).ConfigureAwait(false);
                    return;
                }

                // A wrong PIN, bad JSON, an empty body and a spent attempt budget all produce this
                // same 401. The page shows its "PIN incorrect" message for any non-2xx status.
                var failJson = JsonSerializer.SerializeToUtf8Bytes(new { ok = false });
                await WriteResponseAsync(stream, "401 Unauthorized", "application/json", failJson, cancellationToken).ConfigureAwait(false);
                return;
            }

            if (!string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase))
            {
                await WriteResponseAsync(stream, "405 Method Not Allowed", "text/plain", Encoding.UTF8.GetBytes("Method Not Allowed"), cancellationToken).ConfigureAwait(false);
                return;
            }

            // The root path is matched ordinally. The other routes ignore case.
            if (string.Equals(path, "/", StringComparison.Ordinal) ||
                string.Equals(path, "/index.html", StringComparison.OrdinalIgnoreCase))
            {
                // The page is built fresh for each request, so it always shows the current URL.
                var html = Encoding.UTF8.GetBytes(BuildMobileHtml());
                await WriteResponseAsync(stream, "200 OK", "text/html", html, cancellationToken).ConfigureAwait(false);
                return;
            }

            if (string.Equals(path, "/api/live", StringComparison.OrdinalIgnoreCase))
            {
                // A missing, malformed or outdated bearer token gets 401. On a 401 the page script
                // deletes its stored token and shows the PIN prompt again.
                if (!IsAuthorized(headers))
                {
                    await WriteResponseAsync(stream, "401 Unauthorized", "application/json", Encoding.UTF8.GetBytes("{\"ok\":false}"), cancellationToken).ConfigureAwait(false);
                    return;
                }

                var payload = BuildLivePanelPayload(AppServices.Tracker.Api);
                // The camel-case policy turns CpuLoad into cpuLoad, which is the name the page
                // script reads. Missing readings are written as null, and the script's formatters
                // display them as 0 or "--".
                var json = JsonSerializer.SerializeToUtf8Bytes(payload, new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                });
                await WriteResponseAsync(stream, "200 OK", "application/json", json, cancellationToken).ConfigureAwait(false);
                return;
            }

            if (string.Equals(path, "/favicon.ico", StringComparison.OrdinalIgnoreCase))
            {
                // Answers the browser's automatic icon request with an empty 204 instead of a 404.
                await WriteResponseAsync(stream, "204 No Content", "image/x-icon", Array.Empty<byte>(), cancellationToken).ConfigureAwait(false);
                return;
            }

            await WriteResponseAsync(stream, "404 Not Found", "text/plain", Encoding.UTF8.GetBytes("Not Found"), cancellationToken).ConfigureAwait(false);
        }
        catch
        {
        }
        finally
        {
            // Closes the connection even when the response was written successfully, matching the
            // Connection: close header.
            try { client.Close(); } catch { }
        }
    }

    /// <summary>
    /// Returns true only when a PIN is active, the body is a JSON object with a string "pin", the
    /// attempt budget is not spent, and the trimmed PIN matches, so " 0420 " matches a PIN of
    /// "0420". An empty body makes JsonDocument.Parse throw. A non-object root, or a pin that is
    /// not a string, makes the element accessors throw. All of these reach the catch below.
    /// </summary>
    private static bool TryAuthorize(string requestBody)
    {
        if (string.IsNullOrWhiteSpace(_activePin))
            return false;

        try
        {
            using var doc = JsonDocument.Parse(requestBody);
            if (!doc.RootElement.TryGetProperty("pin", out var pinElement))
                return false;

            var submittedPin = pinElement.GetString()?.Trim() ?? "";
            // After MaxPinAttempts wrong PINs the PIN is spent: no PIN unlocks until the server is
            // started again, with a new PIN.
            lock (PinAttemptLock)
            {
                if (_failedPinAttempts >= MaxPinAttempts)
                    return false;
                // Compared ordinally. Each mismatch uses one attempt, and a match does not reset
                // the counter. Example: after five wrong PINs the count is 5, and a sixth request
                // fails even with the correct PIN.
                if (string.Equals(submittedPin, _activePin, StringComparison.Ordinal))
                    return true;
                _failedPinAttempts++;
                return false;
            }
        }
        catch
        {
            // Parse errors and non-string pin values return here without counting against the
            // attempt budget.
            return false;
        }
    }

    /// <summary>
    /// Accepts "Authorization: Bearer &lt;token&gt;". The scheme is matched case-insensitively and
    /// the token ordinally after trimming. Returns false whenever no token is active, which
    /// includes the time after Stop.
    /// </summary>
    private static bool IsAuthorized(IReadOnlyDictionary<string, string> headers)
    {
        if (string.IsNullOrWhiteSpace(_authToken))
            return false;

        if (!headers.TryGetValue("Authorization", out var authorization))
            return false;

        const string bearerPrefix = "Bearer ";
        if (!authorization.StartsWith(bearerPrefix, StringComparison.OrdinalIgnoreCase))
            return false;

        // For example, "bearer  abc" loses its first 7 characters and is trimmed to "abc".
        var suppliedToken = authorization[bearerPrefix.Length..].Trim();
        return string.Equals(suppliedToken, _authToken, StringComparison.Ordinal);
    }

    /// <summary>
    /// Reads exactly Content-Length characters from the reader that already parsed the headers.
    /// With ASCII decoding each byte becomes one character, so the character count equals the byte
    /// count. Returns an empty string when the header is missing, not a number, zero or less, or
    /// above 1024. If the peer closes early, returns whatever arrived.
    /// </summary>
    private static async Task<string> ReadRequestBodyAsync(
        StreamReader reader,
        IReadOnlyDictionary<string, string> headers,
        CancellationToken cancellationToken)
    {
        if (!headers.TryGetValue("Content-Length", out var contentLengthHeader)
            || !int.TryParse(contentLengthHeader, out var contentLength)
            || contentLength <= 0
            || contentLength > MaxRequestBodyLength)
        {
            return string.Empty;
        }

        var buffer = new char[contentLength];
        var totalRead = 0;

        while (totalRead < contentLength)
        {
            // ReadAsync may return fewer characters than requested, so the loop keeps reading into
            // the remaining part of the buffer.
            var read = await reader.ReadAsync(buffer.AsMemory(totalRead, contentLength - totalRead), cancellationToken).ConfigureAwait(false);
            if (read <= 0)
                break;

            totalRead += read;
        }

        return new string(buffer, 0, totalRead);
    }

    /// <summary>
    /// Writes a minimal HTTP/1.1 header block in ASCII, then the body. Content-Length is the body's
    /// byte count. Every response forbids caching, so each poll of /api/live reaches the server,
    /// and declares Connection: close, matching the one-request-per-connection handler.
    /// </summary>
    private static async Task WriteResponseAsync(NetworkStream stream, string status, string contentType, byte[] body, CancellationToken cancellationToken)
    {
        var headers =
            $"HTTP/1.1 {status}\r\n" +
            $"Content-Type: {contentType}; charset=utf-8\r\n" +
            $"Content-Length: {body.Length}\r\n" +
            $"Cache-Control: no-store, no-cache, must-revalidate\r\n" +
            $"Pragma: no-cache\r\n" +
            $"Connection: close\r\n\r\n";

        var headerBytes = Encoding.ASCII.GetBytes(headers);
        await stream.WriteAsync(headerBytes, cancellationToken).ConfigureAwait(false);
        // Bodies of zero length, such as the favicon 204, send only the headers.
        if (body.Length > 0)
            await stream.WriteAsync(body, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Copies readings from the sensor state into the payload by key. A key with no entry yields
    /// null through the ?. operator. Numeric readings use Value. RAM, VRAM, network, devices,
    /// clock, game and license use ValueText, which the page displays as given.
    /// </summary>
    private static LivePanelPayload BuildLivePanelPayload(SensorState api)
    {
        return new LivePanelPayload
        {
            CpuClk = api["cpu.clk"]?.Value,
            GpuClk = api["gpu.clk"]?.Value,
            CpuLoad = api["cpu.load"]?.Value,
            GpuLoad = api["gpu.load"]?.Value,
            CpuTemp = api["cpu.temp"]?.Value,
            GpuTemp = api["gpu.temp"]?.Value,
            CpuPower = api["cpu.power"]?.Value,
            GpuPower = api["gpu.power"]?.Value,
            CpuFan = api["cpu.fan"]?.Value,
            GpuFan = api["gpu.fan"]?.Value,
            RamUsed = api["ram.pct"]?.ValueText,
            VramUsed = api["vram.pct"]?.ValueText,
            Fps = api["present.fps"]?.Value,
            Avg = api["present.avg"]?.Value,
            Low1 = api["present.low1"]?.Value,
            Low01 = api["present.low01"]?.Value,
            Frametime = api["present.ft"]?.Value,
            GpuTime = api["present.gpu"]?.Value,
            CpuBusy = api["present.cpu"]?.Value,
            CpuWait = api["present.cpuwait"]?.Value,
            RenderWait = api["present.wait"]?.Value,
            Game = api["present.game"]?.ValueText,
            License = api["ultrahud"]?.ValueText,
            Headset = api["logi.headset"]?.ValueText,
            Mouse = api["logi.mouse"]?.ValueText,
            Down = api["net.down"]?.ValueText,
            Up = api["net.up"]?.ValueText,
            Clock = api["sys.time"]?.ValueText,
            SpikesGame = api["present.gamespikes"]?.Value,
            SpikesSystem = api["present.sysspikes"]?.Value
        };
    }

    /// <summary>
    /// Builds the URL shown to the user. When no LAN address is found it falls back to loopback,
    /// which is reachable only from this PC.
    /// </summary>
    private static string BuildMobileUrl(int port)
    {
        var host = TryGetPreferredLanAddress() ?? "127.0.0.1";
        return $"http://{host}:{port}/";
    }

    private static string? TryGetPreferredLanAddress()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic =>
                    nic.OperationalStatus == OperationalStatus.Up &&
                    nic.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                    nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
                .Select(address => address.Address)
                .Where(address =>
                    address.AddressFamily == AddressFamily.InterNetwork &&
                    !IPAddress.IsLoopback(address))
                .Select(address => address.ToString())
                .OrderByDescending(IsPrivateIPv4Address)
                .ThenBy(address => address, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    private static bool IsPrivateIPv4Address(string address)
    {
        if (string.IsNullOrWhiteSpace(address))
            return false;

        var parts = address.Split('.');
        if (parts.Length != 4 ||
            !int.TryParse(parts[0], out var a) ||
            !int.TryParse(parts[1], out var b))
        {
            return false;
        }

        return a == 10 ||
               (a == 172 && b >= 16 && b <= 31) ||
               (a == 192 && b == 168);
    }

    /// <summary>
    /// Probes each port by binding a temporary listener and releasing it at once, and returns the
    /// first one that binds. For example, if 38765 and 38766 are taken, it returns 38767.
    /// </summary>
    private static int FindAvailablePort(int startingPort, int maxAttempts)
    {
        for (var offset = 0; offset < maxAttempts; offset++)
        {
            var candidate = startingPort + offset;
            try
            {
                // Binds the same way as the real listener in Start, so the probe tests the same
                // address and port combination.
                using var probe = new TcpListener(IPAddress.Any, candidate);
                probe.Start();
                probe.Stop();
                return candidate;
            }
            catch
            {
                // Port already in use, try next candidate.
            }
        }

        throw new InvalidOperationException("No free local port was found for UltraHUD Mobile.");
    }

    private static string GeneratePin()
    {
        // The upper bound is exclusive, giving 0 to 9999, and the format pads to four digits (42
        // becomes "0042"). This matches maxlength="4" on the page's PIN input.
        return RandomNumberGenerator.GetInt32(0, 10000).ToString("0000");
    }

    /// <summary>
    /// Returns the whole page as one raw interpolated string. The $$ prefix means only {{...}} is
    /// interpolated, so the single braces in the CSS and JavaScript pass through literally. Only
    /// the title and subtitle are inserted, both HTML-encoded. The subtitle falls back to a
    /// loopback URL built from _listeningPort.
    /// </summary>
    private static string BuildMobileHtml()
    {
        var title = WebUtility.HtmlEncode("UltraHUD Mobile");
        var subtitle = WebUtility.HtmlEncode(_localUrl ?? $"http://127.0.0.1:{_listeningPort}/");

        return $$"""
<!doctype html>
<html lang="en">
<head>
  <meta charset="utf-8">
  <meta name="viewport" content="width=device-width, initial-scale=1">
  <title>{{title}}</title>
  <style>
    :root{
      --bg:#08111f;
      --panel:#0f1c31;
      --panel2:#132440;
      --line:#24456f;
      --text:#f4f8ff;
      --muted:#8fa8c8;
      --good:#39d98a;
      --warm:#ffb020;
      --accent:#6db7ff;
    }
    *{box-sizing:border-box}
    body{
      margin:0;
      font-family:"Segoe UI",Tahoma,sans-serif;
      background:
        radial-gradient(circle at top right, rgba(109,183,255,.18), transparent 32%),
        linear-gradient(180deg, #0a1628 0%, #08111f 100%);
      color:var(--text);
      min-height:100vh;
    }
    .wrap{max-width:920px;margin:0 auto;padding:18px}
    .hero,.grid .card{
      background:linear-gradient(180deg, rgba(19,36,64,.96), rgba(12,24,42,.96));
      border:1px solid var(--line);
      border-radius:18px;
      box-shadow:0 18px 42px rgba(0,0,0,.22);
    }
    .hero{padding:18px 18px 14px}
    .eyebrow{font-size:12px;letter-spacing:.16em;text-transform:uppercase;color:var(--accent)}
    .title{margin:8px 0 6px;font-size:28px;font-weight:700}
    .subtitle{color:var(--muted);font-size:14px}
    .status{margin-top:14px;display:flex;gap:10px;flex-wrap:wrap}
    .pill{
      padding:8px 12px;
      border-radius:999px;
      background:#0a162a;
      border:1px solid #1e395d;
      color:var(--muted);
      font-size:13px;
    }
    .grid{
      display:grid;
      grid-template-columns:repeat(2,minmax(0,1fr));
      gap:14px;
      margin-top:14px;
    }
    .card{padding:14px}
    .label{font-size:12px;color:var(--muted);text-transform:uppercase;letter-spacing:.12em}
    .value{font-size:34px;font-weight:700;margin-top:8px}
    .meta{margin-top:6px;color:var(--muted);font-size:14px}
    .dual{display:grid;grid-template-columns:repeat(2,minmax(0,1fr));gap:10px;margin-top:12px}
    .sub{
      background:rgba(8,17,31,.7);
      border:1px solid #1c3558;
      border-radius:14px;
      padding:12px;
    }
    .sub .k{font-size:12px;color:var(--muted)}
    .sub .v{font-size:22px;font-weight:700;margin-top:6px}
    .full{grid-column:1/-1}
    .hidden{display:none !important}
    .auth{
      margin-top:14px;
      padding:16px;
      background:linear-gradient(180deg, rgba(19,36,64,.96), rgba(12,24,42,.96));
      border:1px solid var(--line);
      border-radius:18px;
      box-shadow:0 18px 42px rgba(0,0,0,.22);
    }
    .auth input{
      width:100%;
      margin-top:12px;
      padding:14px 16px;
      border-radius:12px;
      border:1px solid #305889;
      background:#08111f;
      color:var(--text);
      font-size:22px;
      text-align:center;
      letter-spacing:.3em;
    }
    .auth button{
      width:100%;
      margin-top:12px;
      padding:13px 16px;
      border-radius:12px;
      border:0;
      background:linear-gradient(135deg, #6db7ff, #3f82ff);
      color:#08111f;
      font-size:15px;
      font-weight:700;
    }
    .authError{min-height:20px;margin-top:10px;color:#ffb4a8;font-size:13px;text-align:center}
    @media (max-width:720px){
      .grid{grid-template-columns:1fr}
      .value{font-size:30px}
      .title{font-size:24px}
    }
  </style>
</head>
<body>
  <div class="wrap">
    <div id="authPanel" class="auth">
      <div class="eyebrow">Protected Access</div>
      <div class="title">Enter PIN</div>
      <div class="subtitle">Use the 4-digit PIN shown in UltraHUD on your PC.</div>
      <input id="pinInput" type="password" inputmode="numeric" maxlength="4" placeholder="0000">
      <button id="pinButton" type="button">Unlock Mobile View</button>
      <div id="authError" class="authError"></div>
    </div>

    <div id="dashboard" class="hidden">
    <div class="hero">
      <div class="eyebrow">UltraHUD Local Mobile</div>
      <div class="title" id="game">Waiting for data...</div>
      <div class="subtitle">Live LAN dashboard from your PC. Opened via {{subtitle}}</div>
      <div class="status">
        <div class="pill" id="clock">Clock --:--:--</div>
        <div class="pill" id="license">Plan --</div>
        <div class="pill" id="spikes">Spikes G 0 | S 0</div>
      </div>
    </div>

    <div class="grid">
      <div class="card">
        <div class="label">Performance</div>
        <div class="value" id="fps">0 FPS</div>
        <div class="meta" id="frameMeta">FT 0.00 ms | GPU 0.00 ms | WAIT 0.00 ms</div>
        <div class="dual">
          <div class="sub"><div class="k">Average</div><div class="v" id="avg">0</div></div>
          <div class="sub"><div class="k">1% Low</div><div class="v" id="low1">0</div></div>
        </div>
      </div>

      <div class="card">
        <div class="label">CPU / GPU</div>
        <div class="dual">
          <div class="sub"><div class="k">CPU Load</div><div class="v" id="cpuLoad">0%</div></div>
          <div class="sub"><div class="k">GPU Load</div><div class="v" id="gpuLoad">0%</div></div>
          <div class="sub"><div class="k">CPU Temp</div><div class="v" id="cpuTemp">0°C</div></div>
          <div class="sub"><div class="k">GPU Temp</div><div class="v" id="gpuTemp">0°C</div></div>
          <div class="sub"><div class="k">CPU Clock</div><div class="v" id="cpuClk">0 MHz</div></div>
          <div class="sub"><div class="k">GPU Clock</div><div class="v" id="gpuClk">0 MHz</div></div>
        </div>
      </div>

      <div class="card">
        <div class="label">Memory / Network</div>
        <div class="dual">
          <div class="sub"><div class="k">RAM</div><div class="v" id="ram">--</div></div>
          <div class="sub"><div class="k">VRAM</div><div class="v" id="vram">--</div></div>
          <div class="sub"><div class="k">Download</div><div class="v" id="down">--</div></div>
          <div class="sub"><div class="k">Upload</div><div class="v" id="up">--</div></div>
        </div>
      </div>

      <div class="card">
        <div class="label">Devices</div>
        <div class="dual">
          <div class="sub"><div class="k">Headset</div><div class="v" id="headset">--</div></div>
          <div class="sub"><div class="k">Mouse</div><div class="v" id="mouse">--</div></div>
          <div class="sub"><div class="k">CPU Power</div><div class="v" id="cpuPower">0 W</div></div>
          <div class="sub"><div class="k">GPU Power</div><div class="v" id="gpuPower">0 W</div></div>
        </div>
      </div>
    </div>
    </div>
  </div>

  <script>
    const AUTH_KEY = "ultrahudMobileAuth";
    let authToken = sessionStorage.getItem(AUTH_KEY) || "";
    let refreshTimer = null;
    const refreshIntervalMs = 700;

    const fmt1 = (value, suffix = "") => {
      if (value === null || value === undefined || Number.isNaN(value)) return "0" + suffix;
      return value.toLocaleString("de-DE", { maximumFractionDigits: 1, minimumFractionDigits: value % 1 ? 1 : 0 }) + suffix;
    };
    const fmt2 = (value, suffix = "") => {
      if (value === null || value === undefined || Number.isNaN(value)) return "0,00" + suffix;
      return value.toLocaleString("de-DE", { maximumFractionDigits: 2, minimumFractionDigits: 2 }) + suffix;
    };
    const text = (value, fallback = "--") => value && String(value).trim().length ? value : fallback;

    function scheduleRefresh() {
      if (refreshTimer !== null) return;
      refreshTimer = setInterval(refresh, refreshIntervalMs);
    }

    function setAuthorizedState(isAuthorized) {
      document.getElementById("authPanel").classList.toggle("hidden", isAuthorized);
      document.getElementById("dashboard").classList.toggle("hidden", !isAuthorized);
      if (isAuthorized) {
        document.getElementById("authError").textContent = "";
      }
    }

    async function authorize() {
      const pin = document.getElementById("pinInput").value.trim();
      if (!pin) return;

      try {
        const response = await fetch("/api/auth", {
          method: "POST",
          headers: { "Content-Type": "application/json" },
          body: JSON.stringify({ pin })
        });

        if (!response.ok) {
          document.getElementById("authError").textContent = "PIN incorrect. Please try again.";
          return;
        }

        const data = await response.json();
        authToken = data.token || "";
        sessionStorage.setItem(AUTH_KEY, authToken);
        setAuthorizedState(true);
        refresh();
      } catch {
        document.getElementById("authError").textContent = "Connection failed. Please try again.";
      }
    }

    async function refresh() {
      if (!authToken) {
        setAuthorizedState(false);
        return;
      }

      try {
        const response = await fetch("/api/live", {
          cache: "no-store",
          headers: { "Authorization": "Bearer " + authToken }
        });

        if (response.status === 401) {
          authToken = "";
          sessionStorage.removeItem(AUTH_KEY);
          setAuthorizedState(false);
          return;
        }

        const data = await response.json();
        setAuthorizedState(true);
        document.getElementById("game").textContent = text(data.game, "Desktop idle");
        document.getElementById("clock").textContent = "Clock " + text(data.clock, "--:--:--");
        document.getElementById("license").textContent = "Plan " + text(data.license, "--");
        document.getElementById("spikes").textContent = "Spikes G " + fmt1(data.spikesGame) + " | S " + fmt1(data.spikesSystem);

        document.getElementById("fps").textContent = fmt1(data.fps) + " FPS";
        document.getElementById("frameMeta").textContent =
          "FT " + fmt2(data.frametime, " ms") +
          " | GPU " + fmt2(data.gpuTime, " ms") +
          " | CPU " + fmt2(data.cpuBusy, " ms") +
          " | WAIT " + fmt2(data.renderWait, " ms");
        document.getElementById("avg").textContent = fmt1(data.avg);
        document.getElementById("low1").textContent = fmt1(data.low1);

        document.getElementById("cpuLoad").textContent = fmt1(data.cpuLoad, "%");
        document.getElementById("gpuLoad").textContent = fmt1(data.gpuLoad, "%");
        document.getElementById("cpuTemp").textContent = fmt1(data.cpuTemp, "°C");
        document.getElementById("gpuTemp").textContent = fmt1(data.gpuTemp, "°C");
        document.getElementById("cpuClk").textContent = fmt1(data.cpuClk, " MHz");
        document.getElementById("gpuClk").textContent = fmt1(data.gpuClk, " MHz");

        document.getElementById("ram").textContent = text(data.ramUsed);
        document.getElementById("vram").textContent = text(data.vramUsed);
        document.getElementById("down").textContent = text(data.down);
        document.getElementById("up").textContent = text(data.up);

        document.getElementById("headset").textContent = text(data.headset);
        document.getElementById("mouse").textContent = text(data.mouse);
        document.getElementById("cpuPower").textContent = fmt1(data.cpuPower, " W");
        document.getElementById("gpuPower").textContent = fmt1(data.gpuPower, " W");
      } catch {
      }
    }

    document.getElementById("pinButton").addEventListener("click", authorize);
    document.getElementById("pinInput").addEventListener("keydown", event => {
      if (event.key === "Enter") authorize();
    });

    if (authToken) setAuthorizedState(true);
    else setAuthorizedState(false);

    scheduleRefresh();
    refresh();
  </script>
</body>
</html>
""";
    }

    /// <summary>
    /// Response shape for /api/live, serialized with camel-case names. Renaming a property changes
    /// the JSON key that the page script reads as data.&lt;name&gt;; for example, SpikesGame is
    /// read as spikesGame. All properties are nullable, so missing readings serialize as null.
    /// </summary>
    public sealed class LivePanelPayload
    {
        public double? CpuClk { get; set; }
        public double? GpuClk { get; set; }
        public double? CpuLoad { get; set; }
        public double? GpuLoad { get; set; }
        public double? CpuTemp { get; set; }
        public double? GpuTemp { get; set; }
        public double? CpuPower { get; set; }
        public double? GpuPower { get; set; }
        public double? CpuFan { get; set; }
        public double? GpuFan { get; set; }
        public string? RamUsed { get; set; }
        public string? VramUsed { get; set; }
        public double? Fps { get; set; }
        public double? Avg { get; set; }
        public double? Low1 { get; set; }
        public double? Low01 { get; set; }
        public double? Frametime { get; set; }
        public double? GpuTime { get; set; }
        public double? CpuBusy { get; set; }
        public double? CpuWait { get; set; }
        public double? RenderWait { get; set; }
        public string? Game { get; set; }
        public string? License { get; set; }
        public string? Headset { get; set; }
        public string? Mouse { get; set; }
        public string? Down { get; set; }
        public string? Up { get; set; }
        public string? Clock { get; set; }
        public double? SpikesGame { get; set; }
        public double? SpikesSystem { get; set; }
    }
}
