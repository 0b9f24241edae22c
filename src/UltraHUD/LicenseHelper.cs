using System.Globalization;

namespace UltraHUD;

/// <summary>
/// The plan that a session's licence gives: 0 is free, anything above is premium. A licence
/// whose valid-until date has passed, or can't be read, counts as free.
/// </summary>
public static class LicenseHelper
{
    public static int GetEffectiveLicense(int license, string? licenseValidUntil)
    {
        if (license <= 0)
            return 0;
        if (string.IsNullOrWhiteSpace(licenseValidUntil))
            return license;

        bool parsed = DateTime.TryParse(licenseValidUntil, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var validUntil);
        return parsed && validUntil >= DateTime.UtcNow ? license : 0;
    }

    public static bool HasPremium(int license, string? licenseValidUntil) =>
        GetEffectiveLicense(license, licenseValidUntil) > 0;

    public static string GetLicenseText(int license, string? licenseValidUntil) =>
        HasPremium(license, licenseValidUntil) ? "Premium" : "Free";
}
