/*
 * Fetches the update manifest and reports whether its version is newer, and streams an update
 * package to disk for UpdateInstallerService. Both calls share one HttpClient and throw on a
 * non-success status.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Text.Json.Serialization;

namespace BrineNex;

public sealed class UpdateService
{
    private const string ManifestUrl = "https://hud-updates.example/update.json";
    /// <summary>
    /// One static client serves every request, each bounded by a 10-second timeout.
    /// </summary>
    private static readonly HttpClient Client = new()
    {
        Timeout = TimeSpan.FromSeconds(10)
    };

    public async Task<UpdateCheckResult> CheckForUpdatesAsync()
    {
        using HttpResponseMessage response = await Client.GetAsync(ManifestUrl);
        response.EnsureSuccessStatusCode();

        UpdateManifest? manifest = await response.Content.ReadFromJsonAsync<UpdateManifest>();
        // A missing body or a blank version is rejected, so a returned result always carries a
        // non-blank Version.
        if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version))
            throw new InvalidOperationException("The update manifest did not contain a valid version.");

        bool isUpdateAvailable = AppVersion.IsNewerThanCurrent(manifest.Version);
        // The result comes back even when no update is available, with the manifest attached
        // either way.
        return new UpdateCheckResult(manifest, isUpdateAvailable);
    }

    public async Task DownloadFileAsync(string url, string targetPath)
    {
        // GetDirectoryName is null for a root path, hence the fallback to UpdatesDirectory.
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath) ?? AppStoragePaths.UpdatesDirectory);

        using HttpResponseMessage response = await Client.GetAsync(
            url,
            HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        await using Stream source = await response.Content.ReadAsStreamAsync();
        // File.Create truncates an existing file at the same path.
        await using FileStream target = File.Create(targetPath);
        await source.CopyToAsync(target);
    }
}

/// <summary>
/// Maps the manifest's snake_case JSON keys; Version stays empty when the key is absent.
/// </summary>
public sealed class UpdateManifest
{
    [JsonPropertyName("version")]
    public string Version { get; init; } = "";

    [JsonPropertyName("download_url")]
    public string? DownloadUrl { get; init; }

    [JsonPropertyName("package_url")]
    public string? PackageUrl { get; init; }

    [JsonPropertyName("changelog")]
    public string? Changelog { get; init; }
}

public sealed class UpdateCheckResult
{
    public UpdateCheckResult(UpdateManifest manifest, bool isUpdateAvailable)
    {
        Manifest = manifest;
        IsUpdateAvailable = isUpdateAvailable;
    }

    public UpdateManifest Manifest { get; }

    public bool IsUpdateAvailable { get; }
}
