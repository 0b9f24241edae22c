using System.IO;
using System.Text.Json;

namespace UltraHUD;

/// <summary>
/// The signed-in session as the last sign-in left it in the user's local application data. No
/// sign-in service is part of this program: nothing here writes that file or calls a backend.
/// </summary>
public static class AccountService
{
    internal static string CacheFilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "UltraHUD", "session.json");

    /// <summary>
    /// Fills Session from the cached file; without it, or with an unreadable one, the session
    /// stays free. With validateWithBackend the cache is not restored.
    /// </summary>
    public static void RestoreSessionFromLocalCache(bool validateWithBackend)
    {
        if (validateWithBackend)
            return;

        CachedSession? cached;
        try
        {
            if (!File.Exists(CacheFilePath))
                return;
            cached = JsonSerializer.Deserialize<CachedSession>(File.ReadAllText(CacheFilePath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return;
        }

        if (cached == null)
            return;

        Session.Token = cached.Token;
        Session.License = cached.License;
        Session.UserId = cached.UserId;
        Session.Email = cached.Email;
        Session.LicenseValidUntil = cached.LicenseValidUntil;
    }

    private sealed class CachedSession
    {
        public string Token { get; set; } = "";
        public int License { get; set; }
        public int UserId { get; set; }
        public string Email { get; set; } = "";
        public string LicenseValidUntil { get; set; } = "";
    }
}
